namespace DalviRo.Avatar.Rendering
{
    /// <summary>
    /// Joint angles for every bone of the skeleton, in radians, plus the root offset in model
    /// units. Angles are offsets from the rest pose, applied about the bone's own axes in the
    /// order Z, then X, then Y (see <see cref="Skeleton.Apply"/>), so an all-zero pose is the rest
    /// pose.
    /// </summary>
    internal sealed class Pose
    {
        public readonly double[] Rx = new double[Skeleton.BoneCount];
        public readonly double[] Ry = new double[Skeleton.BoneCount];
        public readonly double[] Rz = new double[Skeleton.BoneCount];
        public double RootX, RootY, RootZ;

        /// <summary>Adds <paramref name="k"/> times another pose, as additive clips are layered.</summary>
        public void AddScaled(Pose other, double k)
        {
            for (int b = 0; b < Rx.Length; b++)
            {
                Rx[b] += other.Rx[b] * k;
                Ry[b] += other.Ry[b] * k;
                Rz[b] += other.Rz[b] * k;
            }
            RootX += other.RootX * k;
            RootY += other.RootY * k;
            RootZ += other.RootZ * k;
        }

        /// <summary>
        /// <paramref name="into"/> = a + (b − a)·t, entry by entry. Each entry reads a and b before
        /// it is written, so <paramref name="into"/> may be a or b itself.
        /// </summary>
        public static void Blend(Pose a, Pose b, double t, Pose into)
        {
            for (int i = 0; i < into.Rx.Length; i++)
            {
                into.Rx[i] = a.Rx[i] + (b.Rx[i] - a.Rx[i]) * t;
                into.Ry[i] = a.Ry[i] + (b.Ry[i] - a.Ry[i]) * t;
                into.Rz[i] = a.Rz[i] + (b.Rz[i] - a.Rz[i]) * t;
            }
            into.RootX = a.RootX + (b.RootX - a.RootX) * t;
            into.RootY = a.RootY + (b.RootY - a.RootY) * t;
            into.RootZ = a.RootZ + (b.RootZ - a.RootZ) * t;
        }

        public void CopyFrom(Pose other)
        {
            System.Array.Copy(other.Rx, Rx, Rx.Length);
            System.Array.Copy(other.Ry, Ry, Ry.Length);
            System.Array.Copy(other.Rz, Rz, Rz.Length);
            RootX = other.RootX;
            RootY = other.RootY;
            RootZ = other.RootZ;
        }
    }
}
