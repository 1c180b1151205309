// Stand-in for Unity's Mesh, MeshFilter and MeshRenderer: vertex data kept as given, bounds and
// normals computed from it; nothing is drawn.
using System;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>();

        public Mesh() { }

        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        public int vertexCount => _vertices.Length;
        /// <summary>
        /// Unlike Unity, setting this checks no indices and leaves bounds as they were.
        /// </summary>
        public int[] triangles { get; set; } = Array.Empty<int>();
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public Vector3[] normals { get; set; } = Array.Empty<Vector3>();
        public Color[] colors { get; set; } = Array.Empty<Color>();
        public Bounds bounds { get; set; }

        public void Clear()
        {
            _vertices = Array.Empty<Vector3>();
            triangles = Array.Empty<int>();
            uv = Array.Empty<Vector2>();
            normals = Array.Empty<Vector3>();
            colors = Array.Empty<Color>();
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        // Each vertex gets the normalized sum of the face normals of the triangles that use it.
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            var t = triangles ?? Array.Empty<int>();
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                if (t[i] >= n.Length || t[i + 1] >= n.Length || t[i + 2] >= n.Length) continue;
                var face = Vector3.Cross(_vertices[t[i + 1]] - _vertices[t[i]], _vertices[t[i + 2]] - _vertices[t[i]]);
                n[t[i]] += face; n[t[i + 1]] += face; n[t[i + 2]] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Unity gives a copy here; this returns sharedMesh.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds? LocalBounds() => GetComponent<MeshFilter>()?.sharedMesh?.bounds;
    }
}
