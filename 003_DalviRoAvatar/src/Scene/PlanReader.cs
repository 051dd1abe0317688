namespace DalviRo.Avatar.Scene;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Util;

/// <summary>
/// Reads the plan - walls, stairs and room outlines - onto a <see cref="PlanMap"/>,
/// grouped by level. The whole model, including the elements INSIDE linked
/// Revit files, mapped through each link's placement.
///
/// A wall is filed on every storey from its own level up to the top of its
/// bounding box; a stair on every storey from its bottom to its top. Rooms
/// are horizontal, so each sits on the one level of its outline. Nothing is
/// written to the model.
/// </summary>
internal static class PlanReader
{
    /// <summary>
    /// The cap is checked before each element and each storey copy, so the total can overshoot it
    /// by one wall's tessellation or one room loop.
    /// </summary>
    const int MaxSegments = 400000;

    public static PlanMap Read(Document doc)
    {
        PlanMap map = new PlanMap();
        if (doc == null) return map;

        Stopwatch sw = Stopwatch.StartNew();

        try
        {
            ReadLevels(doc, map);
            if (map.Levels.Count == 0) return map;

            // One float list per level, index-aligned with map.Levels. It has to be built after
            // the sort in ReadLevels.
            List<List<float>> byLevel = new List<List<float>>(map.Levels.Count);
            for (int i = 0; i < map.Levels.Count; i++) byLevel.Add(new List<float>());

            // The host model first, then every linked model placed in its own
            // frame. Links can be nested, but a flat list covers the common case.
            ReadDocument(doc, Transform.Identity, map, byLevel);

            try
            {
                // This loop has its own try, so a failing link keeps the host's results. It still
                // abandons the links not yet read.
                foreach (Element linkElement in new FilteredElementCollector(doc)
                             .OfClass(typeof(RevitLinkInstance)).WhereElementIsNotElementType())
                {
                    RevitLinkInstance link = linkElement as RevitLinkInstance;
                    if (link == null) continue;

                    Document linkDoc = null;
                    try { linkDoc = link.GetLinkDocument(); }
                    catch { }

                    if (linkDoc == null) continue;

                    Transform placement = Transform.Identity;
                    // The total transform maps the link's coordinates into the host's frame.
                    // Without it, linked elements would land at the link's own origin.
                    try { placement = link.GetTotalTransform() ?? Transform.Identity; }
                    catch { }

                    ReadDocument(linkDoc, placement, map, byLevel);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("PlanReader: link non letti: " + ex.Message);
            }

            // Wall arrays are only set here, after every model has been read. If the outer try
            // fails they stay null, which Summary allows for.
            for (int i = 0; i < map.Levels.Count; i++)
            {
                map.Levels[i].Walls = byLevel[i].ToArray();
            }
        }
        catch (Exception ex)
        {
            Log.Warn("PlanReader: pianta non letta: " + ex.Message);
        }

        sw.Stop();
        map.ReadSeconds = sw.Elapsed.TotalSeconds;

        Log.Info("Mini-map: " + map.Summary());
        return map;
    }

    static void ReadLevels(Document doc, PlanMap map)
    {
        foreach (Element le in new FilteredElementCollector(doc)
                     .OfClass(typeof(Autodesk.Revit.DB.Level)).WhereElementIsNotElementType())
        {
            Autodesk.Revit.DB.Level level = le as Autodesk.Revit.DB.Level;
            if (level == null) continue;

            // Host-model levels only: linked storeys are usually their own
            // datums and would crowd the ladder.
            map.Levels.Add(new PlanLevel
            {
                Name = level.Name ?? "",
                Elevation = level.Elevation
            });
        }

        // Sorted ascending because PlanMap.At stops at the first level above its point.
        map.Levels.Sort(delegate(PlanLevel a, PlanLevel b) { return a.Elevation.CompareTo(b.Elevation); });

        if (map.Levels.Count == 0)
        {
            // A single placeholder level at zero keeps index 0 valid, so every element still has a
            // storey to be filed on.
            map.Levels.Add(new PlanLevel { Name = "", Elevation = 0 });
        }
    }

    /// <summary>The highest level whose plane is at or below the point - clamped
    /// to the lowest level for anything under it.</summary>
    static int LevelIndex(PlanMap map, double z)
    {
        PlanLevel level = map.At(z);
        if (level == null) return 0;

        int i = map.Levels.IndexOf(level);
        return i < 0 ? 0 : i;
    }

    // Slack at a wall's bottom and top, so a wall that merely meets a level
    // plane is not filed on the storey beyond it. At the bottom it adds to the
    // half metre PlanMap.At allows below a level, so it stays 0.2 m; at the top
    // that half metre works against it, so it goes 0.2 m past it.
    static readonly double WallLift = AvatarUnits.M(0.2);
    static readonly double WallTopLift = AvatarUnits.M(0.7);

    // Slack at a stair's bottom, so it is not filed on the storey below.
    static readonly double StairLift = AvatarUnits.M(0.2);

    /// <summary>The height of the element's own level at the point, in the
    /// viewport's frame; the fallback's height when it has no readable level.</summary>
    static double LevelZ(Document doc, Element e, Transform xf, XYZ rawPoint, XYZ fallback, PlanMap map)
    {
        // The storey the element is controlled by, not the one implied by its
        // geometry. An element with no level falls back to its own height.
        try
        {
            ElementId id = e.LevelId;
            if (id != null && id != ElementId.InvalidElementId)
            {
                Autodesk.Revit.DB.Level level = doc.GetElement(id) as Autodesk.Revit.DB.Level;
                if (level != null)
                {
                    // Only the level's elevation is taken, at the element's own raw point, then
                    // passed through the placement. A link's vertical offset therefore moves the
                    // level height too.
                    return xf.OfPoint(new XYZ(rawPoint.X, rawPoint.Y, level.Elevation)).Z;
                }
            }
        }
        catch { }

        // ReadRooms calls this as well, so rooms without a level add to this count too.
        map.WallsWithoutLevel++;
        return fallback.Z;
    }

    /// <summary>
    /// Adds one model's walls, stairs and rooms, mapped through its placement.
    /// </summary>
    static void ReadDocument(Document doc, Transform xf, PlanMap map, List<List<float>> walls)
    {
        ReadWalls(doc, xf, map, walls);
        ReadStairs(doc, xf, map, walls);
        ReadRooms(doc, xf, map);
    }

    static void ReadWalls(Document doc, Transform xf, PlanMap map, List<List<float>> walls)
    {
        FilteredElementCollector walled;
        try
        {
            walled = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Walls).WhereElementIsNotElementType();
        }
        catch { return; }

        foreach (Element e in walled)
        {
            if (map.TotalSegments >= MaxSegments) return;

            map.WallsSeen++;

            LocationCurve loc = null;
            try { loc = e.Location as LocationCurve; }
            catch { }

            if (loc == null || loc.Curve == null) { map.WallsNoCurve++; continue; }

            IList<XYZ> pts;
            try { pts = loc.Curve.Tessellate(); }
            catch { continue; }

            if (pts == null || pts.Count < 2) continue;

            XYZ pa = xf.OfPoint(pts[0]);
            double height = LevelZ(doc, e, xf, pts[0], pa, map);
            double topZ = height;

            // A wall is a storeys-high volume: the top of its bounding box says
            // how far up it reaches.
            BoundingBoxXYZ box = null;
            try { box = e.get_BoundingBox(null); }
            catch { }

            if (box != null && box.Min != null && box.Max != null)
            {
                // Each corner is transformed on its own, since a rotated placement can change
                // which corner ends up highest.
                for (int c = 0; c < 8; c++)
                {
                    XYZ corner = new XYZ(
                        (c & 1) == 0 ? box.Min.X : box.Max.X,
                        (c & 2) == 0 ? box.Min.Y : box.Max.Y,
                        (c & 4) == 0 ? box.Min.Z : box.Max.Z);
                    double cz = xf.OfPoint(corner).Z;
                    if (cz > topZ) topZ = cz;
                }
            }

            // With levels at 0, 3 and 6 m, a wall on level 0 whose top is 5.2 m gives k from 0.2 m
            // (level 0) and j from 4.5 m (level 3 m). It is filed on two storeys; one 3 m high
            // gives j from 2.3 m and stays on level 0.
            int k = LevelIndex(map, height + WallLift);
            int j = LevelIndex(map, topZ - WallTopLift);
            // The slack at both ends can drop the top index below the bottom one on a short wall,
            // so it is clamped to at least one storey.
            if (j < k) j = k;
            if (j >= map.Levels.Count) j = map.Levels.Count - 1;

            if (j > k) map.WallsSpanning++;

            // The same tessellated line is copied onto each spanned storey, so a wall on three
            // storeys costs three times its segments.
            for (int l = k; l <= j && l < map.Levels.Count; l++)
            {
                if (map.TotalSegments >= MaxSegments) return;

                List<float> sink = walls[l];
                XYZ prev = pa;
                Grow(map.Levels[l], prev);

                for (int i = 1; i < pts.Count; i++)
                {
                    XYZ q = xf.OfPoint(pts[i]);

                    // Only X and Y are stored, as floats, since the overlay is 2D and height is
                    // expressed by the storey.
                    sink.Add((float)prev.X);
                    sink.Add((float)prev.Y);
                    sink.Add((float)q.X);
                    sink.Add((float)q.Y);
                    map.TotalSegments++;

                    Grow(map.Levels[l], q);
                    prev = q;
                }
            }
        }
    }

