// Stand-in for Revit's API (project location, base point, export ids, image export): only the members the add-ins
// call. The stand-in renders no images: ExportImage checks its options and reports that nothing was drawn.
namespace Autodesk.Revit.DB
{
    /// <summary>A named project position; its transform carries internal coordinates to shared ones.</summary>
    public class ProjectLocation : Element
    {
        private readonly Transform _total;
        /// <summary>Fill: a location whose shared coordinates are the internal ones carried by <paramref name="totalTransform"/>.</summary>
        public ProjectLocation(Transform totalTransform) { _total = totalTransform; }
        public Transform GetTotalTransform() => new Transform(_total);
    }

    /// <summary>The project base point.</summary>
    public class BasePoint : Element
    {
        /// <summary>Fill: a base point at <paramref name="position"/> in internal coordinates.</summary>
        public BasePoint(XYZ position) { Position = position; }
        public XYZ Position { get; }

        /// <summary>The model's project base point, or null when it has none.</summary>
        public static BasePoint GetProjectBasePoint(Document document) =>
            document.Elements.OfType<BasePoint>().FirstOrDefault();
    }

    public static class ExportUtils
    {
        /// <summary>
        /// The element's export (IFC) guid: the model's episode guid with its last 32 bits xor-ed with the
        /// element id, as Revit derives it from the unique id.
        /// </summary>
        public static Guid GetExportId(Document document, ElementId elementId)
        {
            Element e = document.GetElement(elementId)
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("elementId is not an element of the document.");
            string episode = e.UniqueId.Substring(0, 36);
            uint id = uint.Parse(e.UniqueId.Substring(37), System.Globalization.NumberStyles.HexNumber);
            uint tail = uint.Parse(episode.Substring(28), System.Globalization.NumberStyles.HexNumber) ^ id;
            return Guid.Parse(episode.Substring(0, 28) + tail.ToString("x8"));
        }
    }

    public enum ExportRange { SetOfViews }
    public enum ImageFileType { PNG }
    public enum ImageResolution { DPI_150 }
    public enum ZoomFitType { FitToPage }
    public enum FitDirectionType { Horizontal }

    public class ImageExportOptions
    {
        private List<ElementId> _views = new();
        public ExportRange ExportRange { get; set; }
        public string FilePath { get; set; } = string.Empty;
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        public ImageResolution ImageResolution { get; set; }
        public ZoomFitType ZoomType { get; set; }
        public FitDirectionType FitDirection { get; set; }
        public int PixelSize { get; set; } = 512;
        public void SetViewsAndSheets(IList<ElementId> viewsAndSheets) => _views = viewsAndSheets.ToList();
        internal IList<ElementId> Views => _views;
    }

    public partial class Document
    {
        /// <summary>Fill: the project information element (its Name is the project name).</summary>
        public ProjectInfo ProjectInformation { get; set; }

        /// <summary>Fill: the active shared position; internal = shared until set.</summary>
        public ProjectLocation ActiveProjectLocation { get; set; } = new ProjectLocation(Transform.Identity);

        /// <summary>Fill: a family document rather than a project.</summary>
        public bool IsFamilyDocument { get; set; }

        /// <summary>
        /// Checks the views and the folder as Revit does, then reports on the console: the stand-in draws no
        /// images, so no file is written.
        /// </summary>
        public void ExportImage(ImageExportOptions options)
        {
            string folder = System.IO.Path.GetDirectoryName(options.FilePath);
            if (string.IsNullOrEmpty(folder) || !System.IO.Directory.Exists(folder))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The folder of FilePath does not exist.");
            foreach (ElementId id in options.Views)
            {
                View view = GetElement(id) as View ?? throw new Autodesk.Revit.Exceptions.ArgumentException("Id " + id + " is not a view.");
                Console.WriteLine("[ExportImage] " + view.Name + " -> " + options.FilePath + " (" + options.PixelSize + " px): not rendered by the Revit stand-in");
            }
        }
    }
}
