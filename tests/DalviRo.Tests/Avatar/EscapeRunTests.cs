/*
 * Drives an escape run the way a window does: a slab-only model and its collider are built, a
 * Walk3DEngine is placed on the floor at the route's start, EscapeRun.Begin takes the engine, and
 * the test then alternates engine.Update and run.Step until the run stops. The first test checks
 * the completed result: the ids and names, a distance equal to the route's length, a start time
 * taken at Begin, one clash with the column, and the engine's Driver released. The second shows
 * Begin refusing bad input without changing the engine, and shows the order of EscapeRoute's
 * problem checks. The third feeds ClashDetector positions by hand.
 */
using Autodesk.Revit.DB;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Escape;
using DalviRo.Avatar.Rendering;
using DalviRo.Avatar.Review;
using DalviRo.Avatar.Scene;
using Xunit;
using static DalviRo.Tests.Avatar.AvatarModel;

namespace DalviRo.Tests.Avatar;

/// <summary>A simulation driven frame by frame, as the Walk 3D window drives it.</summary>
public class EscapeRunTests
{
    [Fact]
    public void A_drawn_route_runs_to_Completed_and_records_the_obstacle_it_crosses()
    {
        var model = new AvatarModel(slabOnly: true);
        // A 0.4 by 0.4 column, 2.5 high, centred on x = 0, which is the line the route follows
        // from y −2.5 to y 2.5, so walking the route must pass through it.
        Element column = Box(model.Doc, BuiltInCategory.OST_Columns, P(-0.2, -0.2, 0), P(0.2, 0.2, 2.5));
        SceneModel scene = model.Scene(out MeshCollider collider);
        var route = new EscapeRoute
        {
            Id = "ER-001", Name = "Across the column", LevelName = "Level 1",
            Points = { new Vec3(0, M(-2.5), M(0.05)), new Vec3(0, M(2.5), M(0.05)) }
        };
        // The engine starts at the route's first point, so the run begins where the route begins.
        var start = new XYZ(0, M(-2.5), M(0.05));
        var engine = new Walk3DEngine(collider, new ProceduralAvatar(), start, 0, scene.Doors);
        engine.PlaceOnFloor(start);
        // "Escape model" comes back as Result.ModelName below.
        var run = new EscapeRun(route, "Escape model");
        int ended = 0;
        // Ended is counted rather than just flagged, so the assertion below shows it fired once
        // and not on every frame.
        run.Ended = r => ended++;

        // begun and running bracket the Begin call, so StartedAt can be checked to fall inside
        // that span.
        DateTime begun = DateTime.UtcNow;
        // Begin's error text becomes the assertion message, so a refusal shows its reason.
        Assert.True(run.Begin(engine, out string error), error);
        DateTime running = DateTime.UtcNow;
        Assert.Equal(EscapeStatus.Running, run.Status);
        // The first frame comes a second later, so the end, cut to whole seconds, is after Begin returned.
        Thread.Sleep(1000);
        var input = new WalkInput();
        // 3000 frames of 1/30 s is 100 simulated seconds, a cap in case the run never ends; the
        // normal exit is IsRunning turning false.
        for (int frame = 0; frame < 3000 && run.IsRunning; frame++)
        {
            // The engine moves first and Step then reads the moved engine, the same order the
            // window uses each frame.
            engine.Update(1.0 / 30, input);
            run.Step(engine);
        }

        Assert.Equal(EscapeStatus.Completed, run.Status);
        Assert.Equal(1, ended);
        EscapeSimulation result = run.Result;
        Assert.Equal("ER-001", result.RouteId);
        Assert.Equal("Escape model", result.ModelName);
        // The distance is compared to six decimal places with the route's own length in feet.
        Assert.Equal(route.LengthFeet, result.DistanceFeet, 6);
        // The saved start is when the run began, not when it ended.
        DateTime started = DateTime.Parse(result.StartedAt, null, System.Globalization.DateTimeStyles.AdjustToUniversal);
        // The lower bound, begun minus one second, allows StartedAt to be cut to whole seconds;
        // the upper bound, running, would fail if the time were taken at the end, which comes at
        // least a second later because of the Sleep.
        Assert.InRange(started, begun.AddSeconds(-1), running);
        // The column is crossed, and the floor under the feet is not a clash.
        EscapeClashEvent clash = Assert.Single(result.Clashes);
        // Only the column is reported, and event numbering starts at 1.
        Assert.Equal(column.Id.Value, clash.ElementId);
        Assert.Equal(1, clash.EventIndex);
        Assert.True(clash.EndTime >= clash.StartTime);
        // The engine is handed back to the user.
        Assert.Null(engine.Driver);
    }

