using UnityEngine;

namespace NorvoLor.LAM
{
/// <summary>
/// This script stored on each foliage holder object and used for storing reference to related patches holder.
/// </summary>
public class LAMBatchedFoliage_FoliageHolder : MonoBehaviour
{
    /// <summary>
    /// Set when the foliage holder is created, so a foliage object can find the patches holder that
    /// culls it.
    /// </summary>
    [HideInInspector]
    public LAMBatchedFoliage_PatchesHolder PatchesHolder;
}
}
