/*
 * Ribbon command that lets the user pick a placed room and starts a Walk 3D session already
 * standing in it. It checks the license and refuses a missing or family document. It then collects
 * the rooms as points, asks for one in a modal list, and passes the chosen RoomTarget with the
 * active view to Walk3DSession.StartInRoom, which closes any open session and sizes the scene
 * radius from the room's span. Errors are logged, and a session left half open is stopped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.UI;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.Commands
{
    [Transaction(TransactionMode.ReadOnly)]
    public class CmdRoomFinder : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Licensing.Telemetry.TelemetryNotice.ShowIfNeeded(AvatarApp.Telemetry, "Avatar Walk Mode", commandData.Application.MainWindowHandle);
            try
            {
                Result r = ExecuteCore(commandData, ref message, elements);
                AvatarApp.Telemetry?.Command("RoomFinder", r.ToString());
                return r;
            }
            catch (Exception ex)
            {
                AvatarApp.Telemetry?.Crash("RoomFinder", ex);
                throw;
            }
        }

        Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                if (!DalviRo.Avatar.Core.AvatarLicense.EnsureValid(commandData.Application)) return Result.Cancelled;

                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                if (uidoc == null || uidoc.Document == null)
                {
                    message = "No active document.";
                    return Result.Failed;
                }
                // The family editor is refused up front with a notice and a Cancelled result, not
                // an error.
                if (uidoc.Document.IsFamilyDocument)
                {
                    TaskDialog.Show("Walk 3D", "Not available in the family editor.");
                    return Result.Cancelled;
                }

                IntPtr owner = IntPtr.Zero;
                // Reading the owner handle is best effort; if it fails, owner stays IntPtr.Zero
                // and the command carries on.
                try { owner = Process.GetCurrentProcess().MainWindowHandle; } catch { }

                // The rooms are placed points and that is all that is read - no geometry is extracted
                // here, which is the whole point of the feature staying fast.
                Stopwatch collect = Stopwatch.StartNew();
                List<RoomTarget> rooms = RoomFinder.Collect(uidoc.Document);
                collect.Stop();
                Log.Info("Room Finder: stanze raccolte in " + collect.ElapsedMilliseconds + " ms");

                // An empty list ends the command here as Cancelled, so the picker is never shown
                // with nothing to choose.
                if (rooms.Count == 0)
                {
                    TaskDialog.Show("Room Finder - Syvonor Avatar",
                        "This model has no placed rooms.\n\nRooms that are not placed, or not enclosed " +
                        "by boundaries, have no area and no point to stand in, so they are left out " +
                        "of the list.");
                    return Result.Cancelled;
                }

                RoomTarget picked = RoomFinderWindow.Ask(owner, rooms);
                // A null from the picker ends the command as Cancelled, and no session is started.
                if (picked == null) return Result.Cancelled;

                // No start point is asked: Walk3DSession opens already stood in the room.
                Walk3DSession.StartInRoom(commandData.Application, uidoc.ActiveView, picked);
                return Result.Succeeded;
            }
            catch (System.Exception ex)
            {
                Log.Error("CmdRoomFinder.Execute", ex);
                message = "Could not open Room Finder: " + ex.Message + "\nDetails in Desktop\\Syvonor_Avatar_log.txt";
                // StartInRoom may have opened a window before the exception. Stop returns at once
                // when no window exists, and its own errors are swallowed so Failed is still
                // returned.
                try { Walk3DSession.Stop(); } catch { }
                return Result.Failed;
            }
        }
    }
}
