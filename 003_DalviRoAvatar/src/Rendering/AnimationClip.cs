namespace DalviRo.Avatar.Rendering
{
    /// <summary>
    /// A cycle made of one track per bone plus a root offset track. Sampling at a cycle time fills a
    /// Pose.
    /// </summary>
    internal sealed class AnimationClip
    {
        public readonly string Name;
        /// <summary>Extra delay of the mirrored copy beyond half a cycle, so the two sides are not
        /// exactly symmetric.</summary>
        public const double StepAsymmetry = 0.012;

        private const int BoneSlots = 50;

        private readonly Track[] _tracks = new Track[BoneSlots];
        private readonly Track _root = new Track(-1);

        public AnimationClip(string name) { Name = name; }

        /// <summary>The track of a bone, created when it is first authored. The root offset has its own
        /// track, <see cref="Root"/>.</summary>
        public Track Bone(int bone)
        {
            // bone must be within 0..49. Any other index throws.
            if (_tracks[bone] == null) _tracks[bone] = new Track(bone);
            return _tracks[bone];
        }

        public Track Root { get { return _root; } }

        /// <summary>
        /// This returns the same track as Bone, with no conversion.
        /// </summary>
        public Track BoneDeg(int bone) { return Bone(bone); }

        /// <summary>Joint angles and root offset at cycle time t01. The time wraps, and negative values
        /// are allowed.</summary>
        public void Sample(double t01, Pose into)
        {
            // Wraps into [0, 1): -0.25 becomes 0.75 and 1.3 becomes 0.3.
            double t = t01 - System.Math.Floor(t01);
            for (int b = 0; b < BoneSlots; b++)
            {
                Track track = _tracks[b];
                // Bones without a track are zeroed, so nothing from an earlier sample remains in
                // the pose.
                if (track == null) { into.Rx[b] = 0; into.Ry[b] = 0; into.Rz[b] = 0; continue; }
                track.Evaluate(t, out into.Rx[b], out into.Ry[b], out into.Rz[b]);
            }
            // An empty root track gives a zero offset.
            if (_root.Count > 0) _root.Evaluate(t, out into.RootX, out into.RootY, out into.RootZ);
            else { into.RootX = 0; into.RootY = 0; into.RootZ = 0; }
        }

        /// <summary>The whole body. Most bones take the direct sample, and the limbs listed in
        /// LeftLimbs take the mirrored copy from half a beat later.</summary>
        public void SampleFull(double t01, Pose into, Pose scratch)
        {
            // scratch must be a different Pose from into. SampleMirrored overwrites all of it, and
            // only the LeftLimbs bones are copied back, so the root offset always comes from the
            // direct sample.
            Sample(t01, into);
            SampleMirrored(t01, scratch);
            int[] limbs = LeftLimbs;
            for (int i = 0; i < limbs.Length; i++)
            {
                int b = limbs[i];
                into.Rx[b] = scratch.Rx[b];
                into.Ry[b] = scratch.Ry[b];
                into.Rz[b] = scratch.Rz[b];
            }
        }

        /// <summary>The cycle half a beat later (plus <see cref="StepAsymmetry"/>), mirrored. Left and
        /// right bone pairs trade places, and the Y and Z rotations and the root's X offset are
        /// negated.</summary>
        private void SampleMirrored(double t01, Pose into)
        {
            // For example, t01 = 0.2 samples the cycle at 0.712 before mirroring.
            Sample(t01 + 0.5 + StepAsymmetry, into);
            // These are the same pairs Mirror swaps, except that Mirror also swaps 13/20 and
            // 15/22.
            Swap(into, 23, 27);
            Swap(into, 24, 28);
            Swap(into, 25, 29);
            Swap(into, 26, 30);
            Swap(into, 9, 16);
            Swap(into, 10, 17);
            Swap(into, 11, 18);
            Swap(into, 12, 19);
            // Negation covers all 50 slots, swapped or not.
            for (int b = 0; b < BoneSlots; b++)
            {
                into.Ry[b] = -into.Ry[b];
                into.Rz[b] = -into.Rz[b];
            }
            into.RootX = -into.RootX;
        }

        /// <summary>The mirror image of a whole pose. Left and right bone pairs trade places, and the
        /// Y and Z rotations and the root's X offset are negated.</summary>
        public static void Mirror(Pose p)
        {
            Swap(p, 23, 27);
            Swap(p, 24, 28);
            Swap(p, 25, 29);
            Swap(p, 26, 30);
            Swap(p, 9, 16);
            Swap(p, 10, 17);
            Swap(p, 11, 18);
            Swap(p, 12, 19);
            Swap(p, 13, 20);
            Swap(p, 15, 22);
            for (int b = 0; b < BoneSlots; b++)
            {
                p.Ry[b] = -p.Ry[b];
                p.Rz[b] = -p.Rz[b];
            }
            p.RootX = -p.RootX;
        }

        private static void Swap(Pose p, int a, int b)
        {
            double t = p.Rx[a]; p.Rx[a] = p.Rx[b]; p.Rx[b] = t;
            t = p.Ry[a]; p.Ry[a] = p.Ry[b]; p.Ry[b] = t;
            t = p.Rz[a]; p.Rz[a] = p.Rz[b]; p.Rz[b] = t;
        }

        // The bone indices that SampleFull takes from the mirrored copy.
        private static readonly int[] LeftLimbs = new int[]
        {
            23, 24, 25, 26,
            9, 10, 11, 12
        };
    }
}