    static void ReadStairs(Document doc, Transform xf, PlanMap map, List<List<float>> walls)
    {
        // A stair is drawn as its bounding box footprint on every storey from
        // its bottom to its top.
        FilteredElementCollector stairs;
        try
        {
            stairs = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Stairs).WhereElementIsNotElementType();
        }
        catch { return; }

        foreach (Element e in stairs)
        {
            if (map.TotalSegments >= MaxSegments) return;

            BoundingBoxXYZ box = null;
            try { box = e.get_BoundingBox(null); }
            catch { }

            if (box == null || box.Min == null || box.Max == null) continue;

            double minX = double.MaxValue, maxX = double.MinValue;
            double minY = double.MaxValue, maxY = double.MinValue;
            double minZ = double.MaxValue, maxZ = double.MinValue;

            for (int c = 0; c < 8; c++)
            {
                XYZ corner = new XYZ(
                    (c & 1) == 0 ? box.Min.X : box.Max.X,
                    (c & 2) == 0 ? box.Min.Y : box.Max.Y,
                    (c & 4) == 0 ? box.Min.Z : box.Max.Z);
                XYZ p = xf.OfPoint(corner);

                if (p.X < minX) minX = p.X;
                if (p.X > maxX) maxX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.Y > maxY) maxY = p.Y;
                if (p.Z < minZ) minZ = p.Z;
                if (p.Z > maxZ) maxZ = p.Z;
            }

