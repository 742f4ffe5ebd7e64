/*
 * On Start, copies LayerDistances into the Camera on the same object as per-layer cull distances,
 * first replacing any zero entry with that camera's far clip plane.
 */
using UnityEngine;

namespace NorvoLor.LAM
{
    [ExecuteInEditMode]
    public class SetLayerCullDistances : MonoBehaviour
    {
        public bool ApplyToEditorCamera = false;
        [HideInInspector]
        public float[] LayerDistances = new float[32]; 
        new Camera camera = null;

        private void Start()
        {
            camera = GetComponent<Camera>();
            for(int i = 0; i < LayerDistances.Length; ++i)
            {
                if(LayerDistances[i] == 0)
                    LayerDistances[i] = camera.farClipPlane;
            }
            camera.layerCullDistances = LayerDistances;
        }
    }
}
