// Stand-in for Revit's API (FilteredElementCollector and the filters the add-ins pass): only the members they call,
// each filter computed from the elements' classes, categories, boxes and solids.
using System.Collections;

namespace Autodesk.Revit.DB;

public class FilteredElementCollector : IEnumerable<Element>
{
    private readonly Document _doc;
    private readonly View _view;
    private readonly List<Func<Element, bool>> _tests = new();

    public FilteredElementCollector(Document document)
    {
        _doc = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
    }

    /// <summary>The elements the view shows; a template, schedule or sheet can't scope a collector, as in Revit.</summary>
    public FilteredElementCollector(Document document, ElementId viewId) : this(document)
    {
        _view = document.GetElement(viewId) as View
            ?? throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
        if (_view.IsTemplate || _view is TableView || _view is ViewSheet)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The view can't be used for a view-scoped collector.");
    }

    public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
    public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(e => e.Category?.BuiltInCategory == category);
    public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.Passes);
    public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);

    public ICollection<ElementId> ToElementIds() => this.Select(e => e.Id).ToList();

    public IEnumerator<Element> GetEnumerator() =>
        _doc.Elements.Where(e => (_view == null || _view.Shows(e)) && _tests.All(t => t(e))).ToList().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    private FilteredElementCollector Where(Func<Element, bool> test)
    {
        _tests.Add(test);
        return this;
    }
}

public abstract class ElementFilter
{
    internal abstract bool Passes(Element element);
}

public class ElementMulticategoryFilter : ElementFilter
{
    private readonly HashSet<BuiltInCategory> _categories;
    public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { _categories = categories.ToHashSet(); }
    internal override bool Passes(Element element) => element.Category != null && _categories.Contains(element.Category.BuiltInCategory);
}

/// <summary>Elements whose model bounding box meets the outline; touching counts.</summary>
public class BoundingBoxIntersectsFilter : ElementFilter
{
    private readonly Outline _outline;
    public BoundingBoxIntersectsFilter(Outline outline) { _outline = outline; }

    internal override bool Passes(Element element)
    {
        BoundingBoxXYZ box = element.get_BoundingBox(null);
        return box != null && _outline.Intersects(new Outline(box.Min, box.Max));
    }
}

/// <summary>Elements with a solid that shares a positive volume with the given solid; touching doesn't count.</summary>
public class ElementIntersectsSolidFilter : ElementFilter
{
    private readonly Solid _solid;
    public ElementIntersectsSolidFilter(Solid solid) { _solid = solid; }

    internal override bool Passes(Element element)
    {
        GeometryElement geometry = element.get_Geometry(new Options());
        return geometry != null && Solids(geometry).Any(_solid.Overlaps);
    }

    private static IEnumerable<Solid> Solids(GeometryElement geometry)
    {
        foreach (GeometryObject g in geometry)
        {
            if (g is Solid s) yield return s;
            else if (g is GeometryInstance i)
                foreach (Solid nested in Solids(i.GetInstanceGeometry())) yield return nested;
        }
    }
}
