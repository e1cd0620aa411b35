// Stands in for Unity's engine (meshes, materials, renderers, shaders, textures, resources):
// these are kept as data and never drawn; the stand-in has no renderer. Not Unity's code.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        public IndexFormat indexFormat { get; set; }
        public List<Vector3> vertices { get; } = new List<Vector3>();
        public List<Vector3> normals { get; } = new List<Vector3>();
        public List<Color> colors { get; } = new List<Color>();
        public List<Vector2> uv { get; } = new List<Vector2>();
        public List<int> triangles { get; } = new List<int>();
        public (Vector3 min, Vector3 max) bounds { get; private set; }

        public void SetVertices(List<Vector3> v) { vertices.Clear(); vertices.AddRange(v); }
        public void SetNormals(List<Vector3> n) { normals.Clear(); normals.AddRange(n); }
        public void SetColors(List<Color> c) { colors.Clear(); colors.AddRange(c); }
        /// <summary>
        /// Only channel 0 is kept in this stub, and UVs for any other channel are dropped, while
        /// Unity keeps channels 0 to 7 apart.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> u) { if (channel == 0) { uv.Clear(); uv.AddRange(u); } }

        /// <summary>
        /// The submesh argument is ignored in this stub, so every call replaces the one triangle
        /// list, while Unity sets the indices of the given submesh only.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh, bool calculateBounds = true)
        {
            if (indexFormat == IndexFormat.UInt16 && vertices.Count > 65535)
                throw new ArgumentException("Mesh has more than 65535 vertices; set indexFormat to UInt32");
            foreach (var i in t)
                if (i < 0 || i >= vertices.Count) throw new ArgumentException($"Triangle index {i} is out of bounds");
            triangles.Clear(); triangles.AddRange(t);
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (vertices.Count == 0) { bounds = (Vector3.zero, Vector3.zero); return; }
            Vector3 lo = vertices[0], hi = vertices[0];
            foreach (var v in vertices)
            {
                lo = new Vector3(Mathf.Min(lo.x, v.x), Mathf.Min(lo.y, v.y), Mathf.Min(lo.z, v.z));
                hi = new Vector3(Mathf.Max(hi.x, v.x), Mathf.Max(hi.y, v.y), Mathf.Max(hi.z, v.z));
            }
            bounds = (lo, hi);
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        MaterialPropertyBlock block;

        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool enabled { get; set; } = true;

        public void GetPropertyBlock(MaterialPropertyBlock into)
        {
            into.values.Clear();
            if (block != null) foreach (var kv in block.values) into.values[kv.Key] = kv.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock from)
        {
            block = new MaterialPropertyBlock();
            foreach (var kv in from.values) block.values[kv.Key] = kv.Value;
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        /// <summary>Every shader name answers with one kept shader of that name; nothing compiles.</summary>
        public static Shader Find(string name)
        {
            // Unity gives null for a name that matches no shader, but this stub makes a shader for
            // any name, so a mistyped name is not caught here.
            if (!found.TryGetValue(name, out var s)) found[name] = s = new Shader { name = name };
            return s;
        }
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader ?? throw new ArgumentNullException(nameof(shader));
            name = shader.name;
        }

        public Material(Material source)
        {
            shader = source.shader; name = source.name; color = source.color; renderQueue = source.renderQueue;
            foreach (var kv in source.values) values[kv.Key] = kv.Value;
            keywords.UnionWith(source.keywords);
        }

        public Shader shader { get; }
        public Color color { get; set; } = Color.white;
        public int renderQueue { get; set; } = 2000;

        public void SetFloat(string property, float value) => values[property] = value;
        public float GetFloat(string property) => values.TryGetValue(property, out var v) && v is float f ? f : 0;
        public void SetVector(string property, Vector4 value) => values[property] = value;
        public void SetColor(string property, Color value) => values[property] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void SetFloat(string property, float value) => values[property] = value;
        public float GetFloat(string property) => values.TryGetValue(property, out var v) && v is float f ? f : 0;
        public void SetColor(string property, Color value) => values[property] = value;
        public Color GetColor(string property) => values.TryGetValue(property, out var v) && v is Color c ? c : default;
        public void SetVector(string property, Vector4 value) => values[property] = value;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public static class Resources
    {
        /// <summary>Loads Resources/&lt;path&gt;.png beside the program; null when there is none.</summary>
        public static T Load<T>(string path) where T : Object
        {
            // Only a Texture2D can come from this stub, read as a PNG file from disk, while Unity
            // loads any asset type built from a Resources folder.
            if (typeof(T) != typeof(Texture2D)) return null;
            var file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".png");
            if (!File.Exists(file)) return null;
            // A PNG's size stands big-endian at bytes 16 to 23 of its header chunk.
            var head = new byte[24];
            using (var s = File.OpenRead(file)) if (s.Read(head, 0, 24) < 24) return null;
            int Big(int at) => head[at] << 24 | head[at + 1] << 16 | head[at + 2] << 8 | head[at + 3];
            // The texture holds only the width and height, and no pixels are read, unlike a
            // texture that Unity loads.
            return new Texture2D(Big(16), Big(20)) { name = Path.GetFileName(path) } as T;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}
