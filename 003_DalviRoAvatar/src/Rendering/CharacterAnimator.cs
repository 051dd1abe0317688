using System;
using DalviRo.Avatar.Core;

namespace DalviRo.Avatar.Rendering
{
	/// <summary>
	/// Drives the character's pose from a locomotion sample. The clips are blended by speed
	/// and heading, and the phase follows the measured stride. Planted feet are held by
	/// two-bone leg IK against the ground frame, and the hands reach toward a carried target.
	///
	/// The direction of travel is measured from world +X. A turn with no travel is walked in
	/// place as single steps of whichever foot has drifted furthest from its plant.
	/// </summary>
	internal sealed class CharacterAnimator
	{
		//  Measured pace of the clips' own feet, metres per second.
		const double SpeedSlow = 0.75;
		const double SpeedWalk = 1.45;
		const double SpeedRun  = 3.40;

		//  How far a planted foot may drift before a step in place is taken.
		static readonly double FootDrift = AvatarUnits.M(0.11);

		//  -- Stance lock, softened at both edges --
		//
		//  A leg is held while it overreaches less than AbsorbLimit, and let go once the
		//  overreach gets to ReleaseLimit.  The band between is smooth.
		static readonly double AbsorbLimit  = AvatarUnits.M(0.06);
		static readonly double ReleaseLimit = AvatarUnits.M(0.14);

		static double Release(double excess)
		{
			if (excess <= AbsorbLimit) return 1.0;
			if (excess >= ReleaseLimit) return 0.0;
			double u = 1.0 - (excess - AbsorbLimit) / (ReleaseLimit - AbsorbLimit);
			return u * u * (3.0 - 2.0 * u);     // smoothstep
		}

		//  The planted stretch of each clip, as a fraction of its cycle.
		const double StanceSlow = 0.66;
		const double StanceWalk = 0.60;
		const double StanceRun  = 0.36;

		//  Length of one step in place, seconds.
		const double StepTime = 0.26;

		readonly Skeleton  _sk;
		readonly double    _scale;
		double _theta;      // current direction of travel, radians, 0 is world +X

		readonly LegIk _legR;
		readonly LegIk _legL;
		readonly ArmIk _armR;
		readonly ArmIk _armL;

		//  who is stepping in place.  -1 none, 0 right, 1 left
		int _stepping = -1;
		double _stepT;

		readonly AnimationClip _idle, _slow, _walk, _run, _strafe;

		//  Stride of each clip, measured against this skeleton.
		double _strideSlow, _strideWalk, _strideRun, _stride;
		double _strideStrafe, _strideBack;

		//  How far the heading has turned away from straight ahead.
		//  0 is pure forward; past full sideways it carries on into backwards,
		//  so the whole heading range is covered by one continuous blend.
		int    _dirKind;         // 0 = sideways, 1 = backwards
		double _dirBlend;        // 0..1 toward full lateral/backwards
		double _dirSign;         // +1 for a positive heading, -1 for a negative one

		readonly AnimationClip _back;

		readonly LocoGraph _graph = new LocoGraph();
		//  Scratch poses, kept allocation-free.
		readonly Pose _dirA = new Pose();
		readonly Pose _dirB = new Pose();
		readonly Pose _add  = new Pose();

		readonly Pose _a = new Pose(), _b = new Pose(), _rest = new Pose();
		readonly Pose _scratch = new Pose();
		readonly MotionLayers _layers = new MotionLayers();
        public readonly Pose        Current = new Pose();
        public readonly Pose AfterClips = new Pose();

		LocoState _state;
		double _move;
		double _phase;
		double _idleTime;
		double _speed;
		double _stanceEnd;
		double _wIdle, _wSlow, _wWalk, _wRun;
		GroundFrame _ground;

		public LocoState State => _state;

		public void SetPosture(double chest, double neck, double head)
		{
			_postureChest = chest; _postureNeck = neck; _postureHead = head;
		}

		double _postureChest, _postureNeck, _postureHead;

