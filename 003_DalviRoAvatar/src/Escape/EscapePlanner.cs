/*
 * Turns an escape route's first and last points into a walkable plan by running a grid search over
 * the collider while every door is treated as passable. The search is retried in stronger modes:
 * first plain, then without the tight-cell memory, then allowing steps through blocked cells. The
 * two retries are skipped once a search hits its limit. Whatever the outcome, elements standing
 * where the body was pinched, and where each blocked stretch begins, are added to the blockers
 * list under a joined label. A failed search becomes a user-facing error, and a success becomes an
 * EscapePlan of lifted points, each flagged blocked or not.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.Revit.DB;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Review;
using DalviRo.Avatar.Scene;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.Escape
{
    internal static class EscapePlanner
    {
        /// <summary>
        /// Caps how many separate blocked stretches are sampled for the crossing log, so stretches
        /// after the sixth are ignored.
        /// </summary>
        private const int CrossLooks = 6;

        /// <summary>
        /// Returns false with error set on every failure, and plan is non-null only on true. The
        /// blockers and blockerLabel outputs can be filled even when planning fails, since they
        /// describe what stopped the walk. Only the route's first and last points reach the search.
        /// </summary>
        public static bool Plan(EscapeRoute route, MeshCollider collider, Core.DoorController doors,
            out EscapePlan plan, out string error, out List<long[]> blockers, out string blockerLabel)
        {
            plan = null;
            error = null;
            blockers = null;
            blockerLabel = null;
            if (route == null) { error = "Select an escape route first."; return false; }
            if (collider == null) { error = "The 3D environment is not available."; return false; }
            if (route.Points.Count < 2) { error = "An escape route needs at least two points."; return false; }

            var start = route.Points[0];
            var end = route.Points[route.Points.Count - 1];

            ColliderNavProbe probe = new ColliderNavProbe(collider, doors);

            NavOptions opt = ColliderNavProbe.Options();
            NavResult r;
            var s = new NavPoint(start.X, start.Y, start.Z);
            var d = new NavPoint(end.X, end.Y, end.Z);

            // an escape route may run through doors as well as past them
            if (doors != null) doors.SetAllPassable(true);
            // The finally block puts the doors back to impassable even if a search throws, so the
            // controller never leaves planning in the passable state.
            try
            {
                r = NavGrid.Find(probe, opt, s, d);
                Report("a piedi", r);

                // Blockers come from this first attempt only; the later attempts reuse the same
                // probe but do not refill the list.
                if (!r.Found)
                {
                    // a walk that found nothing - say what stopped it
                    blockers = probe.TopBlockerList(5);
                    blockerLabel = "chi ha chiuso la strada";
                    string named = probe.TopBlockers(5);
                    if (named.Length > 0)
                        Log.Info("Escape planner: il corpo e' stato fermato soprattutto da " + named);
                }

                // Retries happen only when the search ended without hitting its limit; a timed-out
                // search goes straight to the error mapping.
                if (!r.Found && !r.HitLimit)
                {
                    // try again without the memory of tight cells
                    opt.SkipTightMemo = true;
                    // Uses the same probe, start and goal, so the memo flag is the only difference
                    // from the first attempt.
                    NavResult plain = NavGrid.Find(probe, opt, s, d);
                    Report("a piedi, senza memoria", plain);
                    if (plain.Found)
                    {
                        Log.Warn("Escape planner: la strada c'era - la memoria delle celle strette l'aveva nascosta. Vedi NavOptions.SkipTightMemo.");
                        r = plain;
                    }
                    // Restored so the blocked-cell attempt below runs with the memo switched back
                    // on.
                    opt.SkipTightMemo = false;
                }

                // Reached only when both earlier attempts failed cleanly. A route found here may
                // contain Blocked points, which are totalled in BlockedSteps and BlockedFeet.
                if (!r.Found && !r.HitLimit)
                {
                    // no feet route at all - allow stepping through blocked cells,
                    // with a heavier heuristic weight so the search settles quickly
                    opt.AllowBlocked = true;
                    // AllowBlocked stays set after this, and the error mapping below relies on it
                    // to tell a timeout in this last attempt from a timeout in the first.
                    opt.HeuristicWeight = 1.6;
                    r = NavGrid.Find(probe, opt, s, d);
                    Report("attraversando", r);
                }
            }
            finally
            {
                // Runs whether or not a route was found.
                if (doors != null) doors.SetAllPassable(false);
            }

            // where the body was pinched, whether or not a route was found
            Spot(probe, r.NarrowAt, PinchReach, "resta stretto quanto il corpo", ref blockers, ref blockerLabel);

            // Samples one point per run of consecutive blocked points: the midpoint of the step
            // that enters the run.
            if (r.Found && r.BlockedSteps > 0)
            {
                // where it was forced to go through
                List<NavPoint> cells = new List<NavPoint>();
                // Records whether the previous point was blocked. For example, flags F,T,T,F,T,F
                // give two samples, one between points 0 and 1 and one between points 3 and 4.
                bool inside = false;
                // Starts at 1 because each sample needs the point before it, and stops once
                // CrossLooks samples are gathered.
                for (int i = 1; i < r.Points.Count && cells.Count < CrossLooks; i++)
                {
                    if (!r.Points[i].Blocked) { inside = false; continue; }
                    if (inside) continue;
                    inside = true;
                    NavPoint a = r.Points[i - 1], b = r.Points[i];
                    cells.Add(new NavPoint((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5, (a.Z + b.Z) * 0.5));
                }
                Spot(probe, cells, PinchReach, "si e' dovuto attraversare (barriere distinte)",
                    ref blockers, ref blockerLabel);
            }

            // The first matching condition wins. Floor problems come first, then a timeout in
            // blocked mode, then a plain timeout. A path of at most one point counts as a start
            // off the floor, and anything else gets the generic message.
            if (!r.Found)
            {
                error = r.Problem == "start not on a floor"
                    ? "The starting point is not standing on a floor. Check that the start room is inside the model."
                    : r.Problem == "goal not on a floor"
                    ? "The destination point is not standing on a floor. Check that the destination room is inside the model."
                    : r.HitLimit && opt.AllowBlocked
                    ? "There is no walkable way from A to B, and working out a route through the obstacles took longer " +
                      "than the time allowed. A and B are probably in two parts of the model that nothing connects - " +
                      "check that the stairs between them were loaded."
                    : r.HitLimit
                    ? "The search ran out of time before reaching B.\n\n" +
                      "On a large model this usually means the part of the building between A and B was never loaded: " +
                      "the scene stops at a size ceiling, so a long route can run past the edge of the geometry that " +
                      "exists.\n\n" +
                      "Pick a start and a destination closer together, or run the simulation on a smaller part of the " +
                      "model. The log line that starts with \"SceneBuilder\" says whether the scene was cut short."
                    : r.Points.Count <= 1
                    ? "The starting point is not standing on a floor. Check that the start room is inside the model."
                    : "No walkable way was found from A to B. There may be no stair or door connecting them, or the " +
                      "part of the model that connects them was not loaded.";
                return false;
            }

            // A found path with a single point gives nothing to walk, so it is reported as too
            // close.
            if (r.Points.Count < 2)
            {
                error = "A and B are too close together to walk between.";
                return false;
            }

            plan = new EscapePlan { BlockedSteps = r.BlockedSteps, BlockedFeet = r.BlockedFeet };
            foreach (var p in r.Points)
            {
                // Each point is raised by FloorClearance on Z, and Blocked is filled in step so it
                // stays index-aligned with Points.
                plan.Points.Add(new Vec3(p.X, p.Y, p.Z + FloorClearance));
                plan.Blocked.Add(p.Blocked);
            }
            return true;
        }

        /// <summary>Logs the given points and collects the elements that stand around them.</summary>
        private static void Spot(ColliderNavProbe probe, List<NavPoint> points, double reach, string what,
            ref List<long[]> into, ref string label)
        {
            // With no points there is nothing to log or collect, and the label is left untouched.
            if (points == null || points.Count == 0) return;
            // Keyed by element id, so an element found near several points is added only once.
            Dictionary<long, long> nearby = new Dictionary<long, long>();
            StringBuilder places = new StringBuilder();
            foreach (var cell in points)
            {
                if (places.Length > 0) places.Append("  ");
                places.Append("(").Append(AvatarUnits.ToMeters(cell.X).ToString("0.0"))
                    .Append(", ").Append(AvatarUnits.ToMeters(cell.Y).ToString("0.0"))
                    .Append(", ").Append(AvatarUnits.ToMeters(cell.Z).ToString("0.0")).Append(")");
                // Every point adds what stands within reach of it into the same dictionary.
                probe.Around3(cell.X, cell.Y, cell.Z, reach, nearby);
            }
            Log.Info("Escape planner: " + what + " in " + points.Count + " punti, a   " + places);
            // When no element stands near any point, the location line is still logged but no
            // blockers or label text are added.
            if (nearby.Count == 0) return;

            if (into == null) into = new List<long[]>();
            // The first call sets the label and later calls append to it, so the label names every
            // source in the order found.
            label = label == null ? what : label + ", e che cosa " + what;
            foreach (var w in nearby)
                into.Add(new long[] { w.Key, w.Value, 0 });
        }

        /// <summary>
        /// One line per planning attempt, saying how far it got whether or not it found a route.
        /// </summary>
        private static void Report(string attempt, NavResult r)
        {
            // The nodes-per-second rate is shown only when Seconds exceeds 0.01, which keeps a
            // near-zero time out of the division. The slide, widen, narrow and limit parts appear
            // only when they apply.
            Log.Info("Escape planner [" + attempt + "]: " + (r.Found ? "percorso trovato" : "NESSUN percorso") +
                     " - " + r.Points.Count + " punti, " + AvatarUnits.ToMeters(r.LengthFeet).ToString("0.0") + " m, " +
                     r.StairSteps + " su scale, " + r.BlockedSteps + " tratti attraversati (" +
                     AvatarUnits.ToMeters(r.BlockedFeet).ToString("0.0") + " m), " + r.NodesExpanded +
                     " nodi in " + r.Seconds.ToString("0.00") + " s" +
                     (r.Seconds > 0.01 ? " (" + (r.NodesExpanded / r.Seconds).ToString("N0") + " nodi/s)" : "") +
                     " | regione " + AvatarUnits.ToMeters(r.SpanX).ToString("0") +
                     "x" + AvatarUnits.ToMeters(r.SpanY).ToString("0") + "x" + AvatarUnits.ToMeters(r.SpanZ).ToString("0") + " m" +
                     (r.Slid > 0 ? " | " + r.Slid + " spostati di lato" : "") +
                     (r.Widened > 0 ? " | " + r.Widened + " allargati" : "") +
                     (r.Narrow > 0 ? " | " + r.Narrow + " STRETTI quanto il corpo" : "") +
                     " | scartati: " + r.NoGround + " senza pavimento, " + r.TooSteep + " troppo ripidi, " +
                     r.TooTight + " troppo stretti, " + r.Obstructed + " ostruiti" +
                     (r.HitLimit ? " [tetto raggiunto]" : "") +
                     (r.Problem.Length > 0 ? " (" + r.Problem + ")" : ""));
        }

        // the plan is lifted a little above the floor surface
        private static readonly double FloorClearance = AvatarUnits.M(0.02);
        // how far round a point to look for what stands there
        private static readonly double PinchReach = AvatarUnits.M(0.5);
    }
}
