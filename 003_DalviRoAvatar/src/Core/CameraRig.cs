using System;
using Autodesk.Revit.DB;

namespace DalviRo.Avatar.Core {

    /// <summary>
    /// Chase camera that orbits the avatar.
    ///
    /// Distances and speeds are authored in metres and converted to the internal unit (feet) with
    /// <see cref="AvatarUnits"/>, so the camera frames the avatar the same way in a metric project as in
    /// an imperial one.
    /// </summary>
    internal sealed class CameraRig {
        /// <summary>
        /// Mode values stored in _observer. BeginObserver treats any value other than
        /// ObserverOverview as ObserverFollow, so asking it for ObserverOff still starts Follow.
        /// </summary>
        public const int ObserverOff = 0;
        public const int ObserverFollow = 1;
        public const int ObserverOverview = 2;

        // metres / metres per second, authored as metres
        private static readonly double PivotHeight = AvatarUnits.M(1.45);     // head height
        private static readonly double MinDistance = AvatarUnits.M(1.5);
        private static readonly double MaxDistance = AvatarUnits.M(5.0);
        private static readonly double DefaultDistance = AvatarUnits.M(3.0);
        private static readonly double MinClearance = AvatarUnits.M(0.6);     // never inside the wall
        private static readonly double ProbeRadius = AvatarUnits.M(0.28);
        private static readonly double TargetLeash = AvatarUnits.M(0.5);
        private const double TargetStiffness = 26.0;                         // per second (not a distance)
        private const double DistanceEaseOut = 7.0;                           // per second (not a distance)
        private static readonly double ObserverMin = AvatarUnits.M(4.0);
        private static readonly double ObserverMax = AvatarUnits.M(150.0);
        private static readonly double ObserverDefault = AvatarUnits.M(14.0);
        private const double ObserverTargetStiffness = 2.6;                   // per second (not a distance)
        private const double ObserverFollowRate = 0.22;                       // per second (not a distance)
        /// <summary>
        /// The lift engages below LiftBelow and, once the lift exceeds 0.10 rad, holds until
        /// LiftRelease, so a camera hovering near 2.2 m does not toggle the lift each frame.
        /// </summary>
        private static readonly double LiftBelow = AvatarUnits.M(2.2);
        private static readonly double LiftRelease = AvatarUnits.M(3.0);
        private const double LiftMax = 0.40;                                  // radians — rotational, unit-free
        private const double LiftStiffness = 3.0;                             // per second (not a distance)
        private static readonly double PullInSpeed = AvatarUnits.M(8.0);      // metres / second
        private static readonly double PushOutSpeed = AvatarUnits.M(4.5);     // metres / second
        /// <summary>
        /// 0.6 m + 0.15 m = 0.75 m. A wall hit closer than this snaps the camera in instead of
        /// easing it at PullInSpeed.
        /// </summary>
        private static readonly double PanicDistance = MinClearance + AvatarUnits.M(0.15);
        /// <summary>
        /// Hide below 1.55 m and show above 1.95 m. The 0.4 m gap stops the avatar flickering when
        /// the distance sits near one threshold.
        /// </summary>
        private static readonly double HideAvatarBelow = AvatarUnits.M(1.55);
        private static readonly double ShowAvatarAbove = AvatarUnits.M(1.95);

        /// <summary>
        /// Reset to zero whenever the probe shortens the distance. Push-out waits PushOutHold
        /// seconds, then ramps to full speed over PushOutRamp, reaching it at 1.65 s.
        /// </summary>
        private double _clearFor;                                            // seconds camera has been outside
        private const double PushOutHold = 0.15;                             // s — seconds
        private const double PushOutRamp = 1.5;                              // s — seconds

        public double Pitch { get; private set; } = 0.20;
        public double Distance { get; private set; } = DefaultDistance;

        public XYZ Eye { get; private set; } = XYZ.Zero;
        public XYZ Target { get; private set; } = XYZ.Zero;

