using Autodesk.Revit.DB;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Rendering;
using DalviRo.Avatar.Scene;
using Xunit;
using static DalviRo.Tests.Avatar.AvatarModel;

namespace DalviRo.Tests.Avatar;

/// <summary>
/// The walk as a session runs it: the scene built around the start, its collider, the procedural
/// character, the engine placed on the floor, then frames of input at 60 fps.
/// </summary>
public class WalkTests
{
    private const double Frame = 1.0 / 60.0;

    private static Walk3DEngine Start(AvatarModel m, XYZ start, double yaw, bool placeOnFloor = true)
    {
        SceneModel scene = m.Scene(out MeshCollider collider, start);
        var engine = new Walk3DEngine(collider, new ProceduralAvatar(), start, yaw, scene.Doors);
        if (placeOnFloor) engine.PlaceOnFloor(start);
        return engine;
    }

    private static void Run(Walk3DEngine engine, WalkInput input, double seconds)
    {
        for (int i = 0; i < (int)Math.Round(seconds / Frame); i++)
        {
            engine.Update(Frame, input);
            input.ClearPerFrame();
        }
    }

    [Fact]
    public void Walking_forward_stops_at_the_wall()
    {
        var engine = Start(new AvatarModel(), P(0, 1, 0), 0.0);

        Run(engine, new WalkInput { Forward = 1 }, 4.0);

        // The wall's face is at y = 4 m; the body keeps its radius from it.
        XYZ p = engine.Avatar.Position;
        Assert.InRange(p.Y, M(4.0 - 0.28 - 0.05), M(4.0 - 0.28 + 0.005));
        Assert.Equal(0.0, p.Z, 3);
        Assert.True(engine.Avatar.IsGrounded);
    }

    [Fact]
    public void Walking_onto_a_low_step_climbs_it()
    {
        // Facing south, toward the 15 cm step that starts at y = −2 m.
        var engine = Start(new AvatarModel(), P(0, -1, 0), Math.PI);

        Run(engine, new WalkInput { Forward = 1 }, 2.5);

        XYZ p = engine.Avatar.Position;
        Assert.True(p.Y < M(-2.5), "walked on to y = " + p.Y * 0.3048);
        Assert.Equal(M(0.15), p.Z, 3);
        Assert.True(engine.Avatar.IsGrounded);
    }

    [Fact]
    public void A_ledge_higher_than_the_step_allowance_stops_the_walk()
    {
        // 45 cm with level ground behind it: more than the 40 cm a landing is allowed.
        var m = new AvatarModel();
        Box(m.Doc, BuiltInCategory.OST_Floors, P(-6, -1, 0), P(-4, 1, 0.45));
        var engine = Start(m, P(-2.5, 0, 0), -Math.PI / 2);

        Run(engine, new WalkInput { Forward = 1 }, 2.5);

        Assert.True(engine.Avatar.Position.X > M(-4 + 0.1), "walked on to x = " + engine.Avatar.Position.X * 0.3048);
        Assert.Equal(0.0, engine.Avatar.Position.Z, 3);
    }

    [Fact]
    public void Avatar_dropped_above_the_floor_falls_onto_it()
    {
        var engine = Start(new AvatarModel(), P(0, 0, 1.5), 0.0, placeOnFloor: false);

        Run(engine, new WalkInput(), 0.2);
        Assert.False(engine.Avatar.IsGrounded);
        Assert.InRange(engine.Avatar.Position.Z, M(0.3), M(1.4));

        Run(engine, new WalkInput(), 1.0);
        Assert.True(engine.Avatar.IsGrounded);
        Assert.Equal(0.0, engine.Avatar.Position.Z, 3);
    }

    [Fact]
    public void Interact_by_a_closed_door_opens_it_and_the_avatar_walks_through()
    {
        var m = new AvatarModel();
        var engine = Start(m, P(2.5, 2.8, 0), 0.0);
        var swung = new List<(int Batch, double Angle)>();
        engine.Doors.OnAngleChanged = (batch, angle) => swung.Add((batch, angle));
        DoorInfo door = engine.Doors.All[0];

        // The closed leaf (its face at y = 4.075 m) stops the walk.
        Run(engine, new WalkInput { Forward = 1 }, 2.0);
        Assert.True(engine.Avatar.Position.Y < M(4.075 - 0.2));

        Run(engine, new WalkInput { Interact = true }, Frame);
        Run(engine, new WalkInput(), 1.5);
        Assert.True(door.IsOpen);
        Assert.Equal(1.75, door.AngleRadians, 9);
        Assert.Equal((0, 1.75), swung[^1]);

        Run(engine, new WalkInput { Forward = 1 }, 2.0);
        Assert.True(engine.Avatar.Position.Y > M(4.6), "stopped at y = " + engine.Avatar.Position.Y * 0.3048);
    }
}
