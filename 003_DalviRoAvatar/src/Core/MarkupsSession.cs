/*
 * Manages the single Markups window the same way: a repeat Open only activates it, otherwise
 * markups are loaded from the active document and a fresh handler and external event are created
 * for the new window. Unlike the escape session, closing the window always disposes the event and
 * drops the handler.
 */
using System;
using System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DalviRo.Avatar.Review;
using DalviRo.Avatar.UI;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.Core
{
    /// <summary>
    /// Owns the single Markups window and its paired Revit-query handler/external
    /// event.
    /// </summary>
    internal static class MarkupsSession
    {
        static MarkupsWindow _window;
        static RevitQueryHandler _handler;
        static ExternalEvent _event;

        public static bool IsOpen => _window != null;

        public static void Open(UIApplication uiApp)
        {
            // Errors from activating an existing window are ignored, and no new store is loaded.
            if (_window != null) { try { _window.Activate(); } catch { } return; }

            if (uiApp == null) throw new InvalidOperationException("No active document.");
            var uiDoc = uiApp.ActiveUIDocument;
            if (uiDoc == null || uiDoc.Document == null)
                throw new InvalidOperationException("No active document.");

            ReviewStore store = MarkupStorage.Load(uiDoc.Document);

            _handler = new RevitQueryHandler();
            _event   = ExternalEvent.Create(_handler);
            _handler.Event = _event;

            IntPtr owner = IntPtr.Zero;
            try { owner = Process.GetCurrentProcess().MainWindowHandle; } catch { }
            _window = new MarkupsWindow(owner, _handler, store);
            _window.Closed += OnWindowClosed;
            _window.Show();
            _window.Activate();
            Log.Info("Markups aperta: " + store.Markups.Count + " markup nel modello");
        }

        public static void Stop()
        {
            // Stop does nothing when no window is open; a successful Close leads to
            // OnWindowClosed, which releases the event.
            if (_window == null) return;
            try { _window.Close(); }
            catch (Exception ex) { Log.Warn("MarkupsSession.Stop: " + ex.Message); }
        }

        static void OnWindowClosed(object sender, EventArgs e)
        {
            Log.Guard("MarkupsSession.OnWindowClosed", () =>
            {
                if (_window != null) _window.Closed -= OnWindowClosed;
                _window = null;
                // The event is disposed and nulled here, so the next Open creates a new pair.
                if (_event != null) { _event.Dispose(); _event = null; }
                _handler = null;
            });
        }
    }
}
