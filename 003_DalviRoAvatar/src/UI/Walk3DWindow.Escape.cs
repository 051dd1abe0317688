using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Escape;
using DalviRo.Avatar.Rendering;
using DalviRo.Avatar.Scene;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.UI
{
    // An escape run inside Walk 3D: started on the first frame, stepped after each engine
    // update, and on its end named, saved with the model's other runs and handed to the report.
    // With video on, the run is noted down as it plays and drawn into an .avi once it ends.
    internal sealed partial class Walk3DWindow
    {
        /// <summary>The film's rate, the one Strings.VideoHint promises.</summary>
        private const int VideoFps = 25;

        private EscapePanel _escapePanel;
        private bool _escapeBegun;

        // ---- video of the run
        /// <summary>Notes the run while it plays; null when video is off or the run has ended.</summary>
        private VideoTake _take;
        /// <summary>Whether the run was watched through glass, which the take does not note.</summary>
        private bool _takeGlass;
        /// <summary>The take being drawn and the file it goes to; the writer is null when none is.</summary>
        private VideoTake _export;
        private VideoWriter _videoWriter;
        private int _videoFrame;
        private double _videoScale, _videoStarted;
        private bool _videoLooked;
        /// <summary>The export's progress line in the status while a video is drawn.</summary>
        private string _videoStatus;
        private Border _videoCard;
        private ProgressBar _videoBar;
        private TextBlock _videoProgress;

        private void BuildEscape(StackPanel side)
        {
            if (_escape == null) return;
            _escapePanel = new EscapePanel();
            _escapePanel.CancelRequested = () => _escape.Cancel(_engine);
            _escape.Ended = OnEscapeEnded;
            side.Children.Add(_escapePanel.Root);
            side.Children.Insert(0, BuildVideoCard());
        }

        /// <summary>The export's progress, shown at the top of the column while the film is drawn.</summary>
        private UIElement BuildVideoCard()
        {
            _videoBar = new ProgressBar { Height = 8, Maximum = 1 };
            _videoProgress = new TextBlock
            {
                Foreground = Brushes.White,
                FontSize = 11,
                FontFamily = new FontFamily("Consolas"),
                Margin = new Thickness(0, 6, 0, 0)
            };
            Button stop = SideButton(Strings.VideoExportCancel, WindowKit.Panel, new Thickness(0, 10, 0, 0));
            stop.Click += (s, e) => { if (_videoWriter != null) EndVideo(true); };
            _videoCard = SideCard(Strings.VideoExportTitle,
                WindowKit.Text(Strings.VideoExportWait, 11, new Thickness(0, 0, 0, 8)), _videoBar, _videoProgress, stop);
            _videoCard.Visibility = Visibility.Collapsed;
            return _videoCard;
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
            if (started)
            {
                Toast(Strings.EscapeStartedToast + _escape.Route.Display);
                if (AvatarSettings.EscapeVideo) StartTake();
            }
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
            if (_take != null) BeginVideo();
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

        // ---- Video ----

        /// <summary>The take starts with the doors as they stand; Door notes each change after.</summary>
        private void StartTake()
        {
            _take = new VideoTake(VideoFps);
            _takeGlass = false;
            foreach (DoorInfo d in _engine.Doors.All)
                if (d.BatchIndex >= 0) _take.DoorStart(d.BatchIndex, d.AngleRadians);
        }

        /// <summary>
        /// Notes what the frame just handed the renderer, once for every 1/25 s of the run so far:
        /// a slow frame is noted more than once, so the film keeps the run's own pace.
        /// </summary>
        private void RecordTake(double outdoor)
        {
            if (_take == null || !_escape.IsRunning) return;
            CameraRig camera = _engine.Camera;
            AvatarController avatar = _engine.Avatar;
            _takeGlass |= _shownGlass;
            while (_take.Seconds < _escape.Elapsed)
                _take.Add(_shownCut, camera.Eye, camera.Forward, avatar.Position, avatar.Heading, avatar.GroundZ,
                          camera.VerticalFov, outdoor, camera.AvatarShouldHide, _engine.Pose, avatar.State, avatar.Speed);
        }

        /// <summary>
        /// Opens the file for the run just ended. Direct3D captures at the window's size whatever
        /// the scale, so the writer takes the size of a frame captured now.
        /// </summary>
        private void BeginVideo()
        {
            VideoTake take = _take;
            _take = null;
            if (take.Count == 0) return;
            int size = AvatarSettings.EscapeVideoSize;
            _videoScale = size == 0 ? 0.5 : size == 2 ? 2.0 : 1.0;
            byte[] bgra;
            int width, height;
            if (!_renderer.TryCaptureScaled(_videoScale, out bgra, out width, out height)) { Toast(Strings.VideoNoFrame); return; }
            try
            {
                string name = WindowKit.FileName(_docTitle, "Escape") + " " +
                              DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture) + ".avi";
                _videoWriter = new VideoWriter(Path.Combine(AvatarSettings.VideoFolderOrDefault, name), width, height, VideoFps, 90);
            }
            catch (Exception ex)
            {
                Log.Warn("Video: " + ex.Message);
                Toast(Strings.VideoFailed);
                return;
            }
            _export = take;
            _videoFrame = 0;
            _videoStarted = _clock.Elapsed.TotalSeconds;
            // The Stop button must be reachable; the look comes back with the live view.
            _videoLooked = ReleaseCursor();
            _videoCard.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Draws the take a slice at a time in place of the live frame, so the window still answers
        /// Esc and the Stop button while the film is built.
        /// </summary>
        private void StepVideo(double now)
        {
            bool first = _videoFrame == 0;
            // As in ReadInput: counted as held while another window is active, so the Esc that
            // closes the report or a question does not stop the film on return.
            if (!IsActive) _keys[Key.Escape] = true;
            else if (Pressed(Key.Escape)) { EndVideo(true); return; }
            if (first)
            {
                // Set here, after the live frame that ended the run has put the walk's own back.
                if (_takeGlass) _renderer.SetXRay(XRayCategories.Mask);
                _export.Rewind(_renderer);
                // A run cancelled from the panel ended outside the frame loop, which the export
                // now replaces, so the panel is brought up to date once here.
                if (_escapePanel != null) _escapePanel.Update(_escape, CurrentView(), _engine.Avatar.Speed);
            }
            while (_videoFrame < _export.Count && _clock.Elapsed.TotalSeconds < now + 0.05)
                _export.RenderFrame(_renderer, _engine.Pose, _videoWriter, _videoScale, _videoFrame++);
            if (_videoFrame >= _export.Count) { EndVideo(false); return; }

            double left = (_clock.Elapsed.TotalSeconds - _videoStarted) / _videoFrame * (_export.Count - _videoFrame);
            string seconds = Math.Ceiling(left).ToString(CultureInfo.InvariantCulture) + " s";
            if (first) Toast(Strings.VideoBuildingToast + seconds);
            _videoBar.Value = _videoFrame / (double)_export.Count;
            _videoProgress.Text = Strings.VideoExportFrames + _videoFrame + " / " + _export.Count + "   " +
                                  Strings.VideoExportLeft + seconds + Strings.VideoExportLeftSuffix;
            _videoStatus = Strings.VideoBuilding + (int)(_videoBar.Value * 100) + "%   " + seconds + " " +
                           Strings.VideoRemaining + Strings.VideoCancelHint;
            WriteStatus(now);
        }

        /// <summary>Closes the file, keeping what is written, and gives the view back to the walk.</summary>
        private void EndVideo(bool stopped)
        {
            VideoWriter writer = _videoWriter;
            _videoWriter = null;
            _export = null;
            _videoStatus = null;
            int frames = writer.Frames;
            writer.Dispose();
            Log.Info("Video: " + frames + " frames in " + writer.Path + (stopped ? " (stopped)" : ""));
            if (_closed) return;
            _videoCard.Visibility = Visibility.Collapsed;
            // The take left its own doors, cut and glass on the renderer.
            foreach (DoorInfo d in _engine.Doors.All)
                if (d.BatchIndex >= 0) _renderer.SetDoorAngle(d.BatchIndex, d.AngleRadians);
            _renderer.SetCutHeight(_shownCut);
            ApplyXRay();
            if (_videoLooked) SetLooking(true);
            Toast(frames == 0 ? Strings.VideoFailed
                : (stopped ? Strings.VideoExportStopped : Strings.VideoExportDone) + "\n" + Strings.VideoSaved + writer.Path);
        }
    }
}
