using Autodesk.Revit.DB;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Escape;
using DalviRo.Avatar.Review;
using DalviRo.Avatar.Scene;
using Xunit;
using static DalviRo.Tests.Avatar.AvatarModel;

namespace DalviRo.Tests.Avatar;

/// <summary>The route search and the planner on walls built in a stand-in model.</summary>
public class EscapeNavigationTests
{
    [Fact]
    public void NavGrid_walks_round_a_wall_instead_of_through_it()
    {
        // With the slab alone, the wall added by the test is the only obstacle.
        var model = new AvatarModel(slabOnly: true);
        Box(model.Doc, BuiltInCategory.OST_Walls, P(-3, -0.1, 0), P(3, 0.1, 3));
        model.Scene(out MeshCollider collider);

        // Start and end lie 2 m either side of a wall 6 m long, so the straight line between them
        // is blocked.
        NavResult r = NavGrid.Find(new ColliderNavProbe(collider), ColliderNavProbe.Options(),
            new NavPoint(0, M(-2), 0), new NavPoint(0, M(2), 0));

        Assert.True(r.Found, r.Problem);
        Assert.Equal(0, r.BlockedSteps);
        // Every step that crosses the wall's line does so beyond one of its ends.
        for (int i = 1; i < r.Points.Count; i++)
        {
            NavPoint a = r.Points[i - 1], b = r.Points[i];
            if (Math.Sign(a.Y) == Math.Sign(b.Y)) continue;
            // Linear interpolation finds where the step meets y = 0. For example, a = (4, −1) and
            // b = (4, 1) give x = 4, which lies beyond the wall's end at 3.
            double x = a.X + (b.X - a.X) * (0 - a.Y) / (b.Y - a.Y);
            Assert.True(Math.Abs(x) > M(3), "crosses the wall at x = " + x);
        }
        // Going round either end takes at least 2 × √(3² + 2²) ≈ 7.2 m, so any path through the
        // wall would be shorter than this bound.
        Assert.True(r.LengthFeet > M(6));
    }

    [Fact]
    public void Planner_routes_through_the_doorway_of_a_closed_door()
    {
        var model = new AvatarModel(slabOnly: true);
        // Two wall pieces leave a 1 m gap at x −0.5..0.5, and the door added next closes it.
        Box(model.Doc, BuiltInCategory.OST_Walls, P(-6, -0.1, 0), P(-0.5, 0.1, 3));
        Box(model.Doc, BuiltInCategory.OST_Walls, P(0.5, -0.1, 0), P(6, 0.1, 3));
        model.AddDoor(0, 0);
        SceneModel scene = model.Scene(out MeshCollider collider);
        // The planner is given the doors so it can open them while it searches.
        var doors = new DoorController(scene.Doors, collider);
        var route = new EscapeRoute { Auto = true, Points = { new Vec3(M(-3), M(-3), 0), new Vec3(M(3), M(3), 0) } };

        bool planned = EscapePlanner.Plan(route, collider, doors, out EscapePlan plan, out string error, out _, out _);

        Assert.True(planned, error);
        Assert.True(plan.Clean);
        // Blocked holds one flag for each point.
        Assert.Equal(plan.Points.Count, plan.Blocked.Count);
        int crossing = plan.Points.FindIndex(p => p.Y > 0);
        Vec3 a = plan.Points[crossing - 1], b = plan.Points[crossing];
        // The step that first reaches y > 0 is intersected with the wall line, which must fall
        // inside the doorway.
        double x = a.X + (b.X - a.X) * (0 - a.Y) / (b.Y - a.Y);
        Assert.InRange(x, M(-0.5), M(0.5));
        // The door is shut again once the search is over.
        Assert.True(collider.Raycast(new XYZ(0, M(-1), M(1)), XYZ.BasisY, M(2), out _));
    }

    [Fact]
    public void Planner_crosses_a_wall_with_no_way_round_and_names_it()
    {
        var model = new AvatarModel(slabOnly: true);
        // This wall spans the whole slab, so there is no way round it. No door controller is
        // passed.
        Element wall = Box(model.Doc, BuiltInCategory.OST_Walls, P(-6, -0.1, 0), P(6, 0.1, 3));
        model.Scene(out MeshCollider collider);
        var route = new EscapeRoute { Auto = true, Points = { new Vec3(0, M(-3), 0), new Vec3(0, M(3), 0) } };

        bool planned = EscapePlanner.Plan(route, collider, null, out EscapePlan plan, out string error,
            out List<long[]> blockers, out string label);

        Assert.True(planned, error);
        Assert.False(plan.Clean);
        Assert.Contains(true, plan.Blocked);
        Assert.NotNull(label);
        // Each blocker array starts with the element id of the obstacle.
        Assert.Contains(blockers, b => b[0] == wall.Id.Value);
    }

    [Fact]
    public void Planner_refuses_an_end_off_the_model_and_says_which()
    {
        var model = new AvatarModel(slabOnly: true);
        model.Scene(out MeshCollider collider);
        // x = 30 m lies outside the slab, which spans −6..6 m.
        var offStart = new EscapeRoute { Auto = true, Points = { new Vec3(M(30), 0, 0), new Vec3(0, 0, 0) } };
        var offExit = new EscapeRoute { Auto = true, Points = { new Vec3(0, 0, 0), new Vec3(M(30), 0, 0) } };

        Assert.False(EscapePlanner.Plan(offStart, collider, null, out EscapePlan plan, out string startError, out _, out _));
        Assert.False(EscapePlanner.Plan(offExit, collider, null, out _, out string exitError, out _, out _));

        // A refused route gives no plan.
        Assert.Null(plan);
        Assert.StartsWith("The starting point is not standing on a floor", startError);
        Assert.StartsWith("The destination point is not standing on a floor", exitError);
    }
}
