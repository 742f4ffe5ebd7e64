/*
 * Holds one paint layer's target (a built-in detail, a built-in tree or a batched foliage type)
 * and a grid of values, and writes a set of such layers into a terrain region. InitData fills the
 * grid with -1, which SetDetailLayer treats as "keep the terrain's current value". ApplyLayers
 * dispatches each layer by its type and skips indices outside the matching prototype list. It also
 * reports the batched foliage types it wrote as a bit mask. The name helpers turn a layer's target
 * into display text.
 */
using System;
using System.Linq;
using UnityEngine;

namespace NorvoLor.LAM
{
       [System.Serializable]
    public class LAMMultiPaintLayer
    {
        public enum LayerType { BuiltInDetail, BuiltInTree, BatchedFoliage }

        public LayerType Type;
        /// <summary>
        /// Index into detailPrototypes, treePrototypes or the batched foliage Types array,
        /// depending on Type.
        /// </summary>
        public int DetailIndex;

        [MinMax(MinLimit = 0.5f, MaxLimit = 2.5f)]
        public MinMax TreeScaleVariation = new MinMax { Min = 1, Max = 1 };
        [MinMax(MinLimit = 0.5f, MaxLimit = 2.5f)]
        public MinMax TreeHeightVariation = new MinMax { Min = 1, Max = 1 };
        public Gradient TreeColorVariation;

        /// <summary>
        /// Indexed [row, column], that is [y, x], as InitData allocates it; not serialized, so it
        /// has to be created again before ApplyLayers can use it.
        /// </summary>
        [NonSerialized, System.Xml.Serialization.XmlIgnore]
        public int[,] Data;

