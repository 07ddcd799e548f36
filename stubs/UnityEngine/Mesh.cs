// Stand-in for UnityEngine.Mesh (Unity engine): vertex, uv and index data, submeshes and bounds kept in memory.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private readonly List<SubMeshDescriptor> _subMeshes = new List<SubMeshDescriptor> { default };
        private readonly List<int[]> _subMeshIndices = new List<int[]> { new int[0] };

        public Mesh()
        {
        }

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set => _vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        public Vector2[] uv { get; set; } = new Vector2[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public Bounds bounds { get; set; }

        /// <summary>All submeshes' indices joined (setting it makes one submesh).</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] part in _subMeshIndices) all.AddRange(part);
                return all.ToArray();
            }
            set
            {
                subMeshCount = 1;
                SetTriangles(value, 0);
            }
        }

        public int subMeshCount
        {
            get => _subMeshes.Count;
            set
            {
                int count = Math.Max(1, value);
                while (_subMeshes.Count > count)
                {
                    _subMeshes.RemoveAt(_subMeshes.Count - 1);
                    _subMeshIndices.RemoveAt(_subMeshIndices.Count - 1);
                }
                while (_subMeshes.Count < count)
                {
                    _subMeshes.Add(default);
                    _subMeshIndices.Add(new int[0]);
                }
            }
        }

        public SubMeshDescriptor GetSubMesh(int index) => _subMeshes[index];

        public void SetTriangles(int[] triangles, int submesh)
        {
            // No index is checked against the vertex count here, while Unity rejects triangles
            // that refer to vertices out of range.
            int[] copy = triangles != null ? (int[])triangles.Clone() : new int[0];
            _subMeshIndices[submesh] = copy;
            // Bounds are left as they were, whereas Unity recalculates them when triangles are set
            // unless told not to.
            _subMeshes[submesh] = Describe(copy, new SubMeshDescriptor(0, copy.Length));
        }

        private static SubMeshDescriptor Describe(int[] indices, SubMeshDescriptor desc)
        {
            if (indices.Length == 0) return desc;
            int min = int.MaxValue, max = int.MinValue;
            foreach (int i in indices)
            {
                if (i < min) min = i;
                if (i > max) max = i;
            }
            desc.firstVertex = min;
            desc.vertexCount = max - min + 1;
            return desc;
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (Vector3 v in _vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>
        /// Does nothing here, unlike Unity, which computes normals from the triangles and vertices.
        /// </summary>
        public void RecalculateNormals()
        {
        }

        /// <summary>Nothing is uploaded (there is no GPU); the data stays readable here.</summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
        }
    }
}
