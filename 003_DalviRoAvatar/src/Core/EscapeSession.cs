/*
 * Keeps at most one Escape Simulation window per process in static fields. Open either brings the
 * existing window forward, or loads the escape data from the active document, creates a query
 * handler with its external event and shows the window over the Revit main window. Closing the
 * window clears the field, but the event is disposed only when no report window remains open. Stop
 * closes the report windows as well.
 */
using System;
using System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DalviRo.Avatar.Escape;
using DalviRo.Avatar.UI;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.Core
{
    /// <summary>
    /// Owns the single Escape Simulation window and its paired Revit-query
    /// handler/external event.
    /// </summary>
    internal static class EscapeSession
    {
        static EscapeWindow _window;
        static RevitQueryHandler _handler;
        static ExternalEvent _event;

        public static bool IsOpen => _window != null;

        public static void Open(UIApplication uiApp)
        {
            if (_window != null) { try { _window.Activate(); } catch { } return; }

            if (uiApp == null) throw new InvalidOperationException("No active document.");
            var uiDoc = uiApp.ActiveUIDocument;
            if (uiDoc == null || uiDoc.Document == null)
                throw new InvalidOperationException("No active document.");

            EscapeStore store = EscapeStorage.Load(uiDoc.Document);

            _handler = new RevitQueryHandler();
            _event   = ExternalEvent.Create(_handler);
            // The handler is given the event it is raised through, which exists only once
            // ExternalEvent.Create has returned.
            _handler.Event = _event;

            IntPtr owner = IntPtr.Zero;
            // If the main window handle cannot be read, owner stays zero and the window is created
            // without that owner.
            try { owner = Process.GetCurrentProcess().MainWindowHandle; } catch { }
            _window = new EscapeWindow(owner, _handler, store);
            _window.Closed += OnWindowClosed;
            _window.Show();
            _window.Activate();
            Log.Info("Escape Simulation aperta: " + store.Routes.Count + " route, " + store.Simulations.Count + " simulazioni");
        }

        public static void Stop()
        {
            // Independent Report windows can stay open after the editor closes
            // and must stop too.
            EscapeReportWindow.StopAll();
            // Closing the window raises Closed, so cleanup happens in OnWindowClosed rather than
            // here.
            if (_window == null) return;
            try { _window.Close(); }
            catch (Exception ex) { Log.Warn("EscapeSession.Stop: " + ex.Message); }
        }

        static void OnWindowClosed(object sender, EventArgs e)
        {
            Log.Guard("EscapeSession.OnWindowClosed", () =>
            {
                if (_window != null) _window.Closed -= OnWindowClosed;
                _window = null;
                // Don't dispose the handler/external event while a Report window
                // is still open.
                if (!EscapeReportWindow.AnyOpen)
                {
                    if (_event != null) { _event.Dispose(); _event = null; }
                    _handler = null;
                }
            });
        }
    }
}
