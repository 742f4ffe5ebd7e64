/*
 * Controls a group of detail patch renderers together: it switches them on or off or sets their
 * shadow casting, skipping entries that are null or destroyed, and DestroyPatch removes the whole
 * object.
 */
using UnityEngine;

public class PatchCulling : MonoBehaviour
{
    public MeshRenderer[] DetailPatches;

    public void DestroyPatch()
    {
        // Destroy takes effect at the end of the current frame, not immediately.
        Destroy(gameObject);
    }

    public void RendererEnabled(bool enabled = true)
    {
        if (DetailPatches.Length != 0)
        {
            for (int instanceIndex = 0; instanceIndex < DetailPatches.Length; instanceIndex++)
            {
                // Destroyed renderers compare equal to null in Unity, so they are skipped as well.
                if (DetailPatches[instanceIndex] != null)
                {
                    DetailPatches[instanceIndex].enabled = enabled;
                }
            }
        }
    }

    public void ShadowCastingMode(UnityEngine.Rendering.ShadowCastingMode mode)
    {
        if (DetailPatches.Length != 0)
        {
            for (int instanceIndex = 0; instanceIndex < DetailPatches.Length; instanceIndex++)
            {
                if (DetailPatches[instanceIndex] != null)
                {
                    DetailPatches[instanceIndex].shadowCastingMode = mode;
                }
            }
        }
    }
}
