using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using DalviRo.Avatar.Scene;

namespace DalviRo.Avatar.Core {

    /// <summary>
    /// Everything a door does that is about the avatar’s body rather than the door’s leaf: where its
    /// hand is while one opens and how the model turns to face the one that is about to.
    /// </summary>
    /// <remarks>
    /// The hand is computed rather than measured from the mesh: its plan position is the closing edge
    /// of the leaf, and its height is the knob.  This is what makes the choreography mirror for a door
    /// hung from the other jamb — the handle and the hinge it swings about are read off the same leaf.
    /// </remarks>
    internal sealed class DoorInteraction {
        /// <summary>
        /// The usual order is Align → Reach → Open → Release → None. Pass goes straight to Release
        /// on the next Update.
        /// </summary>
        public enum Phase {
            None,
            Align,      // first turning toward the one that is about to open
            Reach,      // arm out, hand just short of the leaf, with the shoulder turned to meet it
            Open,       // swinging; hand rides the closing edge about the hinge
            Pass,       // nothing held
            Release,    // lowering the hand again
        }

        // All in feet, like every other plan position in the viewer; the reference person’s reach
        // is ~78 cm to a handle on the panel.
        private static readonly double HandleHeight = AvatarUnits.M(1.05);
        private static readonly double HandleInset = AvatarUnits.M(0.06);
        private static readonly double MaxReach = AvatarUnits.M(0.78);

        private const double AlignSeconds = 0.30;
        private const double ReachSeconds = 0.32;
        private const double ReleaseSeconds = 0.28;
        private const double PalmRoll = 0.52; // radians, outward about the arm at the top of the swing
        private readonly DoorController _doors;
        private readonly List<DoorInfo> _list;
        private Phase _phase = Phase.None;
        private int _door = -1;
        private double _time;
        private double _handleX, _handleY, _handleZ;
        private double _hingeSide;          // +1 or -1 left/right about the local facing axis
        private double _handleRest0X, _handleRest0Y; // closed-leaf position relative to the hinge
        private bool _restCaptured;
        /// <summary>
        /// NaN means no heading request. It is cleared again at Release and in Cancel.
        /// </summary>
        public double DesiredHeading { get; private set; } = double.NaN;

        public Phase Current => _phase;

        /// <summary>True while a door is being opened and the avatar has not finished walking on.</summary>
        public bool Active => _phase != Phase.None;

        /// <summary>-1 right, +1 left, 0 idle.</summary>
        public double Arm { get; private set; }

        /// <summary>Plan position of the hand, for the posture when it has to reach forward.</summary>
        public XYZ HandTarget => new XYZ(_handleX, _handleY, _handleZ);

        /// <summary>0 at rest, 1 while the hand is short of the leaf or on it.</summary>
        public double Reach { get; private set; }

        /// <summary>Radians, about the hand’s forward axis.</summary>
        public double HandRoll { get; private set; }

        public DoorInteraction(DoorController doors, List<DoorInfo> doorList) {
            _doors = doors;
            _list = doorList;
        }

        public void Cancel() {
            _phase = Phase.None;
            _time = 0.0;
            _door = -1;
            _restCaptured = false;
            Reach = 0.0;
            Arm = 0.0;
            HandRoll = 0.0;
            DesiredHeading = double.NaN;
        }

        /// <summary>
        /// Start the opening of whatever the door controller says is nearest.  Returns false when there
        /// is nothing in range, leaving the caller to say so.
        /// </summary>
        public bool Begin(XYZ position, double heading) {
            if (_doors == null || _list == null) return false;
            var idx = _doors.NearestDoor;
            if (idx < 0 || idx >= _list.Count) return false;
            var d = _list[idx];
            if (d == null) return false;
            _door = idx;

            // Place the hand on the leaf's closing edge at knob height.
            ComputeHandle(d, position);

            // The model faces the hand that is about to be there, wherever the player is pointing;
            // otherwise a door reached while looking at a wall opens with the hand out of shot.
            double dx = _handleX - position.X;
            double dy = _handleY - position.Y;
            // Measured from roughly shoulder height, 1.35 m above the feet. The handle counts as
            // reachable within 0.78 + 0.40 = 1.18 m.
            double dz = _handleZ - (position.Z + AvatarUnits.M(1.35));
            bool canReach = Math.Sqrt(dx * dx + dy * dy + dz * dz) < MaxReach + AvatarUnits.M(0.40);
            // Atan2(dx, dy) measures from +Y toward +X, matching the (sin yaw, cos yaw) forward
            // implied by CameraRig.BackVector.
            DesiredHeading = Math.Atan2(dx, dy);

            // Use the arm on the side of the handle.
            Arm = _hingeSide;

            Reach = 0.0;
            _time = 0.0;
            // Out of reach skips Align and Reach, and the door starts swinging immediately.
            _phase = canReach ? Phase.Align : Phase.Open;
            if (_phase == Phase.Open) _doors.ToggleNearest(position);
            return true;
        }

