using Autodesk.Revit.DB;
using DalviRo.Avatar.Scene;
using Xunit;
using static DalviRo.Tests.Avatar.AvatarModel;

namespace DalviRo.Tests.Avatar;

/// <summary>Walk 3D's first steps: the scene extracted around the start, and the collider built on it.</summary>
public class SceneTests
{
    [Fact]
    public void Build_batches_walls_and_floors_collides_with_everything_and_keeps_the_door_apart()
    {
        var m = new AvatarModel();

        SceneModel scene = m.Scene(out _);

        // Five boxes of twelve triangles each, drawn and collided; the room and the level have none.
        Assert.Equal(5, scene.ElementsProcessed);
        Assert.Equal(60, scene.RenderTriangles);
        Assert.Equal(60, scene.Collision.Count);
        Assert.Contains(scene.Batches, b => b.XRay == (byte)XRayCategory.Walls && (b.R, b.G, b.B) == (226, 223, 216));
        Assert.Contains(scene.Batches, b => b.XRay == (byte)XRayCategory.Floors && (b.R, b.G, b.B) == (198, 192, 182));
        Assert.DoesNotContain(scene.Batches, b => b.XRay == (byte)XRayCategory.Doors);

        // The leaf: its own batch, its collision run, and a hinge on the opening's west jamb.
        DoorInfo door = Assert.Single(scene.Doors);
        Assert.Equal(m.Door.Id.Value, door.ElementId);
        RenderBatch leaf = scene.DoorBatches[door.BatchIndex];
        Assert.Equal((byte)XRayCategory.Doors, leaf.XRay);
        Assert.Equal(12, leaf.TriangleCount);
        Assert.Equal(12, door.CollisionCount);
        for (int t = door.CollisionStart; t < door.CollisionStart + door.CollisionCount; t++)
            Assert.Equal(door.ElementId, scene.Collision.ElementIds[t]);
        Assert.Equal(M(1.0), door.Width, 9);
        Assert.Equal(M(2.0), door.HingeX, 9);
        Assert.Equal(M(4.1), door.HingeY, 9);
        Assert.Equal((0.0, 1.0), (door.FacingX, door.FacingY));
    }

    [Fact]
    public void Collider_ray_stops_at_the_wall_face_and_ground_is_the_top_of_the_floor_under_the_point()
    {
        var m = new AvatarModel();
        m.Scene(out MeshCollider collider);

        Assert.True(collider.Raycast(P(0, 0, 1), XYZ.BasisY, M(10), out double distance, out long element, out long link));
        Assert.Equal(M(4.0), distance, 4);
        Assert.Equal(m.WallWest.Id.Value, element);
        Assert.Equal(0, link);

        Assert.True(collider.GroundHeight(0, 0, M(1), M(0.5), M(5), out double ground));
        Assert.Equal(0.0, ground, 4);
        Assert.True(collider.GroundHeight(0, M(-4), M(1), M(0.5), M(5), out ground));
        Assert.Equal(M(0.15), ground, 4);
        // Beyond the slab there is nothing to stand on.
        Assert.False(collider.GroundHeight(M(8), 0, M(1), M(0.5), M(5), out _));
    }

    [Fact]
    public void Linked_model_is_placed_by_its_link_transform_its_triangles_carry_the_link_id_and_a_turned_link_is_searched_whole()
    {
        var m = new AvatarModel();
        var linked = new Document("Annex");
        var level = linked.Add(new Level(0.0));
        Element annexWall = Wall(linked, level, -6, 6, 1, 3);
        // The annex is set 10 m further north: its wall stands at y 10.9..11.1.
        RevitLinkInstance link = m.Doc.Add(new RevitLinkInstance(linked, Transform.CreateTranslation(P(0, 10, 0))));

        SceneModel scene = m.Scene(out MeshCollider collider);

        Assert.Equal(72, scene.Collision.Count);
        // Seen from inside the annex's room, past the host's north wall.
        Assert.True(collider.Raycast(P(0, 6, 1), XYZ.BasisY, M(10), out double distance, out long element, out long linkId));
        Assert.Equal(M(4.9), distance, 4);
        Assert.Equal(annexWall.Id.Value, element);
        Assert.Equal(link.Id.Value, linkId);

        // A link turned 45 degrees: its box at link y 5..6 m lies 4 to 5 m from the start, well
        // inside the search area, and still comes in.
        var shed = new Document("Shed");
        Box(shed, BuiltInCategory.OST_GenericModel, P(0, 5, 0), P(1, 6, 1));
        m.Doc.Add(new RevitLinkInstance(shed, Transform.CreateRotation(XYZ.BasisZ, Math.PI / 4)));

        Assert.Equal(84, m.Scene(out _).Collision.Count);
    }

    [Fact]
    public void Transparent_faces_collide_but_render_only_on_curtain_panels_in_a_glass_batch()
    {
        var m = new AvatarModel();
        var glass = m.Doc.Add(new Material { Name = "Glass", Color = new Color(180, 200, 220), Transparency = 80 });
        Element window = Box(m.Doc, BuiltInCategory.OST_Windows, P(-5, 4.12, 1), P(-4, 4.18, 2));
        ((Solid)window.GeometryObjects[0]).MaterialElementId = glass.Id;
        Element panel = Box(m.Doc, BuiltInCategory.OST_CurtainWallPanels, P(4, 4.12, 1), P(5, 4.18, 2));
        ((Solid)panel.GeometryObjects[0]).MaterialElementId = glass.Id;

        SceneModel scene = m.Scene(out _);

        Assert.Equal(84, scene.Collision.Count);
        // Window and panel alike carry the flag the rain's view ray looks through.
        Assert.Equal(24, scene.Collision.Flags.Count(f => (f & 4) != 0));
        Assert.Equal(72, scene.RenderTriangles);
        RenderBatch pane = Assert.Single(scene.Batches, b => b.Glass);
        Assert.Equal(12, pane.TriangleCount);
        Assert.Equal((byte)XRayCategory.Windows, pane.XRay);
        Assert.Equal((180, 200, 220), (pane.R, pane.G, pane.B));
    }

    [Fact]
    public void Object_over_the_collision_threshold_becomes_one_box_and_a_large_one_keeps_its_triangles()
    {
        var m = new AvatarModel();
        // Two boxes each: 24 triangles, over a threshold of 12.
        Element chair = Box(m.Doc, BuiltInCategory.OST_Furniture, P(-1, -1, 0), P(-0.5, -0.5, 0.45));
        chair.GeometryObjects.Add(new Solid(P(-1, -1, 0.45), P(-0.9, -0.5, 0.9)));
        Element table = Box(m.Doc, BuiltInCategory.OST_Furniture, P(0, -1, 0.7), P(3, 0.5, 0.75));
        table.GeometryObjects.Add(new Solid(P(0, -1, 0), P(0.05, -0.95, 0.7)));

        SceneModel scene = m.Scene(out MeshCollider collider, options: new SceneBuilder.BuildOptions { MaxCollisionTrianglesPerElement = 12 });

        Assert.Equal(1, scene.ElementsBoxed);
        Assert.Equal(60 + 12 + 24, scene.Collision.Count);
        Assert.Equal(60 + 24 + 24, scene.RenderTriangles);
        // The chair's box is its whole extent, back included.
        Assert.True(collider.GroundHeight(M(-0.7), M(-0.7), M(1.5), M(0.1), M(2), out double top));
        Assert.Equal(M(0.9), top, 4);
    }
}
