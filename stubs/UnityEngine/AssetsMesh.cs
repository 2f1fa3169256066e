// Stand-in for the Unity engine: Mesh, holding its vertex channels, submesh indices and bounds.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector4[] tans = new Vector4[0];
        Color[] cols = new Color[0];
        readonly Vector2[][] uvs = { new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0] };
        List<int[]> subs = new List<int[]> { new int[0] };
        Bounds box;


        public int vertexCount => verts.Length;
        /// <summary>
        /// Always readable here, while Unity reports false for a mesh imported without read/write
        /// access.
        /// </summary>
        public bool isReadable => true;
        public Bounds bounds { get => box; set => box = value; }
        public void MarkDynamic() { }

        /// <summary>
        /// A channel whose length differs from the vertex count is stored and then read back as
        /// empty, whereas Unity rejects such an assignment with a logged error.
        /// </summary>
        static T[] Fit<T>(T[] a, int n) => a.Length == n ? (T[])a.Clone() : new T[0];
        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = Copy(value); }
        public Vector3[] normals { get => Fit(norms, verts.Length); set => norms = Copy(value); }
        public Vector4[] tangents { get => Fit(tans, verts.Length); set => tans = Copy(value); }
        public Color[] colors { get => Fit(cols, verts.Length); set => cols = Copy(value); }
        public Vector2[] uv { get => Fit(uvs[0], verts.Length); set => uvs[0] = Copy(value); }
        public Vector2[] uv2 { get => Fit(uvs[1], verts.Length); set => uvs[1] = Copy(value); }

        public void SetVertices(List<Vector3> v) => verts = v.ToArray();
        public void SetVertices(Vector3[] v) => verts = Copy(v);
        public void GetVertices(List<Vector3> v) { v.Clear(); v.AddRange(verts); }
        public void SetUVs(int channel, List<Vector2> v) => uvs[channel] = v.ToArray();
        public void SetUVs(int channel, Vector2[] v) => uvs[channel] = Copy(v);
        public void SetColors(List<Color> v) => cols = v.ToArray();
        public void SetColors(List<Color32> v) => SetColors(v.ToArray());
        public void SetColors(Color32[] v) { cols = new Color[v.Length]; for (int i = 0; i < v.Length; i++) cols[i] = v[i]; }

        public int subMeshCount
        {
            get => subs.Count;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                while (subs.Count > value) subs.RemoveAt(subs.Count - 1);
                while (subs.Count < value) subs.Add(new int[0]);
            }
        }
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (var s in subs) all.AddRange(s); return all.ToArray(); }
            set { if (!Valid(value)) return; subs = new List<int[]> { Copy(value) }; RecalculateBounds(); }
        }
        public int[] GetTriangles(int submesh) => (int[])subs[submesh].Clone();
        public void SetTriangles(int[] tris, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(tris, submesh, calculateBounds, baseVertex);
        public void SetTriangles(List<int> tris, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(tris.ToArray(), submesh, calculateBounds, baseVertex);
        void SetIndices(int[] tris, int submesh, bool calculateBounds, int baseVertex)
        {
            if (submesh < 0 || submesh >= subs.Count) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
            var t = Copy(tris);
            for (int i = 0; i < t.Length; i++) t[i] += baseVertex;
            if (!Valid(t)) return;
            subs[submesh] = t;
            if (calculateBounds) RecalculateBounds();
        }
        bool Valid(int[] t)
        {
            if (t == null) return false;
            if (t.Length % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return false; }
            foreach (int i in t) if (i < 0 || i >= verts.Length) { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices."); return false; }
            return true;
        }

        public void Clear()
        {
            verts = new Vector3[0]; norms = new Vector3[0]; tans = new Vector4[0]; cols = new Color[0];
            for (int i = 0; i < uvs.Length; i++) uvs[i] = new Vector2[0];
            subs = new List<int[]> { new int[0] };
            box = default;
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { box = default; return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (var v in verts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            box = new Bounds((min + max) * 0.5f, max - min);
        }

        // Area-weighted face normals summed per vertex, as the engine does (no welding by position).
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var s in subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    var f = Vector3.Cross(verts[s[i + 1]] - verts[s[i]], verts[s[i + 2]] - verts[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }
    }
}
