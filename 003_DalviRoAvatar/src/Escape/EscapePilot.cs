/*
 * Steers an avatar along a polyline route one frame at a time, turning the body's position,
 * heading and speed into a DriverCommand. The route is measured by distance along it: a look-ahead
 * point (the carrot) moves forward ahead of the body, progress is the closest route point between
 * the old progress and the carrot, and the yaw aims at the carrot plus a pull back toward the
 * line. In walking mode it also watches for straying and lack of progress, which lead to a
 * recovery state, door requests and ghost passage with commanded height. Arrival, a stall or a
 * timeout ends the run through Finished, and stalls and timeouts also set Failed.
 */
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Review;
using DalviRo.Avatar.Scene;
using DalviRo.Avatar.Util;
using XYZ = Autodesk.Revit.DB.XYZ;

namespace DalviRo.Avatar.Escape;

/// <summary>Drives the avatar along an escape route, recovering when it strays or stalls.</summary>
internal sealed class EscapePilot : IAvatarDriver
{
    /// <summary>
    /// Count and time tuning values; the distance values below are given in metres and converted to
    /// the route's feet by AvatarUnits.M.
    /// </summary>
    private const double LookAheadPerSpeed = 0.22;
    private const int CornerTries = 4;
    private const int ChordSamples = 4;
    private const double FinalPatience = 5d;
    private const double SettlePatience = 2.5;
    private const double HeightStiffness = 10d;
    private const int CarrotGuard = 400;
    private const double StuckSeconds = 2.5;
    private const double RecoverGiveUp = 12d;
    private const double DoorPatience = 0.45;
    private const double CrossGain = 1d;
    private const double GhostDelay = 1.2;

    private static readonly double LookAheadBase = AvatarUnits.M(0.8);
    private static readonly double LookAheadMax = AvatarUnits.M(1.6);
    private static readonly double CornerTolerance = AvatarUnits.M(0.12);
    private static readonly double CarrotStep = AvatarUnits.M(0.1);
    private static readonly double ProgressStep = AvatarUnits.M(0.2);
    private static readonly double ArriveTolerance = AvatarUnits.M(0.35);
    private static readonly double MinApproachSpeed = AvatarUnits.M(0.9);
    private static readonly double FinalApproach = AvatarUnits.M(2d);
    private static readonly double NearProgress = AvatarUnits.M(0.5);
    private static readonly double BrakeDeceleration = AvatarUnits.M(18d);
    private static readonly double StoppedSpeed = AvatarUnits.M(0.2);
    /// <summary>
    /// Turn threshold in radians, compared with the wrapped gap between the wanted yaw and the
    /// current heading.
    /// </summary>
    private static readonly double SharpTurn = 1.2217304763960306;
    private static readonly double GroundProbeUp = AvatarUnits.M(0.45);
    private static readonly double GroundProbeDown = AvatarUnits.M(1.2);
    private static readonly double GroundSnapLimit = AvatarUnits.M(0.9);
    private static readonly double RecoverAdvance = AvatarUnits.M(1d);
    /// <summary>
    /// Entering recovery needs 1.5 m of stray but leaving it needs under 0.45 m, so the state does
    /// not flicker at one threshold.
    /// </summary>
    private static readonly double StrayEnter = AvatarUnits.M(1.5);
    private static readonly double StrayExit = AvatarUnits.M(0.45);
    private static readonly double GhostLead = AvatarUnits.M(0.5);
    private static readonly double FloorSlip = AvatarUnits.M(0.35);
    private static readonly double FloorNear = AvatarUnits.M(0.6);
    private static readonly double NextLook = AvatarUnits.M(0.5);
    private static readonly double CrossLook = AvatarUnits.M(0.6);
    private static readonly double CrossMax = AvatarUnits.M(0.8);