        public CharacterAnimator(Skeleton skeleton, double scale)
		{
			_sk = skeleton;
			_scale = scale;

			//  clips are authored in metres; scale them to this skeleton.
			Func<double,double> m = v => AvatarUnits.M(v * scale);
			_idle   = AvatarClips.Idle(m);
			_slow   = AvatarClips.SlowWalk(m);
			_walk   = AvatarClips.Walk(m);
			_run    = AvatarClips.Run(m);
			_strafe = AvatarClips.Strafe(m);
			_back   = AvatarClips.Back(m);

			//	The rigs - two-bone solves against this skeleton's own bone lengths, with the
			//	scaled defaults where the rest pose has none.

			double thigh = Segment(23, 24, 0.44), shin = Segment(24, 25, 0.408);
			_legR = new LegIk(27, 28, 29, 30, thigh, shin, scale);
			_legL = new LegIk(23, 24, 25, 26, thigh, shin, scale);
			double upper = Segment(10, 11, 0.295), fore = Segment(11, 12, 0.255);
			_armR = new ArmIk(16, 17, 18, 19, upper, fore);
			_armL = new ArmIk(9, 10, 11, 12, upper, fore);

			//  Measure the clips once, against this exact skeleton.
			//
			//  The stride is the distance the planted foot travels along the body over
			//  its stance, so speed divided by it is phase rate.
			_strideSlow   = MeasureStride(_slow, StanceSlow);
			_strideWalk   = MeasureStride(_walk, StanceWalk);
			_strideRun    = MeasureStride(_run,  StanceRun);
			_strideStrafe = MeasureStride(_strafe, StanceWalk, lateral: true);
			_strideBack   = MeasureStride(_back, StanceWalk, lateral: false);
			_stride   = _strideWalk;
			_stanceEnd = StanceWalk;

			_sk.Apply(Current);
		}

		//  Rest length between two joints, or the scaled default where it is degenerate.
		double Segment(int a, int b, double fallbackMetres)
		{
			Transform3 from = _sk.RestWorld[a];
			Transform3 to   = _sk.RestWorld[b];
			double dx = to.Tx - from.Tx, dy = to.Ty - from.Ty, dz = to.Tz - from.Tz;
			double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
			return len > 1e-6 ? len : AvatarUnits.M(fallbackMetres * _scale);
		}

		/// <summary>
		/// Advances one render frame. <paramref name="m"/> is the score as it is at this
		/// station; <paramref name="airborne"/> leaves the gait running but plants nothing.
		/// </summary>
		public void Update(double dt, LocomotionSample m, bool airborne)
		{
			// The 0.1 s cap keeps a stalled frame from throwing the damps and the phase a long
			// way. A zero dt returns before any state changes, the idle clock included.
			if (dt < 0) dt = 0; if (dt > 0.1) dt = 0.1;
			if (dt <= 0) return;

			//	Idle runs on its own clock.
			_idleTime += dt;

			_ground = GroundFrame.FromHeading(m.X, m.Y, m.Heading);

			//  targets from the score, which is metres and metres per second
			double tf = AvatarUnits.ToMeters(m.Forward);
			double tl = AvatarUnits.ToMeters(m.Lateral);
			double target = Math.Sqrt(tf * tf + tl * tl);

			//  _theta is the direction of travel, 0 being world +X; it only turns while
			//  there is travel to follow.
			_speed = Damp(_speed, target, 12.0, dt);
			// Below 0.08 m/s the direction holds its last value. The wrapped difference turns it
			// the short way round.
			if (target > 0.08)
			{
				double want = Math.Atan2(tl, tf);
				double turn = AvatarUnits.WrapPi(want - _theta);
				_theta += turn * (1.0 - Math.Exp(-9.0 * dt));
				_theta = AvatarUnits.WrapPi(_theta);
			}

			//  --- weights & stride, both by speed ---
			Weights(_speed);
			Blend(_speed, dt);

			//  --- which way the stance is swung ---
			Transition(_speed, m, dt);

			_graph.Update(dt, _speed, m.TurnRate, _phase, airborne, m.StairSign);

			//  The graph drives the phase when it can; otherwise it runs on its own clock.
			_move = _graph.Move;
			_state = _graph.State;
			if (_graph.PhaseDriven) _phase = _graph.Phase;
			else Advance(dt);

			//  --- sample the clips for the current speed and heading ---
			SampleSpace(Current);

			//  ease toward the idle loop as the motion stops.
			if (_move < 1.0)
			{
				_idle.SampleFull(_idleTime / AvatarClips.IdlePeriod, _rest, _scratch);
				double w = _move * _move * (3.0 - 2.0 * _move);   // smoothstep
				Pose.Blend(_rest, Current, w, Current);
			}
			// Copied before posture, layers, additive and IK, so AfterClips holds only the clip
			// blend.
			AfterClips.CopyFrom(Current);

			//	Posture is added before the feet are held.
			Current.Rx[3] += _postureChest;
			Current.Rx[4] += _postureNeck;
			Current.Rx[5] += _postureHead;

			_layers.Apply(Current, m, dt, _wRun);

			_graph.ApplyAdditive(Current, _add, _phase);

			//  --- where are the feet planted right now ---
			StanceWeights(out double stanceR, out double stanceL);

			//  while airborne nothing is held.
			if (airborne) { stanceR = 0; stanceL = 0; }

			//  --- step a foot that has drifted from its plant ---
			TurnInPlaceStep(ref stanceR, ref stanceL, dt);
			StanceR = stanceR; StanceL = stanceL;
			Solve(stanceR, stanceL);
			SolveArms(m, dt);
		}

