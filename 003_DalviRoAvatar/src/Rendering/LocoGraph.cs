/*
 * Runs the locomotion state machine one frame at a time. Update takes speed, turn rate, gait
 * phase, an airborne flag and a stair sign; it picks a LocoState and damps the Move weight. While
 * a timed transition runs, Update also writes Phase from the transition's own clock and sets
 * PhaseDriven. ApplyAdditive then layers the active transition clip, a stair clip and an idle
 * look-around clip over a pose, using the timers and weights the last Update left. Reset returns
 * to Idle with no transition running.
 */
namespace DalviRo.Avatar.Rendering;

/// <summary>
/// The locomotion state machine.
/// <para/>
/// States:
/// <code>
///   Idle ──start──▶ StartWalk ──▶ Walk ──stop──▶ StopWalk ──▶ Idle
///   Idle ──jog────▶ StartRun  ──▶ Run  ──stop──▶ StopRun  ──▶ Idle
///   Idle ──turn───▶ TurnInPlace    (turning while the avatar is still)
///   Walk/Run ─turn─▶ TurnStep      (turn while walking)
///   (airborne) ──▶ Jump, (ground) ──▶ Land
/// </code>
/// </summary>
internal sealed class LocoGraph
{
    /// <summary>
    /// Starting to move needs speed above MoveEnter, but once Move exceeds 0.5 it takes speed at or
    /// below MoveExit to stop. For example, a speed of 0.10 neither starts a walk from rest nor
    /// stops one in progress.
    /// </summary>
    private const double MoveEnter = 0.14;
    private const double MoveExit = 0.07;
    /// <summary>
    /// The run thresholds work the same way but are keyed on State being Run. A speed of 2.0 keeps
    /// a Run going but does not turn a Walk into a run.
    /// </summary>
    private const double RunEnter = 2.3;
    private const double RunExit = 1.9;
    /// <summary>
    /// Turn rate in rad/s above which Walk or Run starts a TurnStep. BeginTurn scales the clip by
    /// how far past this the rate is.
    /// </summary>
    private const double TurnStepRate = 1.05;
    /// <summary>
    /// Seconds spent in Idle before the look-around layer starts fading in.
    /// </summary>
    private const double IdleForLook = 5.5;

    /// <summary>
    /// A _duration above zero means a transition is running, and _time counts toward it. Finish and
    /// Reset set _duration back to zero.
    /// </summary>
    private double _time, _duration;
    private double _phaseFrom, _phaseTo;
    private double _idleTime, _airTime;
    private bool _wasAirborne;
    private double _turnSign, _turnAmount;
    /// <summary>
    /// _stairSign keeps the last nonzero sign, so the same stair clip stays chosen while
    /// _stairWeight fades out.
    /// </summary>
    private double _stairWeight, _stairSign;
    private double _lookWeight, _lookTime;

    private readonly AnimationClip _startWalk = TransitionClips.StartWalk();
    private readonly AnimationClip _stopWalk = TransitionClips.StopWalk();
    private readonly AnimationClip _startRun = TransitionClips.StartRun();
    private readonly AnimationClip _stopRun = TransitionClips.StopRun();
    private readonly AnimationClip _turnStep = TransitionClips.TurnStep();
    private readonly AnimationClip _jump = TransitionClips.Jump();
    private readonly AnimationClip _land = TransitionClips.Land();
    private readonly AnimationClip _stairUp = TransitionClips.StairUp();
    private readonly AnimationClip _stairDown = TransitionClips.StairDown();
    private readonly AnimationClip _lookAround = TransitionClips.LookAround();
    /// <summary>
    /// An extra pose handed to SampleFull alongside the caller's scratch pose.
    /// </summary>
    private readonly Pose _mirrorScratch = new Pose();

    public LocoState State { get; private set; }
    public double Move { get; private set; }          // cycle weight 0-1
    public bool PhaseDriven { get; private set; }     // startup/stop own the clock
    /// <summary>
    /// Phase is only written while a start, stop or turn transition runs. At other times it keeps
    /// its last value.
    /// </summary>
    public double Phase { get; private set; }         // read back while PhaseDriven
    /// <summary>
    /// With no transition running this reads 1.
    /// </summary>
    public double TransitionProgress =>
        _duration > 0 ? _time / _duration : 1;

