// A stand-in for the Unity engine (Unity cannot be had here): shaders, materials, meshes, textures and
// renderers as data, Resources loaded from the project's Resources folders, and the instanced draws a frame
// records in place of rendering them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, float> Floats = new Dictionary<string, float>();
        static readonly Dictionary<string, object> Globals = new Dictionary<string, object>();
        static readonly List<string> Ids = new List<string>();
        /// <summary>
        /// Only this pipeline shader is known here, so Find gives null for any other pipeline
        /// shader name, unlike Unity with URP; each Find also builds a new Shader rather than
        /// returning one shared object per name.
        /// </summary>
        static readonly string[] Pipeline = { "Universal Render Pipeline/Lit" };

        internal string source = "";

        public static int PropertyToID(string name)
        {
            int id = Ids.IndexOf(name);
            if (id < 0) { Ids.Add(name); id = Ids.Count - 1; }
            return id;
        }

        static string NameOf(int id) => Ids[id];

        /// <summary>A project shader by the name it declares, or one of the pipeline's own; null otherwise.</summary>
        public static Shader Find(string name)
        {
            if (Pipeline.Contains(name)) return new Shader { name = name };
            return Resources.Files("*.shader").Select(FromFile).FirstOrDefault(s => s.name == name);
        }

        internal static Shader FromFile(string file)
        {
            var text = File.ReadAllText(file);
            var m = Regex.Match(text, "Shader\\s+\"([^\"]+)\"");
            return new Shader { name = m.Success ? m.Groups[1].Value : Path.GetFileNameWithoutExtension(file), source = text };
        }

        public static void SetGlobalFloat(string name, float value) => Globals[name] = value;
        public static void SetGlobalFloat(int id, float value) => Globals[NameOf(id)] = value;
        public static void SetGlobalVector(int id, Vector4 value) => Globals[NameOf(id)] = value;
        public static void SetGlobalVectorArray(string name, Vector4[] values) => Globals[name] = values.ToArray();
        public static void SetGlobalColor(int id, Color value) => Globals[NameOf(id)] = value;
        public static void SetGlobalTexture(int id, Texture value) => Globals[NameOf(id)] = value;

        /// <summary>A shader global as it was last set (null if never).</summary>
        public static object GetGlobal(string name) => Globals.TryGetValue(name, out var v) ? v : null;
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        readonly HashSet<string> _keywords = new HashSet<string>();
        public Shader shader;
        public bool enableInstancing;

        public Material(Shader shader)
        {
            this.shader = shader ?? throw new ArgumentNullException(nameof(shader));
            name = shader.name;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            enableInstancing = source.enableInstancing;
            foreach (var p in source._props) _props[p.Key] = p.Value;
        }

        public Color color { get => GetColor("_BaseColor"); set => SetColor("_BaseColor", value); }
        public void SetColor(string name, Color value) => _props[name] = value;
        public void SetFloat(string name, float value) => _props[name] = value;
        public void SetTexture(string name, Texture value) => _props[name] = value;
        public Color GetColor(string name) => _props.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
        public float GetFloat(string name) => _props.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public Texture GetTexture(string name) => _props.TryGetValue(name, out var v) ? v as Texture : null;
        /// <summary>
        /// A pipeline shader has an empty source here, so HasProperty is true for it only once the
        /// material sets that property, unlike Unity, where the Lit shader's own properties such as
        /// _BaseColor count from the start.
        /// </summary>
        public bool HasProperty(string name) => _props.ContainsKey(name) || shader.source.Contains(name);
        /// <summary>
        /// Nothing in this stub enables a keyword, so IsKeywordEnabled always gives false.
        /// </summary>
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, Vector4[]> _arrays = new Dictionary<int, Vector4[]>();
        public void SetVectorArray(int id, Vector4[] values) => _arrays[id] = values.ToArray();
    }

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = Array.Empty<Vector3>();
        readonly List<int[]> _subMeshes = new List<int[]> { Array.Empty<int>() };
        readonly List<Bounds> _subBounds = new List<Bounds> { default };
        public Bounds bounds;
        public IndexFormat indexFormat;
        public Vector3[] normals = Array.Empty<Vector3>();
        public Vector2[] uv = Array.Empty<Vector2>();

        public Vector3[] vertices { get => _vertices.ToArray(); set => _vertices = value.ToArray(); }
        public int[] triangles { get => _subMeshes.SelectMany(t => t).ToArray(); set => SetTriangles(value, 0); }
        public int subMeshCount => _subMeshes.Count;

        public void SetVertices(List<Vector3> v) => _vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        /// <summary>
        /// UVs on any channel but 0 are dropped in this stub, unlike Unity, which keeps up to eight
        /// channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        public void SetTriangles(List<int> t, int submesh) => SetTriangles(t.ToArray(), submesh);

        public void SetTriangles(int[] t, int submesh)
        {
            // A submesh index past the end adds empty submeshes here, where Unity reports an error
            // and sets nothing.
            while (_subMeshes.Count <= submesh) { _subMeshes.Add(Array.Empty<int>()); _subBounds.Add(default); }
            _subMeshes[submesh] = t.ToArray();
            _subBounds[submesh] = BoundsOf(t);
        }

        public int GetIndexCount(int submesh) => _subMeshes[submesh].Length;
        public SubMeshDescriptor GetSubMesh(int i) => new SubMeshDescriptor { bounds = _subBounds[i], indexCount = _subMeshes[i].Length };

        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            var t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                var face = Vector3.Cross(_vertices[t[i + 1]] - _vertices[t[i]], _vertices[t[i + 2]] - _vertices[t[i]]);
                n[t[i]] += face; n[t[i + 1]] += face; n[t[i + 2]] += face;
            }
            normals = n.Select(v => v.normalized).ToArray();
        }

        public void RecalculateBounds()
        {
            bounds = BoundsOf(Enumerable.Range(0, _vertices.Length));
            for (int i = 0; i < _subMeshes.Count; i++) _subBounds[i] = BoundsOf(_subMeshes[i]);
        }

        Bounds BoundsOf(IEnumerable<int> indices)
        {
            bool any = false;
            var b = new Bounds();
            foreach (int i in indices)
            {
                if (i < 0 || i >= _vertices.Length) continue;
                if (!any) { b = new Bounds(_vertices[i], Vector3.zero); any = true; }
                else b.Encapsulate(_vertices[i]);
            }
            return b;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
        public Material[] sharedMaterials = Array.Empty<Material>();
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;

        /// <summary>The world bounds of the mesh beside it, through the transform.</summary>
        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                var m = transform.localToWorldMatrix;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds, world = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return world;
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public bool updateWhenOffscreen;
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        Color[] _pixels;

        /// <summary>
        /// The format and mipChain are ignored: pixels are kept as Colors whatever the format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public Color[] GetPixels() => _pixels.ToArray();
        public void SetPixels(Color[] colors) => _pixels = colors.ToArray();
        public void Apply() { }

        /// <summary>Reads the active render target: there is no renderer, so what it holds is blank.</summary>
        public void ReadPixels(Rect source, int destX, int destY) { }

        public byte[] EncodeToPNG()
        {
            var raw = new MemoryStream();
            for (int y = height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < width; x++)
                {
                    var c = _pixels[y * width + x];
                    foreach (float f in new[] { c.r, c.g, c.b, c.a }) raw.WriteByte((byte)Mathf.RoundToInt(Mathf.Clamp01(f) * 255f));
                }
            }
            var packed = new MemoryStream();
            using (var z = new System.IO.Compression.ZLibStream(packed, System.IO.Compression.CompressionLevel.Fastest, true))
                raw.WriteTo(z);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            Chunk(png, "IHDR", BigEndian(width).Concat(BigEndian(height)).Concat(new byte[] { 8, 6, 0, 0, 0 }).ToArray());
            Chunk(png, "IDAT", packed.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        static byte[] BigEndian(int v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

        static void Chunk(Stream s, string type, byte[] data)
        {
            var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            s.Write(BigEndian(data.Length));
            s.Write(body);
            uint crc = 0xFFFFFFFF;
            foreach (byte b in body)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            s.Write(BigEndian((int)~crc));
        }

        /// <summary>
        /// Only width and height are read, from the PNG header; the pixels stay blank, unlike
        /// Unity, which loads the image itself.
        /// </summary>
        internal static Texture2D FromFile(string file)
        {
            var head = new byte[24];
            using (var f = File.OpenRead(file)) f.ReadExactly(head, 0, Math.Min(24, (int)f.Length));
            int w = head[16] << 24 | head[17] << 16 | head[18] << 8 | head[19];
            int h = head[20] << 24 | head[21] << 16 | head[22] << 8 | head[23];
            return new Texture2D(Math.Max(1, w), Math.Max(1, h)) { name = Path.GetFileNameWithoutExtension(file) };
        }
    }

    public sealed class Texture2DArray : Texture
    {
        public readonly int depth;
        readonly byte[][] _slices;

        public Texture2DArray(int width, int height, int depth, TextureFormat format, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            _slices = new byte[depth][];
        }

        public void SetPixelData(byte[] data, int mipLevel, int element) => _slices[element] = data.ToArray();
        public void Apply(bool updateMipmaps) { }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active;
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
    }

    public struct RenderParams
    {
        public Material material;
        public ShadowCastingMode shadowCastingMode;
        public bool receiveShadows;
        public Bounds worldBounds;
        public MaterialPropertyBlock matProps;
        public RenderParams(Material mat) : this() { material = mat; }
    }

    /// <summary>One instanced draw, recorded in place of rendering it.</summary>
    public readonly struct Draw
    {
        public readonly Mesh mesh;
        public readonly Material material;
        public readonly int instances;
        public readonly Vector3 first;
        public Draw(Mesh mesh, Material material, int instances, Vector3 first)
        {
            this.mesh = mesh; this.material = material; this.instances = instances; this.first = first;
        }
    }

    public static class Graphics
    {
        internal static readonly List<Draw> draws = new List<Draw>();
        /// <summary>This frame's draws so far.</summary>
        public static IReadOnlyList<Draw> frameDraws => draws;

        /// <summary>
        /// The submesh index and property block are ignored and only the first instance's position
        /// is kept, since the draw is recorded, not rendered.
        /// </summary>
        public static void RenderMeshInstanced(in RenderParams rp, Mesh mesh, int submeshIndex, List<Matrix4x4> instanceData, int instanceCount = -1, int startInstance = 0)
        {
            int n = instanceCount < 0 ? instanceData.Count - startInstance : instanceCount;
            if (mesh == null || n <= 0) return;
            draws.Add(new Draw(mesh, rp.material, n, (Vector3)instanceData[startInstance].GetColumn(3)));
        }
    }

    /// <summary>Loads from every folder named Resources in the project, as Unity does; null where there is no such file.</summary>
    public static class Resources
    {
        static List<string> _roots;

        static List<string> Roots()
        {
            if (_roots != null) return _roots;
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "TheGreatGame.sln"))) dir = dir.Parent;
            _roots = dir == null ? new List<string>()
                : new[] { "TheGreatGame.Client", "Assets" }.Select(p => Path.Combine(dir.FullName, p)).Where(Directory.Exists)
                    .SelectMany(p => Directory.GetDirectories(p, "Resources", SearchOption.AllDirectories)).ToList();
            return _roots;
        }

        internal static IEnumerable<string> Files(string pattern) =>
            Roots().SelectMany(r => Directory.GetFiles(r, pattern, SearchOption.AllDirectories));

        public static T Load<T>(string path) where T : Object
        {
            foreach (var root in Roots())
            {
                var dir = Path.Combine(root, Path.GetDirectoryName(path) ?? "");
                if (!Directory.Exists(dir)) continue;
                foreach (var file in Directory.GetFiles(dir, Path.GetFileName(path) + ".*"))
                {
                    if (file.EndsWith(".meta")) continue;
                    // Only shaders, 2D textures and ScriptableObjects load here; any other type
                    // gives null, unlike Unity, and a ScriptableObject comes back as a new
                    // instance with default fields, not the asset's saved values.
                    Object loaded = typeof(T) == typeof(Shader) ? Shader.FromFile(file)
                        : typeof(T) == typeof(Texture2D) ? Texture2D.FromFile(file)
                        : typeof(ScriptableObject).IsAssignableFrom(typeof(T)) ? ScriptableObject.CreateInstance(typeof(T))
                        : null;
                    if (loaded is T t) { t.name = Path.GetFileNameWithoutExtension(file); return t; }
                }
            }
            return null;
        }
    }

    /// <summary>The built-in primitives' meshes, at Unity's sizes.</summary>
    static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> Meshes = new Dictionary<PrimitiveType, Mesh>();
        static Material _default;
        internal static Material DefaultMaterial => _default ??= new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default-Material" };

        internal static Mesh Of(PrimitiveType type)
        {
            if (Meshes.TryGetValue(type, out var mesh)) return mesh;
            var v = new List<Vector3>();
            var t = new List<int>();
            switch (type)
            {
                // The cube shares its eight corners between faces, so its recalculated normals are
                // smoothed across edges, unlike Unity's cube, whose faces have separate vertices
                // and flat normals.
                case PrimitiveType.Cube: Box(v, t, 0.5f); break;
                case PrimitiveType.Plane: Flat(v, t, 5f, true); break;
                case PrimitiveType.Quad: Flat(v, t, 0.5f, false); break;
                case PrimitiveType.Cylinder: Lathe(v, t, new[] { (0f, -1f), (0.5f, -1f), (0.5f, 1f), (0f, 1f) }); break;
                case PrimitiveType.Sphere: Lathe(v, t, Arc(0f, 0.5f, 0f, 0f)); break;
                default: Lathe(v, t, Arc(0f, 0.5f, 0.5f, 0.5f)); break;
            }
            mesh = new Mesh { name = type.ToString() };
            mesh.SetVertices(v);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return Meshes[type] = mesh;
        }

        static void Box(List<Vector3> v, List<int> t, float h)
        {
            for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) == 0 ? -h : h, (i & 2) == 0 ? -h : h, (i & 4) == 0 ? -h : h));
            t.AddRange(new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 });
        }

        static void Flat(List<Vector3> v, List<int> t, float h, bool horizontal)
        {
            foreach (var (a, b) in new[] { (-h, -h), (h, -h), (-h, h), (h, h) })
                v.Add(horizontal ? new Vector3(a, 0f, b) : new Vector3(a, b, 0f));
            t.AddRange(horizontal ? new[] { 0, 2, 1, 1, 2, 3 } : new[] { 0, 1, 2, 1, 3, 2 });
        }

        // A hemisphere at each end (radius r), centred at -low and +high.
        static (float, float)[] Arc(float _, float r, float low, float high)
        {
            var profile = new List<(float, float)>();
            for (int i = 0; i <= 4; i++) { float a = -Mathf.PI / 2 + i * Mathf.PI / 8; profile.Add((r * Mathf.Cos(a), r * Mathf.Sin(a) - low)); }
            for (int i = 4; i <= 8; i++) { float a = -Mathf.PI / 2 + i * Mathf.PI / 8; profile.Add((r * Mathf.Cos(a), r * Mathf.Sin(a) + high)); }
            return profile.ToArray();
        }

        static void Lathe(List<Vector3> v, List<int> t, (float r, float y)[] profile)
        {
            const int Sides = 12;
            foreach (var (r, y) in profile)
                for (int s = 0; s < Sides; s++)
                {
                    float a = s * 2f * Mathf.PI / Sides;
                    v.Add(new Vector3(r * Mathf.Cos(a), y, r * Mathf.Sin(a)));
                }
            for (int p = 0; p + 1 < profile.Length; p++)
                for (int s = 0; s < Sides; s++)
                {
                    int a = p * Sides + s, b = p * Sides + (s + 1) % Sides, c = a + Sides, d = b + Sides;
                    t.AddRange(new[] { a, c, b, b, c, d });
                }
        }
    }
}
