// Stand-in for Revit's API (UIApplication, UIDocument, commands): only the members the add-ins call. The example
// host and the tests build a UIApplication around the session and a UIDocument around a model.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public class UIApplication
    {
        private static readonly AsyncLocal<UIApplication> Session = new();

        /// <summary>
        /// Fill: the session's application. Revit has one per process; in the stand-in it is the session of the
        /// code that created it (and of what that code runs), so tests running side by side keep theirs apart.
        /// </summary>
        public UIApplication(Autodesk.Revit.ApplicationServices.Application application)
        {
            Application = application;
            Session.Value = this;
        }

        /// <summary>The session the calling code runs in, as an ExternalEvent made there needs it.</summary>
        internal static UIApplication Current => Session.Value;

        public Autodesk.Revit.ApplicationServices.Application Application { get; }

        private UIDocument _active;

        /// <summary>Fill: the model the user is working in (null when none is open).</summary>
        public UIDocument ActiveUIDocument
        {
            get => _active;
            set
            {
                _active = value;
                if (value != null) value.Application = this;
            }
        }

        /// <summary>Fill: Revit's main window; none in the stand-in.</summary>
        public IntPtr MainWindowHandle { get; set; } = IntPtr.Zero;
    }

    public class UIDocument
    {
        /// <summary>Fill: the model <paramref name="document"/> open in the session's window.</summary>
        public UIDocument(Document document)
        {
            Document = document;
            Selection = new Autodesk.Revit.UI.Selection.Selection(document);
        }

        public Document Document { get; }
        public Autodesk.Revit.UI.Selection.Selection Selection { get; }

        /// <summary>The UIApplication the model is open in.</summary>
        public UIApplication Application { get; internal set; }

        /// <summary>The document's active view; only a view of this model that isn't a template can become it.</summary>
        public View ActiveView
        {
            get => Document.ActiveView;
            set
            {
                if (value == null || value.Document != Document || value.IsTemplate)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The view can't be made active.");
                Document.ActiveView = value;
            }
        }

        /// <summary>Revit switches to the view once the API call ends; the stand-in switches at once.</summary>
        public void RequestViewChange(View view) => ActiveView = view;

        /// <summary>Zooms to the element; the stand-in has no window to zoom, it checks the element is in the model.</summary>
        public void ShowElements(ElementId elementId)
        {
            if (Document.GetElement(elementId) == null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not in the document.");
        }
    }

    /// <summary>What Revit hands a command.</summary>
    public class ExternalCommandData
    {
        /// <summary>Fill: the data for a command run in <paramref name="application"/>.</summary>
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>A set of elements, as Revit hands a command the elements to highlight on failure.</summary>
    public class ElementSet { }
}