    public void Reset()
    {
        State = LocoState.Idle; _time = _duration = 0;
        Move = 0; _idleTime = _airTime = 0;
        _stairWeight = _lookWeight = _lookTime = 0;
        PhaseDriven = false;
    }

    /// <summary>Advance one frame.  turnRate in rad/s; phase in strides;
    /// airborne from the ground test.</summary>
    public void Update(double dt, double speed, double turnRate, double phase, bool airborne,
                       double stairSign)
    {
        // A zero or negative dt returns before PhaseDriven is cleared, so the previous frame's
        // flags stand.
        if (dt <= 0) return;
        PhaseDriven = false;

        if (stairSign != 0) _stairSign = stairSign;
        // The stair weight fades toward 1 while a stair sign is present. At rate 4.5 it covers
        // about 63% of the gap in roughly 0.22 s.
        _stairWeight = Damp(_stairWeight, stairSign != 0 ? 1 : 0, 4.5, dt);

        // ── aerial phases own the clock ────────────────────────────────────
        if (airborne)
        {
            _airTime += dt;
            // This condition holds only on the frame when _airTime crosses 0.05 s. With dt = 0.02,
            // the frames reach 0.02, 0.04 and 0.06, and Jump begins on the third frame.
            if (_airTime > .05 && _airTime - dt <= .05)   // coyote frame
                Begin(LocoState.Jump, TransitionClips.JumpTime, phase, phase);
            _wasAirborne = true;
            // The clock advances in the air but Finish is not called here. Advance clamps the
            // clock, so a long fall holds at the end of the jump.
            Advance(dt);
            // While airborne, Move damps toward 1 or 0 using MoveEnter alone, without the
            // hysteresis used on the ground.
            Move = Damp(Move, speed > MoveEnter ? 1 : 0, 5, dt);
            return;
        }
        if (_wasAirborne)
        {
            _wasAirborne = false;
            // Only falls longer than 0.18 s start Land. A shorter hop lets a running Jump finish
            // in the transition branch below and then go to Idle.
            if (_airTime > 0.18) Begin(LocoState.Land, TransitionClips.LandTime, phase, phase);
            _airTime = 0;
        }

        // ── mid-transition: the transition owns the clock ──────────────────
        if (_duration > 0)
        {
            // While a transition runs, the ground rules are skipped entirely, so speed or turn
            // changes take effect only after Finish. The frame that finishes also returns early.
            Advance(dt);
            DriveTransition(dt);
            if (_time < _duration) return;
            Finish(speed);
            return;
        }

        // ── ground states ──────────────────────────────────────────────────
        // Hysteresis around the trigger speed: a start and a stop held apart,
        // so a run-up can't flutter.
        bool move = Move > 0.5 ? speed > MoveExit : speed > MoveEnter;
        bool jog = State == LocoState.Run ? speed > RunExit : speed > RunEnter;

        switch (State)
        {
            case LocoState.Idle:
                _idleTime += dt;
                if (move)
                {
                    // Starts always drive the phase from 0.6 to 1.0. DriveTransition wraps the end
                    // value to 0.
                    Begin(jog ? LocoState.StartRun : LocoState.StartWalk,
                        jog ? TransitionClips.StartRunTime : TransitionClips.StartWalkTime,
                        0.6,      // level pair of feet at rest
                        1.0);
                    _idleTime = 0;
                }
                break;

            case LocoState.Walk:
                // Stops and turn steps carry the phase from where the gait is now to its next
                // contact.
                if (!move) Begin(LocoState.StopWalk, TransitionClips.StopWalkTime, phase, NextContact(phase));
                else if (jog) Begin(LocoState.StartRun, TransitionClips.StartRunTime, phase, NextContact(phase));
                else if (System.Math.Abs(turnRate) > TurnStepRate) BeginTurn(turnRate, phase);
                break;

            case LocoState.Run:
                if (!move) Begin(LocoState.StopRun, TransitionClips.StopRunTime, phase, NextContact(phase));
                else if (!jog) State = LocoState.Walk;
                else if (System.Math.Abs(turnRate) > TurnStepRate) BeginTurn(turnRate, phase);
                break;

            case LocoState.TurnInPlace:
                // TurnInPlace leaves for Walk directly, without StartWalk. It is entered above
                // 0.35 rad/s and left below 0.25, so rates in between keep it.
                if (move) State = LocoState.Walk;
                else if (System.Math.Abs(turnRate) < 0.25) State = LocoState.Idle;
                break;
        }

        // Turning on the spot when the avatar has no ground speed of its own.
        if (State == LocoState.Idle && !move
            && System.Math.Abs(turnRate) > 0.35) State = LocoState.TurnInPlace;

        double wantMove = (State == LocoState.Idle || State == LocoState.TurnInPlace) ? 0 : 1;
        // Move rises at rate 7 and falls at rate 4.5.
        Move = Damp(Move, wantMove, wantMove > Move ? 7 : 4.5, dt);

        bool lookReady = State == LocoState.Idle && _idleTime > IdleForLook;
        _lookWeight = Damp(_lookWeight, lookReady ? 1 : 0, 0.8, dt);
        // The look clock cycles through 0 to 1 once per LookAroundPeriod and stays frozen while
        // the look weight is negligible.
        if (_lookWeight > 0.01) { _lookTime += dt / TransitionClips.LookAroundPeriod; _lookTime -= System.Math.Floor(_lookTime); }
        if (State != LocoState.Idle) _idleTime = 0;
    }

