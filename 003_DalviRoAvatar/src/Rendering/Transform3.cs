using System;

namespace DalviRo.Avatar.Rendering
{
    /// <summary>
    /// A rigid 3×4 transform: a rotation in A00..A22 (row, column) and a translation in Tx, Ty, Tz.
    /// A point p maps to A·p + T. The skeleton, the skin and the GPU pose all use it.
    /// </summary>
    internal struct Transform3
    {
        public double A00, A01, A02;
        public double A10, A11, A12;
        public double A20, A21, A22;
        public double Tx, Ty, Tz;

        public static readonly Transform3 Identity = new Transform3 { A00 = 1, A11 = 1, A22 = 1 };

        public static Transform3 Translation(double x, double y, double z)
        {
            return new Transform3 { A00 = 1, A11 = 1, A22 = 1, Tx = x, Ty = y, Tz = z };
        }

        /// <summary>
        /// Counter-clockwise about +Z seen from above: RotZ(π/2) takes +X to +Y.
        /// </summary>
        public static Transform3 RotZ(double radians)
        {
            double c = Math.Cos(radians), s = Math.Sin(radians);
            return new Transform3 { A00 = c, A01 = -s, A10 = s, A11 = c, A22 = 1 };
        }

        /// <summary>
        /// The product a·b: <paramref name="b"/> is applied first, then <paramref name="a"/>.
        /// A parent's world transform times a child's local one gives the child's world.
        /// </summary>
        public static Transform3 Mul(Transform3 a, Transform3 b)
        {
            return new Transform3
            {
                A00 = a.A00 * b.A00 + a.A01 * b.A10 + a.A02 * b.A20,
                A01 = a.A00 * b.A01 + a.A01 * b.A11 + a.A02 * b.A21,
                A02 = a.A00 * b.A02 + a.A01 * b.A12 + a.A02 * b.A22,
                A10 = a.A10 * b.A00 + a.A11 * b.A10 + a.A12 * b.A20,
                A11 = a.A10 * b.A01 + a.A11 * b.A11 + a.A12 * b.A21,
                A12 = a.A10 * b.A02 + a.A11 * b.A12 + a.A12 * b.A22,
                A20 = a.A20 * b.A00 + a.A21 * b.A10 + a.A22 * b.A20,
                A21 = a.A20 * b.A01 + a.A21 * b.A11 + a.A22 * b.A21,
                A22 = a.A20 * b.A02 + a.A21 * b.A12 + a.A22 * b.A22,
                Tx = a.A00 * b.Tx + a.A01 * b.Ty + a.A02 * b.Tz + a.Tx,
                Ty = a.A10 * b.Tx + a.A11 * b.Ty + a.A12 * b.Tz + a.Ty,
                Tz = a.A20 * b.Tx + a.A21 * b.Ty + a.A22 * b.Tz + a.Tz,
            };
        }

        /// <summary>
        /// The inverse of a rigid transform: the transposed rotation and the translation taken back
        /// through it. Only valid while the rotation part is orthonormal.
        /// </summary>
        public Transform3 InverseRigid()
        {
            return new Transform3
            {
                A00 = A00, A01 = A10, A02 = A20,
                A10 = A01, A11 = A11, A12 = A21,
                A20 = A02, A21 = A12, A22 = A22,
                Tx = -(A00 * Tx + A10 * Ty + A20 * Tz),
                Ty = -(A01 * Tx + A11 * Ty + A21 * Tz),
                Tz = -(A02 * Tx + A12 * Ty + A22 * Tz),
            };
        }
    }
}
