// Stand-in for Revit's API (Element, ElementType, Location): only the members the add-ins call. An element keeps
// its geometry, parameters and location in memory; tests and the example host build them with the public
// constructors and settable members and add them with Document.Add.
namespace Autodesk.Revit.DB;

public partial class Element
{
    private string _name = string.Empty;
    private readonly List<Parameter> _parameters = new();
    private readonly Dictionary<Definition, Parameter> _bound = new();
    internal BuiltInCategory CategoryKey = BuiltInCategory.INVALID;

    public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
    public Document Document { get; internal set; }
    public string UniqueId { get; internal set; } = string.Empty;

    /// <summary>The element's name; once the element is in a model, renaming needs a transaction.</summary>
    public virtual string Name
    {
        get => _name;
        set
        {
            string old = _name;
            Change(() => _name = old);
            _name = value ?? string.Empty;
        }
    }

    /// <summary>A change through the API: needs the model's open transaction once the element is in one.</summary>
    internal void Change(Action undo) => Document?.Modifying(undo);

    /// <summary>The document's category object for the category the element was added with; null when none.</summary>
    public Category Category => Document == null || CategoryKey == BuiltInCategory.INVALID
        ? null : Document.Settings.Categories.get_Item(CategoryKey);

    /// <summary>The level the element is placed on (fill: set it before or after adding).</summary>
    public ElementId LevelId { get; set; } = ElementId.InvalidElementId;

    /// <summary>The element's workset (fill: the id of a workset added with Document.AddWorkset).</summary>
    public WorksetId WorksetId { get; set; } = WorksetId.InvalidWorksetId;

    /// <summary>The element's location (fill: a LocationPoint or LocationCurve).</summary>
    public Location Location { get; set; }

    /// <summary>Fill: the element's type id, answered by GetTypeId.</summary>
    public ElementId TypeId { get; set; } = ElementId.InvalidElementId;

    public virtual ElementId GetTypeId() => TypeId;

    /// <summary>Fill: the element's own geometry (solids, meshes, curves) in model coordinates.</summary>
    public List<GeometryObject> GeometryObjects { get; } = new();

    /// <summary>Fill: a model box for an element without geometry; when null the box is computed from the geometry.</summary>
    public BoundingBoxXYZ BoundingBox { get; set; }

    internal virtual BuiltInCategory DefaultCategory => BuiltInCategory.INVALID;

    /// <summary>The geometry as Revit hands it out: own objects, plus the placed symbol for an instance. Null when there is none.</summary>
    public GeometryElement get_Geometry(Options options)
    {
        var list = new List<GeometryObject>();
        CollectGeometry(list, options ?? new Options());
        return list.Count == 0 ? null : new GeometryElement(list);
    }

    internal virtual void CollectGeometry(List<GeometryObject> into, Options options)
    {
        foreach (var g in GeometryObjects)
            if (options.IncludeNonVisibleObjects || g.Visibility == Visibility.Visible)
                into.Add(g);
    }

    /// <summary>The model-space axis-aligned box of all the element's geometry (or the fill box); null when it has none.</summary>
    public BoundingBoxXYZ get_BoundingBox(View view)
    {
        if (BoundingBox != null)
            return new BoundingBoxXYZ { Min = BoundingBox.Min, Max = BoundingBox.Max, Transform = new Transform(BoundingBox.Transform) };
        return BoundingBoxXYZ.Around(ExtentPoints());
    }

    /// <summary>Points whose box is the element's box: all its geometry, visible or not.</summary>
    internal virtual IEnumerable<XYZ> ExtentPoints()
    {
        var list = new List<GeometryObject>();
        CollectGeometry(list, new Options { IncludeNonVisibleObjects = true });
        return list.SelectMany(g => g.Points());
    }

    // ---- parameters ----

    public ParameterSet Parameters => new ParameterSet(AllParameters().ToList());

    public Parameter get_Parameter(BuiltInParameter parameterId) =>
        _parameters.FirstOrDefault(p => p.Definition is InternalDefinition d && d.BuiltInParameter == parameterId);

    public Parameter LookupParameter(string name) => AllParameters().FirstOrDefault(p => p.Definition.Name == name);

    /// <summary>Fill: gives the element a built-in parameter; the value's type sets the storage type (string, double, int, ElementId).</summary>
    public Parameter AddParameter(BuiltInParameter builtInParameter, object value, bool isReadOnly = false) =>
        AddParameter(new InternalDefinition(builtInParameter.ToString(), builtInParameter), value, isReadOnly);

    /// <summary>Fill: gives the element a named (family or project) parameter.</summary>
    public Parameter AddParameter(string name, object value, bool isReadOnly = false) =>
        AddParameter(new InternalDefinition(name, BuiltInParameter.INVALID), value, isReadOnly);

    private Parameter AddParameter(Definition definition, object value, bool isReadOnly)
    {
        var p = new Parameter(this, definition, Parameter.StorageOf(value), value, isReadOnly);
        _parameters.Add(p);
        return p;
    }

    /// <summary>Own parameters, then one per parameter bound to the element's category (empty until set).</summary>
    private IEnumerable<Parameter> AllParameters()
    {
        foreach (var p in _parameters) yield return p;
        if (Document == null) yield break;
        foreach (var d in Document.ParameterBindings.BoundTo(Category).ToList())
        {
            if (!_bound.TryGetValue(d, out var p))
                _bound[d] = p = new Parameter(this, d, d.GetDataType() == SpecTypeId.String.Text ? StorageType.String : StorageType.Double,
                    null, d is ExternalDefinition e && !e.UserModifiable);
            yield return p;
        }
    }
}

/// <summary>A type: elements that WhereElementIsNotElementType leaves out.</summary>
public class ElementType : Element
{
    private string _familyName = string.Empty;

    /// <summary>The type's family name (a FamilySymbol answers its family's name).</summary>
    public virtual string FamilyName { get => _familyName; set => _familyName = value ?? string.Empty; }
}

public abstract class Location { }

public class LocationPoint : Location
{
    public LocationPoint(XYZ point, double rotation = 0.0) { Point = point; Rotation = rotation; }
    public XYZ Point { get; }
    /// <summary>Rotation about Z in radians.</summary>
    public double Rotation { get; }
}

public class LocationCurve : Location
{
    public LocationCurve(Curve curve) { Curve = curve; }
    public Curve Curve { get; }
}