    private readonly List<Vec3> _points;
    /// <summary>
    /// Distance along the route to each point, with _before[0] = 0 and the last entry equal to
    /// _total; PointAt and Crossing search it.
    /// </summary>
    private readonly double[] _before;
    private readonly double _total;
    private readonly MeshCollider _collider;
    /// <summary>
    /// Route distance of the look-ahead point; it only moves forward and caps the window that
    /// progress is searched in.
    /// </summary>
    private double _carrot;
    private double _travelled;
    private double _height;
    private bool _heightPrimed;
    /// <summary>
    /// Height used for the body in DistanceSquared; Step sets it to the current position's Z.
    /// </summary>
    private double _zref;
    private double _clock;
    private double _stallTime;
    private double _bestProgress;
    private readonly double _timeout;
    private readonly bool _walking;
    /// <summary>
    /// Flag i marks the segment that ends at point i; entry 0 is never reached by Crossing.
    /// </summary>
    private readonly bool[] _blocked;
    private readonly bool _clean;
    private bool _recovering;
    private double _recoverFrom;
    private double _recoverClock;
    private double _progressMark;
    private double _noProgress;
    private double _settling;
    private double _settleMark;
    private double _near;
    private double _nearMark;
    /// <summary>
    /// Closest distance to the goal seen so far in walking mode; it starts at the maximum so the
    /// first frame always counts as closer.
    /// </summary>
    private double _goalMark = double.MaxValue;
    private XYZ _where = XYZ.Zero;

    public bool Arrived { get; private set; }
    public double ArrivalTime { get; private set; }
    public double Steer { get; private set; }
    /// <summary>
    /// Like WantsDoor, but it stays true during recovery.
    /// </summary>
    public bool Stalled => _walking && !Arrived && _noProgress > DoorPatience;
    public bool Failed { get; private set; }
    public string FailureReason { get; private set; }
    public double Progress => _travelled;
    public double Total => _total;
    public bool WalkPace { get; private set; }

    /// <summary>
    /// Feet per second for the chosen pace; the constructor uses it to size the timeout.
    /// </summary>
    public double NominalSpeed => WalkPace
        ? AvatarController.WalkSpeedFeetPerSecond
        : AvatarController.RunSpeedFeetPerSecond;

    public bool Finished { get; private set; }
    public bool NeedsGhost { get; private set; }
    public int Recoveries { get; private set; }
    public double WorstStray { get; private set; }
    public double ShortByFeet { get; private set; }
    public bool WantsDoor { get; private set; }
    public XYZ RouteCentre { get; private set; }
    public double RouteRadius { get; private set; }

    /// <summary>
    /// Route form: a null blocked list leaves every segment walkable, and walking mode is off.
    /// </summary>
    public EscapePilot(EscapeRoute route, MeshCollider collider)
        : this(route?.Points, null, collider, false)
    {
    }

    /// <summary>
    /// Blocked flags are copied by index; extra flags are ignored and missing ones stay false.
    /// </summary>
    public EscapePilot(List<Vec3> points, List<bool> blocked, MeshCollider collider, bool walking)
    {
        _points = new List<Vec3>(points);
        _collider = collider;
        _walking = walking;
        WalkPace = AvatarSettings.EscapeWalk;

        _blocked = new bool[_points.Count];
        if (blocked != null)
        {
            for (int i = 0; i < _points.Count && i < blocked.Count; i++)
                _blocked[i] = blocked[i];
        }

        _clean = true;
        for (int i = 0; i < _blocked.Length; i++)
        {
            if (_blocked[i])
            {
                _clean = false;
                break;
            }
        }

        // Cumulative lengths: for points 3 m and then 4 m apart, _before is {0, 3, 7} and _total
        // is 7.
        _before = new double[_points.Count];
        double length = 0d;
        for (int i = 1; i < _points.Count; i++)
        {
            length += _points[i - 1].Distance(_points[i]);
            _before[i] = length;
        }
        _total = length;
        _zref = _points[0].Z;

        // Timeout from the expected travel time: if that is 20 s, walking allows 20*3+20 = 80 s
        // and running 20*2+15 = 55 s.
        double expected = NominalSpeed > 1e-06 ? _total / NominalSpeed : 30d;
        _timeout = _walking ? expected * 3d + 20d : expected * 2d + 15d;
        MeasureRoute();
    }

    /// <summary>
    /// Yaw toward the first point that differs in plan from the start, measured with Atan2(dx, dy)
    /// like the yaw in Step; 0 if every point coincides.
    /// </summary>
    public double StartHeading
    {
        get
        {
            for (int i = 1; i < _points.Count; i++)
            {
                double dx = _points[i].X - _points[0].X;
                double dy = _points[i].Y - _points[0].Y;
                if (dx * dx + dy * dy > 1e-09)
                    return Math.Atan2(dx, dy);
            }
            return 0d;
        }
    }

