/*
 * Runs the batched foliage through engine frames, synchronous updates and update routines, then
 * checks which patch objects exist for each type and what they hold. Built reads a type's patch
 * array, and Cells builds the expected indices for an inclusive rectangle of patch coordinates.
 * Both come out in ascending order, so the arrays compare directly. SlowWarnings lets a test make
 * one patch use up the whole frame budget, which exposes how building is spread over frames. The
 * remaining helpers reach into a patch's mesh, its grass renderers, or the PatchCulling list that
 * the grass holder keeps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using NorvoLor.LAM;
using NorvoLor.LAM.Constants;
using UnityEngine;
using Xunit;
using static UnityEngine.Rendering.ShadowCastingMode;

/// <summary>
/// The LAM plugin's foliage on the example's terrain: 8 x 8 patches of 12.5 units,
/// 8 x 8 detail cells each, patch index x * 8 + y; type 0 grass, type 1 bushes; camera over patch (0, 0).
/// </summary>
public class FoliageTests : EngineTest
{
    /// <summary>
    /// UV rect over the whole terrain, so an update with it covers all 64 patches.
    /// </summary>
    static readonly Rect Whole = new Rect(0, 0, 1, 1);
    // uv rects of patch (4, 4) = index 36, and of patches (0, 0) and (0, 1)
    static readonly Rect P36 = new Rect(.5f, .5f, .1f, .1f), P0And1 = new Rect(0, 0, .1f, .2f);

    /// <summary>
    /// Uses Unity's object truth test, so a destroyed patch counts as absent. A type whose holder
    /// does not exist yet gives an empty array instead of failing, which lets tests check a type
    /// that has not started building.
    /// </summary>
    static int[] Built(LAMBatchedFoliage f, int type)
    {
        var h = f.Types[type].PatchesHolder;
        return h ? Enumerable.Range(0, 64).Where(i => h.PatchObjects[i]).ToArray() : new int[0];
    }

    /// <summary>
    /// Bounds are inclusive, and x runs in the outer loop. For example, Cells(0, 2, 0, 2) gives 0,
    /// 1, 2, 8, 9, 10, 16, 17, 18: the nine patches around (0, 0), in the same ascending order that
    /// Built returns.
    /// </summary>
    static int[] Cells(int x0, int x1, int y0, int y1)
    {
        return (from x in Enumerable.Range(x0, x1 - x0 + 1) from y in Enumerable.Range(y0, y1 - y0 + 1) select x * 8 + y).ToArray();
    }

    /// <summary>
    /// Indexes the patch array directly, so callers use it only where the patch is expected to
    /// exist.
    /// </summary>
    static GameObject Patch(LAMBatchedFoliage f, int type, int i) { return f.Types[type].PatchesHolder.PatchObjects[i]; }
    /// <summary>
    /// Always reads type 1, whose patch carries one MeshFilter holding the merged mesh of all its
    /// instances.
    /// </summary>
    static Mesh MeshOf(LAMBatchedFoliage f, int i) { return Patch(f, 1, i).GetComponent<MeshFilter>().sharedMesh; }
    /// <summary>
    /// A grass patch keeps one renderer per instance in its PatchCulling component.
    /// </summary>
    static MeshRenderer[] Grass(LAMBatchedFoliage f, int i) { return Patch(f, 0, i).GetComponent<PatchCulling>().DetailPatches; }
    /// <summary>
    /// The culling components registered with the grass holder; tests compare this list with the
    /// grass patches actually built.
    /// </summary>
    static List<PatchCulling> Registered(LAMBatchedFoliage f) { return f.Types[0].PatchesHolder.LAMPatches; }

    /// <summary>
    /// Only the vertex count matters here. With 9000 vertices a few instances overflow 16-bit
    /// indices, and that triggers the MaxPerPatch warning.
    /// </summary>
    static Mesh Heavy()
    {
        var mesh = new Mesh { vertices = new Vector3[9000] };
        mesh.SetIndices(new[] { 0, 1, 2 }, MeshTopology.Triangles, 0);
        return mesh;
    }

    /// <summary>
    /// Each "MaxPerPatch too high" warning (logged as a patch of a 9000-vertex type starts) takes
    /// longer than the frame budget, so that patch spends the budget.
    /// </summary>
    static void SlowWarnings(LAMBatchedFoliage f, int type)
    {
        f.Types[type].Definition.PatchPrefab.sharedMesh = Heavy();
        // The 25 ms sleep below is longer than this budget of 20, so the patch that logs the
        // warning always runs past it.
        f.RuntimeFrameBudget = 20f;
        // The handler matches on the message text, so every MaxPerPatch warning stalls, not only
        // the first one.
        Application.logMessageReceived += (text, stack, log) => { if (text.Contains("MaxPerPatch")) System.Threading.Thread.Sleep(25); };
    }

    /// <summary>A point on the ground over patch (4, 4), give or take the half-cell jitter.</summary>
    static void OnPatch36(LAMBatchedFoliage f, Vector3 p)
    {
        // Patch (4, 4) spans 50 to 62.5 on each axis. Half of a 1.5625-unit cell is about 0.78, so
        // jittered points fall between about 49.2 and 63.3, which these bounds allow.
        Assert.InRange(p.x, 49f, 63.5f);
        Assert.InRange(p.z, 49f, 63.5f);
        // Dividing by 100, the terrain's width of 8 x 12.5, turns world x and z into UV
        // coordinates. The point must sit within 0.01 of the ground height there.
        Assert.InRange(p.y - f.UvToTerrain(new Vector2(p.x / 100, p.z / 100)).y, -.01f, .01f);
    }

    static void Drawn(LAMBatchedFoliage f, int patch, bool shown, UnityEngine.Rendering.ShadowCastingMode shadows)
    {
        // Comparing the visibility and shadow mode as one tuple makes a failure report both
        // values.
        Assert.All(Grass(f, patch), r => Assert.Equal((shown, shadows), (r.enabled, r.shadowCastingMode)));
    }

    [Fact]
    public void FoliageIsBuiltAroundTheCameraAndDroppedBehindIt()
    {
        var f = TerrainScene.Build();
        TerrainScene.PaintAll(f, 0, 1);
        Engine.Run(.5f);

        // Grass reaches 20 units (two rings around the camera's patch), bushes 40 (four rings).
        Assert.Equal(Cells(0, 2, 0, 2), Built(f, 0));
        Assert.Equal(Cells(0, 4, 0, 4), Built(f, 1));
        // Both sides are sorted by name, so registration order does not matter. Only the set of
        // built and registered grass patches has to match.
        Assert.Equal(Built(f, 0).Select(i => Patch(f, 0, i).GetComponent<PatchCulling>()).OrderBy(p => p.name), Registered(f).OrderBy(p => p.name));
        Assert.All(Built(f, 0), i => Assert.Equal(8, Grass(f, i).Length));
        // Eight bush instances per patch, each adding the four vertices of the quad mesh.
        Assert.All(Built(f, 1), i => Assert.Equal(8 * 4, MeshOf(f, i).vertexCount));

        // References are taken before the move. Unity's overloaded == later reports destroyed
        // patches as null.
        var left = Built(f, 0).Select(i => Patch(f, 0, i)).ToList();
        // 90 / 12.5 = 7.2, so the camera now sits over patch (7, 7), and the two grass rings are
        // clipped at the terrain edge to 5..7.
        Camera.main.transform.position = new Vector3(90, 20, 90);
        Engine.Run(1f);
        Assert.Equal(Cells(5, 7, 5, 7), Built(f, 0));
        // The outermost ring in range is built, and removal keeps it: (3, 3) stays.
        Assert.Equal(Cells(3, 7, 3, 7), Built(f, 1));
        Assert.All(left, p => Assert.True(p == null));
        // Only live components are counted, so this holds whether or not destroyed ones are still
        // listed.
        Assert.Equal(9, Registered(f).Count(p => p));

        Camera.main.transform.position = new Vector3(10, 20, 10);
        Engine.Run(1f);
        Assert.Equal(Cells(0, 2, 0, 2), Built(f, 0));
        // Here the whole list is counted, so after the return only the nine live registrations
        // remain.
        Assert.Equal(9, Registered(f).Count);
    }

    [Fact]
    public void BuildingStopsWhenTheFrameBudgetIsSpentAndGoesOnNextFrame()
    {
        var f = TerrainScene.Build();
        SlowWarnings(f, 0);
        TerrainScene.PaintAll(f, 0, 1);

        // Each frame's patch overruns the budget, but one patch is still started in the first
        // frame.
        Engine.Frame();
        Assert.Equal(new[] { 0 }, Built(f, 0));
        // The patch object exists but has no culling component yet, so a single grass patch is
        // finished over more than one frame.
        Assert.Null(Patch(f, 0, 0).GetComponent<PatchCulling>());
        for (int done = 1; done <= 3; done++)
        {
            // Each frame adds one more registration. Bushes have no holder during these frames, so
            // grass is built before type 1 is started.
            Engine.Frame();
            Assert.Equal(done, Registered(f).Count);
            Assert.Null(f.Types[1].PatchesHolder);
        }
        // With the warnings behind it, the rest finishes within 0.2 s: all nine grass patches and
        // the four bush rings.
        Engine.Run(.2f);
        Assert.Equal(9, Registered(f).Count);
        Assert.Equal(Cells(0, 4, 0, 4), Built(f, 1));
    }

    [Fact]
    public void ABudgetUnderAMillisecondBuildsOnePatchAFrame()
    {
        var f = TerrainScene.Build();
        // Even a budget this small still lets one patch be built per frame instead of stalling.
        f.RuntimeFrameBudget = .001f;
        TerrainScene.PaintAll(f, 0, 1);
        Engine.Frame();
        Assert.Equal(new[] { 0 }, Built(f, 0));
        Assert.Null(f.Types[1].PatchesHolder);
        Engine.Frame();
        Assert.Equal(2, Built(f, 0).Length);
    }

    [Fact]
    public void UpdateTypesSyncRebuildsTheMaskedTypesInTheRect()
    {
        var f = TerrainScene.Build();
        TerrainScene.PaintAll(f, 0, 1);
        // Rounded outward: 0.5 to 0.7 covers patches 4 and 5 on each axis.
        f.UpdateTypesSync(3, new Rect(.5f, .5f, .2f, .2f), PatchType.All);
        Assert.Equal(Cells(4, 5, 4, 5), Built(f, 0));
        Assert.Equal(Cells(4, 5, 4, 5), Built(f, 1));

        // Kept so the test can show that a rect update of patch 36 leaves patch 37's mesh object
        // untouched.
        var other = MeshOf(f, 37);
        // Patch (4, 4) owns cells 32..39 on each axis. The zero grid clears its bush cells, then
        // two cells are marked again, so its mesh holds 2 x 4 vertices.
        f.SetTypeDataRect(32, 32, 1, new int[8, 8]);
        f.SetTypeData(33, 34, 1, true);
        f.SetTypeData(38, 39, 1, true);
        f.UpdateTypesSync(2, P36);
        Assert.Equal(2 * 4, MeshOf(f, 36).vertexCount);
        Assert.Same(other, MeshOf(f, 37));

        // With every bush cell of patch 36 cleared, the rebuild removes that patch. Skip(1) drops
        // 36, the first of 36, 37, 44 and 45, while grass stays as it was.
        f.SetTypeDataRect(32, 32, 1, new int[8, 8]);
        f.UpdateTypesSync(2, P36);
        Assert.Equal(Cells(4, 5, 4, 5).Skip(1), Built(f, 1));
        Assert.Equal(Cells(4, 5, 4, 5), Built(f, 0));

        // A rebuilt grass patch holds only its new instances, and is registered once.
        var old = Registered(f).Single(p => p.gameObject == Patch(f, 0, 36));
        f.UpdateTypesSync(1, P36, PatchType.GrassPatch);
        // Eight children means the old instances were removed and not left beside the new ones.
        Assert.Equal(8, Patch(f, 0, 36).transform.childCount);
        // Skip(1) drops the first renderer returned, the one not listed in DetailPatches, so only
        // the instance renderers are compared.
        Assert.Equal(Grass(f, 36), Patch(f, 0, 36).GetComponentsInChildren<MeshRenderer>().Skip(1));
        Assert.Single(Patch(f, 0, 36).GetComponents<PatchCulling>());
        Assert.DoesNotContain(old, Registered(f));
        // The four grass patches built earlier keep exactly one registration each.
        Assert.Equal(4, Registered(f).Count);
    }

    [Fact]
    public void UpdateTypesRoutineYieldsRisingProgressAndStopsForANewerUpdate()
    {
        var f = TerrainScene.Build();
        // Only bushes are painted, and the routines use mask 2 for them.
        TerrainScene.PaintAll(f, 1);
        var first = f.UpdateTypesRoutine(2, Whole);
        Assert.True(first.MoveNext() && first.MoveNext());

        // Starting a second routine over the same rect ends the first one: its next MoveNext
        // returns false and a warning is logged.
        var second = f.UpdateTypesRoutine(2, Whole);
        Assert.True(second.MoveNext());
        Assert.False(first.MoveNext());
        Assert.Contains(Log, l => l.Type == LogType.Warning && l.Text.Contains("Cancelling previous update"));

        // The first value is taken after the first MoveNext. Distinct is applied because a value
        // can repeat across several yields. The expected values are i / 64 for 0..63 and never
        // reach 1.
        var progress = new List<float> { (float)second.Current };
        while (second.MoveNext())
            progress.Add((float)second.Current);
        Assert.Equal(Enumerable.Range(0, 64).Select(i => i / 64f), progress.Distinct());
        Assert.Equal(64, Built(f, 1).Length);
    }

    [Fact]
    public void ANewerUpdateCancelsARoutineThatHasJustPassedItsLastType()
    {
        var f = TerrainScene.Build();
        // Patch 36 has no bushes, so the routine's first slice spends its budget on the warning
        // and ends after the last type, before the job is complete.
        SlowWarnings(f, 1);
        var first = f.UpdateTypesRoutine(2, P36);
        Assert.True(first.MoveNext());

        // The synchronous update supersedes the routine that is partway through its job.
        f.UpdateTypesSync(2, P36);

        Assert.False(first.MoveNext());
        // Nothing was painted in this test, so no bush patch exists after either update.
        Assert.Empty(Built(f, 1));
    }

    [Fact]
    public void RuntimeBuildingWaitsForARunningUpdate()
    {
        var f = TerrainScene.Build();
        TerrainScene.PaintAll(f, 0, 1);
        Engine.Frame();
        // Grass is dropped after one frame, so any grass patch seen later must have been rebuilt.
        f.ClearType(0);
        var update = f.UpdateTypesRoutine(2, P36);
        update.MoveNext();
        // While the routine is still unfinished, 0.2 s of frames rebuild no grass.
        Engine.Run(.2f);
        Assert.Empty(Built(f, 0));

        while (update.MoveNext()) { }
        // Once the routine is drained, a single frame at the default budget rebuilds all nine
        // grass patches.
        Engine.Frame();
        Assert.Equal(Cells(0, 2, 0, 2), Built(f, 0));
    }

    [Fact]
    public void StaticPatchesAreBuiltOnRequestAndOnlyDestroyAllRemovesThem()
    {
        var f = TerrainScene.Build();
        f.Types[1].Definition.PatchType = PatchType.StaticPatch;
        TerrainScene.PaintAll(f, 0, 1);
        Engine.Run(.2f);
        // Runtime building never creates static patches on its own.
        Assert.Empty(Built(f, 1));

        f.UpdateTypesSync(2, Whole, PatchType.StaticPatch);
        Camera.main.transform.position = new Vector3(90, 20, 90);
        Engine.Run(.5f);
        // After a plain RunDestroy all 64 static patches remain and no grass patch is left.
        f.RunDestroy();
        Assert.Equal(64, Built(f, 1).Length);
        Assert.Empty(Built(f, 0));

        f.RunDestroy(destroyAll: true);
        Assert.Empty(Built(f, 1));
        // After destroyAll the grass stays unbuilt through the following frames. Only another
        // plain RunDestroy lets runtime building bring back the grass around the camera at (7, 7).
        Engine.Run(.2f);
        Assert.Empty(Built(f, 0));
        f.RunDestroy();
        Engine.Run(.2f);
        Assert.Equal(Cells(5, 7, 5, 7), Built(f, 0));
    }

    [Fact]
    public void PatchesHoldOneMergedMeshOrOneRendererPerGrassInstance()
    {
        var f = TerrainScene.Build();
        var turn = Quaternion.Euler(0, 90, 0);
        // With no turn toward the terrain normal, each bush carries only the 90-degree rotation
        // held in turn.
        f.Types[1].Definition.RotateToNormal = 0f;
        f.Types[1].Definition.AdditionalRotation = new Vector3(0, 90, 0);
        TerrainScene.PaintAll(f, 0, 1);
        f.UpdateTypesSync(3, P36, PatchType.All);

        var quad = f.Types[1].Mesh;
        var mesh = MeshOf(f, 36);
        Vector3[] v = mesh.vertices, q = quad.vertices;
        Assert.Equal(32, v.Length);
        // Instance k owns vertices 4k..4k+3. Its offset at is found from its first vertex, and the
        // other three must equal that offset plus the turned quad vertices.
        for (int k = 0; k < 8; k++)
        {
            var at = v[4 * k] - turn * q[0];
            for (int i = 1; i < 4; i++)
                Assert.True((at + turn * q[i] - v[4 * k + i]).magnitude < 1e-4f);
            // The offset is relative to the patch object, so adding the patch position gives a
            // world point that must lie on patch 36's ground.
            OnPatch36(f, Patch(f, 1, 36).transform.position + at);
            // Each instance's six indices are the quad's own indices shifted by 4k.
            Assert.Equal(quad.GetIndices(0).Select(i => i + 4 * k), mesh.GetIndices(0).Skip(6 * k).Take(6));
        }
        Assert.All(mesh.normals, n => Assert.True((n - turn * new Vector3(0, 0, -1)).magnitude < 1e-4f));

        var grass = Grass(f, 36);
        Assert.Equal(8, grass.Length);
        Assert.Equal(grass, Patch(f, 0, 36).GetComponentsInChildren<MeshRenderer>().Skip(1));
        Assert.All(grass, r =>
        {
            // Every grass renderer shares the type's mesh instead of holding a copy.
            Assert.Same(f.Types[0].Mesh, r.GetComponent<MeshFilter>().sharedMesh);
            Assert.Same(Shader.Find("LAM/Foliage/GrassWind"), r.sharedMaterial.shader);
            OnPatch36(f, r.transform.position);
        });
        Assert.Contains(Patch(f, 0, 36).GetComponent<PatchCulling>(), Registered(f));

        // Under a non-uniform scale the tangents stay in the surface, square to the normals.
        var builder = new MeshBuilder();
        var tangled = TerrainScene.Quad();
        tangled.tangents = Enumerable.Repeat(new Vector4(1, 0, 0, 1), 4).ToArray();
        builder.Reset(tangled);
        // The matrix product rotates by 45 degrees first and then stretches x by 3. That skews the
        // angle between directions in the surface, so tangents transformed like positions would no
        // longer be square to the normals.
        builder.AddMeshInstance(Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(3, 1, 1)) * Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0, 45, 0), Vector3.one), Color.white);
        var skewed = builder.CreateMesh();
        Assert.All(Enumerable.Range(0, 4), i => Assert.InRange(Vector3.Dot(skewed.normals[i], skewed.tangents[i]), -1e-4f, 1e-4f));
    }

    [Fact]
    public async Task InstancePrefabsGoUnderThePatchNamedByTheirCell()
    {
        var f = TerrainScene.Build();
        // One frame runs before the prefab is set and the cells are painted.
        Engine.Frame();
        f.Types[1].Definition.InstancePrefab = Engine.Prefab(new GameObject("stone"));
        TerrainScene.PaintAll(f, 1);
        f.UpdateTypesSync(2, P36);

        var stones = Patch(f, 1, 36).transform.Cast<Transform>().ToList();
        // Each stone is named by its cell, so the eight names all differ.
        Assert.Equal(8, stones.Select(s => s.name).Distinct().Count());
        Assert.All(stones, s =>
        {
            // Matches names such as stone(Clone)(35 37). Both numbers must lie in patch (4, 4)'s
            // cell range, 32..39.
            var cell = Regex.Match(s.name, @"^stone\(Clone\)\((\d+) (\d+)\)$");
            Assert.True(cell.Success, s.name);
            Assert.InRange(int.Parse(cell.Groups[1].Value), 32, 39);
            Assert.InRange(int.Parse(cell.Groups[2].Value), 32, 39);
            OnPatch36(f, s.position);
        });

        // Rebuilt in play, the old instances are destroyed once each and new ones take their place.
        await Task.Run(() => f.UpdateTypesSync(2, P36)).WaitAsync(TimeSpan.FromSeconds(10));
        // A frame runs before the old stones are checked for destruction.
        Engine.Frame();
        Assert.Equal(8, Patch(f, 1, 36).transform.childCount);
        Assert.All(stones, s => Assert.True(s == null));
    }

    [Fact]
    public void InstancesPerPatchAreCappedByMaxPerPatchDensityAndSixteenBitIndices()
    {
        var f = TerrainScene.Build();
        TerrainScene.PaintAll(f, 1);
        // Patch 0 covers cells 0..7 on each axis. Its type-1 cells are cleared and three are
        // marked, so it builds 3 instances. Patch 1 stays fully painted and is capped at 8.
        f.SetTypeDataRect(0, 0, 1, new int[8, 8]);
        f.SetTypeData(1, 1, 1, true);
        f.SetTypeData(6, 3, 1, true);
        f.SetTypeData(2, 7, 1, true);
        f.UpdateTypesSync(2, P0And1);
        Assert.Equal(3 * 4, MeshOf(f, 0).vertexCount);
        Assert.Equal(8 * 4, MeshOf(f, 1).vertexCount);

        // Half density halves the cap for patch 1, from 8 to 4 instances.
        f.RuntimeDensityMultiplier = .5f;
        f.UpdateTypesSync(2, P0And1);
        Assert.Equal(4 * 4, MeshOf(f, 1).vertexCount);
        // The editor builds at full density.
        Application.isPlaying = false;
        f.UpdateTypesSync(2, P0And1);
        Assert.Equal(8 * 4, MeshOf(f, 1).vertexCount);

        // 8 instances of 9000 vertices overflow 16-bit indices: 65535 / 9000 = 7.
        f.Types[1].Definition.PatchPrefab.sharedMesh = Heavy();
        f.UpdateTypesSync(2, P0And1);
        Assert.Equal(7 * 9000, MeshOf(f, 1).vertexCount);
        Assert.Contains(Log, l => l.Type == LogType.Warning && l.Text.StartsWith("Type bushes(#1) MaxPerPatch too high") && l.Text.EndsWith(" 7"));
    }

    [Fact]
    public void TypeDataMarksCellsAndRebuildsPlaceOnThem()
    {
        var f = TerrainScene.Build();
        // (3, 5) ends up with only type 1's bit, value 2, because its type 0 bit is set and then
        // cleared.
        f.SetTypeData(3, 5, 0, true);
        f.SetTypeData(3, 5, 1, true);
        f.SetTypeData(3, 5, 0, false);
        f.SetTypeData(11, 20, 1, true);
        f.SetTypeData(10, 21, 1, true);
        // Rows first: 1 sets (10, 20) and (11, 21), 0 clears (11, 20), -1 leaves (10, 21).
        f.SetTypeDataRect(10, 20, 1, new[,] { { 1, 0 }, { -1, 1 } });
        // Data is row-major with 64 cells per row, so cell (x, y) is at y * 64 + x.
        long[] data = f.DataHolder.Data;
        Assert.Equal(new long[] { 2, 2, 0, 2, 2 }, new[] { data[5 * 64 + 3], data[20 * 64 + 10], data[20 * 64 + 11], data[21 * 64 + 10], data[21 * 64 + 11] });
        // A sum of 8 means four cells of value 2 and nothing else set: (3, 5), (10, 20), (10, 21)
        // and (11, 21).
        Assert.Equal(8L, data.Sum());

        f.UpdateTypesSync(3, Whole, PatchType.All);
        Assert.Empty(Built(f, 0));
        // (3, 5) lies in patch 0. The block 10..11 by 20..21 lies in patch (1, 2), which is index
        // 1 * 8 + 2 = 10.
        Assert.Equal(new[] { 0, 10 }, Built(f, 1));
        // Patch 10 gets three bushes from the cells (10, 20), (10, 21) and (11, 21).
        Assert.Equal(3 * 4, MeshOf(f, 10).vertexCount);
    }

    [Fact]
    public void CopyDataNeedsTheSameResolutionAndRemoveShiftsHigherBitsDown()
    {
        var f = TerrainScene.Build();
        var other = ScriptableObject.CreateInstance<LAMBatchedFoliage_TypeDataHolder>();
        other.Data = new long[64 * 64];
        // Bits 0, 2 and 3 are set.
        other.Data[7] = 0b1101;
        other.Data[8] = 0b10;
        f.CopyData(other);
        Assert.Equal(other.Data, f.DataHolder.Data);
        // The values are copied into a separate array, not shared with the source.
        Assert.NotSame(other.Data, f.DataHolder.Data);

        other.Data = new long[32 * 32];
        f.CopyData(other);
        Assert.Contains(Log, l => l.Type == LogType.Warning && l.Text.Contains("incompatible resolutions"));
        // Data of a different length is rejected, and the earlier copy stays in place.
        Assert.Equal(0b1101, f.DataHolder.Data[7]);

        f.Remove(1);
        // Removing type 1 keeps bit 0 and moves bits 2 and 3 down to 1 and 2, so 0b1101 becomes
        // 0b111. 0b10 had only bit 1, so it becomes 0.
        Assert.Equal(new long[] { 0b111, 0 }, f.DataHolder.Data.Skip(7).Take(2));
        Assert.Equal("grass(#0)", f.GetTypeName(0));
        Assert.Equal("invalid", f.GetTypeName(1));
        f.Types[0].Definition.name = "";
        // With an empty definition name, the name falls back to the patch prefab's name.
        f.Types[0].PatchPrefab.name = "tuft";
        Assert.Equal("tuft(#0)", f.GetTypeName(0));
    }

    [Fact]
    public void ClearTypeDropsItsPatchesUntilTheyAreBuiltAgain()
    {
        var f = TerrainScene.Build();
        TerrainScene.PaintAll(f, 0, 1);
        Engine.Run(.2f);
        var bushes = Built(f, 1);
        f.ClearType(0);
        Assert.Empty(Built(f, 0));
        Assert.Empty(Registered(f));
        // Clearing one type leaves the other type's patches as they were.
        Assert.Equal(bushes, Built(f, 1));

        // One frame at the default budget is enough to rebuild the nine grass patches.
        Engine.Frame();
        Assert.Equal(Cells(0, 2, 0, 2), Built(f, 0));
        Assert.Equal(9, Registered(f).Count);
    }

    [Fact]
    public void GrassIsCulledByItsDistanceBand()
    {
        var f = TerrainScene.Build();
        // A rebuild distance of 100 covers the whole terrain, so every grass patch exists and only
        // culling decides what is drawn.
        f.GrassRebuildDistance = 100f;
        f.Types[1].Definition.MergeGeometry = true;
        TerrainScene.PaintAll(f, 0, 1);
        Engine.Run(.5f);
        // Patch edges from the camera: (0, 0) 6, (3, 0) 28, (7, 7) 110; bands end at 20 and 60.
        Assert.Equal(64, Built(f, 0).Length);
        // Under the first band a patch is drawn without shadows. Between the bands it is drawn
        // with shadows, and past the second band it is hidden.
        Drawn(f, 0, true, Off);
        Drawn(f, 24, true, On);
        Drawn(f, 63, false, On);
        // A merged bush patch has no PatchCulling: its own renderer is culled the same way.
        Func<int, (bool, UnityEngine.Rendering.ShadowCastingMode)> bush = i => (Patch(f, 1, i).GetComponent<MeshRenderer>().enabled, Patch(f, 1, i).GetComponent<MeshRenderer>().shadowCastingMode);
        Assert.Equal(new[] { (true, Off), (true, On), (false, On) }, new[] { bush(0), bush(24), bush(63) });

        Camera.main.transform.position = new Vector3(90, 20, 90);
        // A single frame after the move is enough for the culling to follow the camera, now over
        // patch (7, 7).
        Engine.Frame();
        Drawn(f, 0, false, On);
        Drawn(f, 63, true, Off);
    }

    [Fact]
    public void CullDistancesFollowTheOverrideAndUpdateCullDistances()
    {
        var f = TerrainScene.Build();
        f.GrassRebuildDistance = 100f;
        // Keeps the 20 : 60 ratio, so bands end at 10 and 30.
        f.Types[0].OverrideCullDistance = 30f;
        TerrainScene.PaintAll(f, 0);
        Engine.Run(.2f);
        // Patch edges: (0, 0) 6, (2, 0) 16, (4, 0) 40.
        Drawn(f, 0, true, Off);
        // Patch 16 is (2, 0). Its edge at 16 falls between 10 and 30, so it is drawn with shadows.
        // Patch 32, (4, 0), is at 40, so it is hidden.
        Drawn(f, 16, true, On);
        Drawn(f, 32, false, On);

        // With bands of 5 and 50, patch 0's edge at 6 is past the first band and patch 32's at 40
        // is inside the second, so both are drawn with shadows after the next frame.
        f.Types[0].PatchesHolder.UpdateCullDistances(5f, 50f);
        Engine.Frame();
        Drawn(f, 0, true, On);
        Drawn(f, 32, true, On);
    }
}
