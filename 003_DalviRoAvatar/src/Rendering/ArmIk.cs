using System;

namespace DalviRo.Avatar.Rendering
{
    /// <summary>
    /// Arm tracking: a two-bone solve (upper arm -> forearm -> hand) that is blended into the pose by
    /// <see cref="Weight"/>. The clavicle takes part of a steep aim, and the hand is rolled to the
    /// requested angle.
    /// </summary>
    internal sealed class ArmIk
    {
        private readonly int _clav;
        private readonly int _arm;
        private readonly int _fore;
        private readonly int _hand;
        private readonly double _l1;
        private readonly double _l2;

        /// <summary>How much of the solved arm goes into the pose [0..1]. It is eased by
        /// <see cref="Fade"/> instead of snapping.</summary>
        public double Weight { get; private set; }
        public int Hand { get { return _hand; } }

        private const double ReachMargin = 0.985;   // never a dead-straight arm
        private const double ClavThreshold = 0.7;   // rad: below it the clavicle stays put -
        private const double ClavShare = 0.2;       // - above it, this share of the overshoot rides along
        private const double ClavLimit = 0.38;      // ~22 deg: the clavicle's largest dip

        public ArmIk(int clav, int arm, int fore, int hand, double l1, double l2)
        {
            _clav = clav; _arm = arm; _fore = fore; _hand = hand; _l1 = l1; _l2 = l2;
        }

        public void Reset() { Weight = 0; }

        /// <summary>Move Weight toward the target by dt / <paramref name="seconds"/>.</summary>
        public void Fade(double target, double seconds, double dt)
        {
            // A zero or negative duration jumps straight to the target.
            if (seconds <= 1e-6) { Weight = target; return; }
            // With seconds 0.25 at dt 1/60, Weight moves about 0.067 per frame, so 0 to 1 takes
            // about 15 frames.
            double step = dt / seconds;
            if (Weight < target) Weight = Math.Min(target, Weight + step);
            else Weight = Math.Max(target, Weight - step);
        }

        /// <summary>Aim the arm at a world point, with the upper-arm joint fixed and the hand rolled to
        /// the given angle. The result is blended into the clavicle, upper arm, forearm and hand
        /// rotations of the pose.</summary>
        public void Solve(Skeleton sk, Pose pose, double tx, double ty, double tz, double handRoll)
        {
            // At this weight or below, the pose is left untouched.
            if (Weight <= 0.001) return;
            // The shoulder and the target are both taken into the frame of sk.World[3], so every
            // angle below is relative to that bone.
            Transform3 worldToPelvis = sk.World[3].InverseRigid();
            Transform3 shoulder = sk.World[_arm];
            double sx = worldToPelvis.A00 * shoulder.Tx + worldToPelvis.A01 * shoulder.Ty + worldToPelvis.A02 * shoulder.Tz + worldToPelvis.Tx;
            double sy = worldToPelvis.A10 * shoulder.Tx + worldToPelvis.A11 * shoulder.Ty + worldToPelvis.A12 * shoulder.Tz + worldToPelvis.Ty;
            double sz = worldToPelvis.A20 * shoulder.Tx + worldToPelvis.A21 * shoulder.Ty + worldToPelvis.A22 * shoulder.Tz + worldToPelvis.Tz;
            double ux = (worldToPelvis.A00 * tx + worldToPelvis.A01 * ty + worldToPelvis.A02 * tz + worldToPelvis.Tx) - sx;
            double uy = (worldToPelvis.A10 * tx + worldToPelvis.A11 * ty + worldToPelvis.A12 * tz + worldToPelvis.Ty) - sy;
            double uz = (worldToPelvis.A20 * tx + worldToPelvis.A21 * ty + worldToPelvis.A22 * tz + worldToPelvis.Tz) - sz;
            double planar = Math.Sqrt(ux * ux + uz * uz);
            // A target straight above or below the shoulder has no yaw, and the pose is left
            // untouched.
            if (planar < 1e-9) return;
            // Yaw is zero when the target lies along -z in that frame.
            double yaw = Math.Atan2(-ux, -uz);
            double dist = Math.Sqrt(uy * uy + planar * planar);
            double lo = Math.Abs(_l1 - _l2) + 1e-6;
            double hi = (_l1 + _l2) * ReachMargin;
            // Two clamps share this line and both run. With l1 0.3 and l2 0.25, dist stays between
            // 0.05 and about 0.542.
            if (dist < lo) dist = lo; if (dist > hi) dist = hi;
            // The law of cosines gives the elbow's inner angle. bend is its difference from a
            // straight arm, so a straight arm gives 0.
            double cb = (_l1 * _l1 + _l2 * _l2 - dist * dist) / (2 * _l1 * _l2);
            if (cb < -1) cb = -1; else if (cb > 1) cb = 1;
            double bend = Math.PI - Math.Acos(cb);
            // The second term raises the upper arm by the angle the bent forearm drops, so the
            // hand, not the elbow, lines up with the target.
            double pitch = Math.Atan2(uy, planar) + Math.Atan2(_l2 * Math.Sin(bend), _l1 + _l2 * Math.Cos(bend));
            double w = Weight;
            // Each rotation moves toward its solved value by w. At 1 it is replaced, and at 0.5 it
            // lands halfway.
            pose.Rx[_arm] += (pitch - pose.Rx[_arm]) * w;
            pose.Ry[_arm] += (yaw - pose.Ry[_arm]) * w;
            pose.Rx[_fore] += (-bend - pose.Rx[_fore]) * w;    // the elbow bends backward
            // A share of the pitch beyond the threshold is carried by the clavicle, within its limit.
            double over = Math.Abs(pitch) - ClavThreshold;
            // A pitch of 1.2 gives over 0.5 and a dip of 0.1, and the 0.38 limit is reached at a
            // pitch of 2.6. Below the threshold the clavicle keeps its animated rotation.
            if (over > 0)
            {
                double dip = Math.Sign(pitch) * Math.Min(over * ClavShare, ClavLimit);
                pose.Rx[_clav] += (dip - pose.Rx[_clav]) * w;
            }
            pose.Rz[_hand] += (handRoll - pose.Rz[_hand]) * w; // hand roll
        }

        /// <summary>How strongly the tracking suppresses lag, which equals <see cref="Weight"/>.</summary>
        public double LagSuppression { get { return Weight; } }
    }
}