    public XYZ StartPosition => new XYZ(_points[0].X, _points[0].Y, _points[0].Z);

    /// <summary>
    /// Centre of the route's bounding box, raised 0.9 m, and half its diagonal as a radius of at
    /// least 6 m.
    /// </summary>
    private void MeasureRoute()
    {
        double minX = _points[0].X, maxX = minX;
        double minY = _points[0].Y, maxY = minY;
        double minZ = _points[0].Z, maxZ = minZ;
        for (int i = 1; i < _points.Count; i++)
        {
            Vec3 p = _points[i];
            if (p.X < minX) minX = p.X; else if (p.X > maxX) maxX = p.X;
            if (p.Y < minY) minY = p.Y; else if (p.Y > maxY) maxY = p.Y;
            if (p.Z < minZ) minZ = p.Z; else if (p.Z > maxZ) maxZ = p.Z;
        }
        double sizeX = maxX - minX;
        double sizeY = maxY - minY;
        double sizeZ = maxZ - minZ;
        RouteCentre = new XYZ((minX + maxX) * 0.5, (minY + maxY) * 0.5, (minZ + maxZ) * 0.5 + AvatarUnits.M(0.9));
        double radius = Math.Sqrt(sizeX * sizeX + sizeY * sizeY + sizeZ * sizeZ) * 0.5;
        RouteRadius = Math.Max(radius, AvatarUnits.M(6d));
    }

