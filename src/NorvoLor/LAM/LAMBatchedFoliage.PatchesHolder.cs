using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorvoLor.LAM
{
/// <summary>
/// This script represents foliage batching at the terrain chunk level.
/// It stores generated prefabs for foliage patches and is used when culling them.
/// </summary>
public class LAMBatchedFoliage_PatchesHolder : MonoBehaviour
{
    /// <summary>
    /// Represents data related to the patch culling state.
    /// </summary>
    struct PatchCullData
    {
        /// <summary>
        /// Reference to the renderer to allow it to enable and disable.
        /// </summary>
        public MeshRenderer Renderer;
    }

    /// <summary>
    /// List of all generated foliage patches, prefabs or instances, stored here.
    /// </summary>
    public GameObject[] PatchObjects;

    /// <summary>
    /// Whether the patches are merged prefab objects with all foliage batched in a single renderer.
    /// </summary>
    [HideInInspector]
    public bool MergeGeometry;

    /// <summary>
    /// Object holding the foliage of this patches holder.
    /// </summary>
    [HideInInspector]
    public GameObject FoliageHolder;

    /// <summary>
    /// List of all generated foliage patches. This will be present only in case the patches are using LAMPatch for culling (standard prefab instance type)
    /// </summary>
    public List<PatchCulling> LAMPatches = new List<PatchCulling>();

    /// <summary>
    /// Prepared list of all cotrolled patches and their related data for sorting by patch index. This will be present only in case the patches are merged prefab objects, which also require all foliage to be batched in single Renderer.
    /// </summary>
    private PatchCullData[] m_PatchCull;

    /// <summary>
    /// The culling group associated with all patches stored
    /// </summary>
    private CullingGroup m_Culling;

    /// <summary>
    /// Foliage system this Patches Holder belongs to
    /// </summary>
    private LAMBatchedFoliage m_BatchedFoliage;

    /// <summary>
    /// The index on this foliage layer. Used to grab proper data.
    /// </summary>
    private int m_LayerIndex;

    /// <summary>
    /// The number of spheres culling group was created with.
    /// </summary>
    private int m_SpheresCount;

    /// <summary>
    /// For making sure that we do not try to re-initialize this more than once.
    /// </summary>
    private bool m_Initialized;

    /// <summary>
    /// Shadow casting mode defined from inspector, without override for current level of detail.
    /// Stored here in order to keep track of setting until level of detail 0 changes it.
    /// </summary>
    private UnityEngine.Rendering.ShadowCastingMode m_DefaultShadowMode;

    /// <summary>
    /// Used to initialize this holder. Only once.
    /// </summary>
    /// <param name="foliage"></param>
    void Initialize(LAMBatchedFoliage foliage)
    {
        // make sure we do not initialize for more than once
        if (m_Initialized)
            return;

        // Set before the checks below, so a failed lookup is not retried on later calls unless
        // PrepareCull clears the flag.
        m_Initialized = true;

        // With a null argument, the component searches its own parents for the foliage system.
        m_BatchedFoliage = foliage ?? GetComponentInParent<LAMBatchedFoliage>();

        if (!m_BatchedFoliage)
        {
            Debug.LogError("LAMBatchedFoliage_PatchesHolder cannot find parent LAMBatchedFoliage script. Disabling.", this);
            enabled = false;
            return;
        }

        // The layer index is the position of the foliage type whose PatchesHolder is this object;
        // -1 means no type points back here.
        m_LayerIndex = Array.FindIndex(m_BatchedFoliage.Types, l => l.PatchesHolder == this);
        if (m_LayerIndex < 0)
        {
            Debug.LogError("LAMBatchedFoliage_PatchesHolder cannot find its corresponding layer. Disabling.", this);
            enabled = false;
            return;
        }

        // do not setup culling group with an editor - variables it depends on might not exist
        if (!Application.isPlaying)
            return;

        LAMBatchedFoliage.FoliageType type = m_BatchedFoliage.Types[m_LayerIndex];

        // Requires the type's PatchPrefab to have a Renderer, otherwise this throws.
        m_DefaultShadowMode =
            type.PatchPrefab.GetComponent<Renderer>().shadowCastingMode;

        // create patch cull data
        // note: patch cull data is only for prefabs of "Merge Geometry" type,
        // since we need to keep track of each renderer manually
        if (MergeGeometry)
            m_PatchCull = new PatchCullData[PatchObjects.Length];

        // override will set both lod distances to the same value
        float shadowCullDistance = type.OverrideCullDistance > 0f
            ? type.OverrideCullDistance * (type.ShadowCullDistance / type.CullDistance)
            : type.ShadowCullDistance;

        // Example: override 100 with shadow 45 and cull 150 gives a shadow distance of 30, keeping
        // the same shadow to cull ratio. A CullDistance of zero would make that ratio divide by
        // zero.
        float cullDistance = type.OverrideCullDistance > 0f
            ? type.OverrideCullDistance
            : type.CullDistance;

        // Disposes and rebuilds any existing group, so it can be called again when the ranges
        // change.
        SetupCullingGroup(shadowCullDistance, cullDistance);
    }

    /// <summary>
    /// Setup culling group. Called when level of detail ranges are updated.
    /// </summary>
    /// <param name="halfDistance"></param>
    /// <param name="maxDistance"></param>
    private void SetupCullingGroup(float halfDistance, float maxDistance)
    {
        // create patch nodes
        int patchesRes = m_BatchedFoliage.PatchesResolution;
        Vector3 size = m_BatchedFoliage.GetComponent<Terrain>().terrainData.size;
        // Half the diagonal of one patch, so each sphere covers its square patch. Example: a 1000
        // by 1000 terrain at resolution 10 gives about 70.7.
        float radius = new Vector2(size.x, size.z).magnitude / patchesRes / 2; // approx
        if (m_Culling != null)
        {
            m_Culling.Dispose();
        }

        // Uses Camera.main below, so at least one camera must be tagged MainCamera at runtime or
        // this throws.
        m_Culling = new CullingGroup();
        BoundingSphere[] spheres = new BoundingSphere[patchesRes * patchesRes];
        m_SpheresCount = patchesRes * patchesRes;
        for (int y = 0; y < patchesRes; ++y)
        {
            for (int x = 0; x < patchesRes; ++x)
            {
                Rect rect = m_BatchedFoliage.GetPatchRect(y, x);
                Vector3 worldPos = m_BatchedFoliage.UvToTerrain(rect.center);
                
                // Row-major sphere index. It must match the patchIndex used for PatchObjects and
                // m_PatchCull.
                int index = y * patchesRes + x;
                // The patch centre is relative to the terrain, so this holder's world position is
                // added.
                spheres[index].position = worldPos + transform.position;
                spheres[index].radius = radius;
            }
        }
        m_Culling.SetBoundingSpheres(spheres);
        m_Culling.SetBoundingSphereCount(spheres.Length);
        m_Culling.onStateChanged = OnPatchCullingStateChanged;
        // Two distances give three bands: 0 below halfDistance, 1 up to maxDistance, 2 beyond it.
        m_Culling.SetBoundingDistances(new[] { halfDistance, maxDistance });
        m_Culling.SetDistanceReferencePoint(Camera.main.transform);
        m_Culling.targetCamera = Camera.main;
    }

    private void OnPatchCullingStateChanged(CullingGroupEvent evt)
    {
        Cull(evt.index, evt.currentDistance);
    }

    /// <summary>
    /// Toggles patch renderer according to distance band
    /// </summary>
    private void Cull(int objIndex, int distance)
    {
        // LAMPatches is in build order, so the patch is found through its object instead.
        PatchCulling pc = PatchObjects[objIndex] ? PatchObjects[objIndex].GetComponent<PatchCulling>() : null;
        if (MergeGeometry)
        {
            GameObject go = PatchObjects[objIndex];
            if (!go)
                return;

            MeshRenderer renderer = m_PatchCull[objIndex].Renderer;
            if (!renderer)
                return;

            // Band 2 is beyond maxDistance, so merged renderers show only in bands 0 and 1.
            m_PatchCull[objIndex].Renderer.enabled = (distance < 2);
        }
        else
        {
            if (!pc)
                return;

            // Band 2 is beyond maxDistance, so patch renderers show only in bands 0 and 1.
            pc.RendererEnabled(distance < 2);
        }

        // Merged geometry has no PatchCulling, so its renderer takes the mode. A type whose
        // quality level disables its shadows keeps them off in every band.
        var shadowMode = distance == 0 || m_BatchedFoliage.Types[m_LayerIndex].ForceDisableShadows ? UnityEngine.Rendering.ShadowCastingMode.Off : m_DefaultShadowMode;
        if (distance < 3 && MergeGeometry)
            m_PatchCull[objIndex].Renderer.shadowCastingMode = shadowMode;
        else if (distance < 3)
            pc.ShadowCastingMode(shadowMode);
    }

    /// <summary>
    /// Happens when this is destroyed (mostly when container is destroyed), Dispose of the culling group.
    /// </summary>
    private void OnDestroy()
    {
        // A CullingGroup holds native memory and must be disposed explicitly, or it leaks.
        if (m_Culling != null)
        {
            m_Culling.Dispose();
            m_Culling = null;
        }
    }

    ///<summary> Add object to collection, used when it initializes</summary>
    public void AddObject(int patchIndex, GameObject go)
    {
        // PatchObjects must already be sized to cover patchIndex.
        PatchObjects[patchIndex] = go;
    }
    public void AddLAMPatch(PatchCulling pc)
    {
        LAMPatches.Add(pc);
    }
    public void RemoveLAMPatch(PatchCulling pc)
    {
        LAMPatches.Remove(pc);
    }

    /// <summary>
    /// Prepare and apply setting for foliage patch
    /// </summary>
    /// <param name="patchIndex"></param>
    public void PrepareCull(int patchIndex, LAMBatchedFoliage foliage)
    {
        Initialize(foliage);

        // prepared, but no culling group
        if (m_Culling == null)
        {
            // most likely this is editor only
            return;
        }

        // do some safeties
        if (m_SpheresCount <= patchIndex)
        {
            // things changed, need to re-initialize
            m_Initialized = false;
            Initialize(foliage);
        }

        // only if we have actual patches for it
        if (MergeGeometry)
            m_PatchCull[patchIndex].Renderer = PatchObjects[patchIndex].GetComponent<MeshRenderer>();

        // Applies the current band at once, since onStateChanged fires only when a sphere's band
        // changes.
        Cull(patchIndex, m_Culling.GetDistance(patchIndex));
    }

    /// <summary>
    /// Called when culling distances are changed at runtime, to update the culling distances
    /// </summary>
    public void UpdateCullDistances(float halfDistance, float maxDistance)
    {
        // Before initialization there is no group to update. In the editor the flag is set but the
        // group is null, so this line throws there.
        if (!m_Initialized)
            return;

        m_Culling.SetBoundingDistances(new[] { halfDistance, maxDistance });
    }

    public void DestroyPatches()
    {
        // Null entries, such as patches that were already destroyed, are skipped.
        for (int i = 0; i < LAMPatches.Count; i++)
        {
            if (LAMPatches[i] != null)
                LAMPatches[i].DestroyPatch();
        }
        LAMPatches.Clear();
    }
}
}
