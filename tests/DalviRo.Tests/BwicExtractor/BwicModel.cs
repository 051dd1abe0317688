using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace DalviRo.Tests.BwicExtractor;

/// <summary>
/// A stand-in model for the BWIC tests: one level and a Generic Models family "BWIC Opening"
/// whose type is a 2 ft cube centred on its origin. Lengths are in feet.
/// </summary>
internal sealed class BwicModel
{
    public readonly Document Doc;
    public readonly Level Level;
    public readonly FamilySymbol Opening;

    public BwicModel(string title = "Model")
    {
        // Each model gets its own shared-parameter file, so no test sees another's definitions.
        var sharedParameters = Path.Combine(Directory.CreateTempSubdirectory("dalviro-bwic-").FullName, "shared.txt");
        File.WriteAllText(sharedParameters, string.Empty);
        Doc = new Document(title, new Application { SharedParametersFilename = sharedParameters });
        Level = Doc.Add(new Level(0) { Name = "Level 1" });
        Opening = Symbol("BWIC Opening", BuiltInCategory.OST_GenericModel);
    }

    /// <summary>A family type of <paramref name="category"/> with the 2 ft cube as its geometry.</summary>
    public FamilySymbol Symbol(string familyName, BuiltInCategory category)
    {
        var family = Doc.Add(new Family(category) { Name = familyName });
        var symbol = new FamilySymbol(family) { Name = "600x600" };
        symbol.GeometryObjects.Add(new Solid(new XYZ(-1, -1, -1), new XYZ(1, 1, 1)));
        return Doc.Add(symbol);
    }

    public FamilyInstance Place(FamilySymbol symbol, double x = 0, double y = 0) =>
        Doc.Add(new FamilyInstance(symbol, new XYZ(x, y, 0)) { LevelId = Level.Id });

    /// <summary>Adds <paramref name="element"/> as the box <paramref name="min"/>..<paramref name="max"/>.</summary>
    public T Box<T>(T element, XYZ min, XYZ max, BuiltInCategory category = BuiltInCategory.INVALID) where T : Element
    {
        element.GeometryObjects.Add(new Solid(min, max));
        element.LevelId = Level.Id;
        return Doc.Add(element, category);
    }

    /// <summary>A duct along X through y = <paramref name="y"/>, 1 ft square.</summary>
    public T Run<T>(T element, double y) where T : Element =>
        Box(element, new XYZ(-5, y - 0.5, -0.5), new XYZ(5, y + 0.5, 0.5));
}
