/*
 * Revit command that opens the X-Ray window, which runs independently of the walk session. Execute
 * reports the result or a crash to telemetry in the same way as the walk command. ExecuteCore
 * checks the licence, finds an owner window handle and opens the window.
 */
using System;
using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.UI;
using DalviRo.Avatar.Util;
using DalviRo.Licensing.Telemetry;

namespace DalviRo.Avatar.Commands
{
    /// Apre la finestra X-Ray, un controllo indipendente dalla camminata 3D.
    [Transaction(TransactionMode.ReadOnly)]
    public class CmdXRay : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            TelemetryNotice.ShowIfNeeded(AvatarApp.Telemetry, "Avatar Walk Mode", commandData.Application.MainWindowHandle);
            try
            {
                Result result = ExecuteCore(commandData, ref message, elements);
                AvatarApp.Telemetry?.Command("XRay", result.ToString());
                return result;
            }
            catch (Exception ex)
            {
                AvatarApp.Telemetry?.Crash("XRay", ex);
                throw;
            }
        }

        private Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                if (!AvatarLicense.EnsureValid(commandData.Application))
                {
                    return Result.Cancelled;
                }

                IntPtr owner = IntPtr.Zero;
                // If the process handle cannot be read, owner stays IntPtr.Zero and is still
                // passed to XRayWindow.Open.
                try { owner = Process.GetCurrentProcess().MainWindowHandle; } catch { }
                XRayWindow.Open(owner);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                Log.Error("CmdXRay.Execute", ex);
                // Unlike the walk command there is no session to stop here, so a failure only logs
                // and returns Failed.
                message = "Could not open X-Ray: " + ex.Message + "\nDetails in Desktop\\Syvonor_Avatar_log.txt";
                return Result.Failed;
            }
        }
    }
}
