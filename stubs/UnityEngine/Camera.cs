// Stand-in for UnityEngine's cameras, layer masks and culling groups (Unity can't be had here):
// nothing is rendered; a CullingGroup sorts its spheres into distance bands once a frame and
// reports the changes, as Unity's culling pass does.
using System;
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        float[] m_LayerCullDistances = new float[32];

        /// <summary>The first enabled camera on an active GameObject tagged "MainCamera", or null.</summary>
        public static Camera main
        {
            get { return FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.CompareTag("MainCamera")); }
        }

        public float farClipPlane { get; set; } = 1000f;

        /// <summary>One distance per layer, 0 meaning the far clip plane; read and written as copies of exactly 32 floats.</summary>
        public float[] layerCullDistances
        {
            get { return (float[])m_LayerCullDistances.Clone(); }
            set
            {
                if (value == null || value.Length != 32)
                    Debug.LogError("Array needs to contain exactly 32 floats for layerCullDistances.");
                else
                    m_LayerCullDistances = (float[])value.Clone();
            }
        }
    }

    public struct LayerMask
    {
        public int value { get; set; }

        public static implicit operator int(LayerMask mask) { return mask.value; }
        public static implicit operator LayerMask(int intVal) { return new LayerMask { value = intVal }; }
    }

    public struct BoundingSphere
    {
        public Vector3 position;
        public float radius;

        public BoundingSphere(Vector3 pos, float rad) { position = pos; radius = rad; }
    }

    public struct CullingGroupEvent
    {
        public int index { get; internal set; }
        public int currentDistance { get; internal set; }
        public int previousDistance { get; internal set; }
    }

    /// <summary>
    /// Puts each sphere in a distance band, measured from the reference point to the sphere's
    /// surface: band i while nearer than distances[i], distances.Length beyond the last. After each
    /// frame's messages it updates the bands and calls onStateChanged for each sphere whose band
    /// changed; every sphere starts in band 0. Visibility is not computed, as nothing is rendered.
    /// </summary>
    public sealed class CullingGroup : IDisposable
    {
        public delegate void StateChanged(CullingGroupEvent sphere);

        BoundingSphere[] m_Spheres;
        int m_Count;
        int[] m_Bands = new int[0];
        float[] m_Distances = new float[0];
        Transform m_Reference;

        public CullingGroup() { Engine.LateFrame += Update; }

        public StateChanged onStateChanged { get; set; }
        public Camera targetCamera { get; set; }

        /// <summary>The array is kept, not copied, so later changes to it count, as in Unity.</summary>
        public void SetBoundingSpheres(BoundingSphere[] array)
        {
            m_Spheres = array;
            m_Count = array.Length;
            Array.Resize(ref m_Bands, array.Length);
        }

        public void SetBoundingSphereCount(int count)
        {
            if (count < 0 || count > m_Bands.Length)
                throw new ArgumentOutOfRangeException("count", "Count must be between 0 and the length of the bounding spheres array.");
            m_Count = count;
        }

        public void SetBoundingDistances(float[] distances) { m_Distances = (float[])distances.Clone(); }
        public void SetDistanceReferencePoint(Transform transform) { m_Reference = transform; }

        /// <summary>The sphere's band as of the last frame.</summary>
        public int GetDistance(int index) { return m_Bands[index]; }

        public void Dispose()
        {
            Engine.LateFrame -= Update;
            m_Spheres = null;
        }

        void Update()
        {
            if (m_Spheres == null || m_Reference == null)
                return;
            for (int i = 0; i < m_Count && m_Spheres != null; i++)
            {
                float d = Vector3.Distance(m_Reference.position, m_Spheres[i].position) - m_Spheres[i].radius;
                int band = 0;
                while (band < m_Distances.Length && d >= m_Distances[band])
                    band++;
                int previous = m_Bands[i];
                if (band == previous)
                    continue;
                m_Bands[i] = band;
                onStateChanged?.Invoke(new CullingGroupEvent { index = i, currentDistance = band, previousDistance = previous });
            }
        }
    }
}
