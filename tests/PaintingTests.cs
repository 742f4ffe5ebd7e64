/*
 * Builds an editor-mode terrain carrying the terrain tool and the auto painter, with shaped
 * heights, splat weights and named prototypes. Each test then runs the painter's Paint routine to
 * its end and inspects detail layers, tree instances and batched type bits. Painter prepares the
 * terrain and returns the painter ready to paint. Paint drains the routine and checks that
 * progress rises. Detail and Typed read a single cell. Test coordinates treat cells as 1/64 of the
 * terrain, as the tree positions divided by 64 show.
 */
using System;
using System.Linq;
using NorvoLor.LAM;
using NorvoLor.LAM.Constants;
using UnityEngine;
using Xunit;
using Kind = NorvoLor.LAM.LAMMultiPaintLayer.LayerType;
using Layer = NorvoLor.LAM.LAMDetailsAutoPainter.LayerDefinition;

/// <summary>The plugin's auto painter on the editor's terrain, and its layer names.</summary>
public class PaintingTests : EngineTest
{
    /// <summary>
    /// Resolution shared by the detail layers and both data holders, used to index their flat
    /// arrays.
    /// </summary>
    const int N = TerrainScene.DetailResolution;

    /// <summary>A layer painting that kind's prototype or type from the splat weights (grass, rock).</summary>
    static Layer L(Kind kind, int index, float grass, float rock, float density = 1)
    {
        return new Layer { PaintLayer = new LAMMultiPaintLayer { Type = kind, DetailIndex = index }, TextureLayerWeights = new[] { grass, rock }, Density = density };
    }

    /// <summary>
    /// Scales from 1 to 2, height ratios from 0.5 to 1, and colours between red and blue, so every
    /// painted tree can be checked against these ranges.
    /// </summary>
    static Layer Trees(float grass, float rock)
    {
        var layer = L(Kind.BuiltInTree, 0, grass, rock);
        layer.PaintLayer.TreeScaleVariation = new MinMax { Min = 1, Max = 2 };
        layer.PaintLayer.TreeHeightVariation = new MinMax { Min = .5f, Max = 1 };
        layer.PaintLayer.TreeColorVariation = new Gradient { colorKeys = new[] { new GradientColorKey(Color.red, 0), new GradientColorKey(Color.blue, 1) } };
        return layer;
    }

    /// <summary>
    /// The terrain in the editor: flat up to z = 0.5, rising beyond (9 degrees); splat weights grass
    /// on the left half (x &lt; 0.5) and rock on the right; details "fern", "moss" and a nameless
    /// one, trees "pine" and a nameless one; two LAM layers on the terrain tool.
    /// </summary>
    static LAMDetailsAutoPainter Painter(params Layer[] layers)
    {
        // Set before building so everything runs as in the editor.
        Application.isPlaying = false;
        var foliage = TerrainScene.Build(typeof(LAMTerrainTool), typeof(LAMDetailsAutoPainter));
        var data = Data(foliage);
        var heights = new float[33, 33];
        // Splat layer 0 stays empty. Layers 1 and 2 carry the grass and rock halves.
        var weights = new float[16, 16, 3];
        for (int y = 0; y < 33; y++)
            for (int x = 0; x < 33; x++)
            {
                // Heights stay at 0.2 up to row 16, half of the 33 rows, then rise 0.05 per row.
                heights[y, x] = .2f + Math.Max(0, y - 16) * .05f;
                // The loop runs over the 33 height samples, but the splat map is only 16 x 16, so
                // it is written just inside that range.
                if (x < 16 && y < 16)
                    weights[y, x, x < 8 ? 1 : 2] = 1;
            }
        data.SetHeights(0, 0, heights);
        data.detailPrototypes = new[] { new DetailPrototype { prototype = Engine.Prefab(new GameObject("fern")) }, new DetailPrototype { prototypeTexture = new Texture2D(1, 1) { name = "moss" } }, new DetailPrototype() };
        data.treePrototypes = new[] { new TreePrototype { prefab = Engine.Prefab(new GameObject("pine")) }, new TreePrototype() };
        data.splatPrototypes = new[] { new SplatPrototype(), new SplatPrototype(), new SplatPrototype() };
        data.SetAlphamaps(0, 0, weights);
        // Two tool layers, matching the two weights that each painter layer holds.
        foliage.GetComponent<LAMTerrainTool>().Layers = new[] { new LAMTerrainTool.LayerDefinition(), new LAMTerrainTool.LayerDefinition() };
        var painter = foliage.GetComponent<LAMDetailsAutoPainter>();
        // A fixed seed makes the per-cell noise repeatable between runs.
        painter.RandomSeed = 7;
        painter.Layers = layers;
        Engine.Frame();
        // Run after a frame, once the prototypes and weights are in place.
        painter.UpdateMaps();
        return painter;
    }

