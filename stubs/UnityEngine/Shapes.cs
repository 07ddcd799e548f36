// Stand-in for PhysX geometry (Unity engine): ray/sphere/box/capsule tests behind the stand-in's Physics queries.
using System;

namespace UnityEngine
{
    internal static class Shapes
    {
        internal static Bounds BoxBounds(Vector3 c, Vector3 h, Quaternion r)
        {
            Vector3 ax = r * new Vector3(h.x, 0f, 0f), ay = r * new Vector3(0f, h.y, 0f), az = r * new Vector3(0f, 0f, h.z);
            var e = new Vector3(
                Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x),
                Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y),
                Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
            return new Bounds(c, e * 2f);
        }

        internal static Vector3 BoxClosest(Vector3 c, Vector3 h, Quaternion r, Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(r) * (p - c);
            l = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            return c + r * l;
        }

        internal static Vector3 SegmentClosest(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len = Vector3.Dot(ab, ab);
            if (len < 1E-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        internal static bool BoxCast(Vector3 c, Vector3 h, Quaternion r, Vector3 origin, Vector3 dir,
            out float distance, out Vector3 normal, out bool startsInside)
        {
            Quaternion inv = Quaternion.Inverse(r);
            Vector3 o = inv * (origin - c), d = inv * dir;
            distance = 0f;
            normal = -dir;
            startsInside = Math.Abs(o.x) <= h.x && Math.Abs(o.y) <= h.y && Math.Abs(o.z) <= h.z;
            if (startsInside) return true;
            double tEnter = double.NegativeInfinity, tExit = double.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12)
                {
                    if (Math.Abs(o[i]) > h[i]) return false;
                    continue;
                }
                double t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tEnter) { tEnter = t1; axis = i; }
                if (t2 < tExit) tExit = t2;
                if (tEnter > tExit) return false;
            }
            if (axis < 0 || tEnter < 0) return false;
            distance = (float)tEnter;
            var n = Vector3.zero;
            n[axis] = d[axis] > 0 ? -1f : 1f;
            normal = r * n;
            return true;
        }

        internal static bool SphereCast(Vector3 c, float radius, Vector3 origin, Vector3 dir,
            out float distance, out Vector3 normal, out bool startsInside)
        {
            Vector3 m = origin - c;
            float b = Vector3.Dot(m, dir);
            float cc = Vector3.Dot(m, m) - radius * radius;
            distance = 0f;
            normal = -dir;
            startsInside = cc <= 0f;
            if (startsInside) return true;
            float disc = b * b - cc;
            if (b > 0f || disc < 0f) return false;
            distance = -b - (float)Math.Sqrt(disc);
            if (distance < 0f) distance = 0f;
            normal = (origin + dir * distance - c).normalized;
            return true;
        }

        internal static bool CapsuleCast(Vector3 a, Vector3 b, float radius, Vector3 origin, Vector3 dir,
            out float distance, out Vector3 normal, out bool startsInside)
        {
            distance = 0f;
            normal = -dir;
            startsInside = (origin - SegmentClosest(a, b, origin)).sqrMagnitude <= radius * radius;
            if (startsInside) return true;
            Vector3 ba = b - a, oa = origin - a;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, dir), baoa = Vector3.Dot(ba, oa);
            float rdoa = Vector3.Dot(dir, oa), oaoa = Vector3.Dot(oa, oa);
            float best = float.PositiveInfinity;
            float A = baba - bard * bard;
            if (baba > 1E-12f && A > 1E-9f)
            {
                float B = baba * rdoa - baoa * bard;
                float C = baba * oaoa - baoa * baoa - radius * radius * baba;
                float hh = B * B - A * C;
                if (hh >= 0f)
                {
                    float t = (-B - (float)Math.Sqrt(hh)) / A;
                    float y = baoa + t * bard;
                    if (t >= 0f && y > 0f && y < baba) best = t;
                }
            }
            foreach (Vector3 cap in new[] { a, b })
            {
                if (SphereCast(cap, radius, origin, dir, out float t, out _, out _) && t < best) best = t;
            }
            if (float.IsPositiveInfinity(best)) return false;
            distance = best;
            Vector3 p = origin + dir * best;
            normal = (p - SegmentClosest(a, b, p)).normalized;
            return true;
        }

        // Separating-axis test of two oriented boxes.
        internal static bool BoxesOverlap(Vector3 ca, Vector3 ha, Quaternion ra, Vector3 cb, Vector3 hb, Quaternion rb)
        {
            Vector3[] A = { ra * Vector3.right, ra * Vector3.up, ra * Vector3.forward };
            Vector3[] B = { rb * Vector3.right, rb * Vector3.up, rb * Vector3.forward };
            float[,] R = new float[3, 3], AbsR = new float[3, 3];
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    R[i, j] = Vector3.Dot(A[i], B[j]);
                    AbsR[i, j] = Math.Abs(R[i, j]) + 1E-6f;
                }
            }
            Vector3 tw = cb - ca;
            var t = new Vector3(Vector3.Dot(tw, A[0]), Vector3.Dot(tw, A[1]), Vector3.Dot(tw, A[2]));
            for (int i = 0; i < 3; i++)
            {
                float ra_ = ha[i], rb_ = hb[0] * AbsR[i, 0] + hb[1] * AbsR[i, 1] + hb[2] * AbsR[i, 2];
                if (Math.Abs(t[i]) > ra_ + rb_) return false;
            }
            for (int j = 0; j < 3; j++)
            {
                float ra_ = ha[0] * AbsR[0, j] + ha[1] * AbsR[1, j] + ha[2] * AbsR[2, j], rb_ = hb[j];
                if (Math.Abs(t[0] * R[0, j] + t[1] * R[1, j] + t[2] * R[2, j]) > ra_ + rb_) return false;
            }
            for (int i = 0; i < 3; i++)
            {
                int i1 = (i + 1) % 3, i2 = (i + 2) % 3;
                for (int j = 0; j < 3; j++)
                {
                    int j1 = (j + 1) % 3, j2 = (j + 2) % 3;
                    float ra_ = ha[i1] * AbsR[i2, j] + ha[i2] * AbsR[i1, j];
                    float rb_ = hb[j1] * AbsR[i, j2] + hb[j2] * AbsR[i, j1];
                    if (Math.Abs(t[i2] * R[i1, j] - t[i1] * R[i2, j]) > ra_ + rb_) return false;
                }
            }
            return true;
        }
    }
}
