using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using DalviRo.Avatar.Rendering;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.Core
{
    /// <summary>
    /// The body simulation.
    /// 
    /// Everything here is in feet and radians. The body is a capsule sampled at several
    /// heights above the current step-up allowance. It is swept forward in small steps,
    /// deflected along walls and pushed out of wall triangles. It is also snapped onto the
    /// ground below, so it can climb stairs and ramps and go back down them.
    /// </summary>
    sealed class AvatarController
    {
        public static readonly double Radius = AvatarUnits.M(0.28);
        public static readonly double Height = AvatarUnits.M(1.78);
        static readonly double WalkSpeed = AvatarUnits.M(1.45);
        static readonly double RunSpeed = AvatarUnits.M(3.7);
        static readonly double Acceleration = AvatarUnits.M(12);
        static readonly double Deceleration = AvatarUnits.M(18);
        static readonly double Gravity = AvatarUnits.M(9.81);

        /// <summary>Riserative d'una scala: gradini bassissimi fino a 35 cm, e con un po' di margine.</summary>
        public static readonly double StepUpStair = AvatarUnits.M(0.58);
        /// <summary>Riserativa d'una salita normale, rampe lievi comprese.</summary>
        public static readonly double StepUpNormal = AvatarUnits.M(0.30);
        /// <summary>Riserativa d'un basamento d'ingresso: alza l'avatar sopra i macigni di fondazione della sua prima alzata.</summary>
        public static readonly double StepUpPlatform = AvatarUnits.M(0.40);
        /// <summary>Quanto si allunga in piu' la ricerca della prossima alzata — alzata e pedata, nell'ordine della loro somma.</summary>
        static readonly double TreadReach = AvatarUnits.M(0.30);
        /// <summary>Quanto puo' stare piu' bassa la pedata successiva senza essere un'alzata: gli scalini alterni, i terrazzini, il ripiano d'arrivo.</summary>
        static readonly double TreadDrop = AvatarUnits.M(0.10);
        static readonly double NextRiserMin = AvatarUnits.M(0.08);

        /// <summary>
        /// Quanto dopo una scalinata continua la scalata e' ritenuta piu' lunga di quel che
        /// la quota lascia capire. Una scala è molto piu' lunga di quanto appaia, e il
        /// solettino del primo pianerottolo sta quasi al livello del camminamento: nel momento
        /// in cui e' attraversato l'avatar e' gia' stato riallineato ad esso, e scalinata e
        /// base sembrano la stessa cosa. La memoria tiene vivi il beneficio del rettilineo ed
        /// il margine del fiato finche' la corsa su e giu' non e' davvero terminata.
        /// </summary>
        const double StepMemory = 1.6;   // secondi

        /// <summary>Distanza minima in avanti a cui si cerca il terreno del passo.</summary>
        static readonly double MinLead = AvatarUnits.M(0.06166666666666667);
        /// <summary>Lo scendiscale piu' ripido praticabile, di gruppo.</summary>
        public static readonly double MaxStepDown = AvatarUnits.M(0.55);
        static readonly double MaxFallProbe = AvatarUnits.M(8.0);

        /// <summary>Increments tried, on each side, when forward is wall. 17°…75°.</summary>
        static readonly double[] Deflections = { 0.30, -0.30, 0.62, -0.62, 0.95, -0.95, 1.30, -1.30 };

        /// <summary>How far below the ground the feet may sink while snapping onto it.</summary>
        static readonly double MaxGroundPenetration = AvatarUnits.M(0.03);

        static readonly double[] ProbeHeights =
        {
            AvatarUnits.M(0.22), AvatarUnits.M(0.52), AvatarUnits.M(0.86),
            AvatarUnits.M(1.20), AvatarUnits.M(1.50), AvatarUnits.M(1.70),
        };

        static readonly double GhostLiftSpeed = AvatarUnits.M(2.6);

        /// <summary>Portate di passo provate in avanti: una soglia o un ripiano possono partire un attimo prima del portamento.</summary>
        static readonly double[] StepReaches = { 0.0, AvatarUnits.M(0.16), AvatarUnits.M(0.26) };

        /// <summary>Dislivello minimo per trattarlo come scivolo e farlo salire.</summary>
        static readonly double MinRise = AvatarUnits.M(0.020);

        double _stepMemoryLeft;
        int _stepUps;              // gradini in corso di scalata: li sta facendo davvero

        // ---------- Diagnostica del blocco -----------------------------------------

        // Finestra di ispezione del blocco del cammino: si spiega se il percorso non si e'
        // potuto allungare, e di quanto l'ostacolo saliva davvero, senza passarsi a mano
        // centinaia di fotogrammi.
        double _diagRise;
        double _diagAllowed;
        double _diagStepUp;
        int _diagWhy;
        double _diagClock;

        public double Heading { get; private set; }
        public double Speed { get; private set; }
        public bool IsGrounded { get; private set; }
        public double GroundZ { get; private set; }
        public Locomotion State { get; private set; }

        // How much we are willing to step up right now, set by the last Update().
        double _maxStepUp = StepUpNormal;
        double _riseAllowed = StepUpNormal;

        const double TurnStiffness = 13.0;    // body follows heading quickly
        const double TurnAgilityAtRest = 1.6; // turns faster while standing still
        const double TurnSpeedPenalty = 0.55; // turning slows you down

        const double GroundSnapStiffness = 22.0;

        const int PushIterations = 3;
        const int CapsuleSamples = 6;
        const double WallCosine = 0.62;       // |nZ| above this is a wall, not a slope

        /// <summary>
        /// Filled by each CollectNear call and shared by PushOut and FitsAt. The two never run
        /// nested.
        /// </summary>
        readonly List<int> _near = new List<int>(128);
        ITriangleProbe _triangles;   // same object as the probe when the scene oracle is in use
        double _verticalVelocity;
        bool _squeeze;

        /// <summary>Free camera: no body test, Z driven by <see cref="VerticalInput"/>.</summary>
        public bool Ghost;
        /// <summary>Lift input while in ghost mode, −1…1.</summary>
        public double VerticalInput;

        // Sorveglianza da fermo: di quanto si muovono il pavimento e il corpo.
        int _idleSamples;
        double _idleGroundLo;
        double _idleGroundHi;
        double _idleBodyLo;
        double _idleBodyHi;

        public AvatarController(XYZ startPosition, double startHeading)
        {
            Position = startPosition ?? XYZ.Zero;
            Heading = startHeading;
            IsGrounded = true;
        }

        public XYZ Position { get; private set; }
        public static double RunSpeedFeetPerSecond => RunSpeed;

        public static double WalkSpeedFeetPerSecond => WalkSpeed;

        /// <summary>
        /// One frame of locomotion. <paramref name="camYaw"/> is the camera's yaw; the
        /// character steers toward the direction the player is holding, seen from there.
        /// </summary>
        public void Update(double dt, double camYaw, double inputForward, double inputRight,
                           bool run, IRayProbe probe, bool squeeze = false, double speedScale = 1.0)
        {
            // Refreshed every frame, so a probe without triangle queries turns off push-out, the
            // fit test and stair tracking.
            _triangles = probe as ITriangleProbe;

            // The memory countdown and allowance reset run before the dt guard. _riseAllowed
            // starts each frame at _maxStepUp; the sweep or step-up may raise it, and PushOut and
            // ApplyVertical read the larger value in the same frame.
            if (_stepMemoryLeft > 0.0) _stepMemoryLeft -= dt;
            _maxStepUp = (OnStairs || _stepMemoryLeft > 0.0) ? StepUpStair : StepUpNormal;
            _riseAllowed = _maxStepUp;   // ricalcolato a ogni fotogramma dal verdetto del percorso

            if (dt <= 0.0) return;

            _squeeze = squeeze;

            XYZ start = Position;
            // Per-frame sanity bound: three frames of running plus 0.6. A larger jump from any
            // pass in this frame counts as a glitch, and the whole frame is undone.
            double maxTravel = RunSpeed * dt * 3.0 + AvatarUnits.M(0.6);

            XYZ forward = AvatarUnits.ForwardFromYaw(camYaw);
            XYZ right = AvatarUnits.RightFromYaw(camYaw);
            XYZ wishDir = forward * inputForward + right * inputRight;

            double wishLen = wishDir.GetLength();
            bool hasInput = wishLen > 1e-6;
            if (hasInput) wishDir = wishDir / wishLen;

            double turnAmount = 0.0;
            if (hasInput)
            {
                double wishHeading = Math.Atan2(wishDir.X, wishDir.Y);
                turnAmount = Math.Abs(AvatarUnits.WrapPi(wishHeading - Heading));

                // Agility is 2.6 at rest and 1.0 at full run speed, so standing turns are 2.6
                // times stiffer.
                double agility = 1.0 + TurnAgilityAtRest *
                    (1.0 - AvatarUnits.Clamp(Speed / RunSpeed, 0.0, 1.0));
                Heading = AvatarUnits.WrapPi(AvatarUnits.DampAngle(
                    Heading, wishHeading, TurnStiffness * agility, dt));
            }

            double targetSpeed = hasInput ? (run ? RunSpeed : WalkSpeed) : 0.0;
            // A reversal (π) scales the target speed by 0.45, and a right-angle turn by 0.725.
            targetSpeed *= 1.0 - TurnSpeedPenalty * AvatarUnits.Clamp(turnAmount / Math.PI, 0.0, 1.0);
            targetSpeed *= AvatarUnits.Clamp(speedScale, 0.0, 1.0);

            double rate = targetSpeed > Speed ? Acceleration : Deceleration;
            Speed = AvatarUnits.MoveToward(Speed, targetSpeed, rate * dt);

            if (Ghost)
            {
                // No body test: the point of the free camera is to get through doorways
                // and show the outside of walls. Here Z belongs to the lift input — raising
                // the viewpoint straight up off the plan and bringing it back down.
                if (hasInput && Speed > 1e-9)
                    Position = new XYZ(Position.X + wishDir.X * Speed * dt,
                                       Position.Y + wishDir.Y * Speed * dt, Position.Z);

                double lift = VerticalInput;
                if (lift > 1.0) lift = 1.0; else if (lift < -1.0) lift = -1.0;
                if (Math.Abs(lift) > 1e-6)
                    Position = new XYZ(Position.X, Position.Y, Position.Z + lift * GhostLiftSpeed * dt);

                _verticalVelocity = 0.0;
                IsGrounded = true;                 // keeps a walk cycle going while free-flying
                // A non-finite lift result puts the camera back where the frame started.
                if (!AvatarUnits.IsFinite(Position)) Position = start;

                if (Speed < AvatarUnits.M(0.15)) State = Locomotion.Idle;
                else if (Speed < AvatarUnits.M(2.3)) State = Locomotion.Walk;
                else State = Locomotion.Run;
                return;
            }

            if (hasInput && Speed > 1e-9 && probe != null)
            {
                double travel = Speed * dt;

                XYZ result;
                if (TrySweep(Position, wishDir * travel, probe, out result))
                {
                    Position = result;
                    // Any successful move resets the report clock, so a block is logged only after
                    // a continuous second of being stuck.
                    _diagClock = 0.0;
                }
                else if (TryStepUp(Position, wishDir * travel, probe, out result))
                {
                    Position = result;
                    _diagClock = 0.0;
                }
                else
                {
                    bool moved = false;
                    for (int i = 0; i < Deflections.Length; i++)
                    {
                        double a = Deflections[i];
                        double c = Math.Cos(a), s = Math.Sin(a);
                        XYZ cand = new XYZ(wishDir.X * c - wishDir.Y * s,
                                           wishDir.X * s + wishDir.Y * c, 0.0) * (travel * c);
                        if (TrySweep(Position, cand, probe, out result)
                            || TryStepUp(Position, cand, probe, out result))
                        {
                            Position = result;
                            moved = true;
                            break;
                        }
                    }

                    if (!moved)
                    {
                        // Quartering speed shrinks the next frame's attempt against the obstacle
                        // instead of pressing at full pace.
                        Speed *= 0.25;
                        ReportBlocked(dt);
                    }
                    else
                    {
                        _diagClock = 0.0;
                    }
                }
            }

            if (!Ghost) PushOut();            // also settles us onto a stair tread we just stepped onto
            ApplyVertical(dt, probe);

            if (!AvatarUnits.IsFinite(Position) || Position.DistanceTo(start) > maxTravel)
            {
                Position = start;
                _verticalVelocity = 0.0;
                Speed = 0.0;
            }

            if (Speed < AvatarUnits.M(0.15)) State = Locomotion.Idle;
            else if (Speed < AvatarUnits.M(2.3)) State = Locomotion.Walk;
            else State = Locomotion.Run;
        }

        /// <summary>
        /// Turn toward an explicit heading, independent of the camera, at a chosen
        /// rate (<paramref name="stiffness"/>, units of 1/s — small is leisurely).
        /// </summary>
        public void SteerTo(double heading, double dt, double stiffness = 9.0)
        {
            if (dt <= 0.0 || double.IsNaN(heading)) return;
            double error = AvatarUnits.WrapPi(heading - Heading);
            // Exponential approach: at stiffness 9 and 60 frames per second, each call closes
            // about 14% of the remaining error.
            Heading = AvatarUnits.WrapPi(Heading + error * (1.0 - Math.Exp(-stiffness * dt)));
        }

        /// <summary>True while the body rests on a stair flight (as opposed to a ramp or a flat floor).</summary>
        public bool OnStairs { get; private set; }

        /// <summary>
        /// Direction the terrain under the body climbs: +1 ascending a stair, −1 descending,
        /// 0 on level ground. The camera turns this into roll, so the horizon banks with every
        /// tread.
        /// </summary>
        public double StairSign { get; private set; }

        double _stairSlope;      // ground climb, m/s, smoothed so one tread edge does not roll the camera
        double _lastGroundZ;
        bool _groundPrimed;

        void TrackStairs(double dt, double groundZ, int triangle)
        {
            OnStairs = _triangles != null && triangle >= 0 && _triangles.IsStair(triangle);

            if (!_groundPrimed) { _groundPrimed = true; _lastGroundZ = groundZ; return; }

            // The first ground sample only primes _lastGroundZ. Slopes are in m/s, smoothed so a
            // single tread edge does not flip StairSign.
            double slope = dt > 1e-6 ? (groundZ - _lastGroundZ) / dt : 0.0;
            _lastGroundZ = groundZ;
            _stairSlope = AvatarUnits.Damp(_stairSlope, AvatarUnits.ToMeters(slope), 3.5, dt);

            // Thresholds in m/s of climb: 0.12 on stairs, 0.30 elsewhere. A 1:12 ramp at walking
            // pace climbs about 0.12 m/s, so on a ramp StairSign stays 0.
            double noise = OnStairs ? 0.12 : 0.30;
            StairSign = _stairSlope > noise ? 1.0 : (_stairSlope < -noise ? -1.0 : 0.0);

            // Mentre il terreno sale davvero, la memoria di scalata resta viva.
            if (_stairSlope > 0.25) _stepMemoryLeft = StepMemory;
        }

        // ---------- Geometria: resti dal test del corpo, dall'altezza e dalla guida ----

        /// <summary>
        /// Pushes the body out of wall triangles. The capsule is sampled at several heights,
        /// from just above the current step-up allowance to just below the head, so it meets
        /// walls, parapets and low ceilings at whatever height they stand.
        /// </summary>
        void PushOut()
        {
            if (_triangles == null) return;

            double radius = _squeeze ? Radius * TurnSpeedPenalty : Radius;
            double maxRise = _riseAllowed > _maxStepUp ? _riseAllowed : _maxStepUp;
            // The band starts a radius above the larger step allowance, so the lowest sample's
            // sphere stays clear of a riser the body is allowed to climb and never pushes it back.
            double bottom = Position.Z + maxRise + radius;
            double top = Position.Z + Height - AvatarUnits.M(0.16);
            if (top <= bottom) return;

            XYZ center = new XYZ(Position.X, Position.Y, (bottom + top) * 0.5);
            _triangles.CollectNear(center, radius + AvatarUnits.M(0.4), _near);
            if (_near.Count == 0) return;

            for (int iter = 0; iter < PushIterations; iter++)
            {
                double px = 0.0, py = 0.0;
                int contributors = 0;

                for (int t = 0; t < _near.Count; t++)
                {
                    XYZ a, b, c;
                    if (!_triangles.GetTriangle(_near[t], out a, out b, out c)) continue;

                    double ux = b.X - a.X, uy = b.Y - a.Y, uz = b.Z - a.Z;
                    double vx = c.X - a.X, vy = c.Y - a.Y, vz = c.Z - a.Z;
                    double nx = uy * vz - uz * vy;
                    double ny = uz * vx - ux * vz;
                    double nz = ux * vy - uy * vx;
                    double nlen = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                    if (nlen < 1e-12) continue;
                    // |nZ| above 0.62 means the surface is within about 52° of horizontal. It
                    // counts as floor or slope and is left to the grounding pass.
                    if (Math.Abs(nz / nlen) > WallCosine) continue;   // floors belong to the grounding pass

                    for (int seg = 0; seg < CapsuleSamples; seg++)
                    {
                        double frac = seg / (double)(CapsuleSamples - 1);
                        XYZ p = new XYZ(Position.X, Position.Y, bottom + (top - bottom) * frac);

                        double qx, qy, qz;
                        ClosestOnTriangle(p, a, b, c, out qx, out qy, out qz);

                        double dx = p.X - qx, dy = p.Y - qy, dz = p.Z - qz;
                        double d2 = dx * dx + dy * dy + dz * dz;
                        if (d2 >= radius * radius) continue;

                        double d = Math.Sqrt(d2);
                        if (d < 1e-9)
                        {
                            // The sample lies on the triangle itself. The horizontal part of the
                            // face normal gives the push direction, since the contact direction is
                            // undefined.
                            dx = nx / nlen; dy = ny / nlen; d = 1e-9;
                        }
                        else
                        {
                            dx /= d; dy /= d;
                        }

                        double depth = radius - d;
                        px += dx * depth;
                        py += dy * depth;
                        contributors++;
                    }
                }

                if (contributors == 0) break;

                // Averaging over all touching samples stops a wall met at all six heights from
                // pushing six times as hard. The 0.20 cap per iteration limits any single
                // correction.
                px /= contributors;
                py /= contributors;

                double mag = Math.Sqrt(px * px + py * py);
                if (mag < AvatarUnits.M(0.0004)) break;

                double maxPush = AvatarUnits.M(0.20);
                if (mag > maxPush) { px *= maxPush / mag; py *= maxPush / mag; }

                // Push-out moves only X and Y; height belongs to ApplyVertical.
                Position = new XYZ(Position.X + px, Position.Y + py, Position.Z);
            }
        }

        /// <summary>
        /// Closest point on triangle ABC to P — Ericson, &quot;Real-Time Collision
        /// Detection&quot; §5.1.5. Exact on the face / edge / vertex Voronoi regions, so a
        /// corner of the body meets a crease of the wall instead of being pushed off
        /// along a face normal that may not be its own.
        /// </summary>
        static void ClosestOnTriangle(XYZ p, XYZ a, XYZ b, XYZ c, out double x, out double y, out double z)
        {
            double abx = b.X - a.X, aby = b.Y - a.Y, abz = b.Z - a.Z;
            double acx = c.X - a.X, acy = c.Y - a.Y, acz = c.Z - a.Z;
            double apx = p.X - a.X, apy = p.Y - a.Y, apz = p.Z - a.Z;

            double d1 = abx * apx + aby * apy + abz * apz;
            double d2 = acx * apx + acy * apy + acz * apz;
            if (d1 <= 0.0 && d2 <= 0.0) { x = a.X; y = a.Y; z = a.Z; return; }

            double bpx = p.X - b.X, bpy = p.Y - b.Y, bpz = p.Z - b.Z;
            double d3 = abx * bpx + aby * bpy + abz * bpz;
            double d4 = acx * bpx + acy * bpy + acz * bpz;
            if (d3 >= 0.0 && d4 <= d3) { x = b.X; y = b.Y; z = b.Z; return; }

            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0.0 && d1 >= 0.0 && d3 <= 0.0)
            {
                double t = d1 / (d1 - d3);
                x = a.X + abx * t; y = a.Y + aby * t; z = a.Z + abz * t;
                return;
            }

            double cpx = p.X - c.X, cpy = p.Y - c.Y, cpz = p.Z - c.Z;
            double d5 = abx * cpx + aby * cpy + abz * cpz;
            double d6 = acx * cpx + acy * cpy + acz * cpz;
            if (d6 >= 0.0 && d5 <= d6) { x = c.X; y = c.Y; z = c.Z; return; }

            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0.0 && d2 >= 0.0 && d6 <= 0.0)
            {
                double t = d2 / (d2 - d6);
                x = a.X + acx * t; y = a.Y + acy * t; z = a.Z + acz * t;
                return;
            }

            double va = d3 * d6 - d5 * d4;
            if (va <= 0.0 && d4 - d3 >= 0.0 && d5 - d6 >= 0.0)
            {
                double t = (d4 - d3) / ((d4 - d3) + (d5 - d6));
                x = b.X + (c.X - b.X) * t; y = b.Y + (c.Y - b.Y) * t; z = b.Z + (c.Z - b.Z) * t;
                return;
            }

            // Callers skip triangles whose normal length is below 1e-12, so this sum is not zero
            // in the face region.
            double denom = 1.0 / (va + vb + vc);
            double v = vb * denom, w = vc * denom;
            x = a.X + abx * v + acx * w;
            y = a.Y + aby * v + acy * w;
            z = a.Z + abz * v + acz * w;
        }

        /// <summary>
        /// Sweeps the body along a walkable travel vector. The ground ahead decides how
        /// high a riser may be crossed; rays at several heights above that riser test for
        /// walls, and a hit only blocks the move if the body does not fit at the target.
        /// </summary>
        bool TrySweep(XYZ from, XYZ delta, IRayProbe probe, out XYZ result)
        {
            result = from;

            double dist = Math.Sqrt(delta.X * delta.X + delta.Y * delta.Y);
            if (dist < 1e-9) return false;

            XYZ dir = new XYZ(delta.X / dist, delta.Y / dist, 0.0);
            XYZ cand = new XYZ(from.X + delta.X, from.Y + delta.Y, from.Z);

            // Meno del vero raggio, in scivolamento di parete: un carrello che ancora ingombra
            // per metà corridoio deve poter passare, anche se e' radente.
            double reach = dist + (_squeeze ? Radius * 0.45 : Radius);

            // Quanto il percorso si permette di scavalcare dove si arriva viene misurato OGGI,
            // appena prima del salto e sul punto del salto: un pianerottolo a quota di pedata
            // e un camminamento scavato in conca a rampa non sono la stessa cosa, e la soglia
            // di una porta tra due piani una terza ancora.
            double lead = Math.Max(dist, MinLead) + AvatarUnits.M(0.08);
            double aheadX = from.X + dir.X * lead;
            double aheadY = from.Y + dir.Y * lead;
            double aheadZ;
            // If no ground is found ahead, the rise counts as zero: a gap does not block the
            // sweep, and falling is left to ApplyVertical.
            double aheadRise = probe.GroundHeight(aheadX, aheadY, from.Z,
                                                   StepUpStair + AvatarUnits.M(0.10), MaxFallProbe,
                                                   out aheadZ)
                                ? aheadZ - from.Z : 0.0;
            double rise = AllowedRise(aheadRise, aheadX, aheadY, aheadZ, dir, probe);

            // Refusing here lets the caller try TryStepUp and then the deflections.
            if (aheadRise > rise)
            {
                _diagRise = aheadRise; _diagAllowed = rise; _diagWhy = 1;
                return false;
            }

            // Rays start from the raised ground ahead when it is higher, never from lower ground.
            // A drop ahead does not lower them into the floor.
            double liftedBase = from.Z + (aheadRise > 0.0 ? aheadRise : 0.0);
            // Wall rays cast below rise + 0.06 would strike the face of the riser being climbed,
            // so low probe heights are lifted to floorZ. Only the first lifted height is cast.
            // With rise at StepUpStair, 0.58 + 0.06 = 0.64, so the 0.22 and 0.52 probes both
            // become 0.64 and the second is skipped.
            double floorZ = rise + AvatarUnits.M(0.060);
            bool blocked = false;
            for (int i = 0; i < ProbeHeights.Length && !blocked; i++)
            {
                double h = ProbeHeights[i] < floorZ ? floorZ : ProbeHeights[i];
                if (i > 0 && h == floorZ && ProbeHeights[i - 1] < floorZ) continue;

                XYZ origin = new XYZ(from.X, from.Y, liftedBase + h);

                double hit;
                if (probe.Raycast(origin, dir, reach, out hit)) blocked = true;
            }

            // A ray hit blocks only if the body would not fit at the target. A graze on a jamb, or
            // a hit beyond the body's reach at the target, lets the move through.
            if (blocked && !FitsAt(cand.X, cand.Y, liftedBase, rise))
            {
                _diagRise = aheadRise; _diagAllowed = rise; _diagWhy = 2;
                return false;
            }

            result = cand;
            // Recording the rise actually used lifts this frame's push-out band above the riser
            // just crossed.
            if (rise > _riseAllowed) _riseAllowed = rise;
            return true;
        }

        /// <summary>Una riga alla volta, ogni tanto: cosa impedisce davvero il passo.</summary>
        void ReportBlocked(double dt)
        {
            // At most one line per second of continuous blocking.
            _diagClock += dt;
            if (_diagClock < 1.0) return;
            _diagClock = 0.0;

            string why = _diagWhy == 1 ? "alzata fuori norma" : _diagWhy == 2 ? "corpo contro una parete"
                      : "causa non registrata";
            Log.Info(string.Format(
                "Walk bloccato: {0} | alzata {1:0.000} m, concessa {2:0.000} m | scavalcamento migliore {3:0.000} m"
                + " | scala {4}, memoria {5:0.0} s | gradini saliti {6} | quota {7:0.00} m",
                why, AvatarUnits.ToMeters(_diagRise), AvatarUnits.ToMeters(_diagAllowed),
                AvatarUnits.ToMeters(_diagStepUp), OnStairs ? "SI" : "no", _stepMemoryLeft,
                _stepUps, AvatarUnits.ToMeters(Position.Z)));
        }

        /// <summary>
        /// La pedata successiva è piu' bassa: potrebbe davvero essere una pedata — oppure è
        /// l'alzata cominciata da lontano, un gradino sopra l'altro, che già il riarmo registra
        /// a ognuno di loro. Il bordo non è certo che sia una pedata ancora chiusa da un'alzata
        /// successiva salendo: senza è un pianerottolo a quota, salendo si scala col permesso
        /// della scala, scendendo si è nel percorso sospeso verso l'interno senza vergogna.
        /// Un'alzata molto piu' alta è viceversa il dislivello del semplice Walk, da rifiutarsi.
        /// </summary>
        double AllowedRise(double rise, double leadX, double leadY, double aheadZ, XYZ dir, IRayProbe probe)
        {
            // Cases in order: anything up to StepUpNormal passes; in stair mode everything up to
            // StepUpStair passes; above StepUpStair gets StepUpNormal and is refused. Otherwise
            // the answer depends on the ground one TreadReach further on. A 0.35 step with another
            // riser behind it gets 0.58. With level ground behind it, it gets 0.40. A 0.45 ledge
            // with level ground behind it gets 0.40 and is refused.
            if (rise <= StepUpNormal) return StepUpNormal;
            if (_maxStepUp >= StepUpStair) return StepUpStair;
            if (rise > StepUpStair) return StepUpNormal;

            double nextX = leadX + dir.X * TreadReach;
            double nextY = leadY + dir.Y * TreadReach;
            double nextZ;
            // No ground beyond the step, or ground more than TreadDrop lower, means an isolated
            // ledge rather than a tread, so only the normal allowance applies.
            if (!probe.GroundHeight(nextX, nextY, aheadZ, StepUpStair + AvatarUnits.M(0.05),
                                    TreadDrop + AvatarUnits.M(0.30), out nextZ))
                return StepUpNormal;

            double drop = nextZ - aheadZ;
            return drop < -TreadDrop ? StepUpNormal
                 : drop >= NextRiserMin ? StepUpStair      // c'è l'alzata successiva
                 : StepUpPlatform;                         // soltanto pedata più bassa: porto la base
        }

        /// <summary>
        /// Come per uno scalino, ma si cerca un passo praticabile a quota diversa.
        /// Riuscito, marca la memoria di scalata: il beneficio non dipende da come il
        /// percorso e' cambiato di quota, ma dal fatto che il portamento lo stava facendo.
        /// </summary>
        bool TryStepUp(XYZ from, XYZ delta, IRayProbe probe, out XYZ result)
        {
            result = from;
            if (probe == null) return false;

            double dist = Math.Sqrt(delta.X * delta.X + delta.Y * delta.Y);
            if (dist < 1e-9) return false;

            double dirX = delta.X / dist, dirY = delta.Y / dist;
            double rise = _riseAllowed > _maxStepUp ? _riseAllowed : _maxStepUp;
            _diagStepUp = 0.0;

            for (int s = 0; s < StepReaches.Length; s++)
            {
                // The first reach is this frame's travel, never shorter than MinLead. The later
                // reaches are fixed, so a threshold that starts a little ahead can be mounted even
                // when the frame's travel is tiny.
                double reach = s == 0 ? (dist > MinLead ? dist : MinLead) : StepReaches[s];
                double px = from.X + dirX * reach;
                double py = from.Y + dirY * reach;

                double gz;
                if (!probe.GroundHeight(px, py, from.Z, StepUpStair + AvatarUnits.M(0.10), MaxStepDown, out gz))
                    continue;

                double r = gz - from.Z;
                // The first probe may find a surface above the allowance, such as a higher tread.
                // A second probe capped just above the allowance looks for a lower walkable
                // surface at the same point.
                if (r > rise && probe.GroundHeight(px, py, from.Z, rise + AvatarUnits.M(0.10), MaxStepDown, out gz))
                    r = gz - from.Z;
                if (r > _diagStepUp) _diagStepUp = r;
                // Rises of MinRise or less, and any drop, are left to the sweep and the ground
                // snap. Only a real climb within the allowance moves the body here.
                if (r <= MinRise || r > rise) continue;
                if (!FitsAt(px, py, gz, rise)) continue;

                result = new XYZ(px, py, gz);
                if (r > _riseAllowed) _riseAllowed = r;
                // Climbing alone refreshes the stair memory, so the next frames keep the stair
                // allowance even if the ground trend has not registered yet.
                _stepMemoryLeft = StepMemory;
                _stepUps++;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Verifica se il corpo, appoggiato a quota <paramref name="baseZ"/>, sta in (x, y)
        /// senza toccare pareti sopra l'alzata concessa.
        /// </summary>
        bool FitsAt(double x, double y, double baseZ, double allowed)
        {
            // Without triangle queries only the rays decide, so every spot fits.
            if (_triangles == null) return true;

            // The extra 0.002 makes the fit test slightly stricter than PushOut. A spot PushOut
            // has just settled against a wall is then not taken as free.
            double r = (_squeeze ? Radius * TurnSpeedPenalty : Radius) + AvatarUnits.M(0.002);
            double bottom = baseZ + allowed + r * 0.15;
            double top = baseZ + Height - AvatarUnits.M(0.16);
            if (top <= bottom) return true;

            XYZ center = new XYZ(x, y, (bottom + top) * 0.5);
            _triangles.CollectNear(center, r + AvatarUnits.M(0.10), _near);
            if (_near.Count == 0) return true;

            for (int t = 0; t < _near.Count; t++)
            {
                XYZ a, b, c;
                if (!_triangles.GetTriangle(_near[t], out a, out b, out c)) continue;

                double ux = b.X - a.X, uy = b.Y - a.Y, uz = b.Z - a.Z;
                double vx = c.X - a.X, vy = c.Y - a.Y, vz = c.Z - a.Z;
                double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz;
                double nz = ux * vy - uy * vx;
                double nlen = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                if (nlen < 1e-12 || Math.Abs(nz / nlen) > WallCosine) continue;

                for (int k = 0; k < CapsuleSamples; k++)
                {
                    double frac = k / (double)(CapsuleSamples - 1);
                    XYZ p = new XYZ(x, y, bottom + (top - bottom) * frac);

                    double qx, qy, qz;
                    ClosestOnTriangle(p, a, b, c, out qx, out qy, out qz);
                    double dx = p.X - qx, dy = p.Y - qy, dz = p.Z - qz;
                    if (dx * dx + dy * dy + dz * dz < r * r) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Da fermo, raccoglie per un certo numero di fotogrammi di quanto oscillano il
        /// pavimento e il corpo, e lo segnala se supera un decimo di millimetro.
        /// </summary>
        void WatchIdleGround(double groundZ)
        {
            if (Speed > AvatarUnits.M(0.01))
            {
                _idleSamples = 0;
                return;
            }

            if (_idleSamples == 0)
            {
                _idleGroundLo = _idleGroundHi = groundZ;
                _idleBodyLo = _idleBodyHi = Position.Z;
            }
            else
            {
                if (groundZ < _idleGroundLo) _idleGroundLo = groundZ;
                if (groundZ > _idleGroundHi) _idleGroundHi = groundZ;
                if (Position.Z < _idleBodyLo) _idleBodyLo = Position.Z;
                if (Position.Z > _idleBodyHi) _idleBodyHi = Position.Z;
            }

            _idleSamples++;
            // The jitter window is 120 grounded samples. Moving faster than 0.01 restarts it, so
            // only true standing still is measured.
            if (_idleSamples < 120) return;

            double groundMm = AvatarUnits.ToMeters(_idleGroundHi - _idleGroundLo) * 1000.0;
            double bodyMm = AvatarUnits.ToMeters(_idleBodyHi - _idleBodyLo) * 1000.0;
            if (groundMm > 0.1 || bodyMm > 0.1)
            {
                Log.Warn("Fermo: il pavimento si muove di " + groundMm.ToString("0.00")
                    + " mm e la quota del corpo di " + bodyMm.ToString("0.00")
                    + " mm in " + _idleSamples.ToString()
                    + " fotogrammi   corpo (" + AvatarUnits.ToMeters(Position.X).ToString("0.000")
                    + ", " + AvatarUnits.ToMeters(Position.Y).ToString("0.000") + ")");
            }
            _idleSamples = 0;
        }

        void ApplyVertical(double dt, IRayProbe probe)
        {
            if (probe == null)
            {
                IsGrounded = true;
                GroundZ = Position.Z;
                return;
            }

            double groundZ;
            int groundTri = -1;
            bool found;

            double reach = _riseAllowed > _maxStepUp ? _riseAllowed : _maxStepUp;
            if (_triangles != null)
                found = _triangles.GroundTriangle(Position.X, Position.Y, Position.Z,
                                                  reach, MaxFallProbe, out groundZ, out groundTri);
            else
                found = probe.GroundHeight(Position.X, Position.Y, Position.Z,
                                           reach, MaxFallProbe, out groundZ);

            // With no ground within MaxFallProbe the body keeps its height and is marked airborne
            // instead of falling without end.
            if (!found)
            {
                _verticalVelocity = 0.0;
                IsGrounded = false;
                GroundZ = Position.Z;
                return;
            }

            GroundZ = groundZ;
            WatchIdleGround(groundZ);
            TrackStairs(dt, groundZ, groundTri);

            // Snap only when the feet are no more than MaxStepDown above the ground and not moving
            // upward. Larger drops fall under gravity instead.
            if (Position.Z - groundZ <= MaxStepDown && _verticalVelocity <= 0.0)
            {
                double snap = AvatarUnits.Damp(Position.Z, groundZ, GroundSnapStiffness, dt);
                // Within 0.004 the snap is exact, so damping does not leave the feet creeping
                // toward the floor.
                if (Math.Abs(groundZ - Position.Z) < AvatarUnits.M(0.004)) snap = groundZ;

                // When the ground is above the feet after a step up, the body is lifted to at
                // least 0.03 below it, whatever the damping gives. Climbing is near instant, while
                // stepping down eases.
                double floor = groundZ - MaxGroundPenetration;
                if (snap < floor) snap = floor;

                Position = new XYZ(Position.X, Position.Y, snap);
                _verticalVelocity = 0.0;
                IsGrounded = true;
            }
            else
            {
                _verticalVelocity -= Gravity * dt;
                // Falling speed is capped at 12 in the units given.
                if (_verticalVelocity < -AvatarUnits.M(12.0)) _verticalVelocity = -AvatarUnits.M(12.0);

                double newZ = Position.Z + _verticalVelocity * dt;
                if (newZ <= groundZ)
                {
                    newZ = groundZ;
                    _verticalVelocity = 0.0;
                    IsGrounded = true;
                }
                else IsGrounded = false;

                Position = new XYZ(Position.X, Position.Y, newZ);
            }
        }

        /// <summary>
        /// Drops back onto the floor directly below, from wherever ghost mode left us.
        /// Free-fly ignores walls on purpose, so you can end up slightly inside
        /// geometry — this puts you back on a walkable surface instead of on top of one.
        /// </summary>
        public bool SettleAfterGhost(IRayProbe probe)
        {
            if (probe == null) return false;

            double groundZ;
            // Searches up to 0.6 above, to climb out of a slab the free camera sank into, and down
            // to 200 below.
            if (probe.GroundHeight(Position.X, Position.Y, Position.Z,
                                   AvatarUnits.M(0.6), AvatarUnits.M(200.0), out groundZ))
            {
                // Feet go 0.02 above the found ground, so the next ApplyVertical snaps down onto
                // it rather than starting inside it.
                Position = new XYZ(Position.X, Position.Y, groundZ + AvatarUnits.M(0.02));
                _verticalVelocity = 0.0;
                IsGrounded = true;
                return true;
            }
            return false;
        }

        // ---------- Moving the body itself ---------------------------------------

        /// <summary>
        /// Puts the body down at an exact world point. No sweep, no push-out: the point
        /// is explicit and the player has asked for it, so there is nothing to negotiate
        /// and the feet are not walked up onto a roof on the way.
        /// </summary>
        public void Teleport(XYZ position)
        {
            if (!AvatarUnits.IsFinite(position)) return;
            // Grounded state, stair tracking and GroundZ are left alone; the next Update's
            // ApplyVertical settles them.
            Position = position;
            _verticalVelocity = 0.0;
            Speed = 0.0;
        }

        /// <summary>Puts the body down at an exact point, facing an explicit heading.</summary>
        public void Teleport(XYZ position, double heading)
        {
            Teleport(position);
            if (!double.IsNaN(heading) && !double.IsInfinity(heading))
                Heading = AvatarUnits.WrapPi(heading);
        }

        /// <summary>
        /// Overrides only the height. X, Y and the heading are left exactly as they were.
        /// </summary>
        public void SetHeight(double z)
        {
            if (double.IsNaN(z) || double.IsInfinity(z)) return;
            Position = new XYZ(Position.X, Position.Y, z);
            // GroundZ follows the override until the next ground probe replaces it.
            GroundZ = z;
            _verticalVelocity = 0.0;
        }
    }
}