        private double _observerDistance = ObserverDefault;

        /// <summary>0 = off, 1 = follow (top-down chase), 2 = overview (tilted).</summary>
        public int Observer => _observer;

        /// <summary>
        /// The overview distance is the radius times 2.2, clamped to 4–150 m. A 20 ft radius gives
        /// 44 ft. _actualDistance jumps straight to it, with no easing.
        /// </summary>
        public void BeginObserver(int mode, XYZ centre, double radiusFeet) {
            _observer = mode == ObserverOverview ? ObserverOverview : ObserverFollow;
            _observerCentre = centre;
            if (_observer == ObserverOverview) {
                var dist = radiusFeet * 2.2;
                _observerDistance = AvatarUnits.Clamp(dist, ObserverMin, ObserverMax);
                Pitch = 0.62;   // fixed ~35° tilt
            } else {
                _observerDistance = ObserverDefault;
                Pitch = 0.48;   // steep top-down, camera follows the avatar
            }
            _lift = 0.0;
            _avatarShouldHide = false;
            _actualDistance = _observerDistance;
        }

        /// <summary>
        /// Return to third-person and put the camera back behind the avatar, so ending the observer does
        /// not leave the view swung around to wherever it had been looking.
        /// </summary>
        public void EndObserver(XYZ avatarPosition, double heading) {
            // Does nothing outside the observer, so a stray call never snaps the yaw behind the
            // avatar.
            if (_observer == ObserverOff) return;
            _observer = ObserverOff;
            Pitch = 0.20;
            SnapBehind(avatarPosition, heading);
        }
        private int _observer;
        private XYZ _observerCentre;

        /// <summary>
        /// Smoothed vertical field of view for the camera, in degrees.  It widens while the avatar runs.
        /// </summary>
        public double VerticalFov => _fov;
        private double _fov = FovRest;

        private double _lift;
        private double _lookQuiet = FollowResume;
        private XYZ _lead = XYZ.Zero;

        // signed sideways offset (negative is to the player’s right)
        private double _side;
        private const double FollowRate = 2.2;        // per second (not a distance)
        private const double FollowDeadzone = 0.035;  // radians — angle
        private const double FollowResume = 0.4;      // seconds before the camera auto-follows again
        private const double LookNoise = 0.0015;      // radians per frame below which look input counts as idle
        private const double PitchMin = -0.85;
        private const double PitchMax = 0.80;
        private const double YawSensitivity = 0.0038;
        private const double PitchSensitivity = 0.0030;
        private const double MaxLookPerFrame = 0.45;    // rad/frame

        private double _actualDistance = DefaultDistance;
        private const double FovRest = 55.0;            // degrees
        private const double FovRun = 63.0;             // degrees
        private const double FovStiffness = 2.6;        // per second (not a distance)
        private const double SpeedBoostStiffness = 2.2; // per second (not a distance)
        private static readonly double SpeedBoost = AvatarUnits.M(0.55);     // metres
        private static readonly double LookAhead = AvatarUnits.M(0.9);       // metres
        private const double LookAheadTime = 0.22;      // s — seconds
        private const double OffsetStiffness = 2.0;     // per second (not a distance)
        private static readonly double SideOffset = AvatarUnits.M(0.34);     // metres
        private static readonly double ShoulderOffset = AvatarUnits.M(0.30); // metres
        private const double VerticalStiffness = 8.5;   // per second (not a distance)
        private double _speedBoost;
        private bool _avatarShouldHide;
        public double Yaw { get; private set; }

        public double CurrentDistance => _actualDistance;

        public bool AvatarShouldHide => _avatarShouldHide;

        public void Initialize(XYZ avatarPosition, double yaw) {
            Yaw = yaw;
            Pitch = 0.20;
            Distance = DefaultDistance;
            _fov = FovRest;
            _lead = XYZ.Zero;
            _side = 0.0;
            _avatarShouldHide = false;
            _clearFor = 0.0;
            _lookQuiet = 0.0;
            _lift = 0.0;
            SnapBehind(avatarPosition, yaw);
        }

