// Stand-in for Revit's API (Autodesk.Revit.UI.Selection): the user's selection, held in memory. With nobody to
// click, every pick ends as if the user pressed Esc.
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
            throw Escape();
        }

        public Reference PickObject(ObjectType objectType, string statusPrompt) => PickObject(objectType, null, statusPrompt);

        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            Console.WriteLine("[PickObject] " + statusPrompt);
            throw Escape();
        }

        private static Exception Escape() => new Autodesk.Revit.Exceptions.OperationCanceledException("The user aborted the pick operation.");
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>What a pick points at: an element and the clicked point on it. No pick succeeds in the stand-in.</summary>
    public class Reference
    {
        private Reference() { }
        public ElementId ElementId { get; }
        public XYZ GlobalPoint { get; }
    }

    public partial class Document
    {
        public Element GetElement(Reference reference) => GetElement(reference?.ElementId);
    }
}