		//  Clip weights by speed: idle -> slow -> walk -> run.
		void Weights(double v)
		{
			_wIdle = _wSlow = _wWalk = _wRun = 0;
			if (v <= 0) { _wIdle = 1; return; }
			if (v < SpeedSlow)
			{
				double t = v / SpeedSlow;
				_wIdle = 1 - t; _wSlow = t;
				return;
			}
			if (v < SpeedWalk)
			{
				// 0.7 is SpeedWalk - SpeedSlow, so t runs 0..1 across the band. At 1.10 m/s slow
				// and walk each get 0.5. Only two neighbouring clips are ever weighted at once.
				double t = (v - SpeedSlow) / 0.7;
				_wSlow = 1 - t; _wWalk = t;
				return;
			}
			if (v < SpeedRun)
			{
				// 1.95 is SpeedRun - SpeedWalk; both divisors must stay in step with the speed
				// constants.
				double t = (v - SpeedWalk) / 1.95;
				_wWalk = 1 - t; _wRun = t;
				return;
			}
			_wRun = 1;
		}

		//  Stride and stance end follow the clip weights, and the heading blend for the stride.
		void Blend(double v, double dt)
		{
			double sum = _wSlow + _wWalk + _wRun;
			double stride = _wSlow * _strideSlow + _wWalk * _strideWalk + _wRun * _strideRun;
			stride = sum > 1e-6 ? stride / sum : _strideSlow;

			if (_dirBlend > 0.002)
			{
				double to   = _dirKind == 0 ? _strideStrafe : _strideBack;
				// Sideways blends from the forward stride and backwards from the strafe stride.
				// This is the same chain SampleSpace uses for the poses.
				double from = _dirKind == 0 ? stride : _strideStrafe;
				stride = from + (to - from) * _dirBlend;
			}

			double stance = _wSlow * StanceSlow + _wWalk * StanceWalk + _wRun * StanceRun;
			stance = sum > 1e-6 ? stance / sum : StanceSlow;

			_stride = Damp(_stride, stride, 8.0, dt);
			_stanceEnd = Damp(_stanceEnd, stance, 8.0, dt);
		}

		//  Forward first, then sideways or backwards blended over it.
		void SampleSpace(Pose into)
		{
			SampleForward(into);
			if (_dirBlend <= 0.002) return;

			(_dirKind == 0 ? _strafe : _back).SampleFull(_phase, _dirA, _scratch);
			// A negative heading mirrors the sideways clip, so one authored side serves both
			// directions.
			if (_dirKind == 0 && _dirSign < 0) AnimationClip.Mirror(_dirA);

			if (_dirKind == 1)
			{
				//  backwards is reached from full sideways
				_strafe.SampleFull(_phase, _dirB, _scratch);
				if (_dirSign < 0) AnimationClip.Mirror(_dirB);
				Pose.Blend(_dirB, _dirA, _dirBlend, into);
				return;
			}
			Pose.Blend(into, _dirA, _dirBlend, into);
		}

