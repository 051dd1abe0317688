using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Scene;

namespace DalviRo.Tests.Avatar;

/// <summary>
/// A one-storey stand-in model, given in metres: a 12 × 12 m floor slab with its top at 0 and, unless
/// the slab alone is asked for, a north wall (y 4..4.2, 3 m high) with a 1 m opening at x 2..3 that
/// holds a closed door, a 15 cm step over the south strip (y −6..−2) and one room between the step
/// and the wall. A test adds its own walls, doors or obstacles to either.
/// </summary>
internal sealed class AvatarModel
{
    public readonly Document Doc = new Document("House");
    public readonly Level Level;
    public readonly View3D View;
    public readonly Element WallWest;
    public readonly FamilyInstance Door;
    public readonly Room Room;

    public AvatarModel(bool slabOnly = false)
    {
        Level = Doc.Add(new Level(0.0) { Name = "Ground" });
        View = Doc.Add(new View3D(new ViewOrientation3D(P(0, -20, 10), new XYZ(0, 1, 1), new XYZ(0, 1, -1))));
        Box(Doc, BuiltInCategory.OST_Floors, P(-6, -6, -0.3), P(6, 6, 0), Level);
        if (slabOnly) return;
        WallWest = Wall(Doc, Level, -6, 2, 4.1, 3);
        Wall(Doc, Level, 3, 6, 4.1, 3);
        Box(Doc, BuiltInCategory.OST_Floors, P(-6, -6, 0), P(6, -2, 0.15), Level);
        Door = AddDoor(2.5, 4.1);
        Room = NewRoom(Level, "101", "Hall", 3, (-6, -2), (6, -2), (6, 4), (-6, 4));
        Doc.Add(Room);
    }

    public static double M(double metres) => AvatarUnits.M(metres);

    public static XYZ P(double x, double y, double z) => new XYZ(M(x), M(y), M(z));

    /// <summary>
    /// A closed door centred on (x, y) in a wall along X. The leaf in the symbol's own frame: 1 m
    /// wide along X, 5 cm thick, hung at the opening's centre; the instance's X is the hand, its Y the facing.
    /// </summary>
    public FamilyInstance AddDoor(double x, double y)
    {
        var family = Doc.Add(new Family(BuiltInCategory.OST_Doors) { Name = "Single" });
        var symbol = new FamilySymbol(family) { Name = "900" };
        symbol.GeometryObjects.Add(new Solid(P(-0.5, -0.025, 0), P(0.5, 0.025, 2.1)));
        Doc.Add(symbol);
        return Doc.Add(new FamilyInstance(symbol, P(x, y, 0)) { LevelId = Level.Id });
    }

    /// <summary>The scene and collider as Walk3DSession.Launch builds them around <paramref name="start"/> (default: the origin).</summary>
    public SceneModel Scene(out MeshCollider collider, XYZ start = null, SceneBuilder.BuildOptions options = null)
    {
        SceneModel scene = SceneBuilder.Build(Doc, View, start ?? XYZ.Zero, options ?? new SceneBuilder.BuildOptions());
        collider = new MeshCollider(scene.Collision, 0);
        return scene;
    }

    /// <summary>An element of <paramref name="category"/> whose geometry is the box min..max.</summary>
    public static Element Box(Document doc, BuiltInCategory category, XYZ min, XYZ max, Level level = null)
    {
        var e = new Element { LevelId = level?.Id ?? ElementId.InvalidElementId };
        e.GeometryObjects.Add(new Solid(min, max));
        return doc.Add(e, category);
    }

    /// <summary>A 20 cm wall along X at <paramref name="y"/>, its location line on its centre, from the level up.</summary>
    public static Element Wall(Document doc, Level level, double x0, double x1, double y, double height)
    {
        double z = AvatarUnits.ToMeters(level.Elevation);
        var e = Box(doc, BuiltInCategory.OST_Walls, P(x0, y - 0.1, z), P(x1, y + 0.1, z + height), level);
        e.Location = new LocationCurve(Line.CreateBound(new XYZ(M(x0), M(y), level.Elevation), new XYZ(M(x1), M(y), level.Elevation)));
        return e;
    }

    /// <summary>A room (not yet added) on <paramref name="level"/> bounded by the corners, in metres.</summary>
    public static Room NewRoom(Level level, string number, string name, double height, params (double X, double Y)[] corners)
    {
        var loop = new List<Curve>();
        for (int i = 0; i < corners.Length; i++)
        {
            var (a, b) = (corners[i], corners[(i + 1) % corners.Length]);
            loop.Add(Line.CreateBound(new XYZ(M(a.X), M(a.Y), level.Elevation), new XYZ(M(b.X), M(b.Y), level.Elevation)));
        }
        return new Room(M(height), loop) { LevelId = level.Id, Number = number, Name = name };
    }
}