    /// <summary>
    /// Called once per frame; the caller reads Arrived, Finished and Failed afterwards, and once
    /// Finished it only gets a zero-throttle command.
    /// </summary>
    public void Step(double dt, XYZ position, double heading, double speed, DriverCommand command)
    {
        _clock += dt;
        _zref = position.Z;
        command.Run = !WalkPace;
        command.Yaw = heading;
        command.Throttle = 0d;
        if (Finished)
            return;

        // Look-ahead grows with speed: 0.8 m plus 0.22 s of travel, clamped to 0.8..1.6 m.
        double lookAhead = AvatarUnits.Clamp(LookAheadBase + speed * LookAheadPerSpeed, LookAheadBase, LookAheadMax);
        // The carrot moves first because UpdateProgress searches only up to it, and Aim then
        // checks the corner against the new progress.
        Vec3 aim = Carrot(position, lookAhead);
        UpdateProgress(position);
        aim = Aim(position, aim);

        Vec3 goal = _points[_points.Count - 1];
        double toGoal = Distance(position, goal);
        // Remaining distance is never less than the straight line to the goal, so a body that cut
        // ahead of its progress still brakes for the real gap.
        double remaining = _total - _travelled;
        if (toGoal > remaining)
            remaining = toGoal;

        double stray = Distance(position, PointAt(_travelled));
        if (stray > WorstStray)
            WorstStray = stray;

        bool finalLeg = remaining < FinalApproach;

        if (_walking)
        {
            // Progress counts as real only when route distance or goal distance improves by at
            // least 5 cm.
            bool closer = toGoal < _goalMark - AvatarUnits.M(0.05);
            if (closer)
                _goalMark = toGoal;
            if (_travelled > _progressMark + AvatarUnits.M(0.05) || closer)
            {
                _progressMark = _travelled;
                _noProgress = 0d;
            }
            else
            {
                _noProgress += dt;
            }
        }

        if (_walking)
        {
            // Recovery is checked before the stuck test, and being stuck is ignored on the final 2
            // m, where arrival logic takes over.
            if (_recovering)
                UpdateRecovery(stray, dt, remaining);
            else if (stray > StrayEnter)
                Recover("fuori percorso di " + Metres(stray) + " m");
            else if (!finalLeg && _noProgress > StuckSeconds)
                Recover("fermo da " + StuckSeconds.ToString("0.0") + " s");
        }

        WantsDoor = _walking && !Arrived && !_recovering && _noProgress > DoorPatience;

        Vec3 pathPoint = PointAt(_travelled);
        double offsetX = position.X - pathPoint.X;
        double offsetY = position.Y - pathPoint.Y;
        double flatOffset = Math.Sqrt(offsetX * offsetX + offsetY * offsetY);
        _where = position;
        double heightGap = Math.Abs(position.Z - pathPoint.Z);
        // Off floor means the body sits over the route in plan (within 0.6 m) but more than 0.35 m
        // above or below its height.
        bool offFloor = _walking && !Arrived && heightGap > FloorSlip && flatOffset < FloorNear;
        bool wasGhost = NeedsGhost;
        bool ghostToRecover = _recovering && (!_clean || _recoverClock > GhostDelay);
        // Ghost passage is wanted on a blocked segment now or 0.5 m ahead, or while recovering: at
        // once on a route with blocked parts, after 1.2 s on a clean one.
        NeedsGhost = _walking && (ghostToRecover || Crossing(_travelled) || Crossing(_travelled + GhostLead));

        if (NeedsGhost && !wasGhost && _clean && _recovering)
            Log.Warn("EscapePilot: ghost come ultima risorsa a " + Metres(_travelled) + " m, su un percorso che non attraversa niente");
        // Entering ghost mode clears priming so ResolveHeight snaps to its target instead of
        // damping from an old height.
        if (NeedsGhost && !wasGhost)
            _heightPrimed = false;

        if (!_walking || NeedsGhost || offFloor)
        {
            command.Height = ResolveHeight(position, dt);
            command.HasHeight = true;
        }
        else
        {
            // Outside commanded height the damping state is dropped, so the next use starts from a
            // fresh target.
            _heightPrimed = false;
        }

        if (!Arrived)
        {
            double tolerance = _walking ? AvatarUnits.M(0.7) : ArriveTolerance;
            bool atGoal = toGoal <= tolerance;
            // The settle mark follows the goal distance until the final 2 m; after that it only
            // falls when the body closes by 5 cm.
            if (remaining >= FinalApproach)
                _settleMark = toGoal;
            bool closing = toGoal < _settleMark - AvatarUnits.M(0.05);
            if (closing)
                _settleMark = toGoal;

            // Settling time adds up in the final leg while the body is slow (under a quarter of
            // the approach speed) or not closing, unless a door is wanted.
            if (_walking && !WantsDoor && remaining < FinalApproach
                && (speed < MinApproachSpeed * 0.25 || !closing))
                _settling += dt;
            else
                _settling = 0d;

            // Near time restarts only on a 0.5 m gain; five seconds without one ends the run short
            // of the goal.
            if (_walking && remaining < FinalApproach)
            {
                if (toGoal < _nearMark - NearProgress)
                {
                    _nearMark = toGoal;
                    _near = 0d;
                }
                else
                {
                    _near += dt;
                }
            }
            else
            {
                _near = 0d;
                _nearMark = toGoal;
            }

            bool nearStuck = _near > FinalPatience;
            if (atGoal || _settling > SettlePatience || nearStuck)
            {
                if (atGoal)
                {
                    Log.Info("EscapePilot: arrivato, a " + Metres(toGoal, "0.00") + " m dal punto di arrivo");
                }
                else
                {
                    string why = nearStuck
                        ? "fermo da " + FinalPatience.ToString("0.0") + " s senza avvicinarsi"
                        : "fermo da " + SettlePatience.ToString("0.0") + " s in dirittura d'arrivo";
                    Log.Warn("EscapePilot: arrivo dichiarato CORTO, a " + Metres(toGoal) + " m dalla meta' - " + why
                        + "   corpo " + Where(position.X, position.Y, position.Z)
                        + "   meta' " + Where(goal.X, goal.Y, goal.Z));
                }
                Arrived = true;
                ArrivalTime = _clock;
                // A short arrival records how far the body ended from the goal; progress is set to
                // the full length in both cases.
                ShortByFeet = atGoal ? 0d : toGoal;
                _travelled = _total;
            }
        }

        if (Arrived)
        {
            command.Throttle = 0d;
            // Finished waits until the body has slowed to the stopped speed after arrival.
            if (speed <= StoppedSpeed)
                Finished = true;
            return;
        }

        double steerX = aim.X - position.X;
        double steerY = aim.Y - position.Y;
        Vec3 ahead = PointAt(_travelled + CrossLook);
        double tangentX = ahead.X - pathPoint.X;
        double tangentY = ahead.Y - pathPoint.Y;
        double tangentLength = Math.Sqrt(tangentX * tangentX + tangentY * tangentY);
        if (tangentLength > 1e-09)
        {
            tangentX /= tangentLength;
            tangentY /= tangentLength;
            // Cross-track pull: the body's offset along the left normal (-ty, tx) is negated and
            // clamped to ±0.8 m; heading +Y with the body 0.3 m to the right gives +0.3, moving
            // the aim 0.3 m left.
            double correction = -(offsetX * -tangentY + offsetY * tangentX) * CrossGain;
            if (correction > CrossMax)
                correction = CrossMax;
            else if (correction < -CrossMax)
                correction = -CrossMax;
            steerX += -tangentY * correction;
            steerY += tangentX * correction;
        }

        // With no usable steering vector the yaw stays at the current heading.
        if (steerX * steerX + steerY * steerY > 1e-09)
        {
            command.Yaw = Math.Atan2(steerX, steerY);
            Steer = command.Yaw;
        }

        // Stopping distance v²/2a plus 0.2 m: at 4 m/s with 18 m/s² that is 16/36 + 0.2 ≈ 0.64 m.
        double brakeDistance = speed * speed / (2d * BrakeDeceleration) + AvatarUnits.M(0.2);
        bool slowDown = remaining < brakeDistance || Math.Abs(AvatarUnits.WrapPi(command.Yaw - heading)) > SharpTurn;
        double scale = 1d;
        // The final 2 m scale speed down linearly: 1 m left gives 0.5, and 0.1 m gives 0.05 raised
        // to the 0.14 floor.
        if (remaining < FinalApproach)
            scale = AvatarUnits.Clamp(remaining / FinalApproach, 0.14, 1d);
        if (slowDown && speed > MinApproachSpeed)
            scale = Math.Min(scale, 0.3);

        command.SpeedScale = scale;
        command.Throttle = 1d;
        Watch(dt);
    }

