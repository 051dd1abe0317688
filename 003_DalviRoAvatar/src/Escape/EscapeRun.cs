using System;
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.Revit.DB;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.Escape
{
    /// <summary>
    /// One simulation in progress: the route, the pilot walking it, and the clashes found on the way.
    /// </summary>
    internal sealed class EscapeRun
    {
        private readonly Stopwatch _watch = new Stopwatch();
        private readonly string _modelName;
        private bool _ghostBefore;          // what the user had, restored when the run ends
        private bool _ghostSaved;           // the ghost flag was switched while the run was on
        private double _duration;           // measured when the run ends - see Elapsed
        private string _startedAt = "";     // when the watch started, for the saved result
        private bool _released;              // the run has been released once
        private int _crossings;             // steps the plan had to cross through
        private double _crossedFeet;
        private readonly Dictionary<long, int> _wall = new Dictionary<long, int>();   // what it has walked into, and how often
        private readonly Dictionary<long, long> _wallLink = new Dictionary<long, long>(); // the link the mesh reports for that element
        private readonly HashSet<long> _said = new HashSet<long>();                   // named once, not every tick it stays there

        /// <summary>
        /// Finish raises this after Result is built and the engine is released.
        /// </summary>
        public Action<EscapeRun> Ended;

        public EscapeRoute Route { get; private set; }
        public EscapePilot Pilot { get; private set; }
        public ClashDetector Detector { get; private set; }
        public EscapeStatus Status { get; private set; }
        public string Error { get; private set; }
        public bool Observer { get; private set; }
        public List<long[]> Blockers { get; private set; }       // walks that found nothing, and what stood in the way
        public string BlockersLabel { get; private set; }
        public EscapeSimulation Result { get; private set; }

        public EscapeRun(EscapeRoute route, string modelName)
        {
            Route = route;
            _modelName = modelName ?? "";
            Status = EscapeStatus.Idle;
        }

        /// <summary>Seconds since the run started. Frozen once the run ends.</summary>
        public double Elapsed => Status == EscapeStatus.Running ? _watch.Elapsed.TotalSeconds : _duration;
        public double ProgressFeet => Pilot != null ? Pilot.Progress : 0;
        public double TotalFeet => Pilot != null ? Pilot.Total : (Route != null ? Route.LengthFeet : 0);
        public int ClashCount => Detector != null ? Detector.LiveCount : 0;
        public bool IsRunning => Status == EscapeStatus.Running;

        public bool Begin(Walk3DEngine engine, out string error)
        {
            error = null;
            // Preparing is set first, and every Fail below moves the status to Failed.
            Status = EscapeStatus.Preparing;
            if (Route == null) return Fail("Select an escape route first.", out error);
            if (!Route.IsValid) return Fail(Route.Problem, out error);
            if (engine == null || engine.Collider == null) return Fail("The 3D environment is not available.", out error);

            try
            {
                var points = Route.Points;
                // This stays null for a hand-drawn route.
                List<bool> steps = null;
                if (Route.Auto)
                {
                    // points inside a wall, under a stair or off the model are no use as a route
                    string why;
                    EscapePlan plan;
                    List<long[]> blockers;
                    string blockersLabel;
                    bool planned = EscapePlanner.Plan(Route, engine.Collider, engine.Doors, out plan,
                            out why, out blockers, out blockersLabel);
                    // Blockers are kept even when planning fails, so a failed plan still reports
                    // what stood in the way.
                    Blockers = blockers;
                    BlockersLabel = blockersLabel;
                    if (!planned)
                        return Fail(why, out error);
                    points = plan.Points;
                    steps = plan.Blocked;
                    _crossings = plan.BlockedSteps;
                    _crossedFeet = plan.BlockedFeet;
                }
                Pilot = new EscapePilot(points, steps, engine.Collider, Route.Auto);
                Detector = new ClashDetector(engine.Collider);

                XYZ startAt = Pilot.StartPosition;
                // This is checked before the engine is touched, so a bad start leaves avatar,
                // camera and ghost as they were.
                if (!AvatarUnits.IsFinite(startAt)) return Fail("This route has invalid coordinates.", out error);

                engine.CancelFlight();
                engine.Avatar.Teleport(startAt, Pilot.StartHeading);
                engine.Camera.SnapBehind(engine.Avatar.Position, engine.Avatar.Heading);

                Observer = AvatarSettings.EscapeObserver;
                if (Observer)
                {
                    // A setting of 1 gives camera mode 2, and any other value gives 1.
                    int mode = AvatarSettings.EscapeObserverMode == 1 ? 2 : 1;
                    engine.Camera.BeginObserver(mode, Pilot.RouteCentre, Pilot.RouteRadius);
                    Log.Info("Escape: camera osservatore " + (mode == 2 ? "panoramica" : "che segue") +
                             ", percorso di raggio " + AvatarUnits.ToMeters(Pilot.RouteRadius).ToString("0.0") + " m");
                }

                // A hand-drawn route mostly cuts through walls, so it is walked - and shown - as a ghost.
                // An auto route stays on the floor unless the pilot has to cross something, and then
                // rides the ghost.
                _ghostBefore = engine.Ghost;
                // Release restores ghost only once it has been captured here, so a run that fails
                // earlier leaves ghost untouched.
                _ghostSaved = true;
                // Hand-drawn routes start as ghost and auto routes start on the floor.
                engine.Ghost = !Route.Auto;

                engine.Driver = Pilot;
                _watch.Restart();
                _startedAt = EscapeSimulation.UtcNow();
                // Running is set last, so Step does nothing until driver, camera and watch are all
                // in place.
                Status = EscapeStatus.Running;
                Log.Info("Escape simulation avviata: route " + Route.Id + (Route.Auto ? " [calcolata, a terra]" : " [disegnata, ghost]") + " (" +
                         AvatarUnits.ToMeters(Pilot.Total).ToString("0.0") + " m, " + points.Count +
                         " punti" + (_crossings > 0 ? ", " + _crossings + " tratti attraversati per " +
                                     AvatarUnits.ToMeters(_crossedFeet).ToString("0.0") + " m" : "") +
                         "), " + (Pilot.WalkPace ? "a passo d'uomo" : "di corsa") + ", nominale " +
                         AvatarUnits.ToMeters(Pilot.NominalSpeed).ToString("0.00") + " m/s");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("EscapeRun.Begin", ex);
                return Fail(ex.Message, out error);
            }
        }

        private bool Fail(string message, out string error)
        {
            // A null or empty message is replaced by a generic one.
            error = string.IsNullOrEmpty(message) ? "The simulation could not be prepared." : message;
            Error = error;
            Status = EscapeStatus.Failed;
            return false;
        }

        /// <summary>Advances the run while it is active.</summary>
        public void Step(Walk3DEngine engine)
        {
            if (Status != EscapeStatus.Running || engine == null) return;
            try
            {
                double t = _watch.Elapsed.TotalSeconds;

                // Ghost follows the pilot only on an auto route, and the avatar is settled on the
                // collider when ghost goes off. This runs before the door step, which acts only
                // when ghost is off.
                if (Route.Auto && engine.Ghost != Pilot.NeedsGhost)
                {
                    engine.Ghost = Pilot.NeedsGhost;
                    if (!Pilot.NeedsGhost) engine.Avatar.SettleAfterGhost(engine.Collider);
                    Log.Info("Escape: ghost " + (Pilot.NeedsGhost ? "ON" : "OFF") + " a " +
                             AvatarUnits.ToMeters(Pilot.Progress).ToString("0.0") + " m");
                }
                if (Route.Auto && !engine.Ghost && Pilot.WantsDoor)
                {
                    // open the nearest door if it lies on the path ahead, then the one close to the
                    // body, which may already be turned a little way open
                    XYZ gap = engine.Doors.NearestCenter;
                    // When no nearest centre is known, the open call is made without the path
                    // check.
                    if (gap == null || Pilot.NearPath(gap, DoorLookAhead, DoorCorridor))
                        engine.Doors.OpenNearest(engine.Avatar.Position);

                    XYZ here = engine.Doors.NearCenter(engine.Avatar.Position, StuckDoorReach);
                    if (here != null && Pilot.NearPath(here, DoorLookAhead, DoorCorridor))
                    {
                        long opened = engine.Doors.OpenNear(engine.Avatar.Position, StuckDoorReach);
                        if (opened != 0)
                            Log.Info("Escape: porta " + opened + " aperta da ferma, a " +
                                     AvatarUnits.ToMeters(Pilot.Progress).ToString("0.0") + " m");
                    }
                }
                if (!engine.Ghost && Pilot.Stalled) ProbeWhatBlocks(engine);

                // Clashes stop being sampled once the pilot has arrived.
                if (!Pilot.Arrived) Detector.Step(t, engine.Avatar.Position);

                // Failure is checked before arrival, so a pilot that reports both ends the run as
                // Failed. _duration is set before Finish because Elapsed reads it once the status
                // leaves Running.
                if (Pilot.Failed)
                {
                    _duration = t;
                    Finish(engine, EscapeStatus.Failed, Pilot.FailureReason);
                    return;
                }
                if (Pilot.Arrived)
                {
                    _duration = t;
                    Finish(engine, EscapeStatus.Completed, null);
                }
            }
            catch (Exception ex)
            {
                Log.Error("EscapeRun.Step", ex);
                Finish(engine, EscapeStatus.Failed, ex.Message);
            }
        }

        public void Cancel(Walk3DEngine engine)
        {
            // A run that is not running has no result to build, so the engine is only released.
            if (Status != EscapeStatus.Running) { Release(engine); return; }
            _duration = _watch.Elapsed.TotalSeconds;
            Finish(engine, EscapeStatus.Cancelled, null);
        }

        private void Finish(Walk3DEngine engine, EscapeStatus status, string error)
        {
            _watch.Stop();
            // Status and Error are set before Release and Ended, so a handler sees the final
            // state.
            Status = status;
            Error = error;

            var clashes = Detector != null ? Detector.Finish() : new List<EscapeClashEvent>();
            // An auto route is measured by the pilot's own total. A completed run counts the full
            // length, and any other run counts only the progress made.
            double route = Route.Auto && Pilot != null ? Pilot.Total : Route.LengthFeet;
            double done = status == EscapeStatus.Completed ? route :
                             (Pilot != null ? Pilot.Progress : 0);

            Result = new EscapeSimulation
            {
                RouteId = Route != null ? Route.Id : "",
                RouteName = Route != null ? Route.Name : "",
                LevelName = Route != null ? Route.LevelName : "",
                ModelName = _modelName,
                StartedAt = _startedAt,
                DurationSeconds = _duration,
                DistanceFeet = done,
                NominalSpeedFeetPerSecond = Pilot != null ? Pilot.NominalSpeed : AvatarController.RunSpeedFeetPerSecond,
                MovementMode = Pilot != null && Pilot.WalkPace ? "WALK" : "RUN",
                Status = status,
                Clashes = clashes
            };

            Log.Info("Escape simulation " + status + ": " +
                     Result.DistanceMeters.ToString("0.0") + " m in " + _duration.ToString("0.00") + " s, media " +
                     Result.AverageSpeedMetersPerSecond.ToString("0.00") + " m/s, " +
                     Result.UniqueClashCount + " elementi / " + Result.ClashEventCount + " eventi" +
                     (Pilot != null && Pilot.Recoveries > 0
                         ? " | " + Pilot.Recoveries + " rientri sul percorso, scostamento massimo " +
                           AvatarUnits.ToMeters(Pilot.WorstStray).ToString("0.0") + " m" : "") +
                     (Pilot != null && Pilot.ShortByFeet > 0
                         ? " | ARRIVO CORTO: fermo a " +
                           AvatarUnits.ToMeters(Pilot.ShortByFeet).ToString("0.0") + " m dalla meta'" : ""));
            Release(engine);

            // The handler is read once into a local and then invoked. An exception from it is
            // logged and does not stop Finish.
            var ended = Ended;
            if (ended != null)
            {
                try { ended(this); }
                catch (Exception ex) { Log.Warn("EscapeRun.Ended: " + ex.Message); }
            }
        }

        /// <summary>
        /// Only runs when the pilot has stopped - asks what stands where he wants to go, and names it in
        /// the log. Sampled at several heights and a fan of headings, because what stops him is sometimes
        /// below his knees and sometimes not straight in front of him.
        /// </summary>
        private void ProbeWhatBlocks(Walk3DEngine engine)
        {
            // A failing probe must not end the run, so every exception here is dropped.
            try
            {
                if (engine.Collider == null) return;
                XYZ at = engine.Avatar.Position;
                // The avatar heading is used when there is no pilot.
                double want = Pilot != null ? Pilot.Steer : engine.Avatar.Heading;
                double s = Math.Sin(want), c = Math.Cos(want);
                for (int f = 0; f < ProbeFan.Length; f++)
                {
                    // forwards first, then either side
                    double a = Math.Cos(ProbeFan[f]), b = Math.Sin(ProbeFan[f]);
                    // This is (sin, cos) of want plus the fan angle, by the angle-sum formulas.
                    // With want 0, facing +Y, the 35 degree entry (0.6109 rad) gives about (0.574,
                    // 0.819, 0), and the negative entry mirrors X.
                    XYZ dir = new XYZ(s * a + c * b, c * a - s * b, 0);   // heading faces (sin, cos)
                    for (int h = 0; h < ProbeHeights.Length; h++)
                    {
                        XYZ origin = new XYZ(at.X, at.Y, at.Z + ProbeHeights[h]);
                        double dist; long id, link;
                        if (!engine.Collider.Raycast(origin, dir, ProbeReach, out dist, out id, out link)) continue;
                        // Hits without a positive id are skipped.
                        if (id <= 0) continue;
                        // on an auto route, a door of the model itself that stands in the way is opened
                        // rather than named
                        int seen;
                        // Only elements with link 0 are tried as doors. One that opens is neither
                        // counted nor named.
                        if (Route.Auto && link == 0 && engine.Doors != null && engine.Doors.OpenById(id, at))
                        {
                            Log.Info("Escape: porta " + id + " aperta perche' sbarrava, a " +
                                     AvatarUnits.ToMeters(Pilot.Progress).ToString("0.0") + " m");
                            continue;
                        }

                        // A hit is counted every time a ray strikes the element, and its link is
                        // kept from the first hit only.
                        _wall.TryGetValue(id, out seen);
                        _wall[id] = seen + 1;
                        if (seen == 0) _wallLink[id] = link;
                        // named in the log the first time only
                        if (_said.Contains(id)) continue;
                        _said.Add(id);
                        Log.Warn("Escape: fermo a " + AvatarUnits.ToMeters(Pilot.Progress).ToString("0.0") +
                            " m contro id " + id +
                            "   a " + AvatarUnits.ToMeters(ProbeHeights[h]).ToString("0.00") + " m di altezza, " +
                            ProbeSide[f] + ", a " + AvatarUnits.ToMeters(dist).ToString("0.00") +
                            " m   corpo (" + AvatarUnits.ToMeters(at.X).ToString("0.0") + ", " +
                            AvatarUnits.ToMeters(at.Y).ToString("0.0") + ", " +
                            AvatarUnits.ToMeters(at.Z).ToString("0.0") + ")");
                    }
                }
            }
            catch { /* a probe, not a result */ }
        }

        /// <summary>
        /// The walls she came to rest against, most often first, each with the link its mesh reports
        /// and how often she stopped there.
        /// </summary>
        public List<long[]> StuckBlockers()
        {
            var list = new List<long[]>();
            if (_wall.Count == 0) return list;
            var keys = new List<long>(_wall.Keys);
            // Elements are sorted most-hit first. List.Sort is not stable, so ties come in no
            // fixed order. At most six are returned, each as {id, link, count}.
            keys.Sort((a, b) => _wall[b].CompareTo(_wall[a]));
            for (int i = 0; i < keys.Count && list.Count < 6; i++)
            {
                long id = keys[i];
                long link;
                _wallLink.TryGetValue(id, out link);
                list.Add(new[] { id, link, (long)_wall[id] });
            }
            return list;
        }

        private void Release(Walk3DEngine engine)
        {
            // This runs at most once per run, since Finish and Cancel can both reach it.
            if (engine == null || _released) return;
            _released = true;
            try
            {
                // The driver is cleared only if it is still this pilot, so one set elsewhere
                // stays.
                if (ReferenceEquals(engine.Driver, Pilot)) engine.Driver = null;
                if (Pilot != null) Pilot.Abort();
                if (Observer)
                {
                    Observer = false;
                    engine.Camera.EndObserver(engine.Avatar.Position, engine.Avatar.Heading);
                }
                // Ghost is turned off only if it was off before the run, and a user who had it on
                // keeps it. The avatar is settled before ghost goes off.
                if (_ghostSaved && !_ghostBefore)
                {
                    engine.Avatar.SettleAfterGhost(engine.Collider);
                    engine.Ghost = false;
                }
            }
            catch (Exception ex) { Log.Warn("EscapeRun.Release: " + ex.Message); }
        }

        // How far ahead, and how far off the path, to look for a door to swing open.
        private static readonly double DoorLookAhead = AvatarUnits.M(3.0);
        private static readonly double DoorCorridor  = AvatarUnits.M(1.5);
        // the door near the body, which may already be turned open
        private static readonly double StuckDoorReach = AvatarUnits.M(3.0);
        // probe heights from the ankle to the head, all inside the body
        private static readonly double[] ProbeHeights = { AvatarUnits.M(0.10), AvatarUnits.M(0.30),
                                                          AvatarUnits.M(0.95), AvatarUnits.M(1.45), AvatarUnits.M(1.75) };
        // ahead, then 35 degrees either side
        private static readonly double[] ProbeFan = { 0, 0.6108652381980153, -0.6108652381980153 };
        /// <summary>
        /// This is indexed alongside ProbeFan, so the two arrays must keep the same length and
        /// order.
        /// </summary>
        private static readonly string[] ProbeSide = { "davanti", "a destra", "a sinistra" };
        /// <summary>
        /// Rays reach 1.2 m from the body.
        /// </summary>
        private static readonly double ProbeReach = AvatarUnits.M(1.2);
    }
}