        /// <summary>
        /// Writes every layer at the region origin (xStart, yStart). Tree layers get seed treesSeed
        /// + 7647*i, so two tree layers in one call get different seeds; for example, seed 100 at
        /// layer 2 gives 15394. batchedMask gets bit n set for each batched type n that was
        /// written; types 0 and 3 give 9.
        /// </summary>
        public static void ApplyLayers(LAMMultiPaintLayer[] layers, int xStart, int yStart, Terrain terrain, int treesSeed, out long batchedMask)
        {
            var td = terrain.terrainData;
            var bf = terrain.GetComponent<LAMBatchedFoliage>();
            // One painter serves all tree layers; its three variation settings are overwritten
            // before each layer spawns, so no layer inherits another's values.
            var tp = new TreePainter(terrain);

            batchedMask = 0;

            for (int i = 0; i < layers.Length; i++)
            {
                var layer = layers[i];
                switch (layer.Type)
                {
                    case LayerType.BuiltInDetail:
                        // An index past the prototype list skips the layer silently rather than
                        // throwing.
                        if (layer.DetailIndex >= td.detailPrototypes.Length)
                            break;
                        SetDetailLayer(xStart, yStart, td, layer);
                        break;
                    case LayerType.BuiltInTree:
                        if (layer.DetailIndex >= td.treePrototypes.Length)
                            break;
                        tp.ColorVariation = layer.TreeColorVariation;
                        tp.ScaleVariation = layer.TreeScaleVariation;
                        tp.HeightVariation = layer.TreeHeightVariation;
                        tp.SpawnTrees(xStart, yStart, layer.DetailIndex, layer.Data, treesSeed + 7647*i);
                        break;
                    case LayerType.BatchedFoliage:
                        if (layer.DetailIndex >= bf.Types.Length)
                            break;
                        bf.SetTypeDataRect(xStart, yStart, layer.DetailIndex, layer.Data);
                        // Records the written type so the caller can tell which foliage types
                        // changed.
                        batchedMask |= 1L << layer.DetailIndex;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Reads the terrain's current detail values for the same block (width is the column count,
        /// height the row count), puts the old value into every negative cell, then writes the
        /// whole block back. layer.Data is changed in place, so after the call its -1 markers are
        /// gone; for example, new row {-1, 4} over old {2, 0} becomes {2, 4}.
        /// </summary>
        private static void SetDetailLayer(int xStart, int yStart, TerrainData td, LAMMultiPaintLayer layer)
        {
            var oldLayer = td.GetDetailLayer(xStart, yStart, layer.Data.GetLength(1), layer.Data.GetLength(0), layer.DetailIndex);
            // combine new layer (and some old, depending on regions)
            for (int i = 0; i < layer.Data.GetLength(0); i++)
            {
                for (int j = 0; j < layer.Data.GetLength(1); j++)
                {
                    if (layer.Data[i, j] < 0)
                        layer.Data[i, j] = oldLayer[i, j];
                }
            }

            td.SetDetailLayer(xStart, yStart, layer.DetailIndex, layer.Data);
        }

        public void InitData(int x, int y)
        {
            // The y argument gives the rows and the x argument the columns.
            Data = new int[y, x];
            for (int i = 0; i < Data.GetLength(0); i++)
            {
                for (int j = 0; j < Data.GetLength(1); j++)
                {
                    // -1 marks the cell as unpainted.
                    Data[i, j] = -1;
                }
            }
        }

        /// <summary>
        /// Lists the names of every target of the given type, read from the owner's Terrain or
        /// LAMBatchedFoliage component.
        /// </summary>
        public static string[] GetLayerNames(LayerType type, Component ownerComponent)
        {
            switch (type)
            {
                case LayerType.BuiltInDetail:
                    return GetDetailLayerNames(ownerComponent.GetComponent<Terrain>());
                case LayerType.BuiltInTree:
                    return GetTreeLayerNames(ownerComponent.GetComponent<Terrain>());
                case LayerType.BatchedFoliage:
                    return GetFoliageLayerNames(ownerComponent.GetComponent<LAMBatchedFoliage>());
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public static string[] GetDetailLayerNames(Terrain terrain)
        {
            // Fallback order is mesh prototype name, then texture name, then "detail #" plus the
            // index.
            return terrain.terrainData.detailPrototypes.Select((dp, i) => dp.prototype ? dp.prototype.name
                             : dp.prototypeTexture ? dp.prototypeTexture.name
                             : "detail #" + i).ToArray();
        }

        public static string[] GetTreeLayerNames(Terrain terrain)
        {
            return terrain.terrainData.treePrototypes.Select((dp, i) => dp.prefab
                             ? dp.prefab.name
                             : "tree #" + i).ToArray();
        }

        public static string[] GetFoliageLayerNames(LAMBatchedFoliage bf)
        {
            // With no foliage component, the result is an empty list instead of an exception.
            if (!bf)
                return new string[0];
            return bf.Types.Select((l, i) => bf.GetTypeName(i)).ToArray();
        }

        /// <summary>
        /// Uses the same naming rules as the list helpers but only for this layer's index; it
        /// returns "&lt;invalid&gt;" when the component is missing or the index is out of range.
        /// </summary>
        public string GetLayerName(Component ownerComponent)
        {
            var index = DetailIndex;
            switch (Type)
            {
                case LayerType.BuiltInDetail:
                    var terrain = ownerComponent.GetComponent<Terrain>();
                    if (!terrain || index >= terrain.terrainData.detailPrototypes.Length)
                        return "<invalid>";
                    var dp = terrain.terrainData.detailPrototypes[index];
                    return dp.prototype ? dp.prototype.name : dp.prototypeTexture ? dp.prototypeTexture.name : "detail #" + index;
                case LayerType.BuiltInTree:
                    var terrain1 = ownerComponent.GetComponent<Terrain>();
                    if (!terrain1 || index >= terrain1.terrainData.treePrototypes.Length)
                        return "<invalid>";
                    var tp = terrain1.terrainData.treePrototypes[index];
                    return tp.prefab ? tp.prefab.name : "tree #" + index;
                case LayerType.BatchedFoliage:
                    var bf = ownerComponent.GetComponent<LAMBatchedFoliage>();
                    if (!bf || index >= bf.Types.Length)
                        return "<invalid>";
                    return bf.GetTypeName(index);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Compares the target only; variations and Data are ignored.
        /// </summary>
        public bool IsSameAs(LAMMultiPaintLayer other)
        {
            return Type == other.Type && DetailIndex == other.DetailIndex;
        }
    }
}