    private void Begin(LocoState state, double duration, double phaseFrom, double phaseTo)
    {
        State = state; _time = 0; _duration = duration;
        _phaseFrom = phaseFrom; _phaseTo = phaseTo;
    }

    private void BeginTurn(double turnRate, double phase)
    {
        _turnSign = turnRate >= 0 ? 1 : -1;
        // For example, a turn rate of 2.0 gives (2.0 - 1.05) / 1.6, about 0.59. A rate just past
        // the threshold clamps up to 0.25, and rates from 2.65 upward give 1.
        _turnAmount = Clamp((System.Math.Abs(turnRate) - TurnStepRate) / 1.6, 0.25, 1.0);
        Begin(LocoState.TurnStep, TransitionClips.TurnStepTime, phase, NextContact(phase));
    }

    /// <summary>
    /// The clamp keeps _time / _duration from exceeding 1, both for the clip samples and for the
    /// Finish check.
    /// </summary>
    private void Advance(double dt) { _time += dt; if (_time > _duration) _time = _duration; }

    /// <summary>Map the transition's own clock onto where the feet are.</summary>
    private void DriveTransition(double dt)
    {
        double u = _duration > 0 ? _time / _duration : 1;
        PhaseDriven = true;
        double ease;
        switch (State)
        {
            case LocoState.StartWalk:
            case LocoState.StartRun:
                // Starts use a squared smoothstep, so the feet barely move early on. For example,
                // at u = 0.5 the ease is 0.25, Phase is 0.6 + 0.4 × 0.25 = 0.7, and Move is
                // Ramp(0.5, 0.25, 1), about 0.26.
                ease = u * u * (3 - 2 * u); ease *= ease;
                Move = Ramp(u, 0.25, 1);
                break;
            case LocoState.StopWalk:
            case LocoState.StopRun:
                // Stops ease out: the phase moves fast first and settles onto the contact. Move
                // holds until u reaches 0.45 and then falls to 0.
                ease = 1 - (1 - u) * (1 - u);
                Move = 1 - Ramp(u, 0.45, 1);
                break;
            // Jump and Land clear PhaseDriven, so during them the caller keeps its own phase.
            case LocoState.Jump:
                PhaseDriven = false;
                Move = Damp(Move, 0, 6, dt);
                return;
            case LocoState.Land:
                PhaseDriven = false; return;
            default:
                ease = u * u * (3 - 2 * u);
                Move = 1;
                break;
        }
        double span = _phaseTo - _phaseFrom;
        // The span can run past 1 because NextContact may return 1.0 or more, and the floor wraps
        // Phase back into the range 0 to 1.
        Phase = _phaseFrom + span * ease; Phase -= System.Math.Floor(Phase);
    }

