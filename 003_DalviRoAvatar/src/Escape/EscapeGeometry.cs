using System;
using DalviRo.Avatar.Core;

namespace DalviRo.Avatar.Escape
{
    /// <summary>
    /// Exact contact tests for the clash detector, on plain doubles so the per-triangle loop
    /// allocates nothing.
    /// </summary>
    internal static class EscapeGeometry
    {
        /// <summary>
        /// True when the capsule with axis p0-p1 and the given radius touches the triangle abc,
        /// that is when the segment comes within radius of it.
        /// </summary>
        public static bool CapsuleHitsTriangle(double p0x, double p0y, double p0z,
            double p1x, double p1y, double p1z, double radius,
            double ax, double ay, double az, double bx, double by, double bz,
            double cx, double cy, double cz)
        {
            double r2 = radius * radius;

            // The axis passing through the face is a hit at distance zero.
            if (SegmentCrossesTriangle(p0x, p0y, p0z, p1x, p1y, p1z, ax, ay, az, bx, by, bz, cx, cy, cz))
                return true;

            // Otherwise the closest pair lies at an end of the axis against the face, or on the
            // axis against one of the three edges.
            if (PointTriangle2(p0x, p0y, p0z, ax, ay, az, bx, by, bz, cx, cy, cz) <= r2) return true;
            if (PointTriangle2(p1x, p1y, p1z, ax, ay, az, bx, by, bz, cx, cy, cz) <= r2) return true;
            if (SegmentSegment2(p0x, p0y, p0z, p1x, p1y, p1z, ax, ay, az, bx, by, bz) <= r2) return true;
            if (SegmentSegment2(p0x, p0y, p0z, p1x, p1y, p1z, bx, by, bz, cx, cy, cz) <= r2) return true;
            return SegmentSegment2(p0x, p0y, p0z, p1x, p1y, p1z, cx, cy, cz, ax, ay, az) <= r2;
        }

        /// <summary>
        /// Whether the segment meets the triangle's face. A segment lying in the triangle's plane
        /// is left to the edge and end tests.
        /// </summary>
        private static bool SegmentCrossesTriangle(double p0x, double p0y, double p0z,
            double p1x, double p1y, double p1z,
            double ax, double ay, double az, double bx, double by, double bz,
            double cx, double cy, double cz)
        {
            double e1x = bx - ax, e1y = by - ay, e1z = bz - az;
            double e2x = cx - ax, e2y = cy - ay, e2z = cz - az;
            double dx = p1x - p0x, dy = p1y - p0y, dz = p1z - p0z;
            // Moller-Trumbore with t limited to the segment.
            double hx = dy * e2z - dz * e2y, hy = dz * e2x - dx * e2z, hz = dx * e2y - dy * e2x;
            double det = e1x * hx + e1y * hy + e1z * hz;
            if (Math.Abs(det) < 1e-12) return false;
            double inv = 1.0 / det;
            double sx = p0x - ax, sy = p0y - ay, sz = p0z - az;
            double u = (sx * hx + sy * hy + sz * hz) * inv;
            if (u < 0 || u > 1) return false;
            double qx = sy * e1z - sz * e1y, qy = sz * e1x - sx * e1z, qz = sx * e1y - sy * e1x;
            double v = (dx * qx + dy * qy + dz * qz) * inv;
            if (v < 0 || u + v > 1) return false;
            double t = (e2x * qx + e2y * qy + e2z * qz) * inv;
            return t >= 0 && t <= 1;
        }

        /// <summary>Squared distance from p to the nearest point of triangle abc. A triangle with
        /// no area gives NaN, which is no hit, and is answered by its edges.</summary>
        private static double PointTriangle2(double px, double py, double pz,
            double ax, double ay, double az, double bx, double by, double bz,
            double cx, double cy, double cz)
        {
            Scene.MeshCollider.ClosestOnTriangle(px, py, pz, ax, ay, az, bx, by, bz, cx, cy, cz,
                out double qx, out double qy, out double qz);
            return Dist2(px, py, pz, qx, qy, qz);
        }

        /// <summary>Squared distance between segments p0-p1 and q0-q1.</summary>
        private static double SegmentSegment2(double p0x, double p0y, double p0z,
            double p1x, double p1y, double p1z,
            double q0x, double q0y, double q0z, double q1x, double q1y, double q1z)
        {
            double d1x = p1x - p0x, d1y = p1y - p0y, d1z = p1z - p0z;
            double d2x = q1x - q0x, d2y = q1y - q0y, d2z = q1z - q0z;
            double rx = p0x - q0x, ry = p0y - q0y, rz = p0z - q0z;
            double a = d1x * d1x + d1y * d1y + d1z * d1z;
            double e = d2x * d2x + d2y * d2y + d2z * d2z;
            double f = d2x * rx + d2y * ry + d2z * rz;
            double s, t;
            const double Eps = 1e-12;

            if (a <= Eps && e <= Eps) return Dist2(p0x, p0y, p0z, q0x, q0y, q0z);
            if (a <= Eps)
            {
                s = 0;
                t = AvatarUnits.Clamp(f / e, 0, 1);
            }
            else
            {
                double c = d1x * rx + d1y * ry + d1z * rz;
                if (e <= Eps)
                {
                    t = 0;
                    s = AvatarUnits.Clamp(-c / a, 0, 1);
                }
                else
                {
                    double b = d1x * d2x + d1y * d2y + d1z * d2z;
                    double denom = a * e - b * b;
                    // Parallel segments: any s will do, so start from p0 and let t settle it.
                    s = denom > Eps ? AvatarUnits.Clamp((b * f - c * e) / denom, 0, 1) : 0;
                    t = (b * s + f) / e;
                    if (t < 0) { t = 0; s = AvatarUnits.Clamp(-c / a, 0, 1); }
                    else if (t > 1) { t = 1; s = AvatarUnits.Clamp((b - c) / a, 0, 1); }
                }
            }
            return Dist2(p0x + d1x * s, p0y + d1y * s, p0z + d1z * s,
                         q0x + d2x * t, q0y + d2y * t, q0z + d2z * t);
        }

        private static double Dist2(double ax, double ay, double az, double bx, double by, double bz)
        {
            double dx = ax - bx, dy = ay - by, dz = az - bz;
            return dx * dx + dy * dy + dz * dz;
        }
    }
}
