// Stand-in for Revit's API (Autodesk.Revit.UI.Selection): the user's selection, held in memory, and the user's
// clicks, which a test or the host queues beforehand; with no click left the user has pressed Esc.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Element, Face }

    [Flags]
    public enum ObjectSnapTypes { Endpoints = 1, Midpoints = 2, Nearest = 4, Intersections = 16 }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    public class Selection
    {
        private readonly Document _doc;
        private List<ElementId> _ids = new();
        internal Selection(Document document) { _doc = document; }

        /// <summary>Fill: the points the user will click, in order, for PickPoint.</summary>
        public Queue<XYZ> PointClicks { get; } = new();

        /// <summary>Fill: the elements (and where on them) the user will click, in order, for PickObject.</summary>
        public Queue<Reference> ObjectClicks { get; } = new();

        public ICollection<ElementId> GetElementIds() => _ids.ToList();

        /// <summary>Selects the given elements of the document; ids of no element are refused, as in Revit.</summary>
        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            if (elementIds.Any(id => _doc.GetElement(id) == null))
                throw new Autodesk.Revit.Exceptions.ArgumentException("An id is not an element of the document.");
            _ids = elementIds.ToList();
        }

        public XYZ PickPoint(ObjectSnapTypes snapSettings, string statusPrompt)
        {
            Console.WriteLine("[PickPoint] " + statusPrompt);
            return PointClicks.Count > 0 ? PointClicks.Dequeue() : throw Escape();
        }

        public Reference PickObject(ObjectType objectType, string statusPrompt) => PickObject(objectType, null, statusPrompt);

        /// <summary>The next click the filter allows; Revit doesn't let the user pick the others.</summary>
        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            Console.WriteLine("[PickObject] " + statusPrompt);
            while (ObjectClicks.Count > 0)
            {
                Reference r = ObjectClicks.Dequeue();
                if (selectionFilter == null || selectionFilter.AllowElement(_doc.GetElement(r)))
                    return r;
            }
            throw Escape();
        }

        private static Exception Escape() => new Autodesk.Revit.Exceptions.OperationCanceledException("The user aborted the pick operation.");
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>What a pick points at: an element and the clicked point on it.</summary>
    public class Reference
    {
        /// <summary>Fill: a click on <paramref name="element"/> at <paramref name="globalPoint"/>.</summary>
        public Reference(Element element, XYZ globalPoint = null)
        {
            ElementId = element.Id;
            GlobalPoint = globalPoint;
        }
        public ElementId ElementId { get; }
        public XYZ GlobalPoint { get; }
    }

    public partial class Document
    {
        public Element GetElement(Reference reference) => GetElement(reference?.ElementId);
    }
}