    /// <summary>Runs the painting to its end as the editor does; returns the last progress.</summary>
    static float Paint(LAMDetailsAutoPainter painter, Rect rect)
    {
        var routine = painter.Paint(rect);
        float last = -1;
        while (routine.MoveNext())
        {
            // Each progress value must be strictly greater than the previous one.
            Assert.True((float)routine.Current > last);
            last = (float)routine.Current;
        }
        return last;
    }

    static TerrainData Data(Component c) { return c.GetComponent<Terrain>().terrainData; }
    /// <summary>
    /// Reads a 1 x 1 block, so it returns the count of one cell.
    /// </summary>
    static int Detail(Component c, int layer, int x, int y) { return Data(c).GetDetailLayer(x, y, 1, 1, layer)[0, 0]; }
    /// <summary>
    /// Each type owns one bit of a cell's long, and cell (x, y) is at y * N + x.
    /// </summary>
    static bool Typed(Component c, int type, int x, int y) { return (c.GetComponent<LAMBatchedFoliage>().DataHolder.Data[y * N + x] & (1L << type)) != 0; }

    /// <summary>
    /// Index i fills row i / N, column i % N, so every cell gets the value.
    /// </summary>
    static int[,] Fill(int value)
    {
        var map = new int[N, N];
        for (int i = 0; i < N * N; i++)
            map[i / N, i % N] = value;
        return map;
    }

    [Fact]
    public void PaintPutsDetailsTreesAndBatchedTypesWhereTheWeightsSay()
    {
        var trees = Trees(0, 1);
        // Trees paint on rock only, and only where its weight reaches 0.6.
        trees.MinWeight = .6f;
        var bushes = L(Kind.BatchedFoliage, 1, 1, 1);
        // Bushes paint on both textures, and the slope cutoff limits them by steepness.
        bushes.SlopeCutoff = new TrapezoidCurve { From = -1, To = 5, Smoothing = 1 };
        var painter = Painter(L(Kind.BuiltInDetail, 0, 1, 0, 3), trees, bushes);
        var data = Data(painter);
        // Prefilled so that cells outside the painted rect can be seen to keep their value.
        data.SetDetailLayer(0, 0, 0, Fill(9));

        // The rect covers 32 x 32 = 1024 cells, and progress steps by cell, so the last value is
        // 1023/1024.
        Assert.Equal(1023 / 1024f, Paint(painter, new Rect(.25f, .25f, .5f, .5f)));

        // Cells 16..47 each way: ferns on grass (cell 28 reads its own weight, not its neighbour's).
        Assert.Equal(3, Detail(painter, 0, 20, 40));
        Assert.Equal(3, Detail(painter, 0, 28, 20));
        Assert.Equal(0, Detail(painter, 0, 40, 20));
        // Cell 10 lies outside the rect and keeps its prefilled 9.
        Assert.Equal(9, Detail(painter, 0, 10, 20));
        // One pine per rock cell; cell 30 is half rock, under MinWeight.
        var pines = data.treeInstances;
        // Rock columns 31..47 give 17 columns over the rect's 32 rows.
        Assert.Equal(17 * 32, pines.Length);
        foreach (var t in pines)
        {
            Assert.InRange(t.position.x, 31 / 64f, 47 / 64f);
            Assert.InRange(t.position.z, 16 / 64f, 47 / 64f);
            Assert.Equal(data.GetInterpolatedHeight(t.position.x, t.position.z) / 10, t.position.y, 5);
            Assert.InRange(t.widthScale, 1, 2);
            Assert.InRange(t.heightScale / t.widthScale, .5f, 1);
            Assert.Equal(0, t.color.g);
            // Green stays 0, and red plus blue must be 253 to 255 to allow for rounding between
            // red and blue.
            Assert.InRange(t.color.r + t.color.b, 253, 255);
            Assert.Equal(new Color32(255, 255, 255, 255), t.lightmapColor);
        }
        // More than 100 distinct widths show that scale is chosen per tree, not once per layer.
        Assert.True(pines.Select(t => t.widthScale).Distinct().Count() > 100);
        // Bushes on both textures, but not on the slope.
        Assert.True(Typed(painter, 1, 20, 20) && Typed(painter, 1, 40, 31));
        // Cell (40, 34) lies on the rising part, and (10, 10) lies outside the rect.
        Assert.False(Typed(painter, 1, 40, 34) || Typed(painter, 1, 10, 10));
        // Their patches are rebuilt over the painted rect: patches 2-5 across, 2-4 up to the slope.
        Assert.Equal(4 * 3, TerrainScene.Patches(painter.Batched, 1));
    }

