// Stand-in for Revit's API (views): only the members the add-ins call. A view-scoped FilteredElementCollector
// returns the model elements the view shows: not element types or views, and not hidden in it. Changes to a
// view in a model need a transaction, as in Revit.
namespace Autodesk.Revit.DB;

public enum ViewType { FloorPlan, CeilingPlan, ThreeD, Schedule, DrawingSheet, Legend, EngineeringPlan, AreaPlan }

public enum ViewFamily { ThreeDimensional }

public enum DisplayStyle { HLR, ShadingWithEdges }

public class View : Element
{
    private readonly HashSet<long> _hidden = new();
    private ViewDetailLevel _detailLevel = ViewDetailLevel.Coarse;
    private DisplayStyle _displayStyle = DisplayStyle.HLR;

    /// <summary>Fill: a view of <paramref name="viewType"/>.</summary>
    public View(ViewType viewType) { ViewType = viewType; }

    public ViewType ViewType { get; }

    /// <summary>Fill: a view template rather than a view.</summary>
    public bool IsTemplate { get; set; }

    /// <summary>Up on the screen, in model coordinates (fill for plans; a 3D view takes it from its orientation).</summary>
    public XYZ UpDirection { get; set; } = XYZ.BasisY;

    public ViewDetailLevel DetailLevel { get => _detailLevel; set { var old = _detailLevel; Change(() => _detailLevel = old); _detailLevel = value; } }
    public DisplayStyle DisplayStyle { get => _displayStyle; set { var old = _displayStyle; Change(() => _displayStyle = old); _displayStyle = value; } }

    /// <summary>View names are unique in a model: a name another view has is refused.</summary>
    public override string Name
    {
        get => base.Name;
        set
        {
            if (Document != null && Document.Elements.Any(e => e is View && e != this && e.Name == value))
                throw new Autodesk.Revit.Exceptions.ArgumentException("Name must be unique: a view named " + value + " already exists.");
            base.Name = value;
        }
    }

    public void HideElements(ICollection<ElementId> elementIds)
    {
        foreach (var id in elementIds) _hidden.Add(id.Value);
    }

    /// <summary>Whether the view shows <paramref name="element"/>.</summary>
    internal virtual bool Shows(Element element) =>
        element is not ElementType && element is not View && !_hidden.Contains(element.Id.Value);
}

public class TableView : View
{
    public TableView() : base(ViewType.Schedule) { }
}

public class ViewSheet : View
{
    public ViewSheet() : base(ViewType.DrawingSheet) { }
}

public class ViewPlan : View
{
    /// <summary>Fill: a plan generated from <paramref name="genLevel"/>.</summary>
    public ViewPlan(Level genLevel) : base(ViewType.FloorPlan) { GenLevel = genLevel; }
    public Level GenLevel { get; }
}

public class ViewFamilyType : ElementType
{
    /// <summary>Fill: a view type of <paramref name="viewFamily"/>.</summary>
    public ViewFamilyType(ViewFamily viewFamily) { ViewFamily = viewFamily; }
    public ViewFamily ViewFamily { get; }
}

/// <summary>A 3D camera: eye, up and forward; up must be perpendicular to forward.</summary>
public class ViewOrientation3D
{
    public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
    {
        if (upDirection.IsZeroLength() || forwardDirection.IsZeroLength()
            || Math.Abs(upDirection.Normalize().DotProduct(forwardDirection.Normalize())) > 1e-6)
            throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("The up direction must be perpendicular to the forward direction.");
        EyePosition = eyePosition;
        UpDirection = upDirection.Normalize();
        ForwardDirection = forwardDirection.Normalize();
    }
    public XYZ EyePosition { get; }
    public XYZ UpDirection { get; }
    public XYZ ForwardDirection { get; }
}

public class View3D : View
{
    private ViewOrientation3D _orientation;
    private bool _sectionBoxActive, _locked;

    /// <summary>Fill: a 3D view looking as <paramref name="orientation"/> says.</summary>
    public View3D(ViewOrientation3D orientation) : base(ViewType.ThreeD)
    {
        _orientation = orientation;
        UpDirection = orientation.UpDirection;
    }

    /// <summary>Fill: a locked view keeps its orientation until unlocked.</summary>
    public bool IsLocked { get => _locked; set => _locked = value; }

    public void Unlock()
    {
        Change(() => _locked = true);
        _locked = false;
    }

    public bool IsSectionBoxActive
    {
        get => _sectionBoxActive;
        set { bool old = _sectionBoxActive; Change(() => _sectionBoxActive = old); _sectionBoxActive = value; }
    }

    public ViewOrientation3D GetOrientation() => _orientation;

    public void SetOrientation(ViewOrientation3D newViewOrientation3D)
    {
        if (_locked) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view is locked.");
        var (oldOrientation, oldUp) = (_orientation, UpDirection);
        Change(() => (_orientation, UpDirection) = (oldOrientation, oldUp));
        _orientation = newViewOrientation3D;
        UpDirection = newViewOrientation3D.UpDirection;
    }

    /// <summary>A new perspective view of the 3D type <paramref name="viewFamilyTypeId"/>, at the origin looking north.</summary>
    public static View3D CreatePerspective(Document document, ElementId viewFamilyTypeId)
    {
        if (document.GetElement(viewFamilyTypeId) is not ViewFamilyType { ViewFamily: ViewFamily.ThreeDimensional })
            throw new Autodesk.Revit.Exceptions.ArgumentException("viewFamilyTypeId is not a 3D view family type.");
        return document.Create(new View3D(new ViewOrientation3D(XYZ.Zero, XYZ.BasisZ, XYZ.BasisY)) { TypeId = viewFamilyTypeId });
    }
}
