// Stand-in for UnityEngine's rendering objects (Unity can't be had here): renderers, meshes,
// materials, property blocks, shaders, textures and quality levels. Nothing is drawn; each object
// keeps what Unity would hand to the GPU, so the host can read it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] m_Materials = new Material[0];
        Dictionary<string, object> m_Block = new Dictionary<string, object>();

        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;

        /// <summary>The first material, shared with every renderer that uses it.</summary>
        public Material sharedMaterial
        {
            get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set
            {
                var m = m_Materials.Length > 0 ? (Material[])m_Materials.Clone() : new Material[1];
                m[0] = value;
                m_Materials = m;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])m_Materials.Clone(); }
            set { m_Materials = (Material[])value.Clone(); }
        }

        /// <summary>
        /// This renderer's own materials: the getter first replaces each material it does not own
        /// with a copy named "(Instance)", and the setter stores such copies of the given ones, as
        /// Unity's instantiating accessors do.
        /// </summary>
        public Material[] materials
        {
            get
            {
                m_Materials = m_Materials.Select(Own).ToArray();
                return (Material[])m_Materials.Clone();
            }
            set { m_Materials = value.Select(Own).ToArray(); }
        }

        Material Own(Material m)
        {
            return !m || m.m_Owner == this ? m : new Material(m) { name = m.name + " (Instance)", m_Owner = this };
        }

        /// <summary>Copies the block's values, which override the materials' for this renderer; null clears them.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            m_Block = properties == null ? new Dictionary<string, object>() : new Dictionary<string, object>(properties.m_Values);
        }

        /// <summary>Copies the values set by SetPropertyBlock into dest.</summary>
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.m_Values = new Dictionary<string, object>(m_Block); }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    /// <summary>
    /// Vertex channels and one index list (submesh 0). Arrays are copied in and out, as in Unity; a
    /// channel never set reads as an empty array.
    /// </summary>
    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        int[] m_Indices = new int[0];
        MeshTopology m_Topology = MeshTopology.Triangles;
        readonly Dictionary<string, Array> m_Channels = new Dictionary<string, Array>();

        public int vertexCount { get { return m_Vertices.Length; } }

        /// <summary>
        /// Fewer vertices than the indices reference are refused with an error, as in Unity; the
        /// other channels are cut or padded to the new count.
        /// </summary>
        public Vector3[] vertices
        {
            get { return (Vector3[])m_Vertices.Clone(); }
            set
            {
                if (m_Indices.Any(i => i >= value.Length))
                {
                    Debug.LogError("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array.");
                    return;
                }
                m_Vertices = (Vector3[])value.Clone();
                foreach (var key in m_Channels.Keys.ToList())
                {
                    var resized = Array.CreateInstance(m_Channels[key].GetType().GetElementType(), value.Length);
                    Array.Copy(m_Channels[key], resized, Math.Min(value.Length, m_Channels[key].Length));
                    m_Channels[key] = resized;
                }
            }
        }

        public Vector3[] normals { get { return Get<Vector3>(); } set { Set(value); } }
        public Vector4[] tangents { get { return Get<Vector4>(); } set { Set(value); } }
        public Vector2[] uv { get { return Get<Vector2>(); } set { Set(value); } }
        public Vector2[] uv2 { get { return Get<Vector2>(); } set { Set(value); } }
        public Vector2[] uv3 { get { return Get<Vector2>(); } set { Set(value); } }
        public Vector2[] uv4 { get { return Get<Vector2>(); } set { Set(value); } }
        public Color[] colors { get { return Get<Color>(); } set { Set(value); } }

        T[] Get<T>([CallerMemberName] string channel = null)
        {
            return m_Channels.TryGetValue(channel, out var a) ? (T[])a.Clone() : new T[0];
        }

        /// <summary>An empty array removes the channel; a length other than vertexCount is refused with an error, as in Unity.</summary>
        void Set(Array value, [CallerMemberName] string channel = null)
        {
            if (value == null || value.Length == 0)
                m_Channels.Remove(channel);
            else if (value.Length != vertexCount)
                Debug.LogError("Mesh." + channel + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            else
                m_Channels[channel] = (Array)value.Clone();
        }

        /// <summary>
        /// Sets submesh 0's indices. As in Unity, an index outside the vertices, or a count that
        /// does not fit the topology, logs an error and leaves the indices as they were.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh)
        {
            int per = topology == MeshTopology.Triangles ? 3 : topology == MeshTopology.Quads ? 4 : topology == MeshTopology.Lines ? 2 : 1;
            if (submesh != 0)
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
            else if (indices.Length % per != 0)
                Debug.LogError("Failed setting triangles. The number of supplied indices must be a multiple of " + per + ".");
            else if (indices.Any(i => i < 0 || i >= vertexCount))
                Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + indices.Length + ", VertexCount: " + vertexCount);
            else
            {
                m_Indices = (int[])indices.Clone();
                m_Topology = topology;
            }
        }

        public int[] GetIndices(int submesh) { return (int[])m_Indices.Clone(); }
        public MeshTopology GetTopology(int submesh) { return m_Topology; }
    }

    /// <summary>A shader and named values; a value never set reads as zero, clear or null.</summary>
    public class Material : Object
    {
        internal Renderer m_Owner;
        readonly Dictionary<string, object> m_Values;

        public Material(Shader shader)
        {
            this.shader = shader;
            m_Values = new Dictionary<string, object>();
        }

        /// <summary>A copy with the source's shader, name and values.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_Values = new Dictionary<string, object>(source.m_Values);
        }

        public Shader shader { get; set; }

        public void SetFloat(string name, float value) { m_Values[name] = value; }
        public float GetFloat(string name) { return MaterialPropertyBlock.Get<float>(m_Values, name); }
        public void SetColor(string name, Color value) { m_Values[name] = value; }
        public Color GetColor(string name) { return MaterialPropertyBlock.Get<Color>(m_Values, name); }
        public void SetTexture(string name, Texture value) { m_Values[name] = value; }
        public Texture GetTexture(string name) { return MaterialPropertyBlock.Get<Texture>(m_Values, name); }
    }

    /// <summary>Values for one renderer that override its materials' without changing them.</summary>
    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<string, object> m_Values = new Dictionary<string, object>();

        public void SetVector(string name, Vector4 value) { m_Values[name] = value; }
        public Vector4 GetVector(string name) { return Get<Vector4>(m_Values, name); }
        public void SetTexture(string name, Texture value) { m_Values[name] = value; }
        public Texture GetTexture(string name) { return Get<Texture>(m_Values, name); }

        internal static T Get<T>(Dictionary<string, object> values, string name)
        {
            return values.TryGetValue(name, out var v) && v is T t ? t : default(T);
        }
    }

    /// <summary>
    /// Shaders are engine resources: Find makes one per name on first use and returns that one
    /// after. Global values and keywords are kept for the host to read.
    /// </summary>
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, object> s_Globals = new Dictionary<string, object>();
        static readonly HashSet<string> s_Keywords = new HashSet<string>();

        Shader() { }

        public static Shader Find(string name)
        {
            if (!s_Shaders.TryGetValue(name, out var shader))
                s_Shaders[name] = shader = new Shader { name = name };
            return shader;
        }

        public static void SetGlobalFloat(string name, float value) { s_Globals[name] = value; }
        public static float GetGlobalFloat(string name) { return MaterialPropertyBlock.Get<float>(s_Globals, name); }
        public static void SetGlobalVector(string name, Vector4 value) { s_Globals[name] = value; }
        public static Vector4 GetGlobalVector(string name) { return MaterialPropertyBlock.Get<Vector4>(s_Globals, name); }
        public static void SetGlobalTexture(string name, Texture value) { s_Globals[name] = value; }
        public static Texture GetGlobalTexture(string name) { return MaterialPropertyBlock.Get<Texture>(s_Globals, name); }

        public static void EnableKeyword(string keyword) { s_Keywords.Add(keyword); }
        public static void DisableKeyword(string keyword) { s_Keywords.Remove(keyword); }
        public static bool IsKeywordEnabled(string keyword) { return s_Keywords.Contains(keyword); }

        internal static void Reset()
        {
            s_Globals.Clear();
            s_Keywords.Clear();
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    /// <summary>
    /// An RGBA32 texture, Unity's default: pixels are kept as bytes, so they read back rounded to
    /// 1/255. Rows run from the bottom; coordinates outside wrap around (the default repeat mode).
    /// </summary>
    public class Texture2D : Texture
    {
        static Texture2D s_White;
        Color32[] m_Pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            m_Pixels = new Color32[width * height];
        }

        /// <summary>A 4x4 opaque white texture, as Unity's.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_White == null)
                {
                    s_White = new Texture2D(4, 4) { name = "UnityWhite" };
                    s_White.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
                }
                return s_White;
            }
        }

        int Index(int x, int y) { return ((y % height + height) % height) * width + (x % width + width) % width; }

        public Color GetPixel(int x, int y) { return m_Pixels[Index(x, y)]; }
        public void SetPixel(int x, int y, Color color) { m_Pixels[Index(x, y)] = color; }
        public Color[] GetPixels() { return m_Pixels.Select(p => (Color)p).ToArray(); }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length < m_Pixels.Length)
                throw new ArgumentException("Array size must be at least width*height");
            m_Pixels = colors.Take(m_Pixels.Length).Select(c => (Color32)c).ToArray();
        }

        /// <summary>Blends the four pixels around (u, v), with pixel centres at (i + 0.5) / size, wrapping.</summary>
        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * width - 0.5f, y = v * height - 0.5f;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            return Color.Lerp(Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), x - x0),
                Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), x - x0), y - y0);
        }

        /// <summary>Uploads the pixels to the GPU in Unity; here they are read as set.</summary>
        public void Apply() { }
    }

    public static class QualitySettings
    {
        // Unity's default project has six levels, Very Low to Ultra; desktop players start on Ultra.
        const int k_Levels = 6;
        static int s_Level = k_Levels - 1;

        public static int GetQualityLevel() { return s_Level; }

        /// <summary>Clamped to the levels there are.</summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) { s_Level = Mathf.Clamp(index, 0, k_Levels - 1); }

        internal static void Reset() { s_Level = k_Levels - 1; }
    }
}
