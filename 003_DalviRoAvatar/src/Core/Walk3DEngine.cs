// Walk3DEngine.cs — ties the collider, the avatar and the camera together, once per
// frame, and owns the fly-to-room flight.
//
// The flight moves the avatar between two captured anchors and re-aims the camera
// with it. Input is ignored for its length; when it ends, the walk carries on from
// where the avatar arrived.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using DalviRo.Avatar.Rendering;
using DalviRo.Avatar.Scene;

namespace DalviRo.Avatar.Core
{
    /// <summary>
    /// Walk3DEngine advances one walk frame per Update call: it bounds the time step, then either
    /// plays a fly-to flight, hands the avatar to a driver, or runs the operator's input through
    /// avatar, doors, door gesture and camera, and last fills the pose source with a locomotion
    /// sample and state. WalkInput carries that input; ClearPerFrame zeroes its look, zoom, reset
    /// and interact fields, while Forward, Right and Run keep their values. A flight started by
    /// FlyTo overrides both input and driver until it ends. SampleMotion keeps the previous
    /// position and heading, so its velocities are differences across consecutive Update calls.
    /// </summary>
    internal sealed class WalkInput
    {
        public double Forward, Right;       // -1..1
        public bool Run;
        public double LookDx, LookDy;       // mouse delta this frame (pixels)
        public double ZoomDelta;            // wheel notches
        public bool ResetCamera;
        public bool Interact;

        /// <summary>
        /// Only the one-shot fields are cleared; the movement axes and Run stay as they are until
        /// the caller changes them.
        /// </summary>
        public void ClearPerFrame() { LookDx = LookDy = 0; ZoomDelta = 0; ResetCamera = false; Interact = false; }
    }

    internal sealed class Walk3DEngine
    {
        // ------------------------------------------------------------------ state
        public AvatarController Avatar { get; private set; }
        public CameraRig Camera { get; private set; }
        public IAvatarPoseSource Pose { get; private set; }
        public MeshCollider Collider { get; private set; }
        public DoorController Doors { get; private set; }
        /// <summary>
        /// Copied from the collider's counter at the end of each Update path, so a call with dt
        /// &lt;= 0 leaves the previous frame's value.
        /// </summary>
        public int RaycastsLastFrame { get; private set; }

        // ----------------------------------------------------------------- flight
        public void FlyTo(XYZ position, double yaw, double pitch, double distance)
        {
            // An invalid target is ignored, and a flight already under way goes on unchanged.
            if (position == null || !AvatarUnits.IsFinite(position)) { return; }
            // The start values are taken from the current state, so a second FlyTo during a flight
            // starts from wherever the avatar is at that moment.
            _fromPos = Avatar.Position;
            _toPos = position;
            _fromYaw = Camera.Yaw;
            _fromPitch = Camera.Pitch;
            _fromDist = Camera.CurrentDistance;

            // Example: from yaw 3.0 towards -3.0, the wrapped difference is about 0.28, so the
            // target becomes about 3.28 rather than a turn of six radians the long way.
            _toYaw = _fromYaw + AvatarUnits.WrapPi(yaw - _fromYaw);   // turn the short way
            _toPitch = pitch;
            _toDist = distance;

            double metres = AvatarUnits.ToMeters(_fromPos.DistanceTo(_toPos));
            // Length grows by 0.02 per metre from 0.35, in the units of dt: 10 m gives 0.55, 50 m
            // gives 1.35, capped to 1.3.
            _flightLength = AvatarUnits.Clamp(0.35 + metres * 0.02, 0.35, 1.3);
            _flightTime = 0;
            _flying = true;
        }

        public void CancelFlight() { _flying = false; }
        public bool Flying { get { return _flying; } }

        private bool _flying;
        private double _flightTime, _flightLength;
        private XYZ _fromPos, _toPos;
        private double _fromYaw, _toYaw, _fromPitch, _toPitch, _fromDist, _toDist;

        // motion state
        private XYZ _lastMotionPos;
        private double _lastMotionHeading;
        private bool _motionPrimed;
        /// <summary>
        /// Written by SampleMotion and read by Camera.Update, which runs before the sample, so the
        /// camera always sees the previous frame's turn rate.
        /// </summary>
        private double _lastTurnRate;

        // ------------------------------------------------------------- automatic
        // Filled in by the driver each frame; when the driver finishes, the walk goes
        // back to the operator.
        private readonly DriverCommand _command = new DriverCommand();
        /// <summary>
        /// The camera starts at the same point and yaw as the avatar, and the door controller and
        /// door gesture share the same door list.
        /// </summary>
        public Walk3DEngine(MeshCollider collider, IAvatarPoseSource pose, XYZ start, double startYaw,
                            List<DoorInfo> doors = null)
        {
            Collider = collider;
            Pose = pose;
            Avatar = new AvatarController(start, startYaw);
            Camera = new CameraRig();
            Camera.Initialize(start, startYaw);
            Doors = new DoorController(doors, collider);
            DoorGesture = new DoorInteraction(Doors, doors);
        }

