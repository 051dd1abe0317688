/*
 * Loads the add-in into Revit at startup and puts its command buttons on a shared ribbon panel.
 * OnStartup starts an optional telemetry session, runs a licence check that never stops loading,
 * and registers the module in a shared registry. It then finds or creates the tab and panel and
 * adds the extractor button. The panel is kept in a static field so the Help button can be added
 * later, once Revit raises ApplicationInitialized. Any exception during these steps shows a dialog
 * and makes the add-in report failure.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using DalviRo.Licensing;
using DalviRo.Licensing.Telemetry;

namespace DalviRo.BWICExtractor
{
    /// <summary>
    /// External application entry point. Creates the ribbon button that
    /// launches BwicExtractorCommand.
    /// </summary>
    public class App : IExternalApplication
    {
        /// <summary>
        /// Unique product identifier.  Must match the product name recorded
        /// against each license key.
        /// </summary>
        public const string ProductId = "bwic-extractor";
        /// <summary>
        /// The display name, tagline and target version are used only for the module registration
        /// in OnStartup.
        /// </summary>
        public const string ProductDisplayName = "BWIC Extractor";
        public const string ProductTagline = "Finds elements intersecting a BWIC opening and writes their names into the model, or exports the results to Excel.";
        public const string BuiltForRevitVersion = "2027";

        // Cached reference to the shared panel so the ApplicationInitialized
        // handler (late-stage) can add the Help button after all ribbon
        // initialization has completed.
        private static RibbonPanel _sharedPanel;

        /// <summary>Application-level telemetry session. Null if telemetry is disabled or startup failed.</summary>
        internal static TelemetrySession Telemetry { get; private set; }

        /// <summary>
        /// The steps run in a fixed order: telemetry, licence, registration, ribbon, then the event
        /// subscription. A throw at any step skips every later step, including the ribbon button.
        /// </summary>
        public Result OnStartup(UIControlledApplication application)
        {
            try
            {
                Telemetry = TelemetrySession.TryCreate(
                    ProductId,
                    System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0.0",
                    application.ControlledApplication.VersionNumber,
                    null);
                Telemetry?.Startup();

                // License check on startup -- silent, never blocks Revit from loading
                CheckLicenseSilently();

                // Register this module with the shared module registry.
                RaldaLiaModuleRegistry.Register(new RaldaLiaModule(
                    ProductId,
                    ProductDisplayName,
                    ProductTagline,
                    System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0.0",
                    BuiltForRevitVersion));

                const string tabName = "Syvonor";
                EnsureRibbonTab(application, tabName);
                var panel = GetOrCreateRibbonPanel(application, tabName, "Syvonor Tools");

                // The panel is cached before the event is subscribed, so the handler always finds
                // it set when OnStartup got this far.
                _sharedPanel = panel;

                AddButton(panel);

                // Add Help button when Revit has finished initializing the full ribbon.
                application.ControlledApplication.ApplicationInitialized += OnApplicationInitialized;

                return Result.Succeeded;
            }
            catch (System.Exception ex)
            {
                // Telemetry.Startup, registration and ribbon calls are not guarded on their own,
                // so their exceptions reach this dialog.
                TaskDialog.Show("Syvonor - BWIC Extractor", "Failed to load the ribbon button:\n" + ex.Message);
                return Result.Failed;
            }
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            // Nothing is released at shutdown.
            return Result.Succeeded;
        }

        /// <summary>
        /// This runs after OnStartup has finished. If startup failed before the panel was cached,
        /// no Help button is added, and any exception is swallowed.
        /// </summary>
        private static void OnApplicationInitialized(object sender, ApplicationInitializedEventArgs e)
        {
            try
            {
                if (_sharedPanel != null)
                {
                    AddHelpButton(_sharedPanel);
                }
            }
            catch { }
        }

        // -- License check ---------------------------------------------------

        private static void CheckLicenseSilently()
        {
            try
            {
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0";
                var licMgr = new LicenseManager(ProductId, version);
                // The startup thread blocks until validation finishes. The result is discarded
                // here, so only the exceptions matter, and the catch absorbs them.
                licMgr.ValidateLicenseAsync(false).GetAwaiter().GetResult();
            }
            catch
            {
                // Never let a licensing failure block Revit from starting.
            }
        }

        // -- Ribbon helpers --------------------------------------------------

        private static void EnsureRibbonTab(UIControlledApplication application, string tabName)
        {
            // Several modules may share this tab. The first creates it, and later calls throw
            // ArgumentException, which is treated as success.
            try { application.CreateRibbonTab(tabName); }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { /* already exists */ }
        }

        private static RibbonPanel GetOrCreateRibbonPanel(UIControlledApplication application, string tabName, string panelName)
        {
            // The name match ignores case, so "syvonor tools" made by another module reuses that
            // panel instead of adding a second one.
            return application.GetRibbonPanels(tabName)
                              .FirstOrDefault(p => string.Equals(p.Name, panelName, System.StringComparison.OrdinalIgnoreCase))
                   ?? application.CreateRibbonPanel(tabName, panelName);
        }

        private static void AddButton(RibbonPanel panel)
        {
            // Matching on the exact button name keeps a repeated call from adding a second
            // extractor button. Unlike the panel lookup, this match is case-sensitive.
            if (panel.GetItems().Any(i => i.Name == "BwicExtractorCommand")) return;

            // The same path tells Revit which assembly holds the command class and locates the
            // Resources folder next to the DLL.
            var dllPath = Assembly.GetExecutingAssembly().Location;

            var data = new PushButtonData(
                name: "BwicExtractorCommand",
                text: "BWIC\nExtractor",
                assemblyName: dllPath,
                className: "DalviRo.BWICExtractor.Commands.BwicExtractorCommand")
            {
                ToolTip = "Find elements intersecting a BWIC hole family and write their Type Names into BWIC_DataExtract, or export the results to Excel.",
                LongDescription = "Syvonor - BWIC Extractor: select one or more BWIC hole instances, choose whether to search the active document or linked models, then either import Type Names into the BWIC_DataExtract parameter or export the results to an Excel workbook."
            };

            // Icons are optional: a missing file leaves that image unset, and the button is still
            // added.
            var resourcesDir = Path.Combine(Path.GetDirectoryName(dllPath) ?? string.Empty, "Resources");
            var iconPath16 = Path.Combine(resourcesDir, "bwic_extractor_16.png");
            var iconPath32 = Path.Combine(resourcesDir, "bwic_extractor_32.png");
            if (File.Exists(iconPath16)) data.Image = new BitmapImage(new System.Uri(iconPath16));
            if (File.Exists(iconPath32)) data.LargeImage = new BitmapImage(new System.Uri(iconPath32));

            panel.AddItem(data);
        }

        private static void AddHelpButton(RibbonPanel panel)
        {
            // The Help button name is fixed rather than per product. On a panel shared with other
            // modules, only the first to run this handler adds it, and the rest return here.
            if (panel.GetItems().Any(i => i.Name == "RaldaLiaHelpCommand")) return;

            var dllPath = Assembly.GetExecutingAssembly().Location;

            // The Help button's command class is loaded from this assembly.
            var data = new PushButtonData(
                name: "RaldaLiaHelpCommand",
                text: "Help",
                assemblyName: dllPath,
                className: "DalviRo.BWICExtractor.Commands.AboutCommand")
            {
                ToolTip = "About Syvonor: version, licence status and support contacts.",
                LongDescription = "Shows the installed plug-in version, the current licence status (active, expired or not activated), and Syvonor contact details for support."
            };

            var resourcesDir = Path.Combine(Path.GetDirectoryName(dllPath) ?? string.Empty, "Resources");
            var iconPath16 = Path.Combine(resourcesDir, "help_16.png");
            var iconPath32 = Path.Combine(resourcesDir, "help_32.png");
            if (File.Exists(iconPath16)) data.Image = new BitmapImage(new System.Uri(iconPath16));
            if (File.Exists(iconPath32)) data.LargeImage = new BitmapImage(new System.Uri(iconPath32));

            panel.AddItem(data);
        }
    }
}
