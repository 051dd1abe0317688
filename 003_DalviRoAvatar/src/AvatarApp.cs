using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.UI;
using DalviRo.Avatar.Commands;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.UI;
using DalviRo.Avatar.Util;
using DalviRo.Licensing;
using DalviRo.Licensing.Telemetry;

namespace DalviRo.Avatar
{
    /// <summary>
    /// External application entry point. Puts the Avatar commands on the ribbon, and closes the
    /// windows they left open when Revit shuts down.
    /// </summary>
    public class AvatarApp : IExternalApplication
    {
        /// <summary>
        /// Unique product identifier. Must match the product name recorded against each licence
        /// key, and the id the Help window is opened on.
        /// </summary>
        public const string ProductId = "avatar";
        public const string ProductTagline = "Third-person real-time walkthrough of the model, with Room Finder, X-Ray, markups and escape-route simulation.";
        public const string BuiltForRevitVersion = "2027";

        /// <summary>Application-level telemetry session. Null if telemetry is disabled or startup failed.</summary>
        internal static TelemetrySession Telemetry { get; private set; }

        /// <summary>The Resources folder beside the add-in DLL, where the baked characters are looked for.</summary>
        internal static string ResourcesDirectory =>
            Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty, "Resources");

        /// <summary>
        /// Runs once when Revit loads the add-in. Only the ribbon steps can fail the startup;
        /// telemetry and licensing are allowed to fail without it.
        /// </summary>
        public Result OnStartup(UIControlledApplication application)
        {
            try
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0.0";
                Telemetry = TelemetrySession.TryCreate(ProductId, version, application.ControlledApplication.VersionNumber, null);
                Telemetry?.Startup();

                // Silent, never blocks Revit from loading: each licensed command checks again.
                CheckLicenseSilently(version);

                RaldaLiaModuleRegistry.Register(new RaldaLiaModule(
                    ProductId, Strings.AppTitle, ProductTagline, version, BuiltForRevitVersion));

                // The tab is shared with the other Syvonor add-ins, so it and the panel are found
                // or created rather than assumed to be new.
                try { application.CreateRibbonTab(Strings.RibbonTab); }
                catch (Autodesk.Revit.Exceptions.ArgumentException) { /* already exists */ }
                RibbonPanel panel = application.GetRibbonPanels(Strings.RibbonTab)
                                        .FirstOrDefault(p => string.Equals(p.Name, Strings.RibbonPanel, StringComparison.OrdinalIgnoreCase))
                                    ?? application.CreateRibbonPanel(Strings.RibbonTab, Strings.RibbonPanel);

                AddButton(panel, typeof(CmdWalk3D), Strings.Walk3DButton, Strings.Walk3DTooltip, Strings.Walk3DLongDescription);
                AddButton(panel, typeof(CmdRoomFinder), Strings.RoomFinderButton, Strings.RoomFinderTooltip, Strings.RoomFinderLongDescription);
                AddButton(panel, typeof(CmdEscape), Strings.EscapeButton, Strings.EscapeTooltip, Strings.EscapeLongDescription);
                AddButton(panel, typeof(CmdMarkups), Strings.MarkupsButton, Strings.MarkupsTooltip, Strings.MarkupsLongDescription);
                AddButton(panel, typeof(CmdXRay), Strings.XRayButton, Strings.XRayTooltip, Strings.XRayLongDescription);
                AddButton(panel, typeof(CmdSettings), Strings.SettingsButton, Strings.SettingsTooltip, Strings.SettingsLongDescription);
                AddButton(panel, typeof(CmdHelp), Strings.HelpButton, Strings.HelpTooltip, Strings.HelpLongDescription);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                Log.Error("AvatarApp.OnStartup", ex);
                TaskDialog.Show(Strings.AppTitle, "Failed to load the ribbon buttons:\n" + ex.Message);
                return Result.Failed;
            }
        }

        /// <summary>Closes every window a command left open; each Stop does nothing when its window is closed.</summary>
        public Result OnShutdown(UIControlledApplication application)
        {
            Log.Guard("Walk3DSession.Stop", Walk3DSession.Stop);
            Log.Guard("EscapeSession.Stop", EscapeSession.Stop);
            Log.Guard("MarkupsSession.Stop", MarkupsSession.Stop);
            Log.Guard("XRayWindow.Stop", XRayWindow.Stop);
            return Result.Succeeded;
        }

        private static void CheckLicenseSilently(string version)
        {
            try
            {
                new LicenseManager(ProductId, version).ValidateLicenseAsync(false).GetAwaiter().GetResult();
            }
            catch
            {
                // Never let a licensing failure block Revit from starting.
            }
        }

        /// <summary>One button running <paramref name="command"/>, unless the panel (maybe shared) already holds it.</summary>
        private static void AddButton(RibbonPanel panel, Type command, string text, string toolTip, string longDescription)
        {
            if (panel.GetItems().Any(i => i.Name == command.Name)) return;
            panel.AddItem(new PushButtonData(command.Name, text, Assembly.GetExecutingAssembly().Location, command.FullName)
            {
                ToolTip = toolTip,
                LongDescription = longDescription
            });
        }
    }
}
