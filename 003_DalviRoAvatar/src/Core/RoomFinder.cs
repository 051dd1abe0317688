// RoomFinder.cs  -  the rooms of the model, as jump targets.
//
// Each placed room becomes a target with its number, name, level, area and a point
// inside it to jump to.
//
// A point *inside* the room is needed for the jump. The label's own location is tried
// first; failing that, the point is searched for on a grid over the bounding box, at
// several heights, and of the interior points found the deepest one is taken - the
// middle of the room, never its edge.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace DalviRo.Avatar.Core
{
    /// <summary>
    /// Static collector of the model's rooms as jump targets. It never throws: a failure to collect
    /// yields an empty list, and a room that fails is skipped.
    /// </summary>
    internal static class RoomFinder
    {
        // probe heights above the bottom of the room's bounding box, from waist height
        // down to just above the floor
        private static readonly double[] ProbeHeights = new double[]
        {
            AvatarUnits.M(1.10), AvatarUnits.M(0.60), AvatarUnits.M(0.20), AvatarUnits.M(0.05)
        };
        /// <summary>
        /// Gives 13 probes per side and 12 intervals across the bounding box, so 169 IsPointInRoom
        /// calls per height. With all four heights that is up to 676 calls for one room.
        /// </summary>
        private const int Grid = 13;

        public static List<RoomTarget> Collect(Document doc)
        {
            var list = new List<RoomTarget>();
            if (doc == null) { return list; }
            bool metric = IsMetric(doc);

            // Counts rooms dropped as unplaced or without a point inside. It is only used in the
            // log line.
            int saltate = 0;
            FilteredElementCollector col;
            try
            {
                col = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType();
            }
            catch (Exception ex)
            {
                Util.Log.Warn("RoomFinder: raccolta non riuscita: " + ex.Message);
                return list;
            }

            foreach (Element e in col)
            {
                Room room = e as Room;
                if (room == null) { continue; }
                double area;
                // A room whose Area throws is skipped without being counted.
                try { area = room.Area; } catch { continue; }
                if (area <= 1e-6) { saltate++; continue; }    // not placed; no point inside

                RoomTarget rt = Build(room, area, metric);
                if (rt == null) { saltate++; continue; }
                list.Add(rt);
            }

            // Orders rooms by level elevation, then by room number, then by name, so the list
            // reads floor by floor.
            list.Sort((a, b) =>
            {
                int c = a.LevelElevation.CompareTo(b.LevelElevation);
                if (c != 0) { return c; }
                c = CompareNumbers(a.Number, b.Number);
                if (c != 0) { return c; }
                return string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
            });

            Util.Log.Info("RoomFinder: " + list.Count + " stanze utilizzabili"
                + (saltate > 0 ? ", " + saltate + " saltate (non piazzate o senza punto interno)" : ""));
            return list;
        }

        // ---------------------------------------------------------------- build

        private static RoomTarget Build(Room room, double area, bool metric)
        {
            BoundingBoxXYZ bb = null;
            try { bb = room.get_BoundingBox(null); } catch { }
            if (bb == null) { return null; }

            XYZ p = InteriorPoint(room, bb);
            if (p == null) { return null; }

            // The span is the bounding box's plan diagonal in internal feet. For example, a 3 by 4
            // box gives 5.
            double dx = bb.Max.X - bb.Min.X, dy = bb.Max.Y - bb.Min.Y;
            var rt = new RoomTarget
            {
                Id = IdOf(room),
                Number = Text(room, BuiltInParameter.ROOM_NUMBER),
                Name = Text(room, BuiltInParameter.ROOM_NAME),
                Point = p,
                SpanFeet = Math.Sqrt(dx * dx + dy * dy),
                AreaText = AreaText(area, metric),
            };
            // If the level cannot be read, LevelName and LevelElevation stay at whatever
            // RoomTarget starts with.
            try
            {
                if (room.Level != null)
                {
                    rt.LevelName = room.Level.Name ?? "";
                    rt.LevelElevation = room.Level.Elevation;
                }
            }
            catch { }
            return rt;
        }

        // ------------------------------------------------------ a point inside the room

        private static XYZ InteriorPoint(Room room, BoundingBoxXYZ bb)
        {
            double floorZ = bb.Min.Z;
            double ox = bb.Min.X, oy = bb.Min.Y;
            double sx = (bb.Max.X - bb.Min.X) / (Grid - 1);
            double sy = (bb.Max.Y - bb.Min.Y) / (Grid - 1);
            // A box with no width or depth has no grid to search, so the room is rejected.
            if (sx <= 0 || sy <= 0) { return null; }

            // there is often an obviously interior seed already: the label's own location
            XYZ seed = null;
            LocationPoint lp = room.Location as LocationPoint;
            if (lp != null && lp.Point != null) { seed = lp.Point; }

            if (seed != null)
            {
                // The seed counts if it is inside at any probe height. The point returned always
                // sits at the bottom of the box, not at the probe height.
                for (int h = 0; h < ProbeHeights.Length; h++)
                {
                    try
                    {
                        if (room.IsPointInRoom(new XYZ(seed.X, seed.Y, floorZ + ProbeHeights[h])))
                        {
                            return new XYZ(seed.X, seed.Y, floorZ);
                        }
                    }
                    catch { break; }
                }
            }

            // The array is overwritten in full at each height. The first height with any inside
            // cell decides the result.
            bool[,] inside = new bool[Grid, Grid];
            for (int h = 0; h < ProbeHeights.Length; h++)
            {
                double z = floorZ + ProbeHeights[h];
                int n = 0;
                for (int i = 0; i < Grid; i++)
                {
                    for (int j = 0; j < Grid; j++)
                    {
                        bool b;
                        try { b = room.IsPointInRoom(new XYZ(ox + i * sx, oy + j * sy, z)); }
                        catch { b = false; }
                        inside[i, j] = b;
                        if (b) { n++; }
                    }
                }
                if (n > 0) { return Deepest(inside, ox, oy, sx, sy, floorZ); }
            }
            // No grid cell was inside at any height. The label location is still used,
            // unconfirmed, rather than losing the room.
            return seed == null ? null : new XYZ(seed.X, seed.Y, floorZ);
        }

        /// <summary>
        /// The interior grid cell with the greatest clearance from the room's boundary
        /// - the centre of the room even where the sketched outline is concave or thin,
        /// which a centroid is not.
        /// </summary>
        private static XYZ Deepest(bool[,] inside, double x0, double y0, double sx, double sy,
                                   double floorZ)
        {
            int bi = -1, bj = -1;
            double best = -1.0;
            for (int i = 0; i < Grid; i++)
            {
                for (int j = 0; j < Grid; j++)
                {
                    if (!inside[i, j]) { continue; }
                    // cap the clearance at the distance to the edge of the grid
                    double clear = Math.Min(Math.Min(i, Grid - 1 - i), Math.Min(j, Grid - 1 - j)) + 1.0;
                    for (int a = 0; a < Grid && clear > 0; a++)
                    {
                        for (int c = 0; c < Grid; c++)
                        {
                            if (inside[a, c]) { continue; }
                            double d = Math.Sqrt((double)(a - i) * (a - i) + (double)(c - j) * (c - j));
                            if (d < clear) { clear = d; }
                        }
                    }
                    // The comparison is strict, so among equal clearances the first cell in
                    // i-then-j order wins.
                    if (clear > best) { best = clear; bi = i; bj = j; }
                }
            }
            return bi < 0 ? null : new XYZ(x0 + bi * sx, y0 + bj * sy, floorZ);
        }

        // ------------------------------------------------------------ element helpers

        private static long IdOf(Element e)
        {
            // 0 stands for an id that could not be read.
            try { return e.Id.Value; } catch { return 0L; }
        }

        private static string Text(Element e, BuiltInParameter bip)
        {
            try
            {
                Parameter p = e.get_Parameter(bip);
                if (p == null) { return ""; }
                string s = p.AsString();
                return s == null ? "" : s.Trim();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Whether the project's length units are metric, so a room area reads back in
        /// the units the model was drawn in.
        /// </summary>
        private static bool IsMetric(Document doc)
        {
            try
            {
                ForgeTypeId u = doc.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId();
                // Any length unit other than feet or inches counts as metric. If the units cannot
                // be read, metric is assumed.
                return !(u == UnitTypeId.Feet || u == UnitTypeId.FeetFractionalInches
                      || u == UnitTypeId.Inches || u == UnitTypeId.FractionalInches);
            }
            catch { return true; }
        }

        private static string AreaText(double squareFeet, bool metric)
        {
            // One square foot is 0.09290304 m², so 100 sq ft reads "9.3 m2". The digits follow the
            // current culture.
            if (metric) { return (squareFeet * 0.09290304).ToString("0.0") + " m2"; }
            return squareFeet.ToString("0") + " sq ft";
        }

        /// <summary>Numeric room numbers compare by value; any others compare as text.</summary>
        private static int CompareNumbers(string a, string b)
        {
            double da, db;
            // Invariant culture with NumberStyles.Any, so "1,000" parses as 1000. "12" then sorts
            // before "101". If only one of the two is numeric, both compare as text.
            bool na = double.TryParse(a, System.Globalization.NumberStyles.Any,
                                      System.Globalization.CultureInfo.InvariantCulture, out da);
            bool nb = double.TryParse(b, System.Globalization.NumberStyles.Any,
                                      System.Globalization.CultureInfo.InvariantCulture, out db);
            if (na && nb) { return da.CompareTo(db); }
            return string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase);
        }
    }
}
