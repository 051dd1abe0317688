/*
 * Records per-frame samples with Add and door-angle changes with Door, then replays them in order
 * through an IWalkRenderer into a VideoWriter. Each door change is tagged with the sample count at
 * the time of the call, so a change logged before a frame's Add is applied just before that frame
 * is drawn. RenderFrame and Rewind share a cursor into the door list: call Rewind first, then
 * render frames in rising order, because the cursor only moves forward. Before drawing, each frame
 * also rewrites the pose source from its sample.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.Rendering
{
    // The shot the guide just walked, recorded once and replayed against every pass.
    //
    // Each sample holds the camera, the avatar, the state, the cut height and the door angles exactly as the
    // capture loop set them that frame. The new pass re-runs each through the renderer untouched.
    internal sealed class VideoTake
    {
        struct Sample
        {
            /// <summary>
            /// Values are stored as float, so recorded doubles lose precision; State holds the
            /// Locomotion value as a byte and is cast back on replay.
            /// </summary>
            public float Cut, Ex, Ey, Ez, Fx, Fy, Fz, Ax, Ay, Az, Heading, GroundZ, Fov, Outdoor;
            public bool Hidden;
            public byte State;
            public float Speed, AirGap;
            public bool Airborne;
            public float Forward, Lateral, TurnRate;
            public bool Grounded;
        }

        struct DoorMove
        {
            /// <summary>
            /// At is the sample index from which the angle applies; moves stay sorted by At because
            /// Door only appends, using the current count.
            /// </summary>
            public int At;
            public int Batch;
            public float Radians;
        }

        readonly List<Sample> _samples = new List<Sample>(2048);
        readonly List<DoorMove> _doors = new List<DoorMove>(64);
        /// <summary>
        /// Last recorded angle per door, used only to drop repeats; Rewind does not clear it.
        /// </summary>
        readonly Dictionary<int, float> _doorNow = new Dictionary<int, float>();
        readonly Dictionary<int, float> _doorStart = new Dictionary<int, float>();
        int _doorCursor;

        public int Count { get { return _samples.Count; } }
        public int Fps { get; private set; }
        /// <summary>
        /// Seconds is Count / Fps, e.g. 300 samples at 30 fps give 10.0; Fps is never below 1
        /// because the constructor clamps it.
        /// </summary>
        public double Seconds { get { return Fps > 0 ? _samples.Count / (double)Fps : 0; } }

        public VideoTake(int fps) { Fps = fps < 1 ? 1 : fps; }

        // Opening angle of a door at the start of the take.
        public void DoorStart(int batchIndex, double radians) { _doorStart[batchIndex] = (float)radians; }

        // Angle after this frame. Only written when it changes, which is every frame the door moves.
        public void Door(int batchIndex, double radians)
        {
            float angle = (float)radians;
            float last;
            // A change under 0.0001 rad counts as no move. The first call for a door always
            // records, even when it equals the DoorStart angle, because _doorNow starts empty.
            if (_doorNow.TryGetValue(batchIndex, out last) && Math.Abs(last - angle) < 0.0001f) return;
            _doorNow[batchIndex] = angle;
            _doors.Add(new DoorMove { At = _samples.Count, Batch = batchIndex, Radians = angle });
        }

        public void Add(double cut, XYZ eye, XYZ forward, XYZ avatar, double heading, double groundZ,
                        double fov, double outdoor, bool hidden, IAvatarPoseSource pose,
                        Locomotion state, double speed)
        {
            // A frame with a missing vector is dropped, so door moves logged for it attach to the
            // next accepted sample.
            if (eye == null || forward == null || avatar == null) return;
            // Without a pose source, the motion fields, AirGap and Airborne are stored as their
            // defaults.
            LocomotionSample m = pose != null ? pose.Motion : new LocomotionSample();
            _samples.Add(new Sample
            {
                State = (byte)state, Speed = (float)speed,
                AirGap = pose != null ? (float)pose.AirGap : 0f, Airborne = pose != null && pose.Airborne,
                Forward = (float)m.Forward, Lateral = (float)m.Lateral, TurnRate = (float)m.TurnRate, Grounded = m.Grounded,
                Cut = (float)cut,
                Ex = (float)eye.X, Ey = (float)eye.Y, Ez = (float)eye.Z,
                Fx = (float)forward.X, Fy = (float)forward.Y, Fz = (float)forward.Z,
                Ax = (float)avatar.X, Ay = (float)avatar.Y, Az = (float)avatar.Z,
                Heading = (float)heading, GroundZ = (float)groundZ,
                Fov = (float)fov, Outdoor = (float)outdoor, Hidden = hidden
            });
        }

        // Draw the whole take into a pass. Returns the number of real frames; the rest are repeats.
        public int Render(IWalkRenderer renderer, IAvatarPoseSource pose, VideoWriter writer, double scale,
                          Func<int, int, bool> pump)
        {
            // Returns 0 without drawing when the renderer or writer is missing or nothing was
            // recorded.
            if (renderer == null || writer == null || _samples.Count == 0) return 0;
            Rewind(renderer);
            int real = 0;
            for (int i = 0; i < _samples.Count; i++)
            {
                if (RenderFrame(renderer, pose, writer, scale, i)) real++;
                // pump receives frames done and the total, e.g. (10, 300); returning false stops
                // the pass early.
                if (pump != null && !pump(i + 1, _samples.Count)) break;
            }
            return real;
        }

        // One frame, for the stepped driver.
        public bool RenderFrame(IWalkRenderer renderer, IAvatarPoseSource pose, VideoWriter writer, double scale, int i)
        {
            if (renderer == null || writer == null) return false;
            if (i < 0 || i >= _samples.Count) return false;
            // Each frame advances time by one frame period, e.g. 1/30 ≈ 0.0333 s at 30 fps.
            double step = 1.0 / Fps;
            Sample s = _samples[i];
            // Applies every door move due at or before this frame; a failing SetDoorAngle is
            // skipped, but the cursor still advances.
            while (_doorCursor < _doors.Count && _doors[_doorCursor].At <= i)
            {
                try { renderer.SetDoorAngle(_doors[_doorCursor].Batch, _doors[_doorCursor].Radians); }
                catch { }
                _doorCursor++;
            }
            try
            {
                if (pose != null)
                {
                    pose.Airborne = s.Airborne;
                    pose.AirGap = s.AirGap;
                    // The pose is rebuilt from the sample before Update, so it advances from the
                    // recorded state rather than from what the previous replayed frame left.
                    pose.Motion = new LocomotionSample
                    {
                        Forward = s.Forward, Lateral = s.Lateral, TurnRate = s.TurnRate,
                        Heading = s.Heading, X = s.Ax, Y = s.Ay, Grounded = s.Grounded
                    };
                    pose.Update(step, (Locomotion)s.State, s.Speed);
                }
                renderer.SetCutHeight(s.Cut);
                renderer.UpdateCamera(new XYZ(s.Ex, s.Ey, s.Ez), new XYZ(s.Fx, s.Fy, s.Fz), step);
                renderer.SetAvatarAutoHidden(s.Hidden);
                renderer.UpdateAvatar(new XYZ(s.Ax, s.Ay, s.Az), s.Heading, step, s.GroundZ);
                renderer.SetVerticalFov(s.Fov, renderer.SurfaceWidth, renderer.SurfaceHeight);
                renderer.SetWeatherExposure(s.Outdoor);
                byte[] pixels; int w, h;
                // If capture or writing fails, writer.Repeat is called instead and the frame is
                // not counted as real.
                if (renderer.TryCaptureScaled(scale, out pixels, out w, out h) && writer.Add(pixels, w, h)) return true;
                writer.Repeat();
                return false;
            }
            catch (Exception ex)
            {
                Log.Warn("Video: fotogramma " + i + " non disegnato: " + ex.Message);
                writer.Repeat();
                return false;
            }
        }

        // Back to the shot's own start.
        public void Rewind(IWalkRenderer renderer)
        {
            // The cursor resets even without a renderer; doors with no DoorStart entry keep
            // whatever angle they currently have.
            _doorCursor = 0;
            if (renderer == null) return;
            foreach (KeyValuePair<int, float> d in _doorStart)
            {
                try { renderer.SetDoorAngle(d.Key, d.Value); } catch { }
            }
        }
    }
}