    [Fact]
    public void MaskChannelsAndRandomVariationScaleTheWeight()
    {
        var mask = new Texture2D(4, 4);
        for (int i = 0; i < 16; i++)
            mask.SetPixel(i % 4, i / 4, i % 4 < 2 ? Color.red : Color.clear);
        var red = L(Kind.BuiltInDetail, 0, 1, 1, 4);
        var black = L(Kind.BuiltInDetail, 1, 1, 1, 4);
        red.MaskTexture = black.MaskTexture = mask;
        red.MaskTextureScale = black.MaskTextureScale = 1;
        black.MaskChannel = LAMDetailsAutoPainter.TextureChannelType.Black;
        var varied = L(Kind.BuiltInDetail, 2, 1, 1, 10);
        // With full variation, counts around density 10 spread from near 0 to near 20 and average
        // about 10.
        varied.RandomVariation = 1;
        var painter = Painter(red, black, varied);

        Paint(painter, new Rect(0, 0, 1, 1));

        Assert.Equal(new[] { 4, 0 }, new[] { Detail(painter, 0, 16, 20), Detail(painter, 0, 48, 20) });
        Assert.Equal(new[] { 0, 4 }, new[] { Detail(painter, 1, 16, 20), Detail(painter, 1, 48, 20) });
        var counts = Data(painter).GetDetailLayer(0, 0, N, N, 2).Cast<int>().ToArray();
        Assert.InRange(counts.Average(), 9, 11);
        Assert.InRange(counts.Min(), 0, 4);
        Assert.InRange(counts.Max(), 16, 20);
        Paint(painter, new Rect(0, 0, 1, 1));
        Assert.Equal(counts, Data(painter).GetDetailLayer(0, 0, N, N, 2).Cast<int>());
        // The noise belongs to the cell, so repainting a part changes nothing.
        Paint(painter, new Rect(.25f, .25f, .25f, .25f));
        Assert.Equal(counts, Data(painter).GetDetailLayer(0, 0, N, N, 2).Cast<int>());
    }

    [Fact]
    public void PaintWeighsOnlyTheToolLayersTheShaderKeeps()
    {
        var painter = Painter(L(Kind.BuiltInDetail, 0, 1, 0, 3));
        var tool = painter.GetComponent<LAMTerrainTool>();
        // This shader keeps fewer layers than the four assigned. The painting still puts ferns
        // only on grass, as in the two-layer case.
        tool.Shader = LAMTerrainTool.ShaderType.DisplacementWith3Layers;
        tool.Layers = Enumerable.Range(0, 4).Select(i => new LAMTerrainTool.LayerDefinition()).ToArray();
        tool.EnsureLayerCount();
        painter.UpdateMaps();

        Paint(painter, new Rect(0, 0, 1, 1));

        Assert.Equal(new[] { 3, 0 }, new[] { Detail(painter, 0, 20, 20), Detail(painter, 0, 40, 20) });
    }

