/*
 * Asset that holds one serialized array of longs, hidden from the inspector.
 */
using UnityEngine;

namespace NorvoLor.LAM
{
public class LAMBatchedFoliage_TypeDataHolder : ScriptableObject
{
    [HideInInspector]
    public long[] Data;
}
}
