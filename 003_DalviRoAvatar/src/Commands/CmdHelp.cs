/*
 * Ribbon command that shows the help window as a modal dialog owned by Revit's main window and
 * reports the result to telemetry under "Help". Unlike the walk commands, it checks no license and
 * needs no open document.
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
    /// <summary>
    /// ReadOnly, because the command never changes the model.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    public class CmdHelp : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Licensing.Telemetry.TelemetryNotice.ShowIfNeeded(AvatarApp.Telemetry, "Avatar Walk Mode", commandData.Application.MainWindowHandle);
            try
            {
                Result r = ExecuteCore(commandData, ref message, elements);
                AvatarApp.Telemetry?.Command("Help", r.ToString());
                return r;
            }
            catch (Exception ex)
            {
                AvatarApp.Telemetry?.Crash("Help", ex);
                throw;
            }
        }

        Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                var win = new Licensing.UI.HelpWindow("avatar");
                // Revit's main window is a Win32 handle, not a WPF Window, so the owner is set
                // through WindowInteropHelper to keep the dialog above Revit. ShowDialog then
                // blocks until the dialog closes.
                new WindowInteropHelper(win).Owner = commandData.Application.MainWindowHandle;
                win.ShowDialog();
                return Result.Succeeded;
            }
            catch (System.Exception ex)
            {
                Log.Error("CmdHelp.Execute", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
