/*
 * Creates one hidden, non-editable GameObject per patch instance under a root, each with a
 * MeshFilter and MeshRenderer that share the mesh and materials given to Reset, and hands back the
 * renderers. Reset must run before AddPatchInstance, and Clear only forgets the collected
 * renderers without destroying their objects.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NorvoLor.LAM
{
    public class PatchBuilder
    {
        private readonly List<MeshRenderer> m_Objects = new List<MeshRenderer>();

        private Mesh m_LastMesh;
        private Material[] m_LastMaterials;
        private GameObject m_LastRoot;
        private int m_InstanceIndex;

        public int InstanceCount { get { return m_InstanceIndex; } }

        public void Clear()
        {
            m_InstanceIndex = 0;
            m_Objects.Clear();
        }

        /// <summary>
        /// Position, rotation and scale are local to the root passed to Reset.
        /// </summary>
        public void AddPatchInstance(Vector3 patchPos, Quaternion patchRot, Vector3 patchScale)
        {
            GameObject go = new GameObject();

            go.hideFlags |= HideFlags.HideInHierarchy | HideFlags.NotEditable;
            MeshFilter meshFilter = go.AddComponent<MeshFilter>();
            meshFilter.sharedMesh = m_LastMesh;
            MeshRenderer meshRenderer = go.AddComponent<MeshRenderer>();

            meshRenderer.materials = m_LastMaterials;
            m_Objects.Add(meshRenderer);

            go.transform.parent = m_LastRoot.transform;
            go.transform.localPosition = patchPos;
            go.transform.localRotation = patchRot;
            go.transform.localScale = patchScale;

            m_InstanceIndex++;
        }

        static bool HasData(System.Array array)
        {
            return array != null && array.Length > 0;
        }

        /// <summary>
        /// Returns the renderers added since the last Clear or Reset as a new array.
        /// </summary>
        public MeshRenderer[] CreatePatch()
        {
            return m_Objects.ToArray();
        }

        public void Reset(Mesh mesh, Material[] mat, GameObject root)
        {
            Clear();
            m_LastMesh = mesh;
            m_LastMaterials = mat;
            m_LastRoot = root;
        }
    }
}
