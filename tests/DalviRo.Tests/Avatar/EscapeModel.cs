using Autodesk.Revit.DB;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Scene;

namespace DalviRo.Tests.Avatar;

/// <summary>
/// A stand-in model for the escape tests: a 12 m square floor slab with its top at z = 0, to
/// which a test adds walls, a door or an obstacle, then builds the walking scene the way the
/// Walk 3D session does. Arguments are in metres.
/// </summary>
internal sealed class EscapeModel
{
    public readonly Document Doc = new Document("Escape model");

    public EscapeModel()
    {
        Box(BuiltInCategory.OST_Floors, -6, -6, -0.2, 6, 6, 0);
    }

    public static double M(double metres) => AvatarUnits.M(metres);

    /// <summary>An element of the category whose geometry is the box between the two corners.</summary>
    public Element Box(BuiltInCategory category, double x0, double y0, double z0, double x1, double y1, double z1)
    {
        var e = new Element();
        e.GeometryObjects.Add(new Solid(new XYZ(M(x0), M(y0), M(z0)), new XYZ(M(x1), M(y1), M(z1))));
        return Doc.Add(e, category);
    }

    /// <summary>A closed 1 m door leaf centred on (x, y), in a wall along X.</summary>
    public FamilyInstance Door(double x, double y)
    {
        var family = Doc.Add(new Family(BuiltInCategory.OST_Doors) { Name = "Single door" });
        var symbol = new FamilySymbol(family) { Name = "1000 x 2100" };
        symbol.GeometryObjects.Add(new Solid(new XYZ(M(-0.5), M(-0.03), 0), new XYZ(M(0.5), M(0.03), M(2.1))));
        Doc.Add(symbol);
        return Doc.Add(new FamilyInstance(symbol, new XYZ(M(x), M(y), 0)));
    }

    /// <summary>The scene and collider as Walk3DSession.Launch builds them.</summary>
    public SceneModel Scene(out MeshCollider collider)
    {
        SceneModel scene = SceneBuilder.Build(Doc, null, XYZ.Zero, new SceneBuilder.BuildOptions());
        collider = new MeshCollider(scene.Collision, 0);
        return scene;
    }
}