		void SampleForward(Pose into)
		{
			// Weights only ever sets an adjacent pair, so the pair tests come first. Idle has no
			// clip here: a standing figure samples the slow walk, and _move fades it to idle
			// later.
			if (_wRun > 0 && _wWalk > 0) { Mix(_walk, _run, _wRun / (_wWalk + _wRun), into); return; }
			if (_wRun >= 1) { _run.SampleFull(_phase, into, _scratch); return; }
			if (_wWalk > 0 && _wSlow > 0) { Mix(_slow, _walk, _wWalk / (_wSlow + _wWalk), into); return; }
			if (_wWalk >= 1) { _walk.SampleFull(_phase, into, _scratch); return; }
			_slow.SampleFull(_phase, into, _scratch);
		}

		void Mix(AnimationClip from, AnimationClip to, double t, Pose into)
		{
			from.SampleFull(_phase, _a, _scratch);
			to.SampleFull(_phase, _b, _scratch);
			Pose.Blend(_a, _b, t, into);
		}

		//  The heading, in quarter turns away from forward, picks sideways or backwards.
		//  The run keeps facing forward.
		void Transition(double v, LocomotionSample m, double dt)
		{
			double q = Math.Abs(_theta) / (Math.PI / 2);
			if (q > 2) q = 2;
			// The run weight pulls q back toward 0, so at full run sideways and backwards are
			// never picked. Example: a heading of 135 degrees gives q = 1.5, backwards at blend
			// 0.5; at half run it becomes q = 0.75, sideways at 0.75.
			q *= 1 - _wRun;
			_dirKind  = q <= 1 ? 0 : 1;
			_dirBlend = q <= 1 ? q : q - 1;
			_dirSign  = _theta >= 0 ? 1 : -1;
		}

		//  Own clock: speed over stride while moving, else settle on the nearest half cycle.
		void Advance(double dt)
		{
			if (_speed > 0.04 && _stride > 0.05)
			{
				// Phase rate is speed over stride: 1.45 m/s on a 1.2 m stride advances 1.21 cycles
				// per second. The minimum speed and stride keep the division bounded.
				_phase += _speed / _stride * dt;
				_phase -= Math.Floor(_phase);
				return;
			}
			// Once stopped, the phase eases to the nearest half cycle: 0.3 moves toward 0.5.
			double rest = Math.Round(_phase * 2.0) * 0.5;
			_phase += (rest - _phase) * (1.0 - Math.Exp(-7.0 * dt));
		}

		void StanceWeights(out double right, out double left)
		{
			right = 1; left = 1;
			Narrow(StanceSlow, _wSlow, ref right, ref left);
			Narrow(StanceWalk, _wWalk, ref right, ref left);
			Narrow(StanceRun,  _wRun,  ref right, ref left);
			if (_wSlow + _wWalk + _wRun < 1e-6) { right = 1; left = 1; }

			//  fades toward full stance as the motion stops
			if (_move < 1.0)
			{
				double w = _move * _move * (3.0 - 2.0 * _move);
				right = 1 + (right - 1) * w;
				left  = 1 + (left - 1) * w;
			}
		}

		void Narrow(double end, double weight, ref double right, ref double left)
		{
			// Clips under 5% weight are ignored. Among the rest the smaller value wins, so a blend
			// holds a foot only where every weighted clip has it planted.
			if (weight <= 0.05) return;
			double r = Band(_phase, 0.0,   end, 0.1, 0.05);
			// The left foot's window starts 0.512 of a cycle after the right's. With the walk's
			// 0.60 stance, t = 0.05 sits halfway up the 0.1 ramp-in and gives 0.5; from t = 0.60
			// the foot is in swing.
			double l = Band(_phase, 0.512, end, 0.1, 0.05);
			if (r < right) right = r;
			if (l < left) left = l;
		}