    [Fact]
    public void DodgingSameTargetsSkippedLayersAndMarkedCells()
    {
        var skipped = L(Kind.BuiltInDetail, 2, 1, 1, 5);
        // The prefilled 7s of this skipped layer must survive the paint.
        skipped.SkipRepaint = true;
        var dodging = L(Kind.BuiltInDetail, 1, 1, 1, 2);
        dodging.DodgeUpperLayers = true;
        var painter = Painter(L(Kind.BuiltInDetail, 0, 1, 0, 2), skipped, dodging, L(Kind.BuiltInDetail, 0, 1, 1));
        Data(painter).SetDetailLayer(0, 0, 2, Fill(7));
        // The painter's marks are column-major: this is the cell x 10, y 40.
        painter.DataHolder.Data[10 * N + 40] = 1;

        Paint(painter, new Rect(0, 0, 1, 1));

        // The second fern layer holds its own count plus the first's: 1 + 2 on grass, 1 on rock.
        Assert.Equal(new[] { 3, 1 }, new[] { Detail(painter, 0, 20, 20), Detail(painter, 0, 40, 20) });
        // Moss dodges the weight the ferns above it took.
        Assert.Equal(new[] { 0, 2 }, new[] { Detail(painter, 1, 20, 20), Detail(painter, 1, 40, 20) });
        Assert.Equal(7, Detail(painter, 2, 20, 20));
        Assert.Equal(new[] { 0, 0, 7 }, new[] { Detail(painter, 0, 10, 40), Detail(painter, 1, 10, 40), Detail(painter, 2, 10, 40) });
        // The transposed cell (40, 10) is not marked and lies on rock: 1 fern and 2 moss.
        Assert.Equal(3, Detail(painter, 0, 40, 10) + Detail(painter, 1, 40, 10));
    }

    [Fact]
    public void RepaintedTreesKeepTheirCellsVariation()
    {
        var painter = Painter(Trees(1, 1));
        Paint(painter, new Rect(0, 0, 1, 1));
        Func<TreeInstance> tree = () => Data(painter).treeInstances.Single(t => t.position.x == 40 / 64f && t.position.z == 20 / 64f);
        var before = tree();

        // The repaint covers an 8 x 8 block around cell (40, 20).
        Paint(painter, new Rect(36 / 64f, 18 / 64f, 8 / 64f, 8 / 64f));

        // Still one tree per cell, so the repaint replaced trees instead of adding new ones.
        Assert.Equal(N * N, Data(painter).treeInstances.Length);
        Assert.Equal(before, tree());
    }

    [Fact]
    public void ClearLayerEmptiesItsOwnDetailTreeOrType()
    {
        var painter = Painter(L(Kind.BuiltInDetail, 0, 1, 1), Trees(1, 1), L(Kind.BatchedFoliage, 1, 1, 1));
        var foliage = painter.GetComponent<LAMBatchedFoliage>();
        var data = Data(painter);
        // Detail 1 is no layer's target, so its 4s show that clearing only touches each layer's
        // own detail.
        data.SetDetailLayer(0, 0, 1, Fill(4));
        Paint(painter, new Rect(0, 0, 1, 1));
        // A tree of prototype 1, which no layer paints, must survive the clear.
        data.treeInstances = data.treeInstances.Append(new TreeInstance { prototypeIndex = 1 }).ToArray();
        // Type 0 is marked on one cell. Its bit must survive clearing layer 2, which targets type
        // 1.
        foliage.SetTypeData(5, 5, 0, true);
        foliage.UpdateTypesSync(2, new Rect(0, 0, 1, 1));
        Assert.Equal(64, TerrainScene.Patches(foliage, 1));

        for (int i = 0; i < 3; i++)
            painter.ClearLayer(i);

        Assert.All(data.GetDetailLayer(0, 0, N, N, 0).Cast<int>(), c => Assert.Equal(0, c));
        Assert.Equal(4, Detail(painter, 1, 5, 5));
        Assert.Equal(1, data.treeInstances.Single().prototypeIndex);
        // No cell keeps type 1's bit.
        Assert.DoesNotContain(foliage.DataHolder.Data, d => (d & 2) != 0);
        Assert.True(Typed(painter, 0, 5, 5));
        // The cleared type (not the layer's index) is rebuilt: its patches are gone.
        Assert.Equal(0, TerrainScene.Patches(foliage, 1));
        // So are a cleared grass type's.
        foliage.UpdateTypesSync(1, new Rect(0, 0, 1, 1), PatchType.GrassPatch);
        Assert.Equal(1, TerrainScene.Patches(foliage, 0));
        // The layer is retargeted to type 0, so clearing it now removes the grass patch built
        // above.
        painter.Layers[2].PaintLayer.DetailIndex = 0;
        painter.ClearLayer(2);
        Assert.Equal(0, TerrainScene.Patches(foliage, 0));
    }

