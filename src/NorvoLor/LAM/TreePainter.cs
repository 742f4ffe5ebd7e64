/*
 * Repaints trees of one prototype on a rectangle of the terrain's detail grid. SpawnTrees keeps
 * trees that are outside the rectangle or of other prototypes, and lets each grid cell decide
 * whether existing trees of this prototype stay. It then adds one tree per positive cell, with
 * noise-driven scale, height, color and rotation, and writes the whole list back to the terrain.
 * ScaleVariation, HeightVariation and ColorVariation must be set before the call.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace NorvoLor.LAM
{
    public class TreePainter
    {
        private readonly Terrain m_Terrain;
        private readonly List<TreeInstance> m_Trees = new List<TreeInstance>();
        public TreePainter(Terrain terrain)
        {
            m_Terrain = terrain;
        }

        public MinMax ScaleVariation { get; set; }
        public MinMax HeightVariation { get; set; }
        public Gradient ColorVariation { get; set; }

        public void SpawnTrees(int xStart, int yStart, int detailIndex, int[,] data, int seed)
        {
            var td = m_Terrain.terrainData;
            // Rectangle in normalized terrain coordinates, with data indexed as [row y, column x].
            // Example: detailWidth 512, xStart 128 and 64 columns give x 0.25 and width 0.125.
            var uv = new Rect((float)xStart / td.detailWidth, (float)yStart / td.detailHeight, (float)data.GetLength(1) / td.detailWidth, (float)data.GetLength(0) / td.detailHeight);

            m_Trees.Clear();
            // A tree of this prototype inside the rectangle stays only when its cell is negative.
            // Example: a tree at x 0.3 in the rectangle above maps to column (0.3 - 0.25) / 0.125
            // * 64 = 25.6, truncated to 25.
            m_Trees.AddRange(td.treeInstances
                .Where(ti => ti.prototypeIndex != detailIndex || !uv.Contains(new Vector2(ti.position.x, ti.position.z)) || data[(int)((ti.position.z - uv.yMin) / uv.height * data.GetLength(0)), (int)((ti.position.x - uv.xMin) / uv.width * data.GetLength(1))] < 0));

            // Different seed offsets give scale and rotation, height and color their own independent
            // noise.
            var scaleRotationNoise = new LatticeNoise(seed + 564);
            var heightNoise = new LatticeNoise(seed + 26345);
            var colorNoise = new LatticeNoise(seed - 4357);

            for (int y = 0; y < data.GetLength(0); ++y)
            {
                for (int x = 0; x < data.GetLength(1); ++x)
                {
                    if (data[y, x] > 0)
                    {
                        var pos = new Vector2(uv.x + (float)x / td.detailWidth, uv.y + (float)y / td.detailHeight); //UV

                        // Noise coordinates are (xStart + x, yStart + y) here and on the next
                        // lines, so the same cell always gets the same variation when repainted.
                        var scale = ScaleVariation.Get(scaleRotationNoise.GetValue01(xStart + x, yStart + y));
                        var heightScale = HeightVariation.Get(heightNoise.GetValue01(xStart + x, yStart + y));
                        var color = ColorVariation.Evaluate(colorNoise.GetValue01(xStart + x, yStart + y));

                        // Height is sampled at the cell and divided by terrain height to stay
                        // normalized; rotation is the signed noise in (-1, 1] times 2π, width uses
                        // the scale, and height uses the scale times the height factor.
                        var instance = new TreeInstance
                        {
                            color = new Color32((byte)(255f * color.r), (byte)(255f * color.g), (byte)(255f * color.b), 255),
                            lightmapColor = new Color32(255, 255, 255, 255),
                            heightScale = scale * heightScale,
                            position = new Vector3(pos.x, td.GetInterpolatedHeight(pos.x, pos.y) / td.size.y, pos.y), //pos normalized
                            prototypeIndex = detailIndex,
                            rotation = scaleRotationNoise.GetValue(xStart + x, yStart + y) * 2 * Mathf.PI,
                            widthScale = scale,
                        };

                        m_Trees.Add(instance);
                    }
                }
            }

            // Replaces every tree on the terrain with the kept and new ones.
            td.treeInstances = m_Trees.ToArray();
            td.RefreshPrototypes();
        }
    }
}