            // A footprint with no width or depth would draw a rectangle collapsed to a line or
            // point, so it is skipped.
            if (maxX - minX < 1e-6 || maxY - minY < 1e-6) continue;

            int low = LevelIndex(map, minZ + StairLift);
            // There is no slack at the top. At's half metre still files a stair that reaches a
            // level's plane on that upper storey, where it arrives.
            int high = LevelIndex(map, maxZ);
            if (high < low)
            {
                int swap = low;
                low = high;
                high = swap;
            }

            for (int lev = low; lev <= high && lev < map.Levels.Count; lev++)
            {
                if (map.TotalSegments >= MaxSegments) return;

                Rectangle(map, map.Levels[lev], walls[lev], minX, minY, maxX, maxY);
            }
        }
    }

    /// <summary>The four edges of a box footprint, at z = 0 for the renderer.</summary>
    static void Rectangle(PlanMap map, PlanLevel level, List<float> sink, double x0, double y0, double x1, double y1)
    {
        Edge(map, level, sink, x0, y0, x1, y0);
        Edge(map, level, sink, x1, y0, x1, y1);
        Edge(map, level, sink, x1, y1, x0, y1);
        Edge(map, level, sink, x0, y1, x0, y0);
    }

    static void Edge(PlanMap map, PlanLevel level, List<float> sink,
                     double ax, double ay, double bx, double by)
    {
        sink.Add((float)ax);
        sink.Add((float)ay);
        sink.Add((float)bx);
        sink.Add((float)by);
        map.TotalSegments++;
        Grow(level, new XYZ(ax, ay, 0));
        Grow(level, new XYZ(bx, by, 0));
    }

    /// <summary>
    /// Rooms keyed by their own level: each boundary loop becomes a closed
    /// outline on the level of the room, unplaced rooms (no area) skipped.
    /// </summary>
    static void ReadRooms(Document doc, Transform xf, PlanMap map)
    {
        FilteredElementCollector rooms;

        try
        {
            rooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType();
        }
        catch { return; }

        SpatialElementBoundaryOptions options = new SpatialElementBoundaryOptions();
        // One buffer is reused for every loop. ToArray copies it before it is cleared for the next
        // loop.
        List<float> ring = new List<float>(64);

        foreach (Element re in rooms)
        {
            if (map.TotalSegments >= MaxSegments) return;

            Room room = re as Room;
            if (room == null) continue;

            double area;

            try { area = room.Area; }
            catch { continue; }

            // Unplaced or unenclosed rooms report no area and have no outline to draw.
            if (area <= 0.000001) continue;

            IList<IList<BoundarySegment>> loops;

            try { loops = room.GetBoundarySegments(options); }
            catch { continue; }

            if (loops == null) continue;

            foreach (IList<BoundarySegment> loop in loops)
            {
                if (loop == null || loop.Count == 0) continue;

                ring.Clear();
                PlanLevel owner = null;

                foreach (BoundarySegment bs in loop)
                {
                    Curve rc = null;

                    try { rc = bs.GetCurve(); }
                    catch { }

                    if (rc == null) continue;

                    IList<XYZ> rp;

                    try { rp = rc.Tessellate(); }
                    catch { continue; }

                    if (rp == null || rp.Count < 2) continue;

                    for (int i = 0; i < rp.Count; i++)
                    {
                        XYZ q = xf.OfPoint(rp[i]);

                        if (owner == null)
                        {
                            // The whole loop goes on the level found from its first point. Later
                            // points never move it to another storey.
                            owner = map.Levels[LevelIndex(map, LevelZ(doc, re, xf, rp[i], q, map))];
                        }

                        // The first point of each later boundary curve repeats the previous
                        // curve's end, so it is dropped. The ring then holds each vertex once.
                        if (i != 0 || ring.Count <= 0)
                        {
                            ring.Add((float)q.X);
                            ring.Add((float)q.Y);
                            Grow(owner, q);
                        }
                    }
                }

                // At least three points (six floats) are needed for a closed outline.
                if (owner != null && ring.Count >= 6)
                {
                    owner.Rooms.Add(ring.ToArray());
                    // One segment per point, counting the closing edge back to the start.
                    map.TotalSegments += ring.Count / 2;
                }
            }
        }
    }

    /// <summary>
    /// Only the plan extent is tracked. Z is ignored.
    /// </summary>
    static void Grow(PlanLevel level, XYZ p)
    {
        if (p.X < level.MinX) level.MinX = p.X;
        if (p.X > level.MaxX) level.MaxX = p.X;
        if (p.Y < level.MinY) level.MinY = p.Y;
        if (p.Y > level.MaxY) level.MaxY = p.Y;
    }
}
