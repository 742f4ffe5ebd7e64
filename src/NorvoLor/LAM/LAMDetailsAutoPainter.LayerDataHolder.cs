/*
 * Asset that holds one serialized byte array, hidden from the inspector.
 */
using UnityEngine;

namespace NorvoLor.LAM
{
public class LAMDetailsAutoPainter_LayerDataHolder : ScriptableObject
{
    [HideInInspector]
    public byte[] Data;
}
}
