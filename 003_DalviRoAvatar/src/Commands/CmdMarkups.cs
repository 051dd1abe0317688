/*
 * Ribbon command that opens the Markups session. After the telemetry notice it checks the license
 * and the active document, then hands the application to the markups session. Success, failure or
 * a crash is reported to telemetry under "Markups".
 */
using System;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DalviRo.Avatar.Util;
using Wpf = System.Windows;

namespace DalviRo.Avatar.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class CmdMarkups : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Licensing.Telemetry.TelemetryNotice.ShowIfNeeded(AvatarApp.Telemetry, "Avatar Walk Mode", commandData.Application.MainWindowHandle);
            try
            {
                // Exceptions inside ExecuteCore come back as Result.Failed, so the crash branch
                // only sees what escapes that handler or the reporting call itself.
                Result r = ExecuteCore(commandData, ref message, elements);
                AvatarApp.Telemetry?.Command("Markups", r.ToString());
                return r;
            }
            catch (Exception ex)
            {
                AvatarApp.Telemetry?.Crash("Markups", ex);
                throw;
            }
        }

        Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // The license check comes first, so an unlicensed user gets Cancelled before any
                // document state is looked at.
                if (!DalviRo.Avatar.Core.AvatarLicense.EnsureValid(commandData.Application)) return Result.Cancelled;
                UIApplication uiApp = commandData == null ? null : commandData.Application;
                if (uiApp == null || uiApp.ActiveUIDocument == null)
                {
                    message = "No active document.";
                    return Result.Failed;
                }
                Core.MarkupsSession.Open(uiApp);
                return Result.Succeeded;
            }
            catch (System.Exception ex)
            {
                Log.Error("CmdMarkups.Execute", ex);
                // On Failed, Revit displays this message; the stack trace stays in the log file it
                // names.
                message = "Could not open Markups: " + ex.Message + "\nDetails in Desktop\\Syvonor_Avatar_log.txt";
                return Result.Failed;
            }
        }
    }
}
