using DalviRo.Avatar.Core;

namespace DalviRo.Avatar.Rendering
{
    /// <summary>
    /// Procedural layers added over the clip blend, before the feet are held: the upper body leans
    /// into acceleration and banks into turns, and the head follows where the camera looks.
    /// </summary>
    internal sealed class MotionLayers
    {
        const double Gravity = 9.81;

        // The upper body takes this share of the angle a free pendulum would hang at under the
        // same acceleration; a run doubles it.
        const double LeanShare = 0.5;
        const double LeanLimit = 0.14;      // rad
        const double BankLimit = 0.12;      // rad

        // The head turns toward the camera's yaw up to the preview slider's range, the neck
        // taking part of it; camera pitch (positive looks down) tips the head by a share.
        const double LookLimit = 1.2;
        const double NeckShare = 0.4;
        const double PitchShare = 0.35;

        double _lastForward;
        bool _primed;
        double _look;

        /// <summary>Forward acceleration, m/s², eased.</summary>
        public double Accel { get; private set; }

        /// <summary>Turn rate, rad/s, eased.</summary>
        public double Turn { get; private set; }

        public void Apply(Pose pose, LocomotionSample m, double dt, double runWeight)
        {
            if (dt <= 0) return;

            double forward = AvatarUnits.ToMeters(m.Forward);
            // The first frame has nothing to difference against.
            double accel = _primed ? (forward - _lastForward) / dt : 0;
            _lastForward = forward;
            _primed = true;
            Accel = AvatarUnits.Damp(Accel, accel, 6.0, dt);
            Turn = AvatarUnits.Damp(Turn, m.TurnRate, 8.0, dt);

            double gain = LeanShare * (1.0 + runWeight);

            // Speeding up tips the spine forward, which is a negative pitch: a positive one tips
            // its top back.
            double lean = AvatarUnits.Clamp(-Accel / Gravity * gain, -LeanLimit, LeanLimit);
            pose.Rx[2] += lean * 0.6;
            pose.Rx[3] += lean * 0.4;

            // The pull toward the inside of a turn is speed × turn rate. The heading grows turning
            // toward +X and a positive roll tips the spine toward +X.
            double bank = AvatarUnits.Clamp(forward * Turn / Gravity * gain, -BankLimit, BankLimit);
            pose.Ry[2] += bank * 0.5;
            pose.Ry[3] += bank * 0.5;

            // The camera yaw grows toward +X; a positive Z turn would face the head toward −X.
            _look = AvatarUnits.Damp(_look, AvatarUnits.Clamp(m.CameraYaw, -LookLimit, LookLimit), 6.0, dt);
            pose.Rz[4] -= _look * NeckShare;
            pose.Rz[5] -= _look * (1.0 - NeckShare);
            // A positive pitch of the head lifts the face, so looking down lowers it.
            pose.Rx[5] -= m.CameraPitch * PitchShare;
        }
    }
}
