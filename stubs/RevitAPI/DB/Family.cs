// Stand-in for Revit's API (families, instances, links, connectors): only the members the add-ins call. An
// instance places its symbol's geometry by its transform; a link instance places another Document.
namespace Autodesk.Revit.DB;

public class Family : Element
{
    private readonly BuiltInCategory _familyCategory;

    /// <summary>Fill: a loaded family whose instances fall in <paramref name="familyCategory"/>.</summary>
    public Family(BuiltInCategory familyCategory = BuiltInCategory.INVALID) { _familyCategory = familyCategory; }

    internal BuiltInCategory FamilyCategoryKey => _familyCategory;
}

/// <summary>A family type. Its GeometryObjects are the family's geometry in its own coordinates.</summary>
public class FamilySymbol : ElementType
{
    /// <summary>Fill: a type of <paramref name="family"/>.</summary>
    public FamilySymbol(Family family) { Family = family; }

    public Family Family { get; }
    public override string FamilyName { get => Family?.Name ?? string.Empty; set { } }
    internal override BuiltInCategory DefaultCategory => Family?.FamilyCategoryKey ?? BuiltInCategory.INVALID;
}

/// <summary>An element placed by a transform.</summary>
public abstract class Instance : Element
{
    private readonly Transform _placement;
    protected Instance(Transform placement) { _placement = placement == null ? Transform.Identity : new Transform(placement); }
    public Transform GetTransform() => new Transform(_placement);
    public Transform GetTotalTransform() => new Transform(_placement);
}

public class FamilyInstance : Instance
{
    private MEPModel _mepModel;

    /// <summary>Fill: an instance of <paramref name="symbol"/> at <paramref name="point"/>, turned by <paramref name="rotation"/> radians about Z.</summary>
    public FamilyInstance(FamilySymbol symbol, XYZ point, double rotation = 0.0)
        : this(symbol, Placement(point, rotation)) { }

    /// <summary>Fill: an instance of <paramref name="symbol"/> placed by <paramref name="placement"/>.</summary>
    public FamilyInstance(FamilySymbol symbol, Transform placement) : base(placement)
    {
        Symbol = symbol;
        Transform t = GetTransform();
        Location = new LocationPoint(t.Origin, Math.Atan2(t.BasisX.Y, t.BasisX.X));
    }

    private static Transform Placement(XYZ point, double rotation)
    {
        Transform t = Transform.CreateRotation(XYZ.BasisZ, rotation);
        t.Origin = point;
        return t;
    }

    public FamilySymbol Symbol { get; }

    /// <summary>Fill: the element that hosts the instance (a wall for a door, a floor for an opening).</summary>
    public Element Host { get; set; }

    public XYZ HandOrientation => GetTransform().BasisX.Normalize();
    public XYZ FacingOrientation => GetTransform().BasisY.Normalize();

    /// <summary>The MEP side of the instance, holding its connectors.</summary>
    public MEPModel MEPModel => _mepModel ??= new MEPModel(this);

    public override string Name { get => Symbol?.Name ?? base.Name; set => base.Name = value; }
    public override ElementId GetTypeId() => Symbol?.Id ?? ElementId.InvalidElementId;
    internal override BuiltInCategory DefaultCategory => Symbol?.Family?.FamilyCategoryKey ?? BuiltInCategory.INVALID;

    /// <summary>Own geometry, then the symbol's geometry placed by the instance transform.</summary>
    internal override void CollectGeometry(List<GeometryObject> into, Options options)
    {
        base.CollectGeometry(into, options);
        var symbolGeometry = Symbol?.GeometryObjects
            .Where(g => options.IncludeNonVisibleObjects || g.Visibility == Visibility.Visible).ToList();
        if (symbolGeometry is { Count: > 0 })
            into.Add(new GeometryInstance(symbolGeometry, GetTransform()));
    }
}

/// <summary>A placed Revit link: another model, carried into this one by the link's transform.</summary>
public class RevitLinkInstance : Instance
{
    private readonly Document _linkDocument;

    /// <summary>Fill: a link to <paramref name="linkDocument"/> (null: the link is unloaded) placed by <paramref name="transform"/>.</summary>
    public RevitLinkInstance(Document linkDocument, Transform transform) : base(transform)
    {
        _linkDocument = linkDocument;
    }

    public Document GetLinkDocument() => _linkDocument;
    internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_RvtLinks;
}

public class MEPModel
{
    internal MEPModel(Element owner) { ConnectorManager = new ConnectorManager(owner); }
    public ConnectorManager ConnectorManager { get; }
}

public class ConnectorManager
{
    private readonly ConnectorSet _connectors = new();
    internal ConnectorManager(Element owner) { Owner = owner; }

    public Element Owner { get; }
    public ConnectorSet Connectors => _connectors;

    /// <summary>Fill: gives the owner a connector.</summary>
    public Connector Add()
    {
        var c = new Connector(this);
        _connectors.Insert(c);
        return c;
    }
}

public class Connector
{
    private readonly ConnectorSet _refs = new();
    private readonly ConnectorManager _manager;
    internal Connector(ConnectorManager manager) { _manager = manager; }

    public Element Owner => _manager.Owner;
    public bool IsConnected => _refs.Size > 0;
    public ConnectorSet AllRefs => _refs;

    /// <summary>Joins the two connectors, both ways.</summary>
    public void ConnectTo(Connector connector)
    {
        if (connector == null || ReferenceEquals(connector, this) || _refs.Contains(connector)) return;
        _refs.Insert(connector);
        connector._refs.Insert(this);
    }
}

public class ConnectorSet : System.Collections.IEnumerable
{
    private readonly List<Connector> _items = new();
    internal int Size => _items.Count;
    internal bool Contains(Connector item) => _items.Contains(item);
    internal void Insert(Connector item) => _items.Add(item);
    public System.Collections.IEnumerator GetEnumerator() => _items.GetEnumerator();
}