    private void Finish(double speed)
    {
        _duration = 0; _time = 0; PhaseDriven = false;
        switch (State)
        {
            case LocoState.StartWalk: State = LocoState.Walk; Move = 1; break;
            case LocoState.StartRun: State = LocoState.Run; Move = 1; break;
            case LocoState.StopWalk:
            case LocoState.StopRun: State = LocoState.Idle; Move = 0; break;
            // TurnStep exits on RunEnter alone, so a speed between RunExit and RunEnter comes back
            // as Walk.
            case LocoState.TurnStep: State = speed > RunEnter ? LocoState.Run : LocoState.Walk; break;
            case LocoState.Jump: State = LocoState.Idle; break;
            case LocoState.Land: State = speed > MoveEnter ? LocoState.Walk : LocoState.Idle; break;
            default: State = LocoState.Idle; break;
        }
    }

    /// <summary>Next contact from the gait's own rhythm.</summary>
    private static double NextContact(double phase)
    {
        // Contacts fall on half strides. A phase of 0.3 gives 0.5. A phase of 0.45 also gives 0.5,
        // but 0.05 is under .12, so the result becomes 1.0. A phase of exactly 0.5 likewise gives
        // 1.0.
        double next = System.Math.Ceiling(phase * 2) * .5;
        if (next - phase < .12) next += .5;     // never trigger on a contact frame
        return next;
    }

    /// <summary>Layer the transition, stair and look-around clips over the pose.</summary>
    public void ApplyAdditive(Pose pose, Pose scratch, double phase)
    {
        AnimationClip clip = null; double amount = 0, u = 0;
        if (_duration > 0)
        {
            u = _time / _duration;
            // Bell makes each transition clip fade in and back out over its duration.
            amount = Bell(u);
            switch (State)
            {
                case LocoState.StartWalk: clip = _startWalk; break;
                case LocoState.StartRun: clip = _startRun; break;
                case LocoState.StopWalk: clip = _stopWalk; break;
                case LocoState.StopRun: clip = _stopRun; break;
                case LocoState.TurnStep: clip = _turnStep; amount *= _turnAmount; break;
                // The jump clip plays at full weight until u reaches 0.9 and then switches to
                // Bell. Land always plays at full weight.
                case LocoState.Jump: clip = _jump; amount = u < 0.9 ? 1 : Bell(u); break;
                case LocoState.Land: clip = _land; amount = 1; break;
            }
        }

        if (clip != null && amount > 0.001)
        {
            clip.Sample(u, scratch);
            // Left turns reuse the right-turn clip mirrored.
            if (State == LocoState.TurnStep && _turnSign < 0) AnimationClip.Mirror(scratch);
            pose.AddScaled(scratch, amount);
        }

        // The stair clip is sampled at the gait phase passed in, not at the transition clock.
        if (_stairWeight > 0.01)
        {
            (_stairSign > 0 ? _stairUp : _stairDown).SampleFull(phase, scratch, _mirrorScratch);
            pose.AddScaled(scratch, _stairWeight);
        }

        // Each layer overwrites scratch before adding it, so scratch must be a separate pose from
        // the one being layered.
        if (_lookWeight > 0.01)
        {
            _lookAround.Sample(_lookTime, scratch);
            pose.AddScaled(scratch, _lookWeight);
        }
    }

    public double StairWeight => _stairWeight;

    // 1 at t=.5, 0 at the ends — a transition both enters and leaves upright.
    private static double Bell(double t) { double s = System.Math.Sin(System.Math.PI * Clamp(t, 0, 1)); return s * s; }
    /// <summary>
    /// Ramp returns 0 up to hold, then a smoothstep to 1 at end.
    /// </summary>
    private static double Ramp(double t, double hold, double end)
    { if (t <= hold) return 0; if (t >= end) return 1; double x = (t - hold) / (end - hold); return x * x * (3 - 2 * x); }
    /// <summary>
    /// An exponential approach that keeps the same decay per second at any frame rate. For example,
    /// k = 5 with dt = 1/60 closes about 8% of the gap.
    /// </summary>
    private static double Damp(double current, double target, double k, double dt)
        => current + (target - current) * (1 - System.Math.Exp(-k * dt));
    private static double Clamp(double v, double lo, double hi) => v < lo ? lo : v > hi ? hi : v;
}