        /// <summary>
        /// The centre is taken as mid-leaf, so doubling the hinge-to-centre vector gives the
        /// closing edge. With a 0.45 m half-leaf, the handle sits 0.84 m from the hinge and 0.06 m
        /// in from the facing side.
        /// </summary>
        private void ComputeHandle(DoorInfo d, XYZ position) {
            double hx = d.CenterX - d.HingeX;
            double hy = d.CenterY - d.HingeY;
            double len = Math.Sqrt(hx * hx + hy * hy);
            // When the hinge and centre coincide there is no leaf direction. The hand goes to the
            // centre and the side defaults to +1.
            if (len < 1e-9) {
                _handleX = d.CenterX;
                _handleY = d.CenterY;
                _handleZ = position.Z + HandleHeight;
                _hingeSide = 1.0;
                return;
            }
            hx /= len;  hy /= len;
            double reach = len * 2.0 - HandleInset;
            _handleX = d.HingeX + hx * reach - d.FacingX * HandleInset;
            _handleY = d.HingeY + hy * reach - d.FacingY * HandleInset;
            _handleZ = position.Z + HandleHeight;

            // Cross product of the avatar-to-handle direction against the facing axis decides which
            // side the handle is on.
            double ax = _handleX - position.X;
            double ay = _handleY - position.Y;
            // The 2D cross product of the handle direction with the facing axis. Zero counts as
            // +1.
            double cross = ax * d.FacingY + ay * -d.FacingX;
            _hingeSide = cross >= 0 ? 1.0 : -1.0;
        }

        public void Update(double dt, XYZ position) {
            if (_phase == Phase.None || dt <= 0) return;
            // _time counts within the current phase and is reset at every transition.
            _time += dt;
            var d = _list != null && _door >= 0 && _door < _list.Count ? _list[_door] : null;
            if (d == null) { Cancel(); return; }

            switch (_phase) {
                case Phase.Align:
                    Reach = 0.0;
                    if (_time >= AlignSeconds) { _phase = Phase.Reach; _time = 0.0; }
                    break;
                case Phase.Reach:
                    Reach = Clamp01(_time / ReachSeconds);
                    if (_time >= ReachSeconds) {
                        _phase = Phase.Open;
                        _time = 0.0;
                        // The door only starts to swing once the hand has arrived at the leaf.
                        _doors.ToggleNearest(position);
                    }
                    break;
                case Phase.Open:
                    Reach = 1.0;
                    RotateHandle(d, position);
                    // Leaves Open when within 0.05 rad of the target or after 1.2 s, whichever
                    // comes first. The timeout exceeds the 0.55 s swing.
                    if (Math.Abs(d.TargetRadians - d.AngleRadians) <= 0.05 || _time > 1.2) {
                        _phase = Phase.Release;
                        _time = 0.0;
                    }
                    break;
                case Phase.Pass:
                    _phase = Phase.Release;
                    _time = 0.0;
                    break;
                case Phase.Release:
                    Reach = 1.0 - Clamp01(_time / ReleaseSeconds);
                    DesiredHeading = double.NaN;
                    if (_time >= ReleaseSeconds) Cancel();
                    break;
            }

            // Roll follows Reach, so it is zero before the reach and fades out during Release.
            HandRoll = Arm * PalmRoll * Reach;
        }

        private void RotateHandle(DoorInfo d, XYZ position) {
            // The rest position is captured on the first Open frame. It is then rotated about the
            // hinge by the leaf's live angle, which carries the hand with the closing edge.
            if (!_restCaptured) {
                _restCaptured = true;
                _handleRest0X = _handleX;
                _handleRest0Y = _handleY;
            }
            double a = d.AngleRadians;
            double rx = _handleRest0X - d.HingeX;
            double ry = _handleRest0Y - d.HingeY;
            double c = Math.Cos(a), s = Math.Sin(a);
            _handleX = d.HingeX + rx * c - ry * s;
            _handleY = d.HingeY + rx * s + ry * c;
        }

        private static double Clamp01(double v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }
    }
}
