using System.Linq;
using NorvoLor.LAM;
using NorvoLor.LAM.Constants;
using UnityEngine;

/// <summary>
/// A terrain scene for the LAM plugin, built in code as the editor would have laid it out: a
/// 100 x 10 x 100 terrain with rolling heights, LAMBatchedFoliage with a grass type (one renderer
/// per instance) and a bush type (one merged mesh per patch), and a main camera over one corner.
/// The tests build their terrains here too.
/// </summary>
public static class TerrainScene
{
    public const int DetailResolution = 64;

    public static Mesh Quad()
    {
        var quad = new Mesh { name = "quad" };
        quad.vertices = new[] { new Vector3(-.5f, 0, 0), new Vector3(.5f, 0, 0), new Vector3(.5f, 1, 0), new Vector3(-.5f, 1, 0) };
        quad.normals = Enumerable.Repeat(new Vector3(0, 0, -1), 4).ToArray();
        quad.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
        quad.SetIndices(new[] { 0, 1, 2, 0, 2, 3 }, MeshTopology.Triangles, 0);
        return quad;
    }

    /// <summary>A foliage type whose patch prefab (an asset, out of the scene) draws the given mesh.</summary>
    public static LAMFoliageDefinition Definition(string name, PatchType type, Mesh mesh = null, string shader = "LAM/Foliage/GrassWind")
    {
        var prefab = Engine.Prefab(new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer)));
        prefab.GetComponent<MeshFilter>().sharedMesh = mesh ?? Quad();
        prefab.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find(shader)) { name = name };
        var definition = ScriptableObject.CreateInstance<LAMFoliageDefinition>();
        definition.name = name;
        definition.PatchPrefab = prefab.GetComponent<MeshFilter>();
        definition.PatchType = type;
        definition.MaxPerPatch = 8;
        definition.CullDistance = 60f;
        definition.ShadowCullDistance = 20f;
        return definition;
    }

    public static Camera MainCamera(Vector3 position)
    {
        var camera = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" }.GetComponent<Camera>();
        camera.transform.position = position;
        return camera;
    }

    /// <summary>
    /// The terrain object is built inactive and woken once its components are set, as a loaded
    /// scene is; pass more components to add them before it wakes.
    /// </summary>
    public static LAMBatchedFoliage Build(params System.Type[] components)
    {
        var data = new TerrainData { heightmapResolution = 33, size = new Vector3(100, 10, 100) };
        var heights = new float[33, 33];
        for (int y = 0; y < 33; y++)
            for (int x = 0; x < 33; x++)
                heights[y, x] = 0.5f + 0.3f * Mathf.Sin(x / 5f) * Mathf.Cos(y / 7f);
        data.SetHeights(0, 0, heights);
        data.SetDetailResolution(DetailResolution, 8);

        MainCamera(new Vector3(10, 20, 10));
        var terrain = Scenes.Obj("Terrain", false);
        terrain.AddComponent<Terrain>().terrainData = data;
        var foliage = terrain.AddComponent<LAMBatchedFoliage>();
        foliage.PatchesResolution = 8;
        foliage.RandomSeed = 1234;
        foliage.GrassRebuildDistance = 20f;
        foliage.Types = new[]
        {
            new LAMBatchedFoliage.FoliageType { Definition = Definition("grass", PatchType.GrassPatch) },
            new LAMBatchedFoliage.FoliageType { Definition = Definition("bushes", PatchType.DynamicPatch) },
        };
        foreach (var component in components)
            terrain.AddComponent(component);
        terrain.SetActive(true);
        return foliage;
    }

    /// <summary>Paints every detail cell with each of the given foliage types.</summary>
    public static void PaintAll(LAMBatchedFoliage foliage, params int[] types)
    {
        for (int y = 0; y < DetailResolution; y++)
            for (int x = 0; x < DetailResolution; x++)
                foreach (int type in types)
                    foliage.SetTypeData(x, y, type, true);
    }

    /// <summary>How many patch objects of that type exist now.</summary>
    public static int Patches(LAMBatchedFoliage foliage, int type)
    {
        var holder = foliage.Types[type].PatchesHolder;
        return holder ? holder.PatchObjects.Count(p => p) : 0;
    }
}