        /// <summary>
        /// Put the rig straight into a previously saved framing.  Resets the transient chase state — the
        /// live state is re-established on the next Update, starting at these values rather than easing
        /// from defaults.
        /// </summary>
        public void Restore(double yaw, double pitch, double distance) {
            // Eye and Target are left as they are. The next Update eases them from their current
            // values toward this framing.
            Yaw = AvatarUnits.WrapPi(yaw);
            Pitch = AvatarUnits.Clamp(pitch, PitchMin, PitchMax);
            Distance = AvatarUnits.Clamp(distance, MinDistance, MaxDistance);
            _actualDistance = Distance;
            _speedBoost = 0.0;
            _avatarShouldHide = false;
            _clearFor = 0.0;
            _lookQuiet = 0.0;
            _lift = 0.0;
        }

        /// <summary>Jump straight behind the avatar — used after teleports and model reloads.</summary>
        public void SnapBehind(XYZ avatarPosition, double heading) {
            Yaw = heading;
            Target = avatarPosition + XYZ.BasisZ * PivotHeight;
            _actualDistance = Distance;
            _avatarShouldHide = false;
            _clearFor = 0.0;
            _lookQuiet = 0.0;
            _lift = 0.0;
            // BackVector includes _lift, which is zeroed above so the snap uses the plain pitch.
            Eye = Target + BackVector() * _actualDistance;
        }

        public void ApplyLook(double dx, double dy) {
            var dYaw = dx * YawSensitivity;   // radians — rotational, unit-free
            var dPitch = dy * PitchSensitivity;
            // A NaN or huge delta (over 20 rad) is dropped as spurious. Anything else is limited
            // to 0.45 rad per frame. Infinity also fails the 20 rad test and is dropped.
            if (double.IsNaN(dYaw) || Math.Abs(dYaw) > 20.0) dYaw = 0.0; else dYaw = AvatarUnits.Clamp(dYaw, -MaxLookPerFrame, MaxLookPerFrame);
            if (double.IsNaN(dPitch) || Math.Abs(dPitch) > 20.0) dPitch = 0.0; else dPitch = AvatarUnits.Clamp(dPitch, -MaxLookPerFrame, MaxLookPerFrame);
            // Real look input restarts the quiet timer, so auto-follow stays paused for
            // FollowResume seconds after the player last moved the view.
            if (Math.Abs(dYaw) > LookNoise || Math.Abs(dPitch) > LookNoise) _lookQuiet = 0.0;
            Yaw = AvatarUnits.WrapPi(Yaw + dYaw);
            Pitch = AvatarUnits.Clamp(Pitch + dPitch, PitchMin, PitchMax);
        }

        public void ApplyZoom(double delta, double dt) {
            if (Math.Abs(delta) < 1e-9) return;
            // Observer zoom is proportional to the current distance. At 14 m with delta 1 and dt
            // 0.1 the step is 1.26 m, so zoom feels the same near and far.
            if (_observer != ObserverOff) {
                // wheel moves the survey camera in and out
                var step = _observerDistance * 0.9 * delta * dt;
                _observerDistance = AvatarUnits.Clamp(_observerDistance + step, ObserverMin, ObserverMax);
                return;
            }
            // Third-person zoom is linear: 3 m per second per unit of delta.
            Distance = AvatarUnits.Clamp(Distance + delta * AvatarUnits.M(3.0) * dt, MinDistance, MaxDistance);
        }

        /// <summary>
        /// The lift is added on top of the player's pitch, and the sum is held within the same
        /// pitch range.
        /// </summary>
        private double EffectivePitch => AvatarUnits.Clamp(Pitch + _lift, PitchMin, PitchMax);