		//  Smooth window over [start, start + length) of the cycle.
		static double Band(double phase, double start, double length, double rampIn, double rampOut)
		{
			double t = phase - start;
			t -= Math.Floor(t);
			if (t >= length) return 0;
			double up   = t < rampIn ? t / rampIn : 1;
			double down = t > length - rampOut ? (length - t) / rampOut : 1;
			double w = Math.Min(up, down);
			return w * w * (3.0 - 2.0 * w);
		}

		public double StanceR { get; private set; }
		public double StanceL { get; private set; }
		public bool LockedR => _legR.Locked;
		public bool LockedL => _legL.Locked;
		public double Accel => _layers.Accel;
		public double Turn  => _layers.Turn;
		public int  Stepping => _stepping;
		public double Direction => _theta;
		public double DirectionBlend => _dirBlend;
		public int    DirectionKind => _dirKind;
		public double StairWeight  => _graph.StairWeight;
		public LocoGraph Graph => _graph;
        public double Phase  => _phase;
		public double Stride => _stride;
		public double SpeedMps => _speed;
		public double BlendIdle => _wIdle;
		public double BlendSlow => _wSlow;
		public double BlendWalk => _wWalk;
		public double BlendRun  => _wRun;

		//  Out of settled walking the character turns in place with single steps.
		void TurnInPlaceStep(ref double stanceR, ref double stanceL, double dt)
		{
			// Real motion cancels a step in progress without replanting. Steps in place only run
			// while _move is 0.35 or less.
			if (_move > 0.35)
			{
				_stepping = -1;
				return;
			}

			if (_stepping >= 0)
			{
				_stepT += dt;
                double q = _stepT / StepTime;
                // The foot is replanted where the step ends, so the next drift check measures from
                // the new plant.
                if (q >= 1.0) { if (_stepping == 0) { _legR.Replant(_sk, _ground); } else { _legL.Replant(_sk, _ground); } _stepping = -1; }
				else
				{
                    // The lift peaks at 0.13 s, half of StepTime, and is back to zero as the step
                    // ends. Bones 27/28 and 23/24 match the indices given to the right and left
                    // LegIk.
                    double lift = Math.Sin(q * Math.PI);
                    //  stepping foot: hip and knee lifted over one half sine.
					if (_stepping == 0)
					{
						stanceR = 0;
                        Current.Rx[27] += 0.16 * lift;
                        Current.Rx[28] -= 0.34 * lift;
					}
					else
					{
						stanceL = 0;
                        Current.Rx[23] += 0.16 * lift;
                        Current.Rx[24] -= 0.34 * lift;
					}
					return;
				}
			}

			double dR = Drift(_legR), dL = Drift(_legL);
			if (Math.Max(dR, dL) < FootDrift) return;
			// The foot further from its plant steps, and a tie goes to the right. Its stance is
			// dropped in this same frame.
			_stepping = dR >= dL ? 0 : 1;
			_stepT = 0;
			if (_stepping == 0) stanceR = 0; else stanceL = 0;
		}

		double Drift(LegIk leg)
		{
			return leg.AnkleDrift(_sk, _ground);
		}

