// Stand-in for the Unity engine: the geometry behind the physics stand-in. Every collider's world
// shape is a core (point, segment or oriented box) grown by a radius; queries use exact closest
// points between cores, conservative advancement for casts and separating axes for penetration.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal struct Shape
    {
        public int kind; // -1 none, 0 point, 1 segment, 2 box
        public Vector3 a, b, half;
        public Quaternion rot;
        public float r;
        public static readonly Shape None = new Shape { kind = -1, rot = Quaternion.identity };
        public static Shape Point(Vector3 p, float r) => new Shape { kind = 0, a = p, b = p, rot = Quaternion.identity, r = r };
        public static Shape Segment(Vector3 a, Vector3 b, float r) => new Shape { kind = 1, a = a, b = b, rot = Quaternion.identity, r = r };
        public static Shape Box(Vector3 c, Quaternion q, Vector3 half) => new Shape { kind = 2, a = c, b = c, rot = q, half = half };
        public static Shape Capsule(Vector3 center, Quaternion rot, Vector3 scale, float radius, float height, int direction)
        {
            float sa = MathF.Abs(scale[direction]), sr = 0f;
            for (int i = 0; i < 3; i++) if (i != direction) sr = MathF.Max(sr, MathF.Abs(scale[i]));
            float r = radius * sr, h = MathF.Max(0f, height * sa * 0.5f - r);
            var axis = Vector3.zero; axis[direction] = 1f; axis = rot * axis;
            return Segment(center - axis * h, center + axis * h, r);
        }
        public Shape Moved(Vector3 d) { var s = this; s.a += d; s.b += d; return s; }
        public Vector3 Center => (a + b) * 0.5f;
        public Bounds Aabb
        {
            get
            {
                if (kind != 2) { var bd = new Bounds(); bd.SetMinMax(Vector3.Min(a, b) - new Vector3(r, r, r), Vector3.Max(a, b) + new Vector3(r, r, r)); return bd; }
                if (rot.x == 0f && rot.y == 0f && rot.z == 0f) return new Bounds { center = a, extents = half };
                var m = Matrix4x4.Rotate(rot);
                return new Bounds
                {
                    center = a,
                    extents = new Vector3(MathF.Abs(m.m00) * half.x + MathF.Abs(m.m01) * half.y + MathF.Abs(m.m02) * half.z,
                        MathF.Abs(m.m10) * half.x + MathF.Abs(m.m11) * half.y + MathF.Abs(m.m12) * half.z,
                        MathF.Abs(m.m20) * half.x + MathF.Abs(m.m21) * half.y + MathF.Abs(m.m22) * half.z)
                };
            }
        }
        public void Project(Vector3 n, out float min, out float max)
        {
            float p = Vector3.Dot(a, n), q = Vector3.Dot(b, n), e = r;
            if (kind == 2) e += MathF.Abs(Vector3.Dot(rot * Vector3.right, n)) * half.x + MathF.Abs(Vector3.Dot(rot * Vector3.up, n)) * half.y + MathF.Abs(Vector3.Dot(rot * Vector3.forward, n)) * half.z;
            min = MathF.Min(p, q) - e; max = MathF.Max(p, q) + e;
        }
        public void Axes(List<Vector3> list)
        {
            if (kind == 1) list.Add(b - a);
            else if (kind == 2) { list.Add(rot * Vector3.right); list.Add(rot * Vector3.up); list.Add(rot * Vector3.forward); }
        }
        // The point of the grown shape nearest to p (p itself when inside).
        public Vector3 ClosestPoint(Vector3 p)
        {
            Geo.Closest(Point(p, 0f), this, out _, out var c);
            var d = p - c; float m = d.magnitude;
            return m <= r ? p : c + d / m * r;
        }
    }

    internal static class Geo
    {
        internal static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a; float l = Vector3.Dot(ab, ab);
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }
        static Vector3 Clamp(Vector3 l, Vector3 h) => new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
        static void SegSeg(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r), s = 0f, t = 0f;
            if (a <= 1e-12f) t = e <= 1e-12f ? 0f : Mathf.Clamp01(f / e);
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-12f) s = Mathf.Clamp01(-c / a);
                else
                {
                    float b = Vector3.Dot(d1, d2), den = a * e - b * b;
                    s = den > 1e-12f ? Mathf.Clamp01((b * f - c * e) / den) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            c1 = p1 + d1 * s; c2 = p2 + d2 * t;
        }
        // The squared distance from a box is convex along a segment, so a golden-section search finds its minimum.
        static float SegBox(Vector3 a, Vector3 b, in Shape box, out Vector3 cs, out Vector3 cb)
        {
            var inv = Quaternion.Inverse(box.rot);
            Vector3 la = inv * (a - box.a), d = inv * (b - box.a) - la, h = box.half;
            float F(float u) { var p = la + d * u; return (p - Clamp(p, h)).sqrMagnitude; }
            float lo = 0f, hi = 1f, x1 = 0.381966f, x2 = 0.618034f, f1 = F(x1), f2 = F(x2);
            for (int i = 0; i < 40; i++)
            {
                if (f1 <= f2) { hi = x2; x2 = x1; f2 = f1; x1 = lo + 0.381966f * (hi - lo); f1 = F(x1); }
                else { lo = x1; x1 = x2; f1 = f2; x2 = lo + 0.618034f * (hi - lo); f2 = F(x2); }
            }
            float u = (lo + hi) * 0.5f, fu = F(u);
            if (F(0f) <= fu) { u = 0f; fu = F(0f); }
            if (F(1f) < fu) u = 1f;
            var pl = la + d * u;
            cs = box.a + box.rot * pl; cb = box.a + box.rot * Clamp(pl, h);
            return (cs - cb).magnitude;
        }
        static bool Aligned(Vector3 v) => MathF.Max(MathF.Abs(v.x), MathF.Max(MathF.Abs(v.y), MathF.Abs(v.z))) > 0.99999f;
        static void BoxBox(in Shape A, in Shape B, out Vector3 ca, out Vector3 cb)
        {
            var inv = Quaternion.Inverse(A.rot);
            Vector3 bx = inv * (B.rot * Vector3.right), by = inv * (B.rot * Vector3.up), bz = inv * (B.rot * Vector3.forward);
            if (Aligned(bx) && Aligned(by) && Aligned(bz))
            {
                Vector3 ext = Abs(bx) * B.half.x + Abs(by) * B.half.y + Abs(bz) * B.half.z, c = inv * (B.a - A.a), la = default, lb = default;
                for (int i = 0; i < 3; i++)
                {
                    float ha = A.half[i], lo = MathF.Max(-ha, c[i] - ext[i]), hi = MathF.Min(ha, c[i] + ext[i]);
                    if (lo <= hi) la[i] = lb[i] = (lo + hi) * 0.5f;
                    else if (c[i] - ext[i] > ha) { la[i] = ha; lb[i] = c[i] - ext[i]; }
                    else { la[i] = -ha; lb[i] = c[i] + ext[i]; }
                }
                ca = A.a + A.rot * la; cb = A.a + A.rot * lb; return;
            }
            // Disjoint or not, a closest pair lies on an edge of one of the boxes.
            float best = float.MaxValue; ca = A.a; cb = B.a;
            for (int k = 0; k < 2; k++)
            {
                Shape e = k == 0 ? A : B, o = k == 0 ? B : A;
                for (int axis = 0; axis < 3; axis++)
                    for (int s = 0; s < 4; s++)
                    {
                        Vector3 l = e.half; l[(axis + 1) % 3] *= (s & 1) == 0 ? 1 : -1; l[(axis + 2) % 3] *= (s & 2) == 0 ? 1 : -1;
                        Vector3 l2 = l; l2[axis] = -l[axis];
                        float d = SegBox(e.a + e.rot * l, e.a + e.rot * l2, o, out var pe, out var po);
                        if (d < best) { best = d; if (k == 0) { ca = pe; cb = po; } else { ca = po; cb = pe; } }
                    }
            }
        }
        static Vector3 Abs(Vector3 v) => new Vector3(MathF.Abs(v.x), MathF.Abs(v.y), MathF.Abs(v.z));

        // Closest points of the two cores (radii left out); returns their distance.
        internal static float Closest(in Shape s, in Shape t, out Vector3 ps, out Vector3 pt)
        {
            if (s.kind > t.kind) return Closest(t, s, out pt, out ps);
            switch (s.kind * 3 + t.kind)
            {
                case 0: ps = s.a; pt = t.a; break;
                case 1: ps = s.a; pt = OnSegment(t.a, t.b, s.a); break;
                case 2: ps = s.a; pt = t.a + t.rot * Clamp(Quaternion.Inverse(t.rot) * (s.a - t.a), t.half); break;
                case 4: SegSeg(s.a, s.b, t.a, t.b, out ps, out pt); break;
                case 5: return SegBox(s.a, s.b, t, out ps, out pt);
                default: BoxBox(s, t, out ps, out pt); break;
            }
            return (ps - pt).magnitude;
        }
        internal static float Gap(in Shape s, in Shape t) => Closest(s, t, out _, out _) - s.r - t.r;

        // Sweeps m along dir (unit) up to max. start: the shapes overlap where the sweep begins.
        // The contact tolerance grows with the coordinates, as float precision shrinks.
        internal static bool Cast(in Shape m, Vector3 dir, float max, in Shape t, out float dist, out Vector3 point, out Vector3 normal, out bool start)
        {
            float at = 0f, skin = 1e-5f * MathF.Max(1f, MathF.Max(MaxAbs(m.Center), MaxAbs(t.Center)));
            dist = 0f; point = normal = Vector3.zero; start = false;
            for (int i = 0; i < 64; i++)
            {
                var moved = m.Moved(dir * at);
                float d = Closest(moved, t, out var pm, out var pt), gap = d - m.r - t.r;
                if (i == 0 && gap <= 0f) { start = true; normal = -dir; return true; }
                var n = d > 1e-9f ? (pm - pt) / d : -dir;
                float v = -Vector3.Dot(dir, n);
                if (gap <= 2f * skin || i == 63 && gap <= 5f * skin)
                {
                    dist = MathF.Min(max, at + (v > 0.01f ? gap / v : 0f));
                    normal = n; point = pt + n * t.r; return true;
                }
                if (v <= 1e-7f) return false;
                at += (gap - skin) / v;
                if (at > max) return false;
            }
            return false;
        }
        static float MaxAbs(Vector3 v) => MathF.Max(MathF.Abs(v.x), MathF.Max(MathF.Abs(v.y), MathF.Abs(v.z)));

        // Direction and distance that move a out of b; false when they do not overlap.
        internal static bool Penetration(in Shape a, in Shape b, out Vector3 dir, out float depth)
        {
            float d = Closest(a, b, out var pa, out var pb);
            if (d > 1e-6f) { depth = a.r + b.r - d; dir = (pa - pb) / d; return depth > 0f; }
            var axes = new List<Vector3>(); a.Axes(axes); int na = axes.Count; b.Axes(axes);
            for (int i = 0, n = axes.Count; i < na; i++) for (int j = na; j < n; j++) axes.Add(Vector3.Cross(axes[i], axes[j]));
            axes.Add(a.Center - b.Center); axes.Add(Vector3.up);
            depth = float.MaxValue; dir = Vector3.up;
            foreach (var raw in axes)
            {
                if (raw.sqrMagnitude < 1e-10f) continue;
                var n = raw.normalized;
                a.Project(n, out float a0, out float a1); b.Project(n, out float b0, out float b1);
                if (b1 - a0 < depth) { depth = b1 - a0; dir = n; }
                if (a1 - b0 < depth) { depth = a1 - b0; dir = -n; }
            }
            return depth > 0f;
        }
    }
}
