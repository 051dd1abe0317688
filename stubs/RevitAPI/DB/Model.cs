// Stand-in for Revit's API (levels, materials, styles, worksets, lines, project information): only the members the
// add-ins call, each holding what a test or the example host gives it.
namespace Autodesk.Revit.DB;

public class Level : Element
{
    /// <summary>Fill: a level at <paramref name="elevation"/> feet.</summary>
    public Level(double elevation) { Elevation = elevation; }
    public double Elevation { get; set; }
    internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Levels;
}

public class Color
{
    public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; IsValid = true; }
    public byte Red { get; }
    public byte Green { get; }
    public byte Blue { get; }
    public bool IsValid { get; }
}

/// <summary>A colour with a transparency, each 0..255.</summary>
public class ColorWithTransparency
{
    private readonly uint _red, _green, _blue;
    public ColorWithTransparency(uint red, uint green, uint blue, uint transparency) => (_red, _green, _blue) = (red, green, blue);
    public uint GetRed() => _red;
    public uint GetGreen() => _green;
    public uint GetBlue() => _blue;
}

public class Material : Element
{
    public Color Color { get; set; } = new Color(127, 127, 127);
    /// <summary>Transparency 0..100.</summary>
    public int Transparency { get; set; }
}

/// <summary>A line style or subcategory geometry is drawn with.</summary>
public class GraphicsStyle : Element
{
    /// <summary>Fill: the style of <paramref name="category"/> (a subcategory such as Light Source).</summary>
    public GraphicsStyle(BuiltInCategory category) { _category = category; }
    private readonly BuiltInCategory _category;
    public Category GraphicsStyleCategory => Document?.Settings.Categories.get_Item(_category);
}

/// <summary>A model, detail or symbolic line.</summary>
public class CurveElement : Element
{
    /// <summary>Fill: a line element along <paramref name="curve"/>.</summary>
    public CurveElement(Curve curve)
    {
        GeometryCurve = curve;
        Location = new LocationCurve(curve);
        GeometryObjects.Add(curve);
    }
    public Curve GeometryCurve { get; }
    internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Lines;
}

public class ReferencePlane : Element { }

public class ProjectInfo : Element { }

public enum WorksetKind { OtherWorkset, UserWorkset, FamilyWorkset, StandardWorkset, ViewWorkset }

public class WorksetId : IEquatable<WorksetId>
{
    public WorksetId(int id) { IntegerValue = id; }
    public int IntegerValue { get; }
    public static WorksetId InvalidWorksetId => new WorksetId(-1);
    public bool Equals(WorksetId other) => other is not null && other.IntegerValue == IntegerValue;
    public override bool Equals(object obj) => Equals(obj as WorksetId);
    public override int GetHashCode() => IntegerValue;
}

public class Workset
{
    internal Workset(WorksetId id, string name, WorksetKind kind, bool isOpen, bool isVisibleByDefault)
    {
        Id = id; Name = name; Kind = kind; IsOpen = isOpen; IsVisibleByDefault = isVisibleByDefault;
    }
    public WorksetId Id { get; }
    public string Name { get; }
    public WorksetKind Kind { get; }
    public bool IsOpen { get; }
    public bool IsVisibleByDefault { get; }
}

public class WorksetTable
{
    private readonly List<Workset> _worksets;
    internal WorksetTable(List<Workset> worksets) { _worksets = worksets; }
    /// <summary>The workset with that id, or null.</summary>
    public Workset GetWorkset(WorksetId id) => _worksets.FirstOrDefault(w => w.Id.Equals(id));
}