        /// <summary>
        /// Unit vector from the pivot to the eye. Its length is cos²p(sin²+cos²) + sin²p = 1. At
        /// yaw 0 and pitch 0 it is (0, −1, 0), and positive pitch raises the eye.
        /// </summary>
        private XYZ BackVector() {
            var p = EffectivePitch;
            var horiz = Math.Cos(p);
            return new XYZ(-Math.Sin(Yaw) * horiz, -Math.Cos(Yaw) * horiz, Math.Sin(p));
        }

        public void Update(XYZ avatarPosition, double dt, IRayProbe probe, double speed = 0.0, double heading = 0.0, double turnRate = 0.0, double inputForward = 0.0) {
            // A missing or non-finite position skips the frame and keeps the last eye and target.
            if (avatarPosition == null || !AvatarUnits.IsFinite(avatarPosition)) return;
            if (_observer != ObserverOff) { UpdateObserver(avatarPosition, dt, heading); return; }
            // 0 when standing, 1 at 3.7 m/s or faster. This drives FOV, look-ahead, side shift and
            // speed boost.
            var running = AvatarUnits.Clamp(speed / AvatarUnits.M(3.7), 0.0, 1.0); // 3.7 m/s is a brisk run indoors

            // Lift the camera when it has been pulled in close, so the view stays above the obstruction.
            var lifted = _lift > 0.10 ? LiftRelease : LiftBelow;
            var wantLift = 0.0;
            // Only lifts when the camera is held in at least 0.1 m short of the requested
            // Distance. A player who zooms in close is not lifted. With a 2.2 m threshold and 1.4
            // m actual the lift is (0.8 / 1.6) × 0.40 = 0.2 rad.
            if (_actualDistance < lifted && _actualDistance < Distance - AvatarUnits.M(0.1)) {
                wantLift = AvatarUnits.Clamp((lifted - _actualDistance) / (lifted - MinClearance), 0.0, 1.0) * LiftMax;
            }
            _lift = AvatarUnits.Damp(_lift, wantLift, LiftStiffness, dt);

            _lookQuiet += dt;
            if (_lookQuiet >= FollowResume && speed > 1e-6) {
                // Only forward input turns the camera toward the heading; backing away yields nothing.
                var forwardness = AvatarUnits.Clamp(inputForward, 0.0, 1.0);
                // Follow strength reaches full at walking pace, 1.45 m/s.
                var moving = AvatarUnits.Clamp(speed / AvatarUnits.M(1.45), 0.0, 1.0);
                var follow = forwardness * moving;
                if (follow > 0.001) {
                    var err = AvatarUnits.WrapPi(heading - Yaw);
                    // The dead zone stops constant tiny corrections while the heading wobbles.
                    if (Math.Abs(err) > FollowDeadzone) {
                        Yaw = AvatarUnits.WrapPi(AvatarUnits.DampAngle(Yaw, Yaw + err, FollowRate * follow, dt));
                    }
                }
            }

            _fov = AvatarUnits.Damp(_fov, FovRest + (FovRun - FovRest) * running, FovStiffness, dt);

            // Look ahead along the direction of travel, and shift sideways with the turn rate.  Both ease
            // to nothing when the avatar stops.
            var lookTarget = AvatarUnits.ForwardFromYaw(heading) * (LookAhead * running);
            _lead = AvatarUnits.Damp(_lead, lookTarget, 1.0 / LookAheadTime, dt);

            // The turn rate saturates at 1.4. Multiplying by running removes the sideways shift
            // when standing.
            var wantSide = -AvatarUnits.Clamp(turnRate / 1.4, -1.0, 1.0) * running; // right turn → camera right
            _side = AvatarUnits.Damp(_side, wantSide, OffsetStiffness, dt);

            // Pivot eases toward the head; the vertical easing is slower so the camera does not hop with
            // the avatar.
            var right = new XYZ(Math.Cos(Yaw), -Math.Sin(Yaw), 0.0);
            var want = avatarPosition + XYZ.BasisZ * PivotHeight + _lead + right * (ShoulderOffset + _side * SideOffset);
            var tx = AvatarUnits.Damp(Target.X, want.X, TargetStiffness, dt);
            var ty = AvatarUnits.Damp(Target.Y, want.Y, TargetStiffness, dt);
            // Z uses VerticalStiffness (8.5) against 26 for X and Y. This softer easing is what
            // keeps steps and stairs from jolting the view.
            var tz = AvatarUnits.Damp(Target.Z, want.Z, VerticalStiffness, dt);
            Target = new XYZ(tx, ty, tz);
            // If the pivot lags more than 0.5 m behind (teleport, fast move) or goes non-finite,
            // it jumps to the wanted point.
            if (!AvatarUnits.IsFinite(Target) || Target.DistanceTo(want) > TargetLeash) Target = want;

            var wantBoost = SpeedBoost * running;
            _speedBoost = AvatarUnits.Damp(_speedBoost, wantBoost, SpeedBoostStiffness, dt);

            var back = BackVector();
            // The speed boost cannot push the camera past MaxDistance.
            var desired = AvatarUnits.Clamp(Distance + _speedBoost, MinDistance, MaxDistance);

            // Probe at the *desired* distance, never at the current one.  Probing at the current distance
            // shortens the sweep by the ease-out already underway, and the camera can slip through the
            // wall it was supposed to stop against.
            var ceiling = desired;
            if (probe != null && probe.SweepSphereForCamera(Target, back, ProbeRadius, desired, out var free)) {
                // A hit closer than MinClearance is still treated as MinClearance, so the camera
                // never comes nearer than 0.6 m.
                if (free < desired) ceiling = AvatarUnits.Clamp(free, MinClearance, desired);
            }
            // ease-out is held back and ramped, so a momentary clearance change does not pull back only to come forward again
            var probed = ceiling;

            // Pulling in resets the clear timer, so any push-out starts over from the hold.
            if (probed < _actualDistance) {
                _clearFor = 0.0;
                if (probed < PanicDistance) {
                    _actualDistance = probed;   // about to clip, snap
                } else {
                    var maxStep = PullInSpeed * dt;
                    var gap = _actualDistance - probed;
                    // Moves by the smaller of the gap and the speed cap. At 8 m/s and 60 fps the
                    // cap is about 0.13 m per frame.
                    _actualDistance -= gap < maxStep ? gap : maxStep;
                }
            } else {
                _clearFor += dt;
                // Ramp is negative during the 0.15 s hold, so nothing moves. It then grows to 1
                // over 1.5 s, scaling the 4.5 m/s cap on top of the damped ease.
                var ramp = (_clearFor - PushOutHold) / PushOutRamp;
                if (ramp > 0.0) {
                    if (ramp > 1.0) ramp = 1.0;
                    var desiredOut = AvatarUnits.Damp(_actualDistance, probed, DistanceEaseOut, dt);
                    var ease = desiredOut - _actualDistance;
                    var maxStep = PushOutSpeed * ramp * dt;
                    _actualDistance += ease < maxStep ? ease : maxStep;
                }
            }

            // The lower bound is MinClearance, not MinDistance, because a wall may hold the camera
            // inside MinDistance.
            _actualDistance = AvatarUnits.Clamp(_actualDistance, MinClearance, MaxDistance);

            // Hide the avatar when the camera is pulled in close to it; show it again once the camera is
            // no longer held in or far enough back.
            var clipping = _actualDistance < desired - AvatarUnits.M(0.1);
            if (_avatarShouldHide) {
                if (!clipping || _actualDistance > ShowAvatarAbove) _avatarShouldHide = false;
            } else if (clipping && _actualDistance < HideAvatarBelow) {
                _avatarShouldHide = true;
            }

            Eye = Target + back * _actualDistance;
            // A non-finite eye falls back to the requested distance along a fresh back vector.
            if (!AvatarUnits.IsFinite(Eye)) {
                _actualDistance = Distance;
                Eye = Target + BackVector() * _actualDistance;
            }
        }

