/*
 * Picks the door the avatar is near and roughly facing, and swings doors open or shut by moving
 * each one's angle toward a target at a fixed angular rate. Opening turns the door's collision
 * range off at once, while closing turns it back on only when the leaf reaches its closed angle in
 * Update. ToggleNearest always acts on NearestDoor, so OpenNear and OpenById point NearestDoor at
 * another index for the call and then restore it. Update must run every frame for swings to
 * advance and for OnAngleChanged to fire. Reach is tested on squared plan distance, with height
 * checked separately against a vertical band.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using DalviRo.Avatar.Scene;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.Core {

    /// <summary>
    /// Animates the nearest door: proximity and facing, hinge swing to either side, collision ranges enabled while closed, and per-frame angle updates through an optional callback.
    /// </summary>
    internal sealed class DoorController {
        private static readonly double ReachFeet = AvatarUnits.M(2.2);
        private static readonly double MaxHeightDifference = AvatarUnits.M(2.5);
        /// <summary>
        /// The sign is chosen per swing in ToggleNearest, so a door opens this far to one side or
        /// the other.
        /// </summary>
        private const double OpenAngleRadians = 1.75; // open angle
        /// <summary>
        /// Full swing time; Update turns this into a rate of 1.75 / 0.55 ≈ 3.18 rad/s.
        /// </summary>
        private const double OpenSeconds = 0.55;             // open seconds
        /// <summary>
        /// Minimum dot product between the unit direction to the door and the heading, so a door
        /// counts only within about 75.5° of straight ahead.
        /// </summary>
        private const double FacingDotThreshold = 0.25;

        // Leaves of a double door lie within this distance of each other.
        private static readonly double TwinFeet = AvatarUnits.M(1.5);
        private readonly List<DoorInfo> _doors;
        private readonly MeshCollider _collider;
        /// <summary>
        /// Indices into _doors for doors still moving toward TargetRadians; ToggleNearest checks
        /// Contains before adding, so an index appears at most once.
        /// </summary>
        private readonly List<int> _animating = new List<int>();

        /// <summary>
        /// Raised for each door whose angle changed this frame, with the batch index and new angle, so the
        /// host can move the swing panel's transform on the GPU.
        /// </summary>
        public Action<int, double> OnAngleChanged;

        /// <summary>
        /// A null list becomes an empty one so the Count checks below hold; the collider may stay
        /// null, and each use of it checks first.
        /// </summary>
        public DoorController(List<DoorInfo> doors, MeshCollider collider) { _doors = doors ?? new List<DoorInfo>(); _collider = collider; }

        /// <summary>
        /// -1 when no door qualifies; only UpdateProximity recomputes it, though the Open methods
        /// borrow it briefly.
        /// </summary>
        public int NearestDoor { get; private set; } = -1;
        public bool NearestIsOpen { get; private set; }

        /// <summary>Number of ranged doors.</summary>
        public int DoorCount => _doors == null ? 0 : _doors.Count;

        public IReadOnlyList<DoorInfo> All => _doors;

        /// <summary>
        /// Null when no door is selected, so callers must check before using it.
        /// </summary>
        public XYZ NearestCenter {
            get {
                if (NearestDoor < 0 || NearestDoor >= _doors.Count) return null;
                var d = _doors[NearestDoor];
                return new XYZ(d.CenterX, d.CenterY, d.CenterZ);
            }
        }

        /// <summary>
        /// Example: with a reach of 2.2 m, a door 2.0 m away in plan passes and one 2.5 m away is
        /// skipped, whatever their heights within the band.
        /// </summary>
        public void UpdateProximity(XYZ position, double heading) {
            NearestDoor = -1;
            NearestIsOpen = false;
            if (_doors.Count == 0 || position == null) return;
            var forward = AvatarUnits.ForwardFromYaw(heading);
            var best = double.MaxValue;
            var idx = -1;
            for (var i = 0; i < _doors.Count; i++) {
                var d = _doors[i];
                var dz = d.CenterZ - position.Z;
                if (dz < -MaxHeightDifference || dz > MaxHeightDifference) continue;
                var dx = d.CenterX - position.X;
                var dy = d.CenterY - position.Y;
                var dist = dx * dx + dy * dy;
                if (dist > ReachFeet * ReachFeet) continue;
                var len = Math.Sqrt(dist);
                // Skipped when the avatar stands on the door centre, where no direction exists.
                // With the heading along +Y, a door straight ahead gives 1.0 and a door directly
                // to the side gives 0.0, which is rejected.
                if (len > 1e-6 && (dx / len * forward.X + dy / len * forward.Y) < FacingDotThreshold) continue; // roughly facing it
                if (len < best) { best = len; idx = i; }
            }
            NearestDoor = idx;
            if (idx >= 0) NearestIsOpen = _doors[idx].IsOpen;
        }

        /// <summary>
        /// Ignores facing and looks only at open doors, within three quarters of the reach, about
        /// 1.65 m.
        /// </summary>
        public bool IsInOpenDoorway(XYZ position) {
            if (_doors.Count == 0 || position == null) return false;
            var reach = ReachFeet * 0.75;                        // three quarters of the reach
            for (var i = 0; i < _doors.Count; i++) {
                var d = _doors[i];
                if (!d.IsOpen) continue;
                var dz = d.CenterZ - position.Z;
                if (dz < -MaxHeightDifference || dz > MaxHeightDifference) continue;
                var dx = d.CenterX - position.X;
                var dy = d.CenterY - position.Y;
                if (dx * dx + dy * dy <= reach * reach) return true;
            }
            return false;
        }

        /// <summary>
        /// Passable turns every range off; not passable turns ranges back on only for closed doors,
        /// so open doorways stay walkable.
        /// </summary>
        public void SetAllPassable(bool passable) {
            if (_collider == null || _doors == null) return;
            for (var i = 0; i < _doors.Count; i++) {
                var d = _doors[i];
                var enabled = !passable && !d.IsOpen;
                _collider.SetRangeEnabled(d.CollisionStart, d.CollisionCount, enabled);
            }
        }

        /// <summary>
        /// Open only: an open door is left as it is and false is returned, rather than toggling it
        /// shut.
        /// </summary>
        public bool OpenNearest(XYZ position) {
            if (NearestDoor < 0 || NearestDoor >= _doors.Count) return false;
            if (_doors[NearestDoor].IsOpen) return false;
            return ToggleNearest(position);
        }

        /// <summary>Open the door nearest to a world point, regardless of which way anyone is facing.</summary>
        public long OpenNear(XYZ position, double reachFeet) {
            if (_doors.Count == 0 || position == null) return 0;
            var best = reachFeet * reachFeet;
            var idx = -1;
            for (var i = 0; i < _doors.Count; i++) {
                var d = _doors[i];
                var dz = d.CenterZ - position.Z;
                if (dz < -MaxHeightDifference || dz > MaxHeightDifference) continue;
                var dx = d.CenterX - position.X;
                var dy = d.CenterY - position.Y;
                var dist = dx * dx + dy * dy;
                if (dist < best) { best = dist; idx = i; }
            }
            if (idx < 0) return 0;

            // The leaves of a double door are separate wings, each with its own centre.  Open every closed
            // one that belongs to the same pair — those within a metre and a half and a door height of the
            // nearest — and report the first one opened.

            var nearest = _doors[idx];
            var opened = 0L;
            // The nearest door is also caught here at zero distance, so it opens too if closed.
            for (var i = 0; i < _doors.Count; i++) {
                var d = _doors[i];
                if (d.IsOpen) continue;
                var dz = d.CenterZ - nearest.CenterZ;
                if (dz < -MaxHeightDifference || dz > MaxHeightDifference) continue;
                var dx = d.CenterX - nearest.CenterX;
                var dy = d.CenterY - nearest.CenterY;
                if (dx * dx + dy * dy > TwinFeet * TwinFeet) continue;

                // ToggleNearest only works on NearestDoor, so the index is borrowed for this leaf
                // and put back afterwards.
                var was = NearestDoor;
                NearestDoor = i;
                var done = ToggleNearest(position);
                NearestDoor = was;
                if (done && opened == 0) opened = d.ElementId;
            }
            return opened;
        }

        /// <summary>
        /// Acts on the first door with this id; an open one returns false instead of closing.
        /// </summary>
        public bool OpenById(long elementId, XYZ position) {
            if (elementId <= 0 || _doors.Count == 0) return false;
            for (var i = 0; i < _doors.Count; i++) {
                var d = _doors[i];
                if (d.ElementId != elementId) continue;
                if (d.IsOpen) return false;
                var was = NearestDoor;
                NearestDoor = i;
                var done = ToggleNearest(position);
                NearestDoor = was;
                return done;
            }
            return false;
        }

        /// <summary>
        /// The same nearest search as OpenNear, but it opens nothing and open doors count too.
        /// </summary>
        public XYZ NearCenter(XYZ position, double reachFeet) {
            if (_doors.Count == 0 || position == null) return null;
            var best = reachFeet * reachFeet;
            var idx = -1;
            for (var i = 0; i < _doors.Count; i++) {
                var d = _doors[i];
                var dz = d.CenterZ - position.Z;
                if (dz < -MaxHeightDifference || dz > MaxHeightDifference) continue;
                var dx = d.CenterX - position.X;
                var dy = d.CenterY - position.Y;
                var dist = dx * dx + dy * dy;
                if (dist < best) { best = dist; idx = i; }
            }
            if (idx < 0) return null;
            var sd = _doors[idx];
            return new XYZ(sd.CenterX, sd.CenterY, sd.CenterZ);
        }

        public bool ToggleNearest(XYZ position) {
            if (NearestDoor < 0 || NearestDoor >= _doors.Count) return false;
            var d = _doors[NearestDoor];
            if (d.IsOpen) {
                d.TargetRadians = 0.0;
                d.IsOpen = false;
            } else {
                // The sign of this dot product tells which side of the door's facing axis the
                // position lies on, and that picks the swing direction.
                double side = (position.X - d.CenterX) * d.FacingX + (position.Y - d.CenterY) * d.FacingY;
                d.TargetRadians = side > 0 ? -OpenAngleRadians : OpenAngleRadians;
                d.IsOpen = true;
                if (_collider != null) _collider.SetRangeEnabled(d.CollisionStart, d.CollisionCount, false);
            }
            // Toggling mid-swing only changes the target, so the leaf reverses from its current
            // angle.
            if (!_animating.Contains(NearestDoor)) _animating.Add(NearestDoor);
            NearestIsOpen = d.IsOpen;
            Util.Log.Info("Door " + d.ElementId + (d.IsOpen ? " opened" : " closed"));
            return true;
        }

        /// <summary>
        /// Example: at dt = 1/60 the step is about 0.053 rad, so a remaining gap of 0.04 rad snaps
        /// to the target and ends the swing.
        /// </summary>
        public void Update(double dt) {
            if (_animating.Count == 0) return;
            var step = (OpenAngleRadians / OpenSeconds) * dt;
            // Walks backwards so RemoveAt does not skip the next entry.
            for (var k = _animating.Count - 1; k >= 0; k--) {
                var i = _animating[k];
                var d = _doors[i];
                var diff = d.TargetRadians - d.AngleRadians;
                if (Math.Abs(diff) <= step) {
                    d.AngleRadians = d.TargetRadians;
                    _animating.RemoveAt(k);
                    // A closing leaf blocks again only once it is fully shut, not while it is
                    // still swinging.
                    if (!d.IsOpen && _collider != null) _collider.SetRangeEnabled(d.CollisionStart, d.CollisionCount, true);
                } else {
                    d.AngleRadians += Math.Sign(diff) * step;
                }
                // Fires on every moving frame, including the one that snaps to the target; a
                // negative BatchIndex means there is nothing to move.
                if (d.BatchIndex >= 0) OnAngleChanged?.Invoke(d.BatchIndex, d.AngleRadians);
            }
        }
    }
}
