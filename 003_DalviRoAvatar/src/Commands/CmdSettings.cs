/*
 * Ribbon command that opens the settings window as a modal dialog over the Revit process's main
 * window. It needs no license or document and reports its result to telemetry under "Settings".
 */
using System;
using System.Diagnostics;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DalviRo.Avatar.UI;
using DalviRo.Avatar.Util;
using Wpf = System.Windows;

namespace DalviRo.Avatar.Commands
{
    [Transaction(TransactionMode.ReadOnly)]
    public class CmdSettings : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Licensing.Telemetry.TelemetryNotice.ShowIfNeeded(AvatarApp.Telemetry, "Avatar Walk Mode", commandData.Application.MainWindowHandle);
            try
            {
                // Failures inside ExecuteCore come back as Result.Failed, so the rethrow below is
                // reached only by exceptions outside its handler.
                Result r = ExecuteCore(commandData, ref message, elements);
                AvatarApp.Telemetry?.Command("Settings", r.ToString());
                return r;
            }
            catch (Exception ex)
            {
                AvatarApp.Telemetry?.Crash("Settings", ex);
                throw;
            }
        }

        Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                IntPtr owner = IntPtr.Zero;
                // The owner comes from the current process rather than from commandData. If it
                // cannot be read, it stays IntPtr.Zero.
                try { owner = Process.GetCurrentProcess().MainWindowHandle; } catch { }
                new SettingsWindow(owner).ShowDialog();
                return Result.Succeeded;
            }
            catch (System.Exception ex)
            {
                Log.Error("CmdSettings.Execute", ex);
                message = "Could not open Settings: " + ex.Message + "\nDetails in Desktop\\Syvonor_Avatar_log.txt";
                return Result.Failed;
            }
        }
    }
}
