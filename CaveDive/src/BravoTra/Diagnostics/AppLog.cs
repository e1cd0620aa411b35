/*
 * Info, Warn and Error all go through one private writer that stamps the line, adds it to an
 * in-memory ring of recent lines and then appends it to the current file. A single lock covers
 * those writes and Tail's reads, so a tail never catches half a write. Init must run first to set
 * the folders; until then lines reach only memory. The chosen file is cached in _file and
 * rechecked on every write, so a new day or a full file moves output to the next numbered name.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace BravoTra.Diagnostics;

/// <summary>
/// Writes the app's log to dated files in
/// <c>%LOCALAPPDATA%\<i>app</i>\Logs</c> – a new file each day and whenever
/// one passes five megabytes, the ten newest kept. Writes are serialized
/// and never throw at the caller. The last three hundred lines are also
/// kept in memory, for when no file can be read.
/// </summary>
public static class AppLog
{
    /// <summary>
    /// Size is checked before each append, not after, so a file can end over this by up to one
    /// line.
    /// </summary>
    const long MostFileBytes = 5_000_000;
    const int KeepFiles = 10;
    const int KeepLines = 300;
    /// <summary>Enough recent log to catch a crash and what led to it, small
    /// enough (about 150 kB) that no email or web form refuses it.</summary>
    const int MostTailChars = 150_000;

    /// <summary>
    /// Guards Recent, _file and every append; Tail takes it too.
    /// </summary>
    static readonly object Gate = new();
    static readonly Queue<string> Recent = new();
    static string? _file;

    /// <summary>%LOCALAPPDATA%\<i>app</i>, the root of the app's local data.</summary>
    public static string BaseFolder { get; private set; } = "";
    public static string Folder { get; private set; } = "";

    /// <summary>
    /// Sets the folders and deletes all but the ten newest log files.
    /// Never throws – a failing disk here is ignored.
    /// </summary>
    public static void Init(string appFolderName)
    {
        BaseFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appFolderName);
        Folder = Path.Combine(BaseFolder, "Logs");
        try
        {
            Directory.CreateDirectory(Folder);
            // Newest write time first, so Skip(10) passes over the ten most recently written and
            // deletes the rest; one file that cannot be deleted doesn't stop the others.
            foreach (var old in new DirectoryInfo(Folder).GetFiles("log-*.txt")
                                     .OrderByDescending(f => f.LastWriteTimeUtc).Skip(KeepFiles))
            {
                try { old.Delete(); } catch (Exception) { }
            }
        }
        catch (Exception) { }
    }

    public static void Info(string message) => Write("INFO", message, null);

    /// <summary>Something that should not be there but that the program dealt with.</summary>
    public static void Warn(string message, Exception? ex = null) => Write("WARN", message, ex);
    public static void Error(string message, Exception? ex = null) => Write("ERROR", message, ex);

    /// <summary>
    /// The last three hundred lines of the three newest log files, at most
    /// a hundred and fifty thousand characters; the lines kept in memory
    /// when no file can be read.
    /// </summary>
    public static string Tail()
    {
        lock (Gate)
        {
            try
            {
                if (Folder.Length > 0 && Directory.Exists(Folder))
                {
                    // Oldest first, then the last three, so lines are read in time order and the
                    // queue ends up holding the newest ones.
                    var files = new DirectoryInfo(Folder).GetFiles("log-*.txt")
                        .OrderBy(f => f.LastWriteTimeUtc).TakeLast(3);
                    var lines = new Queue<string>();
                    foreach (var f in files)
                    {
                        // Sharing read, write and delete lets a file still open for appending, or
                        // being removed, be read.
                        using var fs = new FileStream(f.FullName, FileMode.Open, FileAccess.Read,
                            FileShare.ReadWrite | FileShare.Delete);
                        using var rd = new StreamReader(fs, Encoding.UTF8);
                        while (rd.ReadLine() is { } line)
                        {
                            lines.Enqueue(line);
                            // Capping while reading keeps memory at 300 lines however large the
                            // files are; three files of 200 lines leave the last 300 of those 600.
                            if (lines.Count > KeepLines) lines.Dequeue();
                        }
                    }
                    if (lines.Count > 0)
                    {
                        var text = string.Join(Environment.NewLine, lines);
                        // Cut from the front so the newest characters stay; the first line may
                        // then start partway through.
                        return text.Length <= MostTailChars ? text : text[^MostTailChars..];
                    }
                }
            }
            catch (Exception) { }
            // Reached when no line was read or reading failed.
            return string.Join(Environment.NewLine, Recent);
        }
    }

    static void Write(string level, string message, Exception? ex)
    {
        try
        {
            // Local time to the millisecond, the level and the managed thread id; an exception is
            // appended as its full ToString, which can run to many lines.
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] ({Environment.CurrentManagedThreadId}) {message}";
            if (ex is not null) line += Environment.NewLine + ex;
            lock (Gate)
            {
                // Split so each physical line of a stack trace counts against the 300-line ring;
                // the file gets the whole text unsplit.
                foreach (var part in line.Split('\n'))
                {
                    Recent.Enqueue(part.TrimEnd('\r'));
                    if (Recent.Count > KeepLines) Recent.Dequeue();
                }
                if (Folder.Length == 0) return; // Init was not called
                File.AppendAllText(CurrentFile(), line + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch (Exception) { } // logging must never hurt the caller
    }

    static string CurrentFile()
    {
        var stamp = $"log-{DateTime.Now:yyyyMMdd}";
        // The cached file is reused while its name carries today's stamp and it is under the
        // limit; a file deleted since then also counts as reusable.
        if (_file is not null && Path.GetFileName(_file).StartsWith(stamp) &&
            (!File.Exists(_file) || new FileInfo(_file).Length < MostFileBytes)) return _file;
        // Otherwise names are probed in order (plain stamp, then -2, -3 …) and the first missing
        // or under-limit one is taken; with the first two full, the -3 name is chosen.
        for (var i = 1; ; i++)
        {
            var candidate = Path.Combine(Folder, i == 1 ? $"{stamp}.txt" : $"{stamp}-{i}.txt");
            if (!File.Exists(candidate) || new FileInfo(candidate).Length < MostFileBytes) return _file = candidate;
        }
    }
}