        /// <summary>
        /// There is no wall probe here. All chase state is zeroed, so none of it carries over while
        /// observing.
        /// </summary>
        private void UpdateObserver(XYZ avatarPosition, double dt, double heading) {
            // Overview centres on the site; Follow tracks the avatar's head.
            var anchor = _observer == ObserverOverview && _observerCentre != null
                ? _observerCentre
                : avatarPosition + XYZ.BasisZ * PivotHeight;
            var tx = AvatarUnits.Damp(Target.X, anchor.X, ObserverTargetStiffness, dt);
            var ty = AvatarUnits.Damp(Target.Y, anchor.Y, ObserverTargetStiffness, dt);
            // All three axes use the slower observer stiffness (2.6), so the survey view drifts
            // rather than tracks.
            var tz = AvatarUnits.Damp(Target.Z, anchor.Z, ObserverTargetStiffness, dt);
            Target = new XYZ(tx, ty, tz);
            if (!AvatarUnits.IsFinite(Target)) Target = anchor;

            // Follow turns with the player; Overview stays put so they can orbit it with the mouse.
            _lookQuiet += dt;
            // Unlike the chase camera, Follow turns toward the heading even while the avatar
            // stands still.
            if (_observer == ObserverFollow && _lookQuiet >= FollowResume) {
                var err = AvatarUnits.WrapPi(heading - Yaw);
                if (Math.Abs(err) > FollowDeadzone) {
                    Yaw = AvatarUnits.WrapPi(AvatarUnits.DampAngle(Yaw, Yaw + err, ObserverFollowRate, dt));
                }
            }

            _actualDistance = _observerDistance;
            _fov = AvatarUnits.Damp(_fov, FovRest, FovStiffness, dt);
            _lead = XYZ.Zero;
            _side = 0.0;
            _speedBoost = 0.0;
            _lift = 0.0;
            _avatarShouldHide = false;

            Eye = Target + BackVector() * _actualDistance;
            if (!AvatarUnits.IsFinite(Eye)) {
                _observerDistance = ObserverDefault;
                _actualDistance = _observerDistance;
                Eye = Target + BackVector() * _actualDistance;
            }
        }

