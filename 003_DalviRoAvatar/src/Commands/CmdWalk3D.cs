/*
 * Revit command that toggles the third-person walk in the active view. Execute wraps ExecuteCore
 * so that each run reports its result name to telemetry, or reports a crash and rethrows.
 * ExecuteCore checks the licence first. If a session is already open, the command stops it.
 * Otherwise it checks the document and view and then starts a session. ExecuteCore turns its own
 * exceptions into Result.Failed with a message, so few errors reach the outer crash handler.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Util;
using DalviRo.Licensing.Telemetry;

namespace DalviRo.Avatar.Commands
{
    /// <summary>
    /// Avvia la camminata a terza persona nella vista 3D attiva.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class CmdWalk3D : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The notice is shown outside the try, so an exception from it is neither reported as
            // a crash nor caught here.
            TelemetryNotice.ShowIfNeeded(AvatarApp.Telemetry, "Avatar Walk Mode", commandData.Application.MainWindowHandle);
            try
            {
                Result result = ExecuteCore(commandData, ref message, elements);
                // The enum name is sent, for example "Cancelled" when the licence check fails;
                // with no telemetry object the ?. skips reporting.
                AvatarApp.Telemetry?.Command("Walk3D", result.ToString());
                return result;
            }
            catch (Exception ex)
            {
                AvatarApp.Telemetry?.Crash("Walk3D", ex);
                // This only sees exceptions that escape ExecuteCore's own handler or the Command
                // call, and the bare throw keeps the original stack trace.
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

                // A second run while a session is open acts as a toggle: it stops the walk and
                // succeeds without looking at the document or view.
                if (Walk3DSession.IsOpen)
                {
                    Walk3DSession.Stop();
                    return Result.Succeeded;
                }

                var uiDoc = commandData.Application.ActiveUIDocument;
                if (uiDoc == null || uiDoc.Document == null)
                {
                    message = "No active document.";
                    return Result.Failed;
                }
                if (uiDoc.Document.IsFamilyDocument)
                {
                    TaskDialog.Show("Walk 3D", "Not available in the family editor.");
                    return Result.Cancelled;
                }
                var view = uiDoc.ActiveView;
                // Template views are refused even when their view type would otherwise pass
                // IsSupported.
                if (view == null || view.IsTemplate || !IsSupported(view))
                {
                    TaskDialog.Show("Walk 3D",
                        "Open a 3D view or a floor plan before starting Walk 3D.\n\n" +
                        "From a 3D view the avatar starts where you click a face; from a floor plan you " +
                        "click a floor and the avatar is placed at that point, at the slab elevation.\n\n" +
                        "Neither the document nor the current view is modified.");
                    return Result.Cancelled;
                }

                Walk3DSession.Start(commandData.Application, view);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                Log.Error("CmdWalk3D.Execute", ex);
                message = "Could not start Walk 3D: " + ex.Message + "\nDetails in Desktop\\Syvonor_Avatar_log.txt";
                // Stop runs on every failure, including ones raised before Start, and its own
                // exceptions are swallowed so they cannot hide the original error.
                try { Walk3DSession.Stop(); } catch { }
                return Result.Failed;
            }
        }

        /// <summary>
        /// True when the avatar can be walked over the active view's geometry.
        ///
        /// A 3D view always qualifies. A plan view qualifies too: walking there
        /// places the avatar on a floor under the point you click, so Walk 3D
        /// is usable without first switching to a 3D view.
        /// </summary>
        private static bool IsSupported(Autodesk.Revit.DB.View view)
        {
            // Any View3D subclass passes here before ViewType is checked. Of the remaining views
            // only the four plan types listed pass, so sections, elevations and sheets return
            // false.
            if (view is Autodesk.Revit.DB.View3D)
            {
                return true;
            }
            switch (view.ViewType)
            {
                case Autodesk.Revit.DB.ViewType.FloorPlan:
                case Autodesk.Revit.DB.ViewType.CeilingPlan:
                case Autodesk.Revit.DB.ViewType.EngineeringPlan:
                case Autodesk.Revit.DB.ViewType.AreaPlan:
                    return true;
                default:
                    return false;
            }
        }
    }
}
