/*
 * Converts between JSON text and plain .NET values. Parse walks the string with a shared index
 * that each helper advances past what it consumed; Write recurses over the same shapes Parse
 * returns, printing objects and arrays one item per line with two-space indents. Object key order
 * and duplicate keys are kept as they appear, since objects are lists rather than dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

/// Minimal JSON reader and writer: objects, arrays, strings, bools, null and numbers come
/// back as lists of key-value pairs, List, string, bool, null and double.
public static class Json
{
    public static object Parse(string s) { int i = 0; return Value(s, ref i); }

    private static void Space(string s, ref int i)
    {
        while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
    }

    /// <summary>
    /// Chooses the case from the first non-space character and leaves i just past the value; it
    /// expects well-formed input.
    /// </summary>
    private static object Value(string s, ref int i)
    {
        Space(s, ref i);
        char c = s[i];
        if (c == '{')
        {
            var o = new List<KeyValuePair<string, object>>();
            i++;
            Space(s, ref i);
            if (s[i] == '}') { i++; return o; }
            do
            {
                Space(s, ref i);
                string key = Str(s, ref i);
                // The i++ steps over the ':' after the key without checking it.
                Space(s, ref i); i++;
                o.Add(new KeyValuePair<string, object>(key, Value(s, ref i)));
                Space(s, ref i);
            } while (s[i++] != '}');
            return o;
        }
        if (c == '[')
        {
            var a = new List<object>();
            i++;
            Space(s, ref i);
            if (s[i] == ']') { i++; return a; }
            do { a.Add(Value(s, ref i)); Space(s, ref i); } while (s[i++] != ']');
            return a;
        }
        if (c == '"') return Str(s, ref i);
        if (s.AsSpan(i).StartsWith("true")) { i += 4; return true; }
        if (s.AsSpan(i).StartsWith("false")) { i += 5; return false; }
        if (s.AsSpan(i).StartsWith("null")) { i += 4; return null; }
        int start = i;
        while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
        return double.Parse(
            s.Substring(start, i - start), CultureInfo.InvariantCulture);
    }

    private static string Str(string s, ref int i)
    {
        var sb = new StringBuilder();
        i++;
        while (s[i] != '"')
        {
            if (s[i] == '\\')
            {
                i++;
                switch (s[i])
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        sb.Append((char)System.Convert.ToInt32(s.Substring(i + 1, 4), 16));
                        i += 4;
                        break;
                    // Any other escaped character is taken as is, so \", \\ and \/ give ", \ and
                    // /.
                    case var c: sb.Append(c); break;
                }
            }
            else sb.Append(s[i]);
            i++;
        }
        i++;
        return sb.ToString();
    }

    public static string Write(object v)
    {
        var sb = new StringBuilder();
        Write(sb, v, 0);
        return sb.ToString();
    }

    private static void Write(StringBuilder sb, object v, int depth)
    {
        // Members go two spaces deeper than the enclosing level and the closing bracket returns to
        // it.
        string pad = new string(' ', depth * 2 + 2), end = new string(' ', depth * 2);
        switch (v)
        {
            case null: sb.Append("null"); return;
            case bool b: sb.Append(b ? "true" : "false"); return;
            case string s:
                sb.Append('"');
                foreach (char c in s)
                    if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                    else if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                sb.Append('"');
                return;
            // "R" gives a string that parses back to the same double, and the invariant culture
            // keeps the '.' separator.
            case double d: sb.Append(d.ToString("R", CultureInfo.InvariantCulture)); return;
            case float f: sb.Append(((double)f).ToString("R", CultureInfo.InvariantCulture)); return;
            case int n: sb.Append(n.ToString(CultureInfo.InvariantCulture)); return;
            case List<KeyValuePair<string, object>> obj:
                if (obj.Count == 0) { sb.Append("{}"); return; }
                sb.Append("{\n");
                for (int k = 0; k < obj.Count; k++)
                {
                    // Keys go through the string case, so quotes and backslashes in them are
                    // escaped too.
                    sb.Append(pad); Write(sb, obj[k].Key, depth + 1);
                    sb.Append(": "); Write(sb, obj[k].Value, depth + 1);
                    sb.Append(k < obj.Count - 1 ? ",\n" : "\n");
                }
                sb.Append(end).Append('}');
                return;
            case List<object> arr:
                if (arr.Count == 0) { sb.Append("[]"); return; }
                sb.Append("[\n");
                for (int k = 0; k < arr.Count; k++)
                {
                    sb.Append(pad); Write(sb, arr[k], depth + 1);
                    sb.Append(k < arr.Count - 1 ? ",\n" : "\n");
                }
                sb.Append(end).Append(']');
                return;
            default:
                // Other types fall back to their invariant-culture string with no quotes or
                // escaping.
                sb.Append(System.Convert.ToString(v, CultureInfo.InvariantCulture));
                return;
        }
    }
}
