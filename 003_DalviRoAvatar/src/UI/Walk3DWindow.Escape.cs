using System;
using System.Windows;
using System.Windows.Controls;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Escape;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.UI
{
    // An escape run inside Walk 3D: started on the first frame, stepped after each engine
    // update, and on its end named, saved with the model's other runs and handed to the report.
    internal sealed partial class Walk3DWindow
    {
        private EscapePanel _escapePanel;
        private bool _escapeBegun;

        private void BuildEscape(StackPanel side)
        {
            if (_escape == null) return;
            _escapePanel = new EscapePanel();
            _escapePanel.CancelRequested = () => _escape.Cancel(_engine);
            _escape.Ended = OnEscapeEnded;
            side.Children.Add(_escapePanel.Root);
        }

        private void StepEscape()
        {
            if (_escape == null) return;
            if (_escapeBegun)
            {
                _escape.Step(_engine);
                return;
            }

            // Begun once, on the first frame, when the window and its surface exist.
            _escapeBegun = true;
            string error;
            bool started = _escape.Begin(_engine, out error);
            // Planning an automatic route names what stood in the way, started or not.
            _handler.QueueResolveBlockers(_escape.Blockers, _escape.BlockersLabel);
            if (started) Toast(Strings.EscapeStartedToast + _escape.Route.Display);
            else
            {
                Log.Warn("Escape simulation not started: " + error);
                // Shown after the frame: no dialog may open inside the render callback.
                Dispatcher.BeginInvoke((Action)delegate
                {
                    if (_closed) return;
                    ReleaseCursor();
                    MessageBox.Show(this, error, Strings.EscapeCannotStart);
                });
            }
        }

        private void OnEscapeEnded(EscapeRun run)
        {
            EscapeSimulation result = run.Result;
            if (result == null) return;
            if (run.Status == EscapeStatus.Failed)
            {
                Toast(string.IsNullOrEmpty(run.Error) ? Strings.EscapeStateFailed : run.Error);
                _handler.QueueResolveBlockers(run.StuckBlockers());
            }
            if (_escapeStore != null) _escapeStore.Add(result);

            // The clashes get their category, family and type first, so both the saved run and
            // the report show them.
            _handler.QueueResolveClashes(result.Clashes, delegate
            {
                if (_escapeStore != null)
                    _handler.QueueSaveEscape(_escapeStore, ok => { if (!ok) Log.Warn("Escape simulation not saved in the model"); });
                Dispatcher.BeginInvoke((Action)delegate
                {
                    Action<EscapeSimulation> report = EscapeReportReady;
                    if (report != null) report(result);
                });
            });
        }
    }
}
