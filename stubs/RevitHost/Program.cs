// EXAMPLE HOST, a stand-in for Revit's part in starting add-ins; not Revit. It reads the .addin manifests it is
// given, loads each add-in assembly, creates the manifest's FullClassName, calls OnStartup with the stand-in
// UIControlledApplication, raises ApplicationInitialized and prints the ribbon the add-ins built. Asked to, it runs
// the command behind a named button on a stand-in model and prints the Result and the message; TaskDialogs print
// themselves. Usage: RevitHost <manifest.addin>... [--run <button name>]
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost;

public static class Program
{
    public static int Main(string[] args)
    {
        int run = Array.IndexOf(args, "--run");
        string[] manifests = run < 0 ? args : args[..run];
        if (manifests.Length == 0 || (run >= 0 && run != args.Length - 2))
        {
            Console.Error.WriteLine("Usage: RevitHost <manifest.addin>... [--run <button name>]");
            return 2;
        }

        var ui = new UIControlledApplication();
        foreach (string manifest in manifests)
            StartApplications(manifest, ui);
        ui.ControlledApplication.RaiseApplicationInitialized();
        PrintRibbon(ui);

        return run < 0 ? 0 : RunButton(ui, args[run + 1]);
    }

    /// <summary>Starts every Application add-in of one manifest; an assembly path is taken from the manifest's folder.</summary>
    private static void StartApplications(string manifest, UIControlledApplication ui)
    {
        string folder = Path.GetDirectoryName(Path.GetFullPath(manifest));
        foreach (XElement addIn in XDocument.Load(manifest).Root.Elements("AddIn"))
        {
            if ((string)addIn.Attribute("Type") != "Application") continue;
            string className = (string)addIn.Element("FullClassName");
            try
            {
                // LoadFrom: the add-in's own dependencies are found beside it, as Revit finds them.
                Assembly assembly = Assembly.LoadFrom(Path.Combine(folder, (string)addIn.Element("Assembly")));
                var application = (IExternalApplication)Activator.CreateInstance(assembly.GetType(className, throwOnError: true));
                Console.WriteLine($"OnStartup {className}: {application.OnStartup(ui)}");
            }
            catch (Exception ex)
            {
                // Revit reports an add-in that fails to load or start, and goes on with the others.
                Console.WriteLine($"OnStartup {className} threw {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    private static void PrintRibbon(UIControlledApplication ui)
    {
        foreach (string tab in ui.RibbonTabs)
        {
            Console.WriteLine($"Tab {tab}");
            foreach (RibbonPanel panel in ui.GetRibbonPanels(tab))
            {
                Console.WriteLine($"  Panel {panel.Name}");
                foreach (RibbonItem item in panel.GetItems())
                    Console.WriteLine($"    Button {item.Name}: \"{item.ItemText?.Replace('\n', ' ')}\" -> {(item as PushButton)?.ClassName}");
            }
        }
    }

    /// <summary>Runs the command behind the button named <paramref name="name"/> in a stand-in model with one level and its plan open.</summary>
    private static int RunButton(UIControlledApplication ui, string name)
    {
        PushButton button = ui.RibbonTabs.SelectMany(ui.GetRibbonPanels).SelectMany(p => p.GetItems())
            .OfType<PushButton>().FirstOrDefault(b => b.Name == name);
        if (button == null)
        {
            Console.WriteLine($"No button named {name} on the ribbon.");
            return 1;
        }

        var app = new Autodesk.Revit.ApplicationServices.Application();
        var doc = new Document("Model", app);
        Level level = doc.Add(new Level(0.0) { Name = "Level 1" });
        doc.ActiveView = doc.Add(new ViewPlan(level) { Name = "Level 1" });
        var data = new ExternalCommandData(new UIApplication(app) { ActiveUIDocument = new UIDocument(doc) });

        string message = string.Empty;
        try
        {
            var command = (IExternalCommand)Activator.CreateInstance(
                Assembly.LoadFrom(button.AssemblyName).GetType(button.ClassName, throwOnError: true));
            Result result = command.Execute(data, ref message, new ElementSet());
            Console.WriteLine($"Result: {result}");
            Console.WriteLine($"Message: {message}");
            return result == Result.Failed ? 1 : 0;
        }
        catch (Exception ex)
        {
            // Revit shows a command's exception as a failed command.
            Console.WriteLine($"{button.ClassName} threw {ex.GetType().Name}: {ex.Message}");
            return 1;
        }
    }
}
