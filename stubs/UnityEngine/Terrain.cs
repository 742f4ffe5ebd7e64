// Stand-in for UnityEngine's terrain (Unity can't be had here): the Terrain component and the
// TerrainData it shows, holding heights, detail layers, trees and splat weights as Unity does, with
// Unity's sampling (bilinear heights, normals from the height slopes). Nothing is rendered.
using System;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public sealed class Terrain : Behaviour
    {
        public enum MaterialType { BuiltInStandard, BuiltInLegacyDiffuse, BuiltInLegacySpecular, Custom }

        public TerrainData terrainData { get; set; }

        /// <summary>With Custom, the terrain renders with materialTemplate.</summary>
        public MaterialType materialType { get; set; }
        public Material materialTemplate { get; set; }

        /// <summary>Hands changes to the renderer in Unity; nothing is rendered here.</summary>
        public void Flush() { }
    }

    /// <summary>
    /// Maps are indexed [y, x] (and [y, x, layer] for splat weights), x along size.x and y along
    /// size.z. Arrays and prototypes read from it are copies, as in Unity; a region outside a map
    /// throws ArgumentException. A new one is 1000 x 600 x 1000 with no detail cells.
    /// </summary>
    public sealed class TerrainData : Object
    {
        static readonly MethodInfo s_Clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        float[,] m_Heights = new float[33, 33];
        int[][,] m_Details = new int[0][,];
        float[,,] m_Alphamaps = new float[16, 16, 0];
        Texture2D[] m_AlphaTextures = new Texture2D[0];
        DetailPrototype[] m_DetailPrototypes = new DetailPrototype[0];
        TreePrototype[] m_TreePrototypes = new TreePrototype[0];
        TreeInstance[] m_Trees = new TreeInstance[0];
        SplatPrototype[] m_Splats = new SplatPrototype[0];

        public Vector3 size { get; set; } = new Vector3(1000, 600, 1000);

        /// <summary>Samples per side, rounded to 2^n + 1 within 33..4097 as Unity does; setting it clears the heights.</summary>
        public int heightmapResolution
        {
            get { return m_Heights.GetLength(0); }
            set
            {
                int r = Mathf.Clamp(PowerOfTwo(value - 1) + 1, 33, 4097);
                m_Heights = new float[r, r];
            }
        }

        /// <summary>Heights as fractions (0..1) of size.y.</summary>
        public float[,] GetHeights(int xBase, int yBase, int width, int height) { return Read(m_Heights, xBase, yBase, width, height); }

        /// <summary>Values are clamped to 0..1.</summary>
        public void SetHeights(int xBase, int yBase, float[,] heights) { Write(m_Heights, xBase, yBase, heights, Mathf.Clamp01); }

        /// <summary>The height in world units at (x, y) in 0..1 terrain space, blended from the four nearest samples.</summary>
        public float GetInterpolatedHeight(float x, float y) { return Blend(x, y, (i, j) => m_Heights[j, i], Mathf.Lerp) * size.y; }

        /// <summary>The normals of the four nearest samples (each from the height slopes around it), blended and normalized.</summary>
        public Vector3 GetInterpolatedNormal(float x, float y) { return Blend(x, y, SampleNormal, Vector3.Lerp).normalized; }

        T Blend<T>(float x, float y, Func<int, int, T> sample, Func<T, T, float, T> lerp)
        {
            int last = heightmapResolution - 1;
            float fx = Mathf.Clamp01(x) * last, fy = Mathf.Clamp01(y) * last;
            int x0 = Math.Min((int)fx, last - 1), y0 = Math.Min((int)fy, last - 1);
            return lerp(lerp(sample(x0, y0), sample(x0 + 1, y0), fx - x0), lerp(sample(x0, y0 + 1), sample(x0 + 1, y0 + 1), fx - x0), fy - y0);
        }

        Vector3 SampleNormal(int x, int y)
        {
            int last = heightmapResolution - 1;
            int xa = Math.Max(x - 1, 0), xb = Math.Min(x + 1, last), ya = Math.Max(y - 1, 0), yb = Math.Min(y + 1, last);
            float dx = (m_Heights[y, xb] - m_Heights[y, xa]) * size.y / ((xb - xa) * size.x / last);
            float dz = (m_Heights[yb, x] - m_Heights[ya, x]) * size.y / ((yb - ya) * size.z / last);
            return new Vector3(-dx, 1f, -dz).normalized;
        }

        /// <summary>Detail cells per side; detailWidth and detailHeight are both this.</summary>
        public int detailResolution { get; private set; }
        public int detailWidth { get { return detailResolution; } }
        public int detailHeight { get { return detailResolution; } }

        /// <summary>Clamped to 0..4048; clears every detail layer. resolutionPerPatch only groups rendering in Unity.</summary>
        public void SetDetailResolution(int detailResolution, int resolutionPerPatch)
        {
            this.detailResolution = Mathf.Clamp(detailResolution, 0, 4048);
            m_Details = m_Details.Select(d => new int[this.detailResolution, this.detailResolution]).ToArray();
        }

        /// <summary>One detail layer per prototype; layers past the old count start empty.</summary>
        public DetailPrototype[] detailPrototypes
        {
            get { return Copy(m_DetailPrototypes); }
            set
            {
                m_DetailPrototypes = Copy(value);
                m_Details = Enumerable.Range(0, value.Length)
                    .Select(i => i < m_Details.Length ? m_Details[i] : new int[detailResolution, detailResolution]).ToArray();
            }
        }

        public int[,] GetDetailLayer(int xBase, int yBase, int width, int height, int layer) { return Read(DetailLayer(layer), xBase, yBase, width, height); }

        /// <summary>Counts are clamped to 0..255, as Unity keeps them in bytes.</summary>
        public void SetDetailLayer(int xBase, int yBase, int layer, int[,] details)
        {
            Write(DetailLayer(layer), xBase, yBase, details, d => Mathf.Clamp(d, 0, 255));
        }

        int[,] DetailLayer(int layer)
        {
            if (layer < 0 || layer >= m_Details.Length)
                throw new ArgumentException("Invalid detail layer index: " + layer);
            return m_Details[layer];
        }

        public TreePrototype[] treePrototypes
        {
            get { return Copy(m_TreePrototypes); }
            set { m_TreePrototypes = Copy(value); }
        }

        public TreeInstance[] treeInstances
        {
            get { return (TreeInstance[])m_Trees.Clone(); }
            set { m_Trees = (TreeInstance[])value.Clone(); }
        }

        /// <summary>Reloads the prototypes' prefabs for rendering in Unity; nothing to reload here.</summary>
        public void RefreshPrototypes() { }

        /// <summary>Weight cells per side: a power of two within 16..2048, as Unity rounds it; setting it puts all weight back on layer 0.</summary>
        public int alphamapResolution
        {
            get { return m_Alphamaps.GetLength(0); }
            set { m_Alphamaps = NewAlphamaps(Mathf.Clamp(PowerOfTwo(value), 16, 2048), alphamapLayers); }
        }

        public int alphamapWidth { get { return alphamapResolution; } }
        public int alphamapHeight { get { return alphamapResolution; } }

        /// <summary>One weight layer per splat prototype.</summary>
        public int alphamapLayers { get { return m_Alphamaps.GetLength(2); } }

        public float[,,] GetAlphamaps(int x, int y, int width, int height)
        {
            Check(m_Alphamaps, x, y, width, height);
            var map = new float[height, width, alphamapLayers];
            for (int j = 0; j < height; j++)
                for (int i = 0; i < width; i++)
                    for (int l = 0; l < alphamapLayers; l++)
                        map[j, i, l] = m_Alphamaps[y + j, x + i, l];
            return map;
        }

        public void SetAlphamaps(int x, int y, float[,,] map)
        {
            if (map.GetLength(2) != alphamapLayers)
                throw new ArgumentException("Float array size wrong (layers should be " + alphamapLayers + ")");
            Check(m_Alphamaps, x, y, map.GetLength(1), map.GetLength(0));
            for (int j = 0; j < map.GetLength(0); j++)
                for (int i = 0; i < map.GetLength(1); i++)
                    for (int l = 0; l < alphamapLayers; l++)
                        m_Alphamaps[y + j, x + i, l] = map[j, i, l];
        }

        /// <summary>The weights as RGBA textures, layers 4n..4n+3 in texture n; the same textures each time, refilled.</summary>
        public Texture2D[] alphamapTextures
        {
            get
            {
                int res = alphamapResolution;
                m_AlphaTextures = Enumerable.Range(0, (alphamapLayers + 3) / 4).Select(n => n < m_AlphaTextures.Length && m_AlphaTextures[n].width == res
                    ? m_AlphaTextures[n] : new Texture2D(res, res) { name = "SplatAlpha " + n }).ToArray();
                for (int n = 0; n < m_AlphaTextures.Length; n++)
                    for (int y = 0; y < res; y++)
                        for (int x = 0; x < res; x++)
                        {
                            var c = new Color(0, 0, 0, 0);
                            for (int k = 0; k < 4 && n * 4 + k < alphamapLayers; k++)
                                c[k] = m_Alphamaps[y, x, n * 4 + k];
                            m_AlphaTextures[n].SetPixel(x, y, c);
                        }
                return (Texture2D[])m_AlphaTextures.Clone();
            }
        }

        /// <summary>
        /// Setting them sets alphamapLayers: kept layers keep their weights and added ones start at
        /// 0, except on a terrain that had none, where layer 0 gets all the weight.
        /// </summary>
        public SplatPrototype[] splatPrototypes
        {
            get { return Copy(m_Splats); }
            set
            {
                m_Splats = Copy(value);
                var old = m_Alphamaps;
                m_Alphamaps = NewAlphamaps(alphamapResolution, value.Length);
                for (int y = 0; y < alphamapResolution; y++)
                    for (int x = 0; x < alphamapResolution; x++)
                        for (int l = 0; l < Math.Min(value.Length, old.GetLength(2)); l++)
                            m_Alphamaps[y, x, l] = old[y, x, l];
            }
        }

        static float[,,] NewAlphamaps(int resolution, int layers)
        {
            var map = new float[resolution, resolution, layers];
            for (int y = 0; y < resolution && layers > 0; y++)
                for (int x = 0; x < resolution; x++)
                    map[y, x, 0] = 1f;
            return map;
        }

        static int PowerOfTwo(int value)
        {
            int p = 1;
            while (p * 2 <= value)
                p *= 2;
            return value - p < p * 2 - value ? p : p * 2;
        }

        static T[] Copy<T>(T[] items) where T : class
        {
            return items.Select(p => p == null ? null : (T)s_Clone.Invoke(p, null)).ToArray();
        }

        static void Check(Array map, int xBase, int yBase, int width, int height)
        {
            if (xBase < 0 || yBase < 0 || width < 0 || height < 0 || xBase + width > map.GetLength(1) || yBase + height > map.GetLength(0))
                throw new ArgumentException("Trying to access out-of-bounds terrain data");
        }

        static T[,] Read<T>(T[,] map, int xBase, int yBase, int width, int height)
        {
            Check(map, xBase, yBase, width, height);
            var values = new T[height, width];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    values[y, x] = map[yBase + y, xBase + x];
            return values;
        }

        static void Write<T>(T[,] map, int xBase, int yBase, T[,] values, Func<T, T> clamp)
        {
            Check(map, xBase, yBase, values.GetLength(1), values.GetLength(0));
            for (int y = 0; y < values.GetLength(0); y++)
                for (int x = 0; x < values.GetLength(1); x++)
                    map[yBase + y, xBase + x] = clamp(values[y, x]);
        }
    }

    public class DetailPrototype
    {
        public GameObject prototype;
        public Texture2D prototypeTexture;
    }

    public class TreePrototype
    {
        public GameObject prefab;
    }

    /// <summary>position is in 0..1 terrain space (y a fraction of size.y); rotation is in radians.</summary>
    public struct TreeInstance
    {
        public Vector3 position;
        public float widthScale, heightScale, rotation;
        public Color32 color, lightmapColor;
        public int prototypeIndex;
    }

    public class SplatPrototype
    {
        public Texture2D texture;
        public Texture2D normalMap;
        public Vector2 tileSize = new Vector2(15, 15);
        public Vector2 tileOffset;
        public Color specular;
        public float metallic, smoothness;
    }
}
