/*
 * Fills terrain detail, tree and batched foliage layers from the terrain's splat weights, slope,
 * height, mask textures and seeded noise. UpdateMaps must run first: it finds the components,
 * caches the alphamaps and sizes DataHolder to one byte per detail cell. Paint is a coroutine that
 * walks each detail cell of a UV rect, skips cells whose DataHolder byte is nonzero, samples the
 * terrain there and turns each non-skipped layer's weight into an integer count with PaintSample.
 * The counts go to the paint layers, which write them to the terrain, and the batched types they
 * touched are rebuilt over the rect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using NorvoLor.LAM.Constants;

namespace NorvoLor.LAM
{
[ExecuteInEditMode]
public class LAMDetailsAutoPainter : MonoBehaviour
{
    [HideInInspector]
    public LayerDefinition[] Layers;
    /// <summary>
    /// Paint layers of the non-skipped definitions in Layers order, rebuilt on each Paint call;
    /// their Data grids are local to the painted rect and indexed [row, column].
    /// </summary>
    private LAMMultiPaintLayer[] m_PaintLayers;
    /// <summary>
    /// One byte per detail cell, indexed column * detailHeight + row over the whole terrain; a
    /// nonzero byte keeps Paint from writing that cell.
    /// </summary>
    public LAMDetailsAutoPainter_LayerDataHolder DataHolder;
    /// <summary>
    /// Seeds every noise lookup; zero counts as unset and is replaced in Start, so results repeat
    /// once a seed is stored.
    /// </summary>
    public int RandomSeed;
    private Terrain m_Terrain;
    private LAMTerrainTool m_TerrainTool;

    /// <summary>
    /// Alphamaps cached by UpdateMaps, indexed [row, column, layer] as SampleBilinear reads them.
    /// </summary>
    private float[,,] m_AlphaMaps;

    private LatticeNoise m_Noise;

    /// <summary>
    /// Allow the user to globally tweak the scale of the mask textures
    /// </summary>
    public float SplatMaskScaleMultiplier = 1f;

    /// <summary>
    /// Allow the user to globally tweak the density
    /// </summary>
    public float GlobalDensityAdjust = 1f;

    [HideInInspector]
    public LAMBatchedFoliage Batched;

    /// <summary>
    /// Settings for one painted layer: how texture weights, slope, mask and noise combine into a
    /// count for its PaintLayer target.
    /// </summary>
    [Serializable]
    public class LayerDefinition
    {
        public string Name;
        public LAMMultiPaintLayer PaintLayer;
        /// <summary>
        /// One factor per texture weight produced by SampleTerrainData; entries past the shorter of
        /// the two arrays are ignored.
        /// </summary>
        public float[] TextureLayerWeights;
        [Range(0f, 1f)]
        public float RandomVariation;
        /// <summary>
        /// Count for a full weight before GlobalDensityAdjust; a fractional count is rounded up or
        /// down by noise.
        /// </summary>
        public float Density = 10f;
        /// <summary>
        /// Weights below this give a count of zero, but they still add to the running sum seen by
        /// dodging layers.
        /// </summary>
        public float MinWeight;
        /// <summary>
        /// Weight factor by slope angle in degrees, shown on a 0 to 90 graph; the default range
        /// covers every slope.
        /// </summary>
        [CurveGraph(Start = 0, End = 90)]
        public TrapezoidCurve SlopeCutoff = new TrapezoidCurve() { From = -1f, To = 91f, Smoothing = 0f };

        public Texture2D MaskTexture;
        public TextureChannelType MaskChannel;
        public float MaskTextureScale = 10f;

        /// <summary>
        /// Subtracts the weight already taken by earlier layers at the same cell, so earlier layers
        /// take precedence.
        /// </summary>
        public bool DodgeUpperLayers;
        /// <summary>
        /// Leaves this layer out of Paint, so its current terrain data is not rewritten.
        /// </summary>
        public bool SkipRepaint;
    }

    /// <summary>
    /// Scratch values for one cell, reused for every cell of a Paint call.
    /// </summary>
    private class TerrainSample
    {
        public Vector2 UV;
        public float[] LayerWeights;
        public Vector3 Normal;
        public float Height;
        public float SlopeAngle;
    }

    public enum TextureChannelType
    {
        Red,
        Green,
        Blue,
        Alpha,
        /// <summary>
        /// Black reads one minus the sum of red, green and blue.
        /// </summary>
        Black
    }

    /// <summary>
    /// UpdateMaps calls this again, so the component references are fetched whenever maps are
    /// rebuilt.
    /// </summary>
    private void Start()
    {
        m_Terrain = GetComponent<Terrain>();
        m_TerrainTool = GetComponent<LAMTerrainTool>();
        Batched = GetComponent<LAMBatchedFoliage>();
        // The picked seed is stored in the serialized field, so later paints reuse it.
        if (RandomSeed == 0)
        {
            RandomSeed = UnityEngine.Random.Range(0, Int32.MaxValue);
        }
    }

    /// <summary>
    /// Must run before Paint, which reads the cached alphamaps and the data holder sized here.
    /// </summary>
    public void UpdateMaps()
    {
        Start();

        m_AlphaMaps = m_Terrain.terrainData.GetAlphamaps(0, 0, m_Terrain.terrainData.alphamapWidth, m_Terrain.terrainData.alphamapHeight);

        RecreateDataHolder();
    }

    private void RecreateDataHolder()
    {
        if (!m_Terrain || !m_Terrain.terrainData)
        {
            Debug.LogError("LAMDetailsAutoPainter must be attached to valid terrain object", this);
            return;
        }

        // Creates the holder in memory when none is assigned.
        if (!DataHolder)
        {
            DataHolder = ScriptableObject.CreateInstance<LAMDetailsAutoPainter_LayerDataHolder>();
            DataHolder.name = "AutoPainter data";
        }

        // A resized array starts all zero, so every cell becomes paintable again.
        if (DataHolder.Data == null || DataHolder.Data.Length != m_Terrain.terrainData.detailWidth * m_Terrain.terrainData.detailHeight)
        {
            DataHolder.Data = new byte[m_Terrain.terrainData.detailWidth * m_Terrain.terrainData.detailHeight];
        }
    }

    /// <summary>
    /// Copies another holder's control bytes only when both hold the same number of cells;
    /// otherwise warns and keeps its own.
    /// </summary>
    public void CopyData(LAMDetailsAutoPainter_LayerDataHolder otherData)
    {
        if (DataHolder == null)
        {
            RecreateDataHolder();
        }

        if (DataHolder.Data.Length == otherData.Data.Length)
        {
            Array.Copy(otherData.Data, DataHolder.Data, DataHolder.Data.Length);
        }
        else
        {
            Debug.LogWarning("Cannot copy data: incompatible resolutions", this);
        }
    }

    /// <summary>
    /// Paint the current terrain in the provided uv coordinates
    /// </summary>
    /// <param name="rect"></param>
    /// <returns></returns>
    public System.Collections.IEnumerator Paint(Rect rect)
    {
        // Converts the UV rect to detail cells, flooring the start and ceiling the end so partly
        // covered cells are included, then clamps to the grid. Example: detailWidth 512 and x from
        // 0.25 to 0.5 give columns 128 to 256, so w is 128.
        var td = m_Terrain.terrainData;
        int xStart = Math.Max(0, Mathf.FloorToInt(rect.xMin * td.detailWidth));
        int xEnd = Math.Min(td.detailWidth, Mathf.CeilToInt(rect.xMax * td.detailWidth));
        int yStart = Math.Max(0, Mathf.FloorToInt(rect.yMin * td.detailHeight));
        int yEnd = Math.Min(td.detailHeight, Mathf.CeilToInt(rect.yMax * td.detailHeight));
        int w = xEnd - xStart;
        int h = yEnd - yStart;

        // Skipped layers are dropped here, so the index k below counts only non-skipped layers
        // while i runs over all of Layers.
        m_PaintLayers = Layers.Where(l => !l.SkipRepaint).Select(l => l.PaintLayer).ToArray();

        for (int i = 0; i < m_PaintLayers.Length; i++)
            m_PaintLayers[i].InitData(w, h);
        
        // With a terrain tool, alphamap layer 0 acts as a base and gets no weight slot of its own.
        var sample = new TerrainSample { LayerWeights = new float[m_Terrain.terrainData.alphamapLayers - (m_TerrainTool ? 1 : 0)] };

        for (int ii = 0; ii < w; ii++)
        {
            for (int jj = 0; jj < h; jj++)
            {
                // Control data is column-major over the whole terrain, while paint layer data is
                // local to the rect and indexed [row, column].
                byte control = DataHolder.Data[(ii + xStart) * td.detailHeight + jj + yStart];
                if (control > 0)
                {
                    // skip
                    for (int l = 0; l < m_PaintLayers.Length; l++)
                    {
                        m_PaintLayers[l].Data[jj, ii] = 0;
                    }
                }
                else
                {
                    SampleTerrainData((ii + xStart) / (float)td.detailWidth, (jj + yStart) / (float)td.detailHeight, sample);

                    float sum = 0f;
                    int k = 0;
                    for (int i = 0; i < Layers.Length; i++)
                    {
                        if (Layers[i].SkipRepaint)
                            continue;

                        // sum carries the weight taken by earlier layers at this cell, for
                        // DodgeUpperLayers.
                        m_PaintLayers[k].Data[jj, ii] = PaintSample(i, ii + xStart, jj + yStart, sample, ref sum);
                        // When two layers paint the same target, the later one also receives the
                        // earlier counts, so its value holds the total for that target.
                        for (int j = 0; j < k; j++)
                        {
                            if (m_PaintLayers[k].IsSameAs(m_PaintLayers[j]))
                            {
                                m_PaintLayers[k].Data[jj, ii] += m_PaintLayers[j].Data[jj, ii];
                            }
                        }
                        ++k;
                    }
                }

                // Yields progress from 0 toward 1 once per cell; the caller must step the
                // enumerator to the end for the paint to be applied.
                yield return (ii * h + jj) / (float)(w * h);
            }
        }

        long batchedMask;
        // Writes the counts at the rect's offset in the terrain, with a fixed offset added to the
        // seed; batchedMask receives the batched types that were touched.
        LAMMultiPaintLayer.ApplyLayers(m_PaintLayers, xStart, yStart, m_Terrain, RandomSeed + 326457,
            out batchedMask);
        // The batched types that were written are rebuilt over the painted rect.
        if (batchedMask != 0)
            Batched.UpdateTypesSync(batchedMask, rect, PatchType.All);

        // Pushes the terrain data changes to the rendered terrain.
        m_Terrain.Flush();
    }

    /// <summary>
    /// Checks whether the layer's detail index is valid for its layer type.
    /// </summary>
    /// <param name="layer">Layer to check</param>
    /// <returns>False if the detail type index is not valid</returns>
    private bool LayerIsValid(LayerDefinition layer)
    {
        // DetailIndex points into a different list for each layer type; any other type counts as
        // invalid.
        switch (layer.PaintLayer.Type)
        {
            case LAMMultiPaintLayer.LayerType.BuiltInDetail:
                return layer.PaintLayer.DetailIndex < m_Terrain.terrainData.detailPrototypes.Length;
            case LAMMultiPaintLayer.LayerType.BuiltInTree:
                return layer.PaintLayer.DetailIndex < m_Terrain.terrainData.treePrototypes.Length;
            case LAMMultiPaintLayer.LayerType.BatchedFoliage:
                return layer.PaintLayer.DetailIndex < Batched.Types.Length;
            default:
                return false;
        }
    }

    /// <summary>
    /// ii and jj are the cell's detail coordinates, so the noise read at them is the same for any
    /// painted rect.
    /// </summary>
    private int PaintSample(int layerIndex, int ii, int jj, TerrainSample sample, ref float sum)
    {
        // Weight is the layer-weighted sum of texture weights clamped to 0 to 1, times the slope
        // factor, mask channel and noise, minus earlier layers when dodging; it is then scaled by
        // both densities and rounded by noise. Example: weight 0.25 with Density 10 and
        // GlobalDensityAdjust 1 gives 2.5, painted as 3 when the rounding noise is below 0.5 and
        // as 2 otherwise.
        LayerDefinition layer = Layers[layerIndex];
        // Invalid layers paint zero and leave sum unchanged.
        if (!LayerIsValid(layer))
            return 0;

        float weight = 0;
        int count = Math.Min(layer.TextureLayerWeights.Length, sample.LayerWeights.Length);
        for (int i = 0; i < count; i++)
        {
            weight += layer.TextureLayerWeights[i] * sample.LayerWeights[i];
        }
        weight = Mathf.Clamp01(weight);
        weight *= layer.SlopeCutoff.GetValue(sample.SlopeAngle);

        if (layer.MaskTexture)
        {
            // The cell's terrain UV is multiplied by the layer's and the global mask scale before
            // the bilinear lookup.
            Vector2 coords = sample.UV * layer.MaskTextureScale * SplatMaskScaleMultiplier;
            Color color = layer.MaskTexture.GetPixelBilinear(coords.x, coords.y);
            float channel = GetChannel(color, layer.MaskChannel);
            weight *= channel;
        }

        if (layer.RandomVariation > 0f)
        {
            // The seed offset layerIndex * 98 gives each layer its own variation pattern.
            var randVar = new LatticeNoise(RandomSeed + layerIndex * 98);
            weight *= 1f + randVar.GetValue(ii, jj) * layer.RandomVariation;
        }

        if (layer.DodgeUpperLayers)
        {
            // Example: with 0.7 already taken and a weight of 0.9, 0.2 remains; a weight of 0.5
            // leaves 0.
            weight = Mathf.Max(weight - sum, 0);
        }

        // sum grows even when this layer then falls below MinWeight, so later dodging layers still
        // see its share.
        sum += weight;
        if (weight < layer.MinWeight)
            return 0;

        // A second noise with another seed offset decides only the rounding.
        var rnd = new LatticeNoise(RandomSeed + layerIndex * 324);
        float v = weight * layer.Density * GlobalDensityAdjust;
        float rnd01 = rnd.GetValue01(ii, jj);
        return ProbRound(v, rnd01);
    }

    private float GetChannel(Color color, TextureChannelType maskChannel)
    {
        switch (maskChannel)
        {
            case TextureChannelType.Red:
                return color.r;
            case TextureChannelType.Green:
                return color.g;
            case TextureChannelType.Blue:
                return color.b;
            case TextureChannelType.Alpha:
                return color.a;
            case TextureChannelType.Black:
                return 1f - (color.r + color.g + color.b);
        }
        throw new ArgumentOutOfRangeException("maskChannel");
    }

    /// <summary>
    /// Fills result for UV x and y in 0 to 1 with height, normal, slope in degrees and per-layer
    /// texture weights; with a terrain tool, weights are raised by auto texturing, then pruned by
    /// bleed and normalized.
    /// </summary>
    private void SampleTerrainData(float x, float y, TerrainSample result)
    {
        var td = m_Terrain.terrainData;

        result.UV = new Vector2(x, y);
        result.Height = td.GetInterpolatedHeight(x, y);
        result.Normal = td.GetInterpolatedNormal(x, y);
        float cosAngle = Vector3.Dot(result.Normal, Vector3.up);
        // Slope is the angle between the normal and up: flat ground gives 0, and a dot of about
        // 0.866 gives 30.
        result.SlopeAngle = Mathf.Acos(cosAngle) * Mathf.Rad2Deg;

        // Without a weight array only height, normal and slope are filled.
        if (result.LayerWeights == null)
            return;

        // Position in alphamap texels, so SampleBilinear blends the texels around it.
        var p = new Vector2(x * td.alphamapWidth, y * td.alphamapHeight);
        // Layer 0 is the base weight that auto texturing spreads into the tool layers.
        float baseWeight = SampleBilinear(0, p);

        // sample texture weights from all layers
        float max = 0;
        // sum totals the original weights of layer 0 and the tool layers; normalization later
        // scales the kept weights back to this total.
        var sum = baseWeight;
        for (int i = 0; i < result.LayerWeights.Length; i++)
        {
            // With a tool, slot i reads alphamap layer i + 1, since layer 0 is the base.
            float init = SampleBilinear(i + (m_TerrainTool ? 1 : 0), p);
            float weight = init;
            var layerDef = m_TerrainTool ? m_TerrainTool.GetLayer(i) : null;
            if (layerDef != null)
            {
                sum += init;
                // Auto layers add their slope and height factor times the base weight. Example:
                // base 0.5, angle factor 1, height factor 0.4 and painted weight 0.1 give 0.3.
                var auto = layerDef.UseAuto ? layerDef.Angle.GetValue(result.SlopeAngle) * layerDef.Height.GetValue(result.Height) : 0f;
                weight = auto * baseWeight + init;
                // max keeps the strongest tool-layer weight, the reference for bleed.
                max = (weight > max) ? weight : max;
            }
            result.LayerWeights[i] = weight;
        }

        // apply bleed
        if (m_TerrainTool)
        {
            float totalWeights = 0f;
            // Only the tool layers that have a weight: the tool drops layers past the shader's.
            int count = Math.Min(m_TerrainTool.Layers.Length, result.LayerWeights.Length);
            for (int i = 0; i < count; i++)
            {
                var layerDef = m_TerrainTool.GetLayer(i);
                if (layerDef.TextureBleed > 0f)
                {
                    // Example: max 0.8 and TextureBleed 0.3 give floor 0.5, so a weight of 0.65
                    // becomes 0.5 and a weight of 0.4 becomes 0.
                    var floor = Mathf.Clamp01(max - layerDef.TextureBleed);
                    // Only weights within TextureBleed of the strongest one survive, rescaled to 0
                    // to 1. When max equals floor (no layer has weight) every weight is 0.
                    result.LayerWeights[i] = max > floor ? Mathf.Clamp01((result.LayerWeights[i] - floor) / (max - floor)) : 0f;
                }
                else
                {
                    // Without bleed, only weights equal to the strongest one are kept.
                    if (result.LayerWeights[i] < max)
                        result.LayerWeights[i] = 0f;
                }

                totalWeights += result.LayerWeights[i];
            }

            // normalize
            if (totalWeights > 0f)
            {
                for (int i = 0; i < count; i++)
                {
                    // Example: sum 1 with kept weights 0.5 and 0.25 (total 0.75) gives about 0.667
                    // and 0.333.
                    result.LayerWeights[i] *= sum / totalWeights;
                }
            }
        }
    }

    /// <summary>
    /// Blends alphamap layer alphaIndex at a texel position from its four neighbours; a neighbour
    /// index that has reached the end stays at x or y instead of stepping past it. Example: pos
    /// (2.25, 3.5) weights columns 2 and 3 by 0.75 and 0.25 and rows 3 and 4 equally.
    /// </summary>
    private float SampleBilinear(int alphaIndex, Vector2 pos)
    {
        int x = Mathf.FloorToInt(pos.x);
        int y = Mathf.FloorToInt(pos.y);
        float fx = pos.x - x;
        float fy = pos.y - y;
        int xx = x < m_AlphaMaps.GetLength(0) - 1 ? x + 1 : x;
        int yy = y < m_AlphaMaps.GetLength(1) - 1 ? y + 1 : y;
        float a = m_AlphaMaps[y, x, alphaIndex];
        float b = m_AlphaMaps[yy, x, alphaIndex];
        float c = m_AlphaMaps[y, xx, alphaIndex];
        float d = m_AlphaMaps[yy, xx, alphaIndex];
        var ac = a * (1 - fx) + c * fx;
        var bd = b * (1 - fx) + d * fx;
        return ac * (1 - fy) + bd * fy;
    }

    /// <summary>
    /// Rounds up when rnd is below the fractional part, otherwise down. Example: v 3.3 gives 4 when
    /// rnd is below 0.3 and 3 otherwise.
    /// </summary>
    private int ProbRound(float v, float rnd)
    {
        int wv = Mathf.FloorToInt(v);
        float rest = v - wv;

        return rnd < rest ? wv + 1 : wv;
    }

    /// <summary>
    /// Clears one layer across the whole terrain: detail layers get an all-zero grid, trees of that
    /// prototype are removed, and batched types get zero data and are rebuilt.
    /// </summary>
    public void ClearLayer(int index)
    {
        var layer = Layers[index];
        switch (layer.PaintLayer.Type)
        {
            case LAMMultiPaintLayer.LayerType.BuiltInDetail:
                // The new grid is all zeros, sized [detailHeight, detailWidth] from the origin, so
                // the entire detail layer is emptied.
                m_Terrain.terrainData.SetDetailLayer(0, 0, layer.PaintLayer.DetailIndex,
                    new int[m_Terrain.terrainData.detailHeight,
                        m_Terrain.terrainData.detailWidth]);
                m_Terrain.Flush();
                break;
            case LAMMultiPaintLayer.LayerType.BuiltInTree:
                m_Terrain.terrainData.treeInstances = m_Terrain.terrainData.treeInstances.Where(ti => ti.prototypeIndex != layer.PaintLayer.DetailIndex).ToArray();
                m_Terrain.Flush();
                break;
            case LAMMultiPaintLayer.LayerType.BatchedFoliage:
                Batched.SetTypeDataRect(0, 0, layer.PaintLayer.DetailIndex, new int[m_Terrain.terrainData.detailHeight, m_Terrain.terrainData.detailWidth]);
                // Only the cleared type is rebuilt, across the whole terrain (bit 1 << DetailIndex),
                // whatever its patch type.
                Batched.UpdateTypesSync(1L << layer.PaintLayer.DetailIndex, new Rect(0f, 0f, 1f, 1f), PatchType.All);
                break;
        }
    }
}
}