        public DoorInteraction DoorGesture { get; private set; }

        /// <summary>
        /// Any non-null driver switches Update to automatic mode; it is cleared when it throws or
        /// reports Finished.
        /// </summary>
        public IAvatarDriver Driver { get; set; }
        public bool Automatic { get { return Driver != null; } }
        public bool Ghost
        {
            get { return Avatar.Ghost; }
            set { Avatar.Ghost = value; }
        }

        // ----------------------------------------------------------------- frame
        public void Update(double dt, WalkInput input)
        {
            if (dt <= 0) { return; }
            // A long stall such as 0.5 s is advanced as 0.1, so one frame never moves the avatar
            // or doors by a large step.
            if (dt > 0.1) { dt = 0.1; }

            Collider.ResetCounters();

            // During a flight no input is read at all, not even look or reset, and the pose is
            // shown airborne and idle.
            if (_flying)
            {
                UpdateFlight(dt);
                Pose.Airborne = true;
                Pose.AirGap = Avatar.Position.Z - Avatar.GroundZ;
                Pose.Motion = SampleMotion(dt);
                Pose.Update(dt, Locomotion.Idle, 0);
                RaycastsLastFrame = Collider.RaycastCount;
                return;
            }

            // The snap comes before look and zoom, so this frame's mouse movement is applied on
            // top of the reset view.
            if (input.ResetCamera) { Camera.SnapBehind(Avatar.Position, Avatar.Heading); }
            Camera.ApplyLook(input.LookDx, input.LookDy);
            Camera.ApplyZoom(input.ZoomDelta, dt);

            // Look and zoom have already been applied, so the operator can still turn the camera
            // while a driver moves the avatar.
            if (Driver != null)
            {
                UpdateAutomatic(dt);
                return;
            }

            // manual
            bool inDoor = Doors.IsInOpenDoorway(Avatar.Position);

            // While a door gesture holds, the avatar is steered along it rather than
            // wherever the camera is pointing.
            if (DoorGesture.Active)
            {
                Avatar.SteerTo(DoorGesture.DesiredHeading, dt, 9.0);
            }
            Avatar.Update(dt, Camera.Yaw, input.Forward, input.Right, input.Run, Collider, inDoor);
            Doors.UpdateProximity(Avatar.Position, Avatar.Heading);
            // Interact is ignored while a gesture holds; otherwise a door gesture is tried first,
            // and only when Begin returns false is the nearest door toggled.
            if (input.Interact && !DoorGesture.Active && !DoorGesture.Begin(Avatar.Position, Avatar.Heading))
            {
                Doors.ToggleNearest(Avatar.Position);     // no hinged leaf to grab
            }
            // Gesture and doors are updated after the avatar has moved, so they work from this
            // frame's position.
            DoorGesture.Update(dt, Avatar.Position);
            Doors.Update(dt);

            Camera.Update(Avatar.Position, dt, Collider, Avatar.Speed, Avatar.Heading, _lastTurnRate,
                          input.Forward);

            // The pose is filled after the camera update, so the sampled camera yaw and pitch are
            // this frame's.
            Pose.Airborne = !Avatar.IsGrounded;
            Pose.AirGap = Avatar.Position.Z - Avatar.GroundZ;
            Pose.Motion = SampleMotion(dt);
            Pose.Update(dt, Avatar.State, Avatar.Speed);
            RaycastsLastFrame = Collider.RaycastCount;
        }

        private void UpdateAutomatic(double dt)
        {
            // Resetting first means a value the driver leaves unset does not carry over from the
            // previous step.
            _command.Reset();
            // A Driver is user code handed in by the caller; the loop must not die of it.
            try { Driver.Step(dt, Avatar.Position, Avatar.Heading, Avatar.Speed, _command); }
            catch (Exception ex)
            {
                // The faulty driver is dropped and this frame skips avatar and pose updates; the
                // next frame is manual.
                Util.Log.Warn("Walk3DEngine.Driver: " + ex.Message);
                Driver = null;
                return;
            }

            bool inDoor = false;
            // A ghost avatar skips door proximity and animation, and inDoor stays false.
            if (!Ghost)
            {
                Doors.UpdateProximity(Avatar.Position, Avatar.Heading);
                Doors.Update(dt);
                inDoor = Doors.IsInOpenDoorway(Avatar.Position);
            }

            // The strafe input is fixed at zero: a driver steers only by yaw, throttle, run and
            // speed scale.
            Avatar.Update(dt, _command.Yaw, _command.Throttle, 0, _command.Run, Collider, inDoor,
                          _command.SpeedScale);
            if (_command.HasHeight) { Avatar.SetHeight(_command.Height); }

            Camera.Update(Avatar.Position, dt, Collider, Avatar.Speed, Avatar.Heading, _lastTurnRate,
                          _command.Throttle);

            // A driven avatar is always posed as on the ground.
            Pose.Airborne = false;
            Pose.AirGap = 0;
            Pose.Motion = SampleMotion(dt);
            Pose.Update(dt, Avatar.State, Avatar.Speed);
            RaycastsLastFrame = Collider.RaycastCount;

            // Finished is checked after the step has been applied, so the driver's last command
            // still moves the avatar.
            if (Driver.Finished) { Driver = null; }
        }

