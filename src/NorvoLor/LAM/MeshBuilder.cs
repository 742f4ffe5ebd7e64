/*
 * Merges many transformed copies of one source mesh into a single mesh. Reset clears the
 * accumulated lists and reads the source's channels once per distinct mesh. AddMeshInstance
 * appends one copy moved by a matrix and tinted by a color, and CreateMesh turns the lists into a
 * new Mesh. Reset must run before the first AddMeshInstance, and the source's channels decide
 * which lists get filled, so every filled list stays as long as the vertex list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorvoLor.LAM
{
    public class MeshBuilder
    {
        private readonly List<Vector3> m_Vertices = new List<Vector3>();
        private readonly List<Vector3> m_Normals = new List<Vector3>();
        private readonly List<Vector4> m_Tangents = new List<Vector4>();
        private readonly List<int> m_Indices = new List<int>();
        private readonly List<Vector2> m_UVs = new List<Vector2>();
        private readonly List<Vector2> m_UV2s = new List<Vector2>();
        private readonly List<Vector2> m_UV3s = new List<Vector2>();
        private readonly List<Vector2> m_UV4s = new List<Vector2>();
        private readonly List<Color> m_Colors = new List<Color>();

        private MeshTopology m_Topology;
        /// <summary>
        /// The m_Last fields cache the source mesh's arrays read in Reset and are reused by every
        /// AddMeshInstance until a different mesh is passed.
        /// </summary>
        private Mesh m_LastMesh;
        private int m_InstanceIndex;
        private Vector3[] m_LastVertices;
        private Vector3[] m_LastNormals;
        private Vector4[] m_LastTangents;
        private int[] m_LastIndices;
        private Vector2[] m_LastUVs;
        private Vector2[] m_LastUV2s;
        private Vector2[] m_LastUV3s;
        private Vector2[] m_LastUV4s;
        private Color[] m_LastColors;

        /// <summary>
        /// Returns a copy of the accumulated indices.
        /// </summary>
        public int[] Indices { get { return m_Indices.ToArray(); } }
        /// <summary>
        /// Number of AddMeshInstance calls since the last Clear or Reset.
        /// </summary>
        public int InstanceCount { get { return m_InstanceIndex; } }

        public void Clear()
        {
            m_InstanceIndex = 0;
            m_Vertices.Clear();
            m_Normals.Clear();
            m_Tangents.Clear();
            m_Indices.Clear();
            m_UVs.Clear();
            m_UV2s.Clear();
            m_UV3s.Clear();
            m_UV4s.Clear();
            m_Colors.Clear();
        }

        public void AddMeshInstance(Matrix4x4 transform, Color colorModifier)
        {
            // Normals go through the inverse transpose and tangents, which lie in the surface,
            // through the transform itself, so the two stay perpendicular under non-uniform scale.
            var invTransformT = transform.inverse.transpose;
            int vertexCount = m_LastVertices.Length;
            // Source indices point at the source's own vertices, so each is shifted by the vertex
            // count already accumulated. Example: a 4-vertex source added a third time starts at
            // 8, so index 2 becomes 10.
            int startIndex = m_Vertices.Count;

            for (int i = 0; i < vertexCount; ++i)
            {
                var pos = transform.MultiplyPoint(m_LastVertices[i]);
                m_Vertices.Add(pos);

                if (HasData(m_LastNormals))
                {
                    var normal = invTransformT.MultiplyVector(m_LastNormals[i]);
                    m_Normals.Add(normal);
                }

                if (HasData(m_LastTangents))
                {
                    var tangent = Vector4.zero;
                    var prevTangent = m_LastTangents[i];
                    // Only xyz is transformed and renormalized; w keeps the source's handedness
                    // sign.
                    tangent = transform.MultiplyVector(new Vector3(prevTangent.x, prevTangent.y, prevTangent.z)).normalized;
                    tangent.w = prevTangent.w;
                    m_Tangents.Add(tangent);
                }

                if (HasData(m_LastUVs))
                {
                    var uv = m_LastUVs[i];
                    m_UVs.Add(uv);
                }

                if (HasData(m_LastUV2s))
                {
                    var uv2 = m_LastUV2s[i];
                    m_UV2s.Add(uv2);
                }

                if (HasData(m_LastUV3s))
                {
                    var uv3 = m_LastUV3s[i];
                    m_UV3s.Add(uv3);
                }

                if (HasData(m_LastUV4s))
                {
                    var uv4 = m_LastUV4s[i];
                    m_UV4s.Add(uv4);
                }

                if (HasData(m_LastColors))
                {
                    var col = m_LastColors[i];
                    // Component-wise product, so a white modifier leaves the source colors as they
                    // are.
                    col *= colorModifier;

                    m_Colors.Add(col);
                }
            }

            for (int i = 0; i < m_LastIndices.Length; ++i)
            {
                m_Indices.Add(m_LastIndices[i] + startIndex);
            }

            m_InstanceIndex++;
        }

        /// <summary>
        /// Null and empty both count as a missing channel; Unity returns empty arrays for channels
        /// a mesh lacks.
        /// </summary>
        static bool HasData(Array array)
        {
            return array != null && array.Length > 0;
        }

        /// <summary>
        /// Builds a fresh Mesh on each call; channels the source lacks are left unset, and the
        /// builder's lists stay intact for further calls.
        /// </summary>
        public Mesh CreateMesh()
        {
            var mesh = new Mesh();

            mesh.vertices = m_Vertices.ToArray(); //WE SHOULD SET IT FIRST!!!
            // Set after the vertices because Unity checks indices against the current vertex
            // count; all indices go into submesh 0 with the source's topology.
            mesh.SetIndices(m_Indices.ToArray(), m_Topology, 0);

            if (HasData(m_LastNormals))
            {
                mesh.normals = m_Normals.ToArray();
            }

            if (HasData(m_LastTangents))
            {
                mesh.tangents = m_Tangents.ToArray();
            }

            if (HasData(m_LastUVs))
            {
                mesh.uv = m_UVs.ToArray();
            }

            if (HasData(m_LastUV2s))
            {
                mesh.uv2 = m_UV2s.ToArray();
            }

            if (HasData(m_LastUV3s))
            {
                mesh.uv3 = m_UV3s.ToArray();
            }

            if (HasData(m_LastUV4s))
            {
                mesh.uv4 = m_UV4s.ToArray();
            }

            if (HasData(m_LastColors))
            {
                mesh.colors = m_Colors.ToArray();
            }

            return mesh;
        }

        /// <summary>
        /// Clears accumulated data on every call, but only a mesh other than the cached one is read
        /// again, so passing the same mesh object keeps the arrays read earlier.
        /// </summary>
        public void Reset(Mesh mesh)
        {
            Clear();

            if (mesh != m_LastMesh)
            {
                // cache data
                m_LastMesh = mesh;
                m_LastVertices = mesh.vertices;
                m_LastNormals = mesh.normals;
                m_LastTangents = mesh.tangents;
                // Only submesh 0 is read; other submeshes of the source are not copied.
                m_LastIndices = mesh.GetIndices(0);
                m_LastUVs = mesh.uv;
                m_LastUV2s = mesh.uv2;
                m_LastUV3s = mesh.uv3;
                m_LastUV4s = mesh.uv4;
                m_LastColors = mesh.colors;
                m_Topology = mesh.GetTopology(0);
            }
        }
    }
}
