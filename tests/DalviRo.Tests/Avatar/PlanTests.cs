/*
 * Builds models with levels, rooms, walls and a stair, and reads them with RoomFinder.Collect and
 * PlanReader.Read. The room tests check which rooms are listed, their order, area text in the
 * project's units, and that each target point lies inside its room, even in an L-shaped room whose
 * box centre is outside it. The plan tests check that levels are sorted by elevation, the wall and
 * outline coordinates on each level, the level's extents, and that walls and stairs are counted on
 * every storey they span.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Scene;
using Xunit;
using static DalviRo.Tests.Avatar.AvatarModel;

namespace DalviRo.Tests.Avatar;

/// <summary>Room Finder's jump targets and the mini-map's floor plan, read from a model with rooms.</summary>
public class PlanTests
{
    [Fact]
    public void Room_finder_lists_placed_rooms_floor_by_floor_with_a_point_inside_each()
    {
        var m = new AvatarModel();
        var first = m.Doc.Add(new Level(M(3)) { Name = "First" });
        // A 4 by 3 office on a second level, 3 up.
        var office = m.Doc.Add(NewRoom(first, "201", "Office", 3, (0, 0), (4, 0), (4, 3), (0, 3)));
        // A room with no outline points is unplaced, and the finder must skip it.
        m.Doc.Add(new Room(M(3)) { LevelId = m.Level.Id, Number = "102", Name = "Unplaced" });

        List<RoomTarget> rooms = RoomFinder.Collect(m.Doc);

        // The hall on Ground comes before the office on First; the unplaced room is absent.
        Assert.Equal(new[] { m.Room.Id.Value, office.Id.Value }, rooms.Select(r => r.Id));
        RoomTarget hall = rooms[0];
        Assert.Equal(("101", "Hall", "Ground"), (hall.Number, hall.Name, hall.LevelName));
        // The hall's outline is 12 by 6, so 72; the expected text uses the same "0.0" formatting,
        // so the test passes under any decimal separator.
        Assert.Equal(72.0.ToString("0.0") + " m2", hall.AreaText);
        // The span is the diagonal of the 12 by 6 outline.
        Assert.Equal(M(Math.Sqrt(12 * 12 + 6 * 6)), hall.SpanFeet, 9);
        Assert.Equal(0.0, hall.Point.Z, 9);
        // The point sits at floor level, so it is raised 1 before the containment test.
        Assert.True(m.Room.IsPointInRoom(hall.Point + new XYZ(0, 0, M(1))));
        Assert.Equal(M(3), rooms[1].LevelElevation, 9);
        Assert.True(office.IsPointInRoom(rooms[1].Point + new XYZ(0, 0, M(1))));
    }

    [Fact]
    public void Room_finder_orders_numbers_by_value_finds_the_middle_of_an_L_shaped_room_and_gives_areas_in_the_project_units()
    {
        var doc = new Document();
        var level = doc.Add(new Level(0.0) { Name = "L0" });
        // An L whose bounding box centre (5, 5) lies outside it.
        Room l = doc.Add(NewRoom(level, "10", "L", 3, (0, 0), (10, 0), (10, 4), (4, 4), (4, 10), (0, 10)));
        // "2" is listed before "10" below, so numbers are compared by value, not as text.
        doc.Add(NewRoom(level, "2", "Small", 3, (20, 0), (23, 0), (23, 3), (20, 3)));
        // Switching the project's length unit to feet makes areas read in square feet.
        doc.GetUnits().LengthUnit = UnitTypeId.FeetFractionalInches;

        List<RoomTarget> rooms = RoomFinder.Collect(doc);

        Assert.Equal(new[] { "2", "10" }, rooms.Select(r => r.Number));
        // A project drawn in feet reads areas in square feet: 9 m2 is 96.9 sq ft.
        Assert.Equal("97 sq ft", rooms[0].AreaText);
        XYZ p = rooms[1].Point;
        // The point is included in the failure message so a miss can be located.
        Assert.True(l.IsPointInRoom(p + new XYZ(0, 0, M(1))), "point " + p + " is outside the L");
        // The deepest cell, not one on the outline.
        Assert.InRange(p.X, M(0.5), M(3.5));
        Assert.InRange(p.Y, M(0.5), M(3.5));
    }

    [Fact]
    public void Plan_reader_files_walls_and_room_outlines_on_their_levels_in_order()
    {
        var m = new AvatarModel();
        // Levels are added out of elevation order: First at 4, then Basement at −3.
        m.Doc.Add(new Level(M(4)) { Name = "First" });
        m.Doc.Add(new Level(M(-3)) { Name = "Basement" });

        PlanMap map = PlanReader.Read(m.Doc);

        // The levels come back sorted by elevation, not in the order they were added.
        Assert.Equal(new[] { "Basement", "Ground", "First" }, map.Levels.Select(l => l.Name));
        PlanLevel ground = map.Levels[1];
        float F(double metres) => (float)M(metres);
        // Walls is a flat list of x, y pairs: the north wall at y 4.1 arrives as two segments, −6
        // to 2 and 3 to 6, with a gap between them.
        Assert.Equal(new[] { F(-6), F(4.1), F(2), F(4.1), F(3), F(4.1), F(6), F(4.1) }, ground.Walls);
        float[] hall = Assert.Single(ground.Rooms);
        Assert.Equal(new[] { (F(-6), F(-2)), (F(6), F(-2)), (F(6), F(4)), (F(-6), F(4)) },
            hall.Chunk(2).Select(p => (p[0], p[1])).Distinct());
        Assert.True(map.Levels[0].IsEmpty);
        Assert.True(map.Levels[2].IsEmpty);
        // MaxY is 4.1, taken from the wall rather than the room's 4, so walls count toward the
        // extents.
        Assert.Equal((M(-6), M(6), M(-2), M(4.1)), (ground.MinX, ground.MaxX, ground.MinY, ground.MaxY));
    }

    [Fact]
    public void Plan_reader_files_a_wall_or_stair_on_every_storey_it_spans()
    {
        var doc = new Document();
        var ground = doc.Add(new Level(0.0) { Name = "Ground" });
        doc.Add(new Level(M(0.9)) { Name = "Mezzanine" });
        doc.Add(new Level(M(3)) { Name = "First" });
        doc.Add(new Level(M(6)) { Name = "Second" });
        // On levels 0, 0.9, 3 and 6, this wall reaches three levels and the next reaches two.
        Wall(doc, ground, 0, 5, 0, 5.2);                // up to 5.2 m: ground to first
        Wall(doc, ground, 0, 5, 8, 3);                  // storey-high: ground and mezzanine
        // The stair runs from 0 to 3, reaching Ground, Mezzanine and First.
        Box(doc, BuiltInCategory.OST_Stairs, P(10, 0, 0), P(11, 4, 3), ground);

        PlanMap map = PlanReader.Read(doc);

        // Ground and Mezzanine each get both walls, First gets only the tall one, and Second gets
        // none; the stair's rectangular footprint adds four segments on each level from Ground to
        // First.
        Assert.Equal(new[] { 2 + 4, 2 + 4, 1 + 4, 0 }, map.Levels.Select(l => l.WallSegments));
        // Both walls span more than one level.
        Assert.Equal(2, map.WallsSpanning);
        Assert.Equal(2, map.WallsSeen);
    }
}