    [Fact]
    public void Begin_refuses_a_route_with_a_problem_or_no_scene_and_leaves_the_engine_alone()
    {
        var model = new AvatarModel(slabOnly: true);
        SceneModel scene = model.Scene(out MeshCollider collider);
        var engine = new Walk3DEngine(collider, new ProceduralAvatar(), XYZ.Zero, 0, scene.Doors);
        // onePoint fails the route checks, while noEngine has a valid two-point route but is given
        // a null engine below.
        var onePoint = new EscapeRun(new EscapeRoute { Points = { new Vec3(1, 1, 0) } }, "m");
        var noEngine = new EscapeRun(new EscapeRoute { Points = { new Vec3(0, 0, 0), new Vec3(M(3), 0, 0) } }, "m");

        Assert.False(onePoint.Begin(engine, out string error));
        Assert.False(noEngine.Begin(null, out string noEngineError));

        Assert.Equal(Strings.EscapeRouteTooFewPoints, error);
        // A route problem leaves the run in Failed, not in its initial state.
        Assert.Equal(EscapeStatus.Failed, onePoint.Status);
        Assert.Equal("The 3D environment is not available.", noEngineError);
        // After both refusals the engine has no Driver and Ghost is off, so a failed start leaves
        // the user in control.
        Assert.Null(engine.Driver);
        Assert.False(engine.Ghost);

        // The route's other checks, in order, and an A-to-B route of two points stays valid.
        var empty = new EscapeRoute();
        // tooShort is 0.3 long; broken has a 5-long first segment and a NaN in its third point;
        // aToB is a 3-4-5 triangle's hypotenuse, which gives the length of 5 checked below.
        var tooShort = new EscapeRoute { Points = { new Vec3(0, 0, 0), new Vec3(M(0.3), 0, 0) } };
        var broken = new EscapeRoute { Points = { new Vec3(0, 0, 0), new Vec3(M(5), 0, 0), new Vec3(double.NaN, 0, 0) } };
        var aToB = new EscapeRoute { Auto = true, Points = { new Vec3(0, 0, 0), new Vec3(M(3), M(4), 0) } };
        // An empty route reports EscapeRouteEmpty, not the too-few-points message that a one-point
        // route gets.
        Assert.Equal(Strings.EscapeRouteEmpty, empty.Problem);
        Assert.Equal(Strings.EscapeRouteTooShort, tooShort.Problem);
        Assert.Equal(Strings.EscapeRouteBadCoordinates, broken.Problem);
        // A route marked Auto with just its two ends is still valid.
        Assert.True(aToB.IsValid);
        Assert.Equal(5.0, aToB.LengthMeters, 9);
    }

    [Fact]
    public void Clash_detector_splits_contacts_after_a_pause_and_ignores_a_near_miss()
    {
        var model = new AvatarModel(slabOnly: true);
        // The column that is touched: 0.4 square, centred at (0, −3), the point the body is moved
        // to below.
        Element touched = Box(model.Doc, BuiltInCategory.OST_Columns, P(-0.2, -3.2, 0), P(0.2, -2.8, 2.5));
        // A column turned 45 degrees whose nearest face is 0.32 m from the body's axis at the
        // origin: inside the 0.28 m footprint square, outside its circle.
        Transform diagonal = Transform.CreateRotation(XYZ.BasisZ, Math.PI / 4);
        // Each axis gets 0.47/√2, which puts the turned box's centre 0.47 out along the diagonal;
        // minus the box's half-width of 0.15, that gives the 0.32 gap.
        diagonal.Origin = new XYZ(M(0.47 / Math.Sqrt(2)), M(0.47 / Math.Sqrt(2)), 0);
        var missed = new Element();
        // The solid is added by hand to a new Element so that it can carry the rotation transform.
        missed.GeometryObjects.Add(new Solid(new XYZ(M(-0.15), M(-0.15), 0), new XYZ(M(0.15), M(0.15), M(2.5)), diagonal));
        model.Doc.Add(missed, BuiltInCategory.OST_Columns);
        // The collider is built after both columns are added, so it holds each of them.
        model.Scene(out MeshCollider collider);
        var detector = new ClashDetector(collider);
        var atColumn = new XYZ(0, M(-3), 0);

        // Samples at 0.0 and 0.1 at the column make one contact. At 0.5 the body is at the origin,
        // near only the missed column. At 0.6 it is back at the column, which opens a second
        // contact after the pause.
        detector.Step(0.0, atColumn);
        detector.Step(0.1, atColumn);
        detector.Step(0.5, XYZ.Zero);
        detector.Step(0.6, atColumn);
        // Finish also closes the contact that is still open at 0.6.
        List<EscapeClashEvent> events = detector.Finish();

        // Two events, both for the touched column; the near miss yields none.
        Assert.Equal(new[] { touched.Id.Value, touched.Id.Value }, events.Select(e => e.ElementId));
        // The second event has one sample, so it starts and ends at 0.6.
        Assert.Equal(new[] { (1, 0.0, 0.1), (2, 0.6, 0.6) }, events.Select(e => (e.EventIndex, e.StartTime, e.EndTime)));
    }
}
