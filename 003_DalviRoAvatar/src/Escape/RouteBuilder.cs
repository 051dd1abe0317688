/*
 * Turns a Revit user's input into an EscapeRoute polyline in one of three ways: selected model or
 * detail lines, points clicked one at a time in a floor plan, or a straight line between two
 * chosen rooms. Each entry point gathers XYZ points in its own way, and all three hand them to
 * Build. Build raises them to a floor height, simplifies them and labels both ends from the rooms
 * or spaces found there. For selected lines, Chain first tessellates every curve and joins the
 * pieces end to end into one ordered list. Failures return null and give a user-facing message
 * through the error out parameter.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Review;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.Escape
{
    internal static class RouteBuilder
    {
        public static EscapeRoute FromSelection(UIDocument uidoc, out string error)
        {
            error = null;
            if (uidoc == null || uidoc.Document == null) { error = "No active document."; return null; }
            Document doc = uidoc.Document;

            ICollection<ElementId> ids;
            try { ids = uidoc.Selection.GetElementIds(); }
            catch (Exception ex) { error = ex.Message; return null; }
            // Selection failure and empty selection both end here with a message, before any
            // geometry is read.
            if (ids == null || ids.Count == 0)
            {
                error = "Select the lines that make up the route first.";
                return null;
            }

            List<Curve> curves = new List<Curve>();
            foreach (ElementId id in ids)
            {
                // Any element that cannot be read is skipped, not treated as an error, so one bad
                // id does not abort the whole route.
                Element e = null;
                try { e = doc.GetElement(id); } catch { }
                CurveElement ce = e as CurveElement;
                if (ce == null) continue;                      // walls, text, anything that is not geometry being drawn
                Curve c = null;
                try { c = ce.GeometryCurve; } catch { }
                if (c == null || c.Length <= 1e-6) continue;   // a zero length line is a click, not a wall
                curves.Add(c);
            }
            if (curves.Count == 0)
            {
                error = "The selection holds no model or detail lines. Draw the route with the Line tool, select it, and try again.";
                return null;
            }

            // Chain sets error itself when it returns null, so the message is simply passed on.
            List<XYZ> ordered = Chain(curves, out error);
            if (ordered == null) return null;

            return Build(doc, ActiveLevel(uidoc), ordered, out error);
        }

        public static EscapeRoute Pick(UIDocument uidoc, out string error)
        {
            error = null;
            if (uidoc == null || uidoc.Document == null) { error = "No active document."; return null; }
            Document doc = uidoc.Document;

            View view = null;
            try { view = uidoc.ActiveView; } catch { }
            // PickPoint works on the active view's work plane, and ActiveLevel later takes the
            // plan's level, so only plan views are accepted.
            if (!(view is ViewPlan)) { error = "Open a floor plan first: points are picked on its work plane."; return null; }

            List<XYZ> points = new List<XYZ>();
            try
            {
                while (true)
                {
                    // The prompt depends on how many points exist so far: the start, then a second
                    // point, then later corners, where Esc finishes.
                    string prompt = points.Count == 0
                        ? "Click the start of the escape route"
                        : points.Count == 1
                            ? "Click the next corner   -   Esc ends the route"
                            : "Click the next corner, or Esc to finish at the exit";
                    XYZ p = uidoc.Selection.PickPoint(ObjectSnapTypes.Endpoints | ObjectSnapTypes.Midpoints | ObjectSnapTypes.Nearest | ObjectSnapTypes.Intersections, prompt);
                    if (p == null) break;
                    points.Add(p);
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            catch (Exception ex)
            {
                Log.Warn("RouteBuilder.Pick: " + ex.Message);
                error = ex.Message;
                return null;
            }

            if (points.Count < 2) { error = "An escape route needs at least two points."; return null; }
            return Build(doc, ActiveLevel(uidoc), points, out error);
        }

        public static EscapeRoute FromTwoPoints(Document doc, RoomTarget from, RoomTarget to, out string error)
        {
            error = null;
            if (doc == null) { error = "No active document."; return null; }
            if (from == null || from.Point == null || to == null || to.Point == null)
            {
                error = "Choose both a start room and a destination room.";
                return null;
            }
            if (from.Id == to.Id) { error = "The start and the destination are the same room."; return null; }

            List<XYZ> points = new List<XYZ> { from.Point, to.Point };
            // A null level makes Build keep each point's own Z, so the heights come from the room
            // points themselves.
            EscapeRoute route = Build(doc, null, points, out error);
            if (route == null) return null;

            // Build has already labelled the ends from whatever room lies at each point, and these
            // lines replace those labels with the chosen rooms' own number and name.
            route.Auto = true;
            route.LevelName = from.LevelName ?? "";
            route.StartLabel = Label(from);
            route.ExitLabel = Label(to);
            Log.Info("Route " + route.Id + " da A a B: " + route.StartLabel + " -> " + route.ExitLabel
                + ", in linea d'aria " + route.LengthMeters.ToString("0.0") + " m");
            return route;
        }

        /// <summary>
        /// Gives "number - name" when both are present, else whichever one is present, else a fixed
        /// fallback, so the result is never empty.
        /// </summary>
        private static string Label(RoomTarget room)
        {
            string number = room.Number ?? "";
            string name = room.Name ?? "";
            if (number.Length > 0 && name.Length > 0) return number + " - " + name;
            if (number.Length > 0) return number;
            if (name.Length > 0) return name;
            return "Unnamed room";
        }

        /// <summary>
        /// Shared by all three entry points and needs at least two points; it also rejects any
        /// point that AvatarUnits.IsFinite does not accept.
        /// </summary>
        private static EscapeRoute Build(Document doc, Level level, List<XYZ> points, out string error)
        {
            error = null;
            if (points == null || points.Count < 2) { error = "An escape route needs at least two points."; return null; }

            // With a level, every point is flattened to the level elevation plus FloorClearance;
            // without one, each point keeps its own Z plus FloorClearance, and baseZ goes unused.
            double baseZ = level != null ? level.Elevation : points[0].Z;

            EscapeRoute route = new EscapeRoute
            {
                LevelName = level != null ? SafeName(level) : "",
                LevelId = level != null ? level.Id.Value : 0L
            };

            foreach (XYZ p in points)
            {
                if (!AvatarUnits.IsFinite(p)) { error = "This route has invalid coordinates."; return null; }
                double z = (level != null ? baseZ : p.Z) + FloorClearance;
                route.Points.Add(new Vec3(p.X, p.Y, z));
            }

            // Simplify runs before IsValid, so the check sees the reduced list, and a route whose
            // points all merged together can fail here.
            Simplify(route.Points);
            if (!route.IsValid) { error = route.Problem; return null; }

            route.StartLabel = PlaceLabel(doc, route.Points[0]);
            route.ExitLabel = PlaceLabel(doc, route.Points[route.Points.Count - 1]);
            route.Name = SuggestName(route);

            Log.Info("Escape route costruita: " + route.Points.Count + " punti, "
                + route.LengthMeters.ToString("0.0") + " m, livello " + route.LevelName);

            return route;
        }

        /// <summary>
        /// Returns one ordered point list running from a free end through every line that can be
        /// reached within JoinTolerance; lines that cannot be joined are left out and only logged.
        /// </summary>
        private static List<XYZ> Chain(List<Curve> curves, out string error)
        {
            error = null;

            List<XYZ[]> segments = new List<XYZ[]>();
            foreach (Curve c in curves)
            {
                List<XYZ> tess = Tessellate(c);
                if (tess.Count >= 2) segments.Add(tess.ToArray());
            }
            if (segments.Count == 0)
            {
                error = "The selection holds no model or detail lines. Draw the route with the Line tool, select it, and try again.";
                return null;
            }
            // A single line needs no joining; its tessellated points are already in order.
            if (segments.Count == 1) return new List<XYZ>(segments[0]);

            // Start from a free end: an endpoint that no other line shares.
            int start = -1;
            bool startFlip = false;
            // The first endpoint found that is not near any other line's endpoint becomes the
            // start. For lines A (0,0)-(5,0) and B (5,0)-(5,5), A's (0,0) touches nothing, so the
            // walk begins at A in its drawn direction.
            for (int i = 0; i < segments.Count && start < 0; i++)
            {
                for (int side = 0; side < 2; side++)
                {
                    XYZ p = side == 0 ? segments[i][0] : segments[i][segments[i].Length - 1];
                    if (SharedCount(segments, i, p) == 0) { start = i; startFlip = side == 1; break; }
                }
            }
            // A closed loop has no free end, so the walk starts at the first line as drawn.
            if (start < 0) { start = 0; startFlip = false; }

            bool[] used = new bool[segments.Count];
            List<XYZ> ordered = new List<XYZ>();
            AppendSegment(ordered, segments[start], startFlip);
            used[start] = true;

            // Each pass either uses up one line or breaks, so segments.Count + 2 passes are
            // enough; the guard just bounds the loop.
            int guard = segments.Count + 2;
            while (guard-- > 0)
            {
                XYZ tail = ordered[ordered.Count - 1];

                int nextIndex = -1;
                bool nextFlip = false;
                // best starts at JoinTolerance, so only endpoints within that distance of the tail
                // count, and the nearest one wins. Because the comparison is <=, a later line at
                // an equal distance takes over.
                double best = JoinTolerance;
                for (int i = 0; i < segments.Count; i++)
                {
                    if (used[i]) continue;
                    double d0 = tail.DistanceTo(segments[i][0]);
                    double d1 = tail.DistanceTo(segments[i][segments[i].Length - 1]);
                    if (d0 <= best) { nextIndex = i; nextFlip = false; best = d0; }
                    if (d1 <= best) { nextIndex = i; nextFlip = true; best = d1; }
                }

                if (nextIndex < 0) break;
                used[nextIndex] = true;
                // skipFirst drops the joining endpoint, since it coincides with the current tail
                // to within tolerance and would otherwise repeat a point.
                AppendSegment(ordered, segments[nextIndex], nextFlip, skipFirst: true);
            }

            int unchained = 0;
            for (int i = 0; i < used.Length; i++) if (!used[i]) unchained++;
            if (unchained > 0)
                Log.Warn("RouteBuilder.Chain: " + unchained + " linee non collegate alla spezzata");

            return ordered;
        }

        /// <summary>
        /// With reversed set, the segment is walked from its last point back, and skipFirst then
        /// skips the last point, which is the one joined to the tail.
        /// </summary>
        private static void AppendSegment(List<XYZ> into, XYZ[] segment, bool reversed, bool skipFirst = false)
        {
            if (reversed)
            {
                for (int i = segment.Length - 1; i >= 0; i--)
                {
                    if (skipFirst && i == segment.Length - 1) continue;
                    into.Add(segment[i]);
                }
            }
            else
            {
                for (int i = 0; i < segment.Length; i++)
                {
                    if (skipFirst && i == 0) continue;
                    into.Add(segment[i]);
                }
            }
        }

        /// <summary>
        /// Counts the other lines that have either endpoint within JoinTolerance of p; zero marks p
        /// as a free end.
        /// </summary>
        private static int SharedCount(List<XYZ[]> segments, int self, XYZ p)
        {
            int n = 0;
            for (int i = 0; i < segments.Count; i++)
            {
                if (i == self) continue;
                if (p.DistanceTo(segments[i][0]) <= JoinTolerance
                    || p.DistanceTo(segments[i][segments[i].Length - 1]) <= JoinTolerance) n++;
            }
            return n;
        }

        /// <summary>
        /// Straight lines give only their two endpoints. Other curves are split into pieces about
        /// ArcSegment long, evaluated at normalized parameters i/parts, which gives parts+1 points.
        /// </summary>
        private static List<XYZ> Tessellate(Curve c)
        {
            List<XYZ> pts = new List<XYZ>();
            try
            {
                if (c is Line)
                {
                    pts.Add(c.GetEndPoint(0));
                    pts.Add(c.GetEndPoint(1));
                    return pts;
                }

                // A curve of length 6.4 × ArcSegment gives ceil(6.4) = 7 parts and 8 points. The
                // number of parts is clamped to 2..200, so short arcs still bend and long ones
                // stay bounded.
                int parts = (int)Math.Ceiling(c.Length / ArcSegment);
                if (parts < 2) parts = 2;
                if (parts > 200) parts = 200;

                for (int i = 0; i <= parts; i++)
                    pts.Add(c.Evaluate((double)i / parts, true));
            }
            catch (Exception ex)
            {
                // On failure the endpoints are tried instead; if those fail too the list stays
                // empty, and Chain then drops the curve for having fewer than two points.
                Log.Warn("RouteBuilder.Tessellate: " + ex.Message);
                pts.Clear();
                try { pts.Add(c.GetEndPoint(0)); pts.Add(c.GetEndPoint(1)); } catch { }
            }
            return pts;
        }

        /// <summary>
        /// Two passes. The first drops each point closer than MergeTolerance to its predecessor.
        /// The second drops each middle point where the path goes on straight in plan and its
        /// neighbours' heights differ by less than MergeTolerance. Both passes walk backwards, so
        /// removals do not shift the indices still to be visited.
        /// </summary>
        private static void Simplify(List<Vec3> points)
        {
            for (int i = points.Count - 1; i > 0; i--)
                if (points[i].Distance(points[i - 1]) < MergeTolerance) points.RemoveAt(i);

            for (int i = points.Count - 2; i > 0; i--)
            {
                Vec3 a = points[i - 1];
                Vec3 b = points[i];
                Vec3 c = points[i + 1];
                double ux = b.X - a.X, uy = b.Y - a.Y;
                double vx = c.X - b.X, vy = c.Y - b.Y;
                double lu = Math.Sqrt(ux * ux + uy * uy), lv = Math.Sqrt(vx * vx + vy * vy);
                if (lu < 1e-9 || lv < 1e-9) continue;
                // The cosine of the turn in XY must exceed 0.99996, which is a bend of about half
                // a degree; a sharper turn keeps the corner.
                bool straight = (ux * vx + uy * vy) / (lu * lv) > 0.99996;
                // Height is compared between the two neighbours, so a corner where the route
                // climbs or drops is kept even when it is straight in plan.
                bool level = Math.Abs(c.Z - a.Z) < MergeTolerance;
                if (straight && level) points.RemoveAt(i);
            }
        }

        /// <summary>
        /// A plan's GenLevel gives the route its elevation and level name; any other view, or any
        /// exception, gives null, and Build then keeps the raw Z.
        /// </summary>
        private static Level ActiveLevel(UIDocument uidoc)
        {
            try
            {
                ViewPlan vp = uidoc.ActiveView as ViewPlan;
                if (vp != null && vp.GenLevel != null) return vp.GenLevel;
                return null;
            }
            catch { return null; }
        }

        private static string PlaceLabel(Document doc, Vec3 p)
        {
            try
            {
                // The probe is raised by AvatarUnits.M(1.0) above the route point, which itself
                // already sits FloorClearance above the level.
                XYZ probe = new XYZ(p.X, p.Y, p.Z + AvatarUnits.M(1.0));

                Autodesk.Revit.DB.Architecture.Room room = null;
                try { room = doc.GetRoomAtPoint(probe); } catch { }
                if (room != null)
                {
                    string name = SafeName(room);
                    string number = "";
                    try { number = room.Number ?? ""; } catch { }
                    // Number and name are joined unless the name already contains the number,
                    // which avoids showing the same number twice.
                    if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(number) && !name.Contains(number)) return name + " " + number;
                    if (!string.IsNullOrEmpty(name)) return name;
                    if (!string.IsNullOrEmpty(number)) return number;
                }

                // Spaces are only looked up when no room gives a label; an empty string means
                // nothing was found or the lookup threw.
                Autodesk.Revit.DB.Mechanical.Space space = doc.GetSpaceAtPoint(probe);
                if (space != null) return SafeName(space);
            }
            catch (Exception ex) { Log.Warn("RouteBuilder.PlaceLabel: " + ex.Message); }
            return "";
        }

        /// <summary>
        /// Prefers "start -&gt; exit", then names whichever single end has a label, then a generic
        /// name.
        /// </summary>
        private static string SuggestName(EscapeRoute r)
        {
            if (!string.IsNullOrEmpty(r.StartLabel) && !string.IsNullOrEmpty(r.ExitLabel)) return r.StartLabel + " -> " + r.ExitLabel;
            if (!string.IsNullOrEmpty(r.ExitLabel)) return "Route to " + r.ExitLabel;
            if (!string.IsNullOrEmpty(r.StartLabel)) return "Route from " + r.StartLabel;
            return "Escape route";
        }

        /// <summary>
        /// Reading Name can throw on some elements, and that is turned into an empty string.
        /// </summary>
        private static string SafeName(Element e) { try { return e == null ? "" : (e.Name ?? ""); } catch { return ""; } }

        /// <summary>
        /// The route is drawn this far above the level elevation, or above each point's own Z when
        /// there is no level.
        /// </summary>
        private static readonly double FloorClearance = AvatarUnits.M(0.05);
        /// <summary>
        /// JoinTolerance sets both how near two endpoints must be to count as shared and how far
        /// Chain will reach to join the next line.
        /// </summary>
        private static readonly double JoinTolerance = AvatarUnits.M(0.3);
        /// <summary>
        /// MergeTolerance is both the minimum spacing kept between points and the height difference
        /// still counted as flat in Simplify.
        /// </summary>
        private static readonly double MergeTolerance = AvatarUnits.M(0.05);
        /// <summary>
        /// ArcSegment is the target piece length when a curved line is split into points.
        /// </summary>
        private static readonly double ArcSegment = AvatarUnits.M(0.5);
    }
}
