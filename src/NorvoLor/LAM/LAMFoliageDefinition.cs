using NorvoLor.LAM.Constants;
using UnityEngine;
using UnityEngine.Serialization;

namespace NorvoLor.LAM
{
/// <summary>
/// Foliage definition used in LAMBatchedFoliage
/// </summary>
[CreateAssetMenu(fileName = "new foliage", menuName = "LAM Foliage Type")]
public class LAMFoliageDefinition : ScriptableObject
{
    /// <summary>
    /// Object used for generating instance. This prefab is instantiated to create a patch, so it is not directly modified. Assumed that it does not have transformations.
    /// MeshFilter used here to be clear that we are grabbing and visualizing mesh, we cannot just use GameObject asset since it takes basic prefab as a source of information.
    /// </summary>
    public MeshFilter PatchPrefab;

    /// <summary>
    /// Per-instance model, used when creating patches for Dynamic Patches.
    /// </summary>
    public GameObject InstancePrefab;

    /// <summary>
    /// Null when no patch prefab is set.
    /// </summary>
    public Mesh Mesh { get { return PatchPrefab ? PatchPrefab.sharedMesh : null; } }

    /// <summary>
    /// Minimum distance for Poisson Distribution used, for when creating patches for Baked Patches.
    /// </summary>
    [Range(0, 5f)]
    public float MinDistance;

    /// <summary>
    /// Whether or not we allow to rotate the instances vertically when placing down (horizontal rotation is fully random)
    /// </summary>   
    [Range(0f, 1f)]
    public float RotateToNormal = 1f;
    /// <summary>
    /// Whether each instance is turned by a random angle about its up axis.
    /// </summary>
    public bool RandomRotation;

    /// <summary>
    /// Rotation offset for the instance (most instances will probably need to transform at least slightly, because the models will not be an initially convenient orientation).
    /// </summary>   
    public Vector3 AdditionalRotation;

    /// <summary>
    /// Offset for the instance from the normal. E.g., if it sticks to the ground, instance might need to be offset up.
    /// </summary>  
    public Vector3 AdditionalOffset;

    /// <summary>
    /// Size variation for when placing down instance. We want to place it down at slightly elvated or lowered size in order to have it look more natural. In which case we take it as a value of (1,1,1) or whatever instance we place down are initially set to.
    /// </summary>   
    [MinMax(MinLimit = 0.5f, MaxLimit = 2.5f)]
    public MinMax ScaleVariation = new MinMax() { Min = 1f, Max = 1f };

    /// <summary>
    /// Defines whether foliage instances are merged into the patch geometry.
    /// </summary>   
    [HideInInspector]
    public bool MergeGeometry;

    /// <summary>
    /// Defines how foliage patches are generated.
    /// </summary>   
    [HideInInspector]
    public PatchType PatchType;
    /// <summary>
    /// Whether the type's patches are cleared for a rebuild when the quality level changes the
    /// grass density.
    /// </summary>
    [HideInInspector]
    public bool UpdateAtRuntime;

    /// <summary>
    /// Maximum number of instances in each patch.
    /// </summary>
    public int MaxPerPatch = 32;

    /// <summary>
    /// When MergeGeometry is enabled, this will control whether Renderer is enabled or disabled by static patches batch
    /// </summary>   
    [HideInInspector]
    public bool RuntimeCulling = true;

    /// <summary>
    /// Distance before shadows are culled.
    /// </summary>
    [FormerlySerializedAs("HalfCullDistance")]
    [HideInInspector]
    public float ShadowCullDistance = 45f;
    /// <summary>
    /// Distance before patches are fully culled.
    /// </summary>
    [HideInInspector]
    public float CullDistance = 150f;
}
}