        private LocomotionSample SampleMotion(double dt)
        {
            var s = new LocomotionSample();
            s.Heading = Avatar.Heading;
            s.X = Avatar.Position.X;
            s.Y = Avatar.Position.Y;
            s.Grounded = Avatar.IsGrounded;
            // The first sample has no previous position, so forward, lateral and turn rate stay at
            // their defaults instead of a spike from a missing history.
            if (!_motionPrimed)
            {
                _motionPrimed = true;
                _lastMotionPos = Avatar.Position;
                _lastMotionHeading = Avatar.Heading;
                s.CameraYaw = AvatarUnits.WrapPi(Camera.Yaw - Avatar.Heading);
                s.CameraPitch = Camera.Pitch;
                return s;
            }
            double dx = Avatar.Position.X - _lastMotionPos.X;
            double dy = Avatar.Position.Y - _lastMotionPos.Y;
            _lastMotionPos = Avatar.Position;

            // into the body's own axes
            double h = Avatar.Heading;
            double ch = Math.Cos(h), sh = Math.Sin(h);
            // The forward axis is (sin h, cos h): with h = 0, a move of dy = 1 over dt = 0.1 gives
            // Forward 10 and Lateral 0.
            s.Forward = (dx * sh + dy * ch) / dt;
            s.Lateral = (dx * ch - dy * sh) / dt;

            // Wrapping keeps a heading that crosses the ±pi seam from reading as a near
            // full-circle turn.
            s.TurnRate = AvatarUnits.WrapPi(h - _lastMotionHeading) / dt;
            _lastMotionHeading = h;
            _lastTurnRate = s.TurnRate;

            s.CameraYaw = AvatarUnits.WrapPi(Camera.Yaw - h);
            s.CameraPitch = Camera.Pitch;
            s.StairSign = Avatar.StairSign;

            // A hand reaching for a latch. The target is world space and is turned into
            // the body's own axes like the motion above.
            if (DoorGesture != null && DoorGesture.Reach > 0.001)
            {
                XYZ hand = DoorGesture.HandTarget;
                double dhx = hand.X - Avatar.Position.X;
                double dhy = hand.Y - Avatar.Position.Y;
                // The hand offset is rotated into the same body axes as the motion, so HandY lies
                // along the facing and HandX across it.
                s.HandX = dhx * ch - dhy * sh;
                s.HandY = dhx * sh + dhy * ch;
                s.HandZ = hand.Z - Avatar.Position.Z;
                s.HandSide = DoorGesture.Arm;
                s.HandWeight = DoorGesture.Reach;
                s.HandRoll = DoorGesture.HandRoll;
            }
            return s;
        }

        private void UpdateFlight(double dt)
        {
            _flightTime += dt;
            double t = AvatarUnits.Clamp(_flightTime / _flightLength, 0, 1);
            // Smoothstep: t = 0.25 gives 0.15625 and t = 0.5 gives 0.5, starting and stopping with
            // zero speed.
            double e = t * t * (3 - 2 * t);          // ease in out
            Avatar.Teleport(new XYZ(
                _fromPos.X + (_toPos.X - _fromPos.X) * e,
                _fromPos.Y + (_toPos.Y - _fromPos.Y) * e,
                _fromPos.Z + (_toPos.Z - _fromPos.Z) * e));
            Camera.Restore(_fromYaw + (_toYaw - _fromYaw) * e,
                           _fromPitch + (_toPitch - _fromPitch) * e,
                           _fromDist + (_toDist - _fromDist) * e);
            // No collider and zero speed, turn rate and throttle are passed, so the camera follows
            // the flight without collision tests.
            Camera.Update(Avatar.Position, dt, null, 0, 0, 0, 0);
            // The flag drops only after the frame where t reaches 1, so the final frame places
            // avatar and camera exactly on the targets.
            if (t >= 1.0) { _flying = false; }
        }

        public void PlaceOnFloor(XYZ p)
        {
            double floor;
            XYZ q = p;
            // If no ground is found the point is used as given; otherwise the avatar is set 2 cm
            // above the floor found.
            if (Collider.GroundHeight(p.X, p.Y, p.Z, AvatarUnits.M(1.0), AvatarUnits.M(80.0), out floor))
            {
                q = new XYZ(p.X, p.Y, floor + AvatarUnits.M(0.02));
            }
            Avatar.Teleport(q);
            // The camera is snapped behind the new position; a running flight is not cancelled
            // here.
            Camera.SnapBehind(Avatar.Position, Avatar.Heading);
        }
    }
}