        void Solve(double stanceR, double stanceL)
        {
            // Capture reads the pose before Apply. Apply is rerun before each later Track,
            // Overreach, Clear and Relatch, so each reads world transforms of the pose as it
            // stands.
            _legR.Capture(Current);
            _legL.Capture(Current);
            _sk.Apply(Current);

            _legR.Track(_sk, stanceR, _ground);
            _legL.Track(_sk, stanceL, _ground);

            double outR0 = _legR.Overreach(_sk, _ground);
            double outL0 = _legL.Overreach(_sk, _ground);

            //  A leg that cannot reach its plant is let go.
            stanceR *= Release(outR0);
            stanceL *= Release(outL0);

            //  Two passes: the root is lowered by what the legs still cannot reach, up to
            //  AbsorbLimit, and the legs are tracked again against it.
            for (int pass = 0; pass < 2; pass++)
            {
                _sk.Apply(Current);
                _legR.Track(_sk, stanceR, _ground);
                _legL.Track(_sk, stanceL, _ground);

                // Each pass lowers the root by the worse leg's overreach, capped at AbsorbLimit,
                // so the two passes together can drop it by up to twice that. Past the cap,
                // Release is already letting that leg go.
                double out0 = Math.Max(_legR.Overreach(_sk, _ground), _legL.Overreach(_sk, _ground));
                if (out0 > AbsorbLimit) out0 = AbsorbLimit;
                if (out0 > 0)
                {
                    Current.RootZ -= out0;
                    _sk.Apply(Current);
                    _legR.Track(_sk, stanceR, _ground);
                    _legL.Track(_sk, stanceL, _ground);
                }

                _legR.Apply(_sk, Current, _ground);
                _legL.Apply(_sk, Current, _ground);
            }

            _sk.Apply(Current);
            _legR.Clear(_sk, Current, 1.0 - stanceR);
            _legL.Clear(_sk, Current, 1.0 - stanceL);

            _sk.Apply(Current);
            _legR.Relatch(_sk, _ground);
            _legL.Relatch(_sk, _ground);
        }

        /// <summary>score-driven hand weight and side; the CURRENT solve is used as the start
        /// frame so reaching eases out of the walking pose with no snap.</summary>
        void SolveArms(LocomotionSample m, double dt) {
            double hand = m.HandWeight;
            bool right = m.HandSide >= 0;
            // A HandSide of zero counts as right, and the other arm fades toward zero.
            _armR.Fade(right ? hand : 0, 0.2, dt);
            _armL.Fade(right ? 0 : hand, 0.2, dt);
            // This skips the extra Apply passes while both arms are at rest.
            if (_armR.Weight <= 1e-3 && _armL.Weight <= 1e-3) return;   // both at rest, skip
            _sk.Apply(Current);
            if (_armR.Weight > 1e-3) _armR.Solve(_sk, Current, m.HandX, m.HandY, m.HandZ, m.HandRoll);
            if (_armL.Weight > 1e-3) _armL.Solve(_sk, Current, m.HandX, m.HandY, m.HandZ, m.HandRoll);
            _sk.Apply(Current);
        }

        /// <summary>how strongly the right arm is tracking the hand target (eased).</summary>
        public double ArmIkR => _armR.Weight;
        /// <summary>how strongly the left arm is tracking the hand target (eased).</summary>
        public double ArmIkL => _armL.Weight;

		//  --- a stance's travel, read off the clip itself ---
		//
		//  The right foot is sampled across the clip's planted stretch, relative to the
		//  thigh; the spread over that stretch, per unit of stance, is the stride.  The
		//  sideways clip is measured along X.
		double MeasureStride(AnimationClip clip, double stanceEnd, bool lateral = false)
		{
			Pose pose = new Pose();
			Pose work = new Pose();
			double lo = double.MaxValue, hi = double.MinValue;
			for (int i = 0; i < 64; i++)
			{
				clip.SampleFull(stanceEnd * i / 63.0, pose, work);
				_sk.Apply(pose);
				double along;
				if (lateral)
				{
					along = _sk.World[29].Tx - _sk.World[_legR.Thigh].Tx;
				}
				else
				{
					_legR.ContactPoint(_sk, out double contact, out double other);
					along = contact - _sk.World[_legR.Thigh].Ty;
				}
				if (along < lo) lo = along;
				if (along > hi) hi = along;
			}
			double stride = AvatarUnits.ToMeters(hi - lo) / stanceEnd;
			// A spread of 0.36 m over a 0.60 stance gives a 0.6 m stride. Anything at 0.2 m or
			// under falls back to 1.0.
			return stride > 0.2 ? stride : 1.0;
		}

		static double Damp(double current, double target, double k, double dt)
		{
			// This is frame-rate independent: with k = 12 at 60 fps, each frame closes about 18%
			// of the gap.
			return current + (target - current) * (1.0 - Math.Exp(-k * dt));
		}
    }
}
