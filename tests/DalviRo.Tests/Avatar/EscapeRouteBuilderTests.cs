/*
 * Sets up a document with a level at 12 ft, whose plan is the active view. The tests turn either
 * selected model lines or queued point clicks into an EscapeRoute on that level. Route points sit
 * 5 cm above the level, and the route's labels come from the rooms its ends fall in.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using DalviRo.Avatar.Escape;
using DalviRo.Avatar.Review;
using Xunit;
using static DalviRo.Tests.Avatar.AvatarModel;

namespace DalviRo.Tests.Avatar;

/// <summary>A route drawn with model lines on a floor plan, selected and turned into an EscapeRoute.</summary>
public class EscapeRouteBuilderTests
{
    private readonly Document _doc = new Document("Tower");
    private readonly UIDocument _uidoc;
    private readonly Level _level;

    public EscapeRouteBuilderTests()
    {
        _level = _doc.Add(new Level(12) { Name = "Level 2" });
        _doc.ActiveView = _doc.Add(new ViewPlan(_level) { Name = "Level 2 plan" });
        _uidoc = new UIDocument(_doc);
    }

    /// <summary>
    /// Every line is drawn at the level's height of 12 ft.
    /// </summary>
    private ElementId Line(double x0, double y0, double x1, double y1) =>
        _doc.Add(new CurveElement(Autodesk.Revit.DB.Line.CreateBound(new XYZ(x0, y0, 12), new XYZ(x1, y1, 12)))).Id;

    [Fact]
    public void Selected_lines_are_joined_into_one_route_on_the_plan_level_and_a_selection_without_lines_is_refused()
    {
        // Drawn out of order and one of them backwards; the two along X are one straight run.
        var exit = new Room(10, new List<Curve>
        {
            Autodesk.Revit.DB.Line.CreateBound(new XYZ(15, 5, 0), new XYZ(25, 5, 0)),
            Autodesk.Revit.DB.Line.CreateBound(new XYZ(25, 5, 0), new XYZ(25, 15, 0)),
            Autodesk.Revit.DB.Line.CreateBound(new XYZ(25, 15, 0), new XYZ(15, 15, 0)),
            Autodesk.Revit.DB.Line.CreateBound(new XYZ(15, 15, 0), new XYZ(15, 5, 0)),
        }) { LevelId = _level.Id, Name = "Stair", Number = "S1" };
        // The room spans x 15..25 and y 5..15, so the route's end at (20, 10) lies inside it. That
        // gives the exit label and the route name.
        _doc.Add(exit);
        // A wall in the selection is skipped, because it is not a line.
        var wall = _doc.Add(new Element(), BuiltInCategory.OST_Walls).Id;
        // The segment from (0, 0) to (10, 0) is listed second, and the last segment runs from its
        // end back to its start.
        _uidoc.Selection.SetElementIds(new List<ElementId> { Line(10, 0, 20, 0), wall, Line(0, 0, 10, 0), Line(20, 10, 20, 0) });

        EscapeRoute route = RouteBuilder.FromSelection(_uidoc, out string error);

        Assert.NotNull(route);
        Assert.Null(error);
        double z = 12 + M(0.05);
        // The two segments along X are joined into one and the reversed segment is flipped,
        // leaving three points.
        Assert.Equal(new[] { new Vec3(0, 0, z), new Vec3(20, 0, z), new Vec3(20, 10, z) }, route.Points);
        Assert.Equal(("Level 2", _level.Id.Value, false), (route.LevelName, route.LevelId, route.Auto));
        Assert.Equal(("", "Stair S1", "Route to Stair S1"), (route.StartLabel, route.ExitLabel, route.Name));
        // 20 ft along X plus 10 ft along Y gives 30 ft.
        Assert.Equal(30, route.LengthFeet, 9);

        // A selection that holds no line is refused.
        _uidoc.Selection.SetElementIds(new List<ElementId> { wall });
        Assert.Null(RouteBuilder.FromSelection(_uidoc, out error));
        Assert.StartsWith("The selection holds no model or detail lines.", error);
    }

    [Fact]
    public void Points_clicked_on_the_plan_give_a_route_on_its_level_and_one_click_then_Esc_is_refused()
    {
        // The clicks lie at z 0; the route lifts them to the level plus 5 cm.
        foreach (var p in new[] { new XYZ(0, 0, 0), new XYZ(10, 0, 0), new XYZ(10, 5, 0) })
            _uidoc.Selection.PointClicks.Enqueue(p);

        EscapeRoute route = RouteBuilder.Pick(_uidoc, out string error);

        Assert.Null(error);
        double z = 12 + M(0.05);
        Assert.Equal(new[] { new Vec3(0, 0, z), new Vec3(10, 0, z), new Vec3(10, 5, z) }, route.Points);
        Assert.Equal(("Level 2", _level.Id.Value), (route.LevelName, route.LevelId));

        // Only one click is queued, so the pick ends with a single point and is refused.
        _uidoc.Selection.PointClicks.Enqueue(new XYZ(3, 3, 0));
        Assert.Null(RouteBuilder.Pick(_uidoc, out error));
        Assert.Equal("An escape route needs at least two points.", error);
    }
}