    [Fact]
    public void CopyDataTakesMarksOfTheSameResolutionOnly()
    {
        var painter = Painter();
        // With no holder, CopyData creates one from the source data.
        painter.DataHolder = null;
        var other = ScriptableObject.CreateInstance<LAMDetailsAutoPainter_LayerDataHolder>();
        other.Data = new byte[N * N];
        other.Data[3] = 1;

        painter.CopyData(other);
        Assert.Equal(1, painter.DataHolder.Data[3]);

        // 16 entries do not match the resolution, so the copy is refused and the earlier marks
        // stay.
        other.Data = new byte[16];
        painter.CopyData(other);
        Assert.Equal(1, painter.DataHolder.Data[3]);
        Assert.Contains(Log, l => l.Type == LogType.Warning && l.Text == "Cannot copy data: incompatible resolutions");
    }

    [Fact]
    public void LayerNamesComeFromPrototypesAndTypes()
    {
        var painter = Painter();
        var bare = new GameObject("bare").transform;
        Func<Kind, int, Component, string> name = (kind, index, owner) => new LAMMultiPaintLayer { Type = kind, DetailIndex = index }.GetLayerName(owner);

        // Nameless prototypes fall back to "detail #i" or "tree #i". Types use the foliage's own
        // type names.
        Assert.Equal(new[] { "fern", "moss", "detail #2" }, LAMMultiPaintLayer.GetLayerNames(Kind.BuiltInDetail, painter));
        Assert.Equal(new[] { "pine", "tree #1" }, LAMMultiPaintLayer.GetLayerNames(Kind.BuiltInTree, painter));
        Assert.Equal(new[] { "grass(#0)", "bushes(#1)" }, LAMMultiPaintLayer.GetLayerNames(Kind.BatchedFoliage, painter));
        // An object without foliage yields no type names.
        Assert.Empty(LAMMultiPaintLayer.GetLayerNames(Kind.BatchedFoliage, bare));
        Assert.Equal(new[] { "moss", "detail #2", "tree #1", "bushes(#1)" },
            new[] { name(Kind.BuiltInDetail, 1, painter), name(Kind.BuiltInDetail, 2, painter), name(Kind.BuiltInTree, 1, painter), name(Kind.BatchedFoliage, 1, painter) });
        foreach (Kind kind in Enum.GetValues(typeof(Kind)))
        {
            // An index past the list, or an owner that has none, gives "<invalid>" for every kind.
            Assert.Equal("<invalid>", name(kind, 3, painter));
            Assert.Equal("<invalid>", name(kind, 0, bare));
        }

        // Same kind and index, whatever the tree variations.
        var pine = Trees(0, 0).PaintLayer;
        // Layers count as the same by kind and index alone, whatever their tree variations.
        Assert.True(pine.IsSameAs(L(Kind.BuiltInTree, 0, 1, 1).PaintLayer));
        Assert.False(pine.IsSameAs(L(Kind.BuiltInDetail, 0, 0, 0).PaintLayer) || pine.IsSameAs(L(Kind.BuiltInTree, 1, 0, 0).PaintLayer));
    }
}
