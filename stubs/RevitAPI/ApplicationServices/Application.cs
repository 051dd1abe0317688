// Stand-in for Revit's API (Application, ControlledApplication, Creation.Application, application events): only
// the members the add-ins call. The session's settings are held in memory.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>The Revit session as a command sees it.</summary>
    public class Application
    {
        /// <summary>The shared-parameter file path; empty until set.</summary>
        public string SharedParametersFilename { get; set; } = string.Empty;

        public Autodesk.Revit.Creation.Application Create { get; } = new Autodesk.Revit.Creation.Application();

        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;

        /// <summary>The file named by SharedParametersFilename, or null when none is set or the file doesn't exist.</summary>
        public DefinitionFile OpenSharedParameterFile() =>
            string.IsNullOrWhiteSpace(SharedParametersFilename) || !System.IO.File.Exists(SharedParametersFilename)
                ? null : DefinitionFile.For(SharedParametersFilename);
    }

    /// <summary>The Revit session as an add-in sees it while starting.</summary>
    public class ControlledApplication
    {
        public string VersionNumber => "2027";

        public event EventHandler<ApplicationInitializedEventArgs> ApplicationInitialized;

        /// <summary>Fill: the host raises it once every add-in has started.</summary>
        public void RaiseApplicationInitialized() => ApplicationInitialized?.Invoke(this, new ApplicationInitializedEventArgs());
    }
}

namespace Autodesk.Revit.Creation
{
    /// <summary>Creates the objects that are not elements.</summary>
    public class Application
    {
        public CategorySet NewCategorySet() => new CategorySet();
        public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new InstanceBinding(categorySet);
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class ApplicationInitializedEventArgs : EventArgs { }

    public class DocumentClosingEventArgs : EventArgs { }
}