    /// <summary>
    /// Pulls the aim back on corners: the reach is halved toward progress plus 0.8 m until the
    /// straight line to it hugs the route; with progress 10 and carrot 12.4 the tries are 12.4,
    /// 11.6, 11.2, 11.0, and after four failures 10.9 is used.
    /// </summary>
    private Vec3 Aim(XYZ position, Vec3 far)
    {
        double floor = _travelled + LookAheadBase;
        if (_carrot <= floor)
            return far;

        double reach = _carrot;
        for (int attempt = 0; attempt < CornerTries; attempt++)
        {
            if (ChordFits(position, reach))
                break;
            reach = floor + (reach - floor) * 0.5;
            if (reach <= floor)
            {
                reach = floor;
                break;
            }
        }
        return reach < _carrot ? PointAt(reach) : far;
    }

    /// <summary>
    /// Samples the route at quarter points between progress and the candidate and tests each
    /// against the line from the body, not from the route, to the candidate.
    /// </summary>
    private bool ChordFits(XYZ position, double distance)
    {
        Vec3 end = PointAt(distance);
        double span = distance - _travelled;
        if (span <= 0d)
            return true;
        for (int i = 1; i < ChordSamples; i++)
        {
            if (FlatToSegment(PointAt(_travelled + span * i / ChordSamples), position, end) > CornerTolerance)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Plan distance from p to segment a-b, with the projection clamped to the ends; a near-zero
    /// segment measures to a.
    /// </summary>
    private static double FlatToSegment(Vec3 p, XYZ a, Vec3 b)
    {
        double segX = b.X - a.X;
        double segY = b.Y - a.Y;
        double lengthSquared = segX * segX + segY * segY;
        double relX = p.X - a.X;
        double relY = p.Y - a.Y;
        double t = lengthSquared > 1e-09 ? (relX * segX + relY * segY) / lengthSquared : 0d;
        if (t < 0d)
            t = 0d;
        else if (t > 1d)
            t = 1d;
        double dx = relX - segX * t;
        double dy = relY - segY * t;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Moves the carrot forward in 0.1 m steps while it is within the lead of the body, at most 400
    /// steps (40 m) per call and never past the end.
    /// </summary>
    private Vec3 Carrot(XYZ position, double lead)
    {
        double leadSquared = lead * lead;
        int guard = CarrotGuard;
        while (_carrot < _total && guard-- > 0 && DistanceSquared(position, PointAt(_carrot)) < leadSquared)
            _carrot = Math.Min(_carrot + CarrotStep, _total);
        return PointAt(_carrot);
    }

    /// <summary>
    /// Finds the closest route point in 0.2 m steps from current progress to the carrot, including
    /// the carrot; progress never goes back.
    /// </summary>
    private void UpdateProgress(XYZ position)
    {
        double bestSquared = DistanceSquared(position, PointAt(_travelled));
        double best = _travelled;
        double probe = _travelled;
        int guard = CarrotGuard;
        while (probe < _carrot && guard-- > 0)
        {
            probe = Math.Min(probe + ProgressStep, _carrot);
            double squared = DistanceSquared(position, PointAt(probe));
            if (squared < bestSquared)
            {
                bestSquared = squared;
                best = probe;
            }
        }
        if (best > _travelled)
            _travelled = best;
        if (_travelled > _total)
            _travelled = _total;
    }

    /// <summary>
    /// Plan-only check of whether p lies within the corridor of the route from progress to ahead
    /// further on, sampled every 0.2 m up to 401 samples; a null point counts as near, and ahead of
    /// zero or less tests only the current point.
    /// </summary>
    public bool NearPath(XYZ p, double ahead, double corridor)
    {
        if (p is null)
            return true;

        double until = _travelled + ahead;
        if (until > _total)
            until = _total;

        double bestSquared = double.MaxValue;
        double probe = _travelled;
        for (int i = 0; i <= CarrotGuard; i++)
        {
            Vec3 point = PointAt(probe);
            double dx = point.X - p.X;
            double dy = point.Y - p.Y;
            double squared = dx * dx + dy * dy;
            if (squared < bestSquared)
                bestSquared = squared;
            if (probe >= until)
                break;
            probe = Math.Min(probe + ProgressStep, until);
        }
        return bestSquared <= corridor * corridor;
    }

    /// <summary>
    /// Distances are clamped to the ends; otherwise the first point whose cumulative length reaches
    /// the distance closes the segment that is interpolated, and a zero-length segment gives its
    /// end point.
    /// </summary>
    private Vec3 PointAt(double distance)
    {
        if (distance <= 0d)
            return _points[0];
        if (distance >= _total)
            return _points[_points.Count - 1];

        for (int i = 1; i < _points.Count; i++)
        {
            if (_before[i] < distance)
                continue;
            double segment = _before[i] - _before[i - 1];
            if (segment < 1e-12)
                return _points[i];
            double t = (distance - _before[i - 1]) / segment;
            Vec3 from = _points[i - 1];
            Vec3 to = _points[i];
            return new Vec3(from.X + (to.X - from.X) * t, from.Y + (to.Y - from.Y) * t, from.Z + (to.Z - from.Z) * t);
        }
        return _points[_points.Count - 1];
    }

    /// <summary>
    /// Squared 3D distance with the body's height taken from _zref instead of position.Z.
    /// </summary>
    private double DistanceSquared(XYZ position, Vec3 p)
    {
        double dx = p.X - position.X;
        double dy = p.Y - position.Y;
        double dz = p.Z - _zref;
        return dx * dx + dy * dy + dz * dz;
    }

    private double Distance(XYZ position, Vec3 p) => Math.Sqrt(DistanceSquared(position, p));

    /// <summary>
    /// Targets the route height at current progress, or the probed ground 2 cm higher when it lies
    /// within 0.9 m of that height, then damps toward it after a first frame that snaps.
    /// </summary>
    private double ResolveHeight(XYZ position, double dt)
    {
        double pathZ = PointAt(_travelled).Z;
        double target = pathZ;
        if (_collider != null
            && _collider.GroundHeight(position.X, position.Y, pathZ, GroundProbeUp, GroundProbeDown, out double ground)
            && Math.Abs(ground - pathZ) <= GroundSnapLimit)
        {
            target = ground + AvatarUnits.M(0.02);
        }

        if (!_heightPrimed)
        {
            _heightPrimed = true;
            _height = target;
            return _height;
        }
        _height = AvatarUnits.Damp(_height, target, HeightStiffness, dt);
        return _height;
    }

    /// <summary>
    /// Starts recovery from current progress, counts it, and logs the body against the route point
    /// with the height rise 0.5 m ahead.
    /// </summary>
    private void Recover(string why)
    {
        _recovering = true;
        _recoverFrom = _travelled;
        _recoverClock = 0d;
        Recoveries++;

        Vec3 pathPoint = PointAt(_travelled);
        double dx = _where.X - pathPoint.X;
        double dy = _where.Y - pathPoint.Y;
        double nextStep = PointAt(_travelled + NextLook).Z - pathPoint.Z;
        Log.Warn("EscapePilot: " + why + " a " + Metres(_travelled) + " m di " + Metres(_total) + " - attraverso"
            + "   | corpo " + Where(_where.X, _where.Y, _where.Z)
            + "   percorso " + Where(pathPoint.X, pathPoint.Y, pathPoint.Z)
            + "   scarto " + Metres(Math.Sqrt(dx * dx + dy * dy), "0.00") + " m in pianta, "
            + Metres(_where.Z - pathPoint.Z, "0.00") + " m in quota"
            + "   prossimo gradino " + Metres(nextStep, "0.00") + " m");
    }

    private void UpdateRecovery(double stray, double dt, double remaining)
    {
        _recoverClock += dt;
        // Less than 1 m left counts as advanced, so recovery can end near the goal.
        bool advanced = _travelled >= _recoverFrom + RecoverAdvance || remaining < RecoverAdvance;
        if (stray < StrayExit && advanced)
        {
            _recovering = false;
            _noProgress = 0d;
            _progressMark = _travelled;
            Log.Info("EscapePilot: ripresa la camminata a " + Metres(_travelled) + " m dopo " + _recoverClock.ToString("0.0") + " s");
            return;
        }

        // Twelve seconds of recovery without meeting the exit rule fails the run.
        if (_recoverClock > RecoverGiveUp)
        {
            Failed = true;
            Finished = true;
            FailureReason = "The avatar stopped making progress along the route and the run was abandoned.";
            Log.Warn("EscapePilot: fermo anche attraversando, a " + Metres(_travelled) + " m");
        }
    }

    /// <summary>
    /// Blocked flag of the segment containing the distance; for the boundary value 3 in {0, 3, 7}
    /// segment 1 is chosen, and distances past the end use the last segment.
    /// </summary>
    private bool Crossing(double distance)
    {
        if (_blocked == null || _points.Count < 2)
            return false;
        for (int i = 1; i < _points.Count; i++)
        {
            if (distance > _before[i])
                continue;
            return _blocked[i];
        }
        return _blocked[_points.Count - 1];
    }

    /// <summary>
    /// Runs only on frames before arrival; the stall timer resets on 5 cm of new best progress and
    /// is held at zero during recovery.
    /// </summary>
    private void Watch(double dt)
    {
        if (_travelled > _bestProgress + AvatarUnits.M(0.05))
        {
            _bestProgress = _travelled;
            _stallTime = 0d;
        }
        else if (_recovering)
        {
            _stallTime = 0d;
        }
        else
        {
            _stallTime += dt;
        }

        // Stall limit is 9 s when walking and 4 s otherwise; the overall timeout is checked only
        // if no stall failure has occurred.
        double stallLimit = _walking ? 9d : 4d;
        if (_stallTime > stallLimit)
        {
            Failed = true;
            Finished = true;
            FailureReason = "The avatar stopped making progress along the route and the run was abandoned.";
            Log.Warn("EscapePilot: fermo da " + stallLimit.ToString("0") + " s a " + Metres(_travelled) + " m");
            return;
        }

        if (_clock > _timeout)
        {
            Failed = true;
            Finished = true;
            FailureReason = "The run took far longer than the route allows and was abandoned.";
            Log.Warn("EscapePilot: tempo massimo superato (" + _timeout.ToString("0") + " s)");
        }
    }

    /// <summary>
    /// Stops the run without marking it failed.
    /// </summary>
    public void Abort()
    {
        Finished = true;
    }

    /// <summary>
    /// Formats a length in feet as metres, one decimal place unless given another format.
    /// </summary>
    private static string Metres(double feet, string format = "0.0") => AvatarUnits.ToMeters(feet).ToString(format);

    private static string Where(double x, double y, double z) => "(" + Metres(x) + ", " + Metres(y) + ", " + Metres(z) + ")";
}
