/*
 * At start, copies the parent terrain's coloring texture, world position and size into this
 * object's renderer through a material property block, so its shader can line up with the terrain;
 * it does nothing when the terrain, the terrain tool or the renderer is missing.
 */
using UnityEngine;

namespace NorvoLor.LAM
{
public class LAMCopyTerrainMaterialProps : MonoBehaviour {
    void Start() {
        Terrain terrain = GetComponentInParent<Terrain>();
        LAMTerrainTool lamTerrain = GetComponentInParent<LAMTerrainTool>();
        Renderer meshRenderer = GetComponent<Renderer>();
        if (!terrain || !lamTerrain || !meshRenderer)
        {
            return;
        }

        var matProps = new MaterialPropertyBlock();
        // Falls back to the tool's gray texture when no color paint texture is assigned.
        matProps.SetTexture("_LAM_ColoringLayer", lamTerrain.ColorPaintTexture ? lamTerrain.ColorPaintTexture : LAMTerrainTool.GetGrayTexture());
        matProps.SetVector("_LAM_TerrainWorldPosition", terrain.transform.position);
        matProps.SetVector("_LAM_TerrainSize", terrain.terrainData.size);
        meshRenderer.SetPropertyBlock(matProps);
    }
}
}