        /// <summary>
        /// Direction from the eye to the pivot — forward along the view, with a little down in it.
        /// </summary>
        public XYZ Forward {
            get {
                var d = Target - Eye;
                var len = d.GetLength();
                // If the eye and pivot coincide, the heading direction stands in for the view
                // direction.
                return len < 1e-9 ? AvatarUnits.ForwardFromYaw(Yaw) : d / len;
            }
        }

        public ViewOrientation3D BuildOrientation() {
            var forward = Forward;
            // The view “up” is the world up projected to be perpendicular to the facing direction, which
            // keeps the horizon level.
            var up = XYZ.BasisZ - forward * XYZ.BasisZ.DotProduct(forward);
            // Forward is nearly vertical here, so the heading axis is used in place of world up.
            if (up.GetLength() < 1e-6) {
                // looking straight up/down; fall back to the heading axis
                var headingAxis = AvatarUnits.ForwardFromYaw(Yaw);
                up = headingAxis - forward * headingAxis.DotProduct(forward);
            }
            return new ViewOrientation3D(Eye, up.Normalize(), forward);
        }

        /// <summary>True when the camera has moved enough that a new orientation should be applied.
        /// Applying every frame makes the model shimmer from small floating‑point drift even when
        /// nothing appears to move.</summary>
        public bool DiffersFrom(ViewOrientation3D other) {
            if (other == null) return true;
            try {
                if (other.EyePosition.DistanceTo(Eye) > AvatarUnits.M(0.002)) return true;   // 2 mm
                // acos(0.999995) ≈ 0.0032 rad, so forward changes beyond about 3.2 mrad count as
                // movement.
                if (other.ForwardDirection.DotProduct(Forward) < 0.999995) return true;      // a fraction of a milliradian
                return false;
            } catch {
                return true;
            }
        }
    }
}
