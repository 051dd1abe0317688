using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Escape;
using DalviRo.Avatar.Rendering;
using DalviRo.Avatar.Rendering.D3D;
using DalviRo.Avatar.Review;
using DalviRo.Avatar.Scene;
using DalviRo.Avatar.Util;
using XYZ = Autodesk.Revit.DB.XYZ;

namespace DalviRo.Avatar.UI
{
    /// <summary>
    /// The Walk 3D window: the model drawn by the renderer the driver allows, the walker moved by
    /// <see cref="Walk3DEngine"/> once per frame, the review tools in a column beside the view and
    /// the HUD over it.
    ///
    /// Only Walk3DSession opens it. The window never touches the Revit API: everything it asks of
    /// the document goes through the session's <see cref="RevitQueryHandler"/>.
    /// </summary>
    internal sealed partial class Walk3DWindow : Window
    {
        private static readonly Color Card = Color.FromRgb(28, 33, 43);

        /// <summary>How far a click looks for an element, the same reach the inspector allows.</summary>
        private static readonly double PickReach = ElementInspector.MaxPickDistance;

        private readonly Walk3DEngine _engine;
        private readonly RevitQueryHandler _handler;
        private readonly SceneModel _scene;
        private readonly string _projectName;
        private readonly string _docTitle;
        private readonly EscapeRun _escape;
        private readonly EscapeStore _escapeStore;

        private readonly IWalkRenderer _renderer;
        /// <summary>
        /// Holds the renderer's surface. Its black background is what WPF hit-tests on the
        /// compatibility renderer, whose surface takes no mouse input of its own.
        /// </summary>
        private readonly Border _surfaceHost = new Border { Background = Brushes.Black };
        private readonly HudOverlayWindow _hud;
        private readonly MiniMap _miniMap = new MiniMap();
        private RawMouseInput _raw;
        private TextBlock _status;
        private TextBlock _crosshair;
        private TextBlock _info;
        private Button _selectInRevit;

        // ---- frame state
        private readonly WalkInput _input = new WalkInput();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private double _lastFrame;
        /// <summary>Key state seen on the previous frame, so one-shot keys fire on the press only.</summary>
        private readonly Dictionary<Key, bool> _keys = new Dictionary<Key, bool>();
        private static readonly Key[] OneShotKeys =
        {
            Key.Space, Key.R, Key.Tab, Key.G, Key.H, Key.X, Key.M, Key.N, Key.F8, Key.Escape,
            Key.D1, Key.NumPad1, Key.D2, Key.NumPad2, Key.D3, Key.NumPad3
        };
        /// <summary>
        /// True while the cursor is captured: the mouse turns the camera and a click picks at the
        /// crosshair. Tab releases it to reach the panels.
        /// </summary>
        private bool _looking;
        private double _cursorX, _cursorY;
        private bool _hasCursor;
        private double _fallbackDx, _fallbackDy;
        private double _wheel;
        private bool _shownGhost;
        private bool _shownGlass;
        /// <summary>The cut height handed to the renderer, NaN while there is none.</summary>
        private double _shownCut = double.NaN;
        /// <summary>The sky the renderer draws, compared each frame with the one in Settings.</summary>
        private SkySettings _sky;
        private string _toast;
        private double _toastUntil;
        private bool _closed;

        // ---- the element clicked last, for Select in Revit
        private long _pickedId, _pickedLink;

        /// <summary>
        /// Set by the session for an Escape run: receives the finished simulation once its clashes
        /// are named and the result is saved.
        /// </summary>
        public Action<EscapeSimulation> EscapeReportReady;

        public Walk3DWindow(Walk3DEngine engine, RevitQueryHandler handler, SceneModel scene, IntPtr owner,
                            string projectName, string docTitle, ReviewStore markups,
                            EscapeRun escape, EscapeStore escapeStore, PlanMap plan)
        {
            _engine = engine;
            _handler = handler;
            _scene = scene;
            _projectName = projectName ?? "";
            _docTitle = docTitle ?? "";
            _escape = escape;
            _escapeStore = escapeStore;

            WindowKit.Setup(this, owner, Strings.Walk3DTitle);
            Width = 1280;
            Height = 800;

            // Scene, doors and avatar are handed over before the surface is shown, so the first
            // frame already has all three.
            _renderer = CreateRenderer();
            _renderer.SetScene(scene);
            _renderer.SetDoors(scene.DoorBatches, scene.Doors);
            _renderer.SetAvatar(engine.Pose);
            ApplyXRay();
            _engine.Doors.OnAngleChanged = (batch, radians) =>
            {
                _renderer.SetDoorAngle(batch, radians);
                if (_take != null) _take.Door(batch, radians);
            };
            _surfaceHost.Child = _renderer.Surface;

            StackPanel side = BuildVisualTree();
            BuildReview(side, markups);
            BuildEscape(side);
            side.Children.Add(BuildInfoCard());
            side.Children.Add(BuildHelpCard());
            side.Children.Add(BuildExitButton());

            _miniMap.SetPlan(plan);
            _hud = new HudOverlayWindow(this);
            BuildHud();

            AvatarSettings.XRayChanged += OnXRayChanged;
            _handler.OnDescribed = OnDescribed;

            // Direct3D reports the mouse through its own window; WPF 3D through the host border.
            _renderer.SurfaceClick += OnSurfaceClick;
            _renderer.SurfaceMove += OnSurfaceMove;
            _surfaceHost.MouseLeftButtonDown += (s, e) =>
            {
                Point p = e.GetPosition(_renderer.Surface);
                OnSurfaceClick(p.X, p.Y);
            };
            _surfaceHost.MouseMove += (s, e) =>
            {
                Point p = e.GetPosition(_renderer.Surface);
                OnSurfaceMove(p.X, p.Y);
            };
            _surfaceHost.SizeChanged += (s, e) =>
            {
                _renderer.UpdateFieldOfView(_renderer.SurfaceWidth, _renderer.SurfaceHeight);
                _hud.Reposition();
            };
            PreviewMouseWheel += (s, e) => { _wheel += e.Delta / 120.0; };
            // The keys are read by polling in the frame. Marking these handled keeps Space and
            // Enter from pressing a focused panel button and Tab from moving the focus.
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Space || e.Key == Key.Enter || e.Key == Key.Tab || e.Key == Key.Escape) e.Handled = true;
            };

            SourceInitialized += OnSourceInitialized;
            Loaded += (s, e) =>
            {
                _hud.Follow(_surfaceHost);
                _hud.Attach();
                SetLooking(true);
                // The frames start with the window: the loading window's own renders, before it,
                // must not walk the avatar or begin a run.
                _lastFrame = _clock.Elapsed.TotalSeconds;
                CompositionTarget.Rendering += OnFrame;
                if (_renderer is WpfSceneRenderer) Toast(Strings.RendererUnavailable);
            };
            LocationChanged += (s, e) => _hud.Reposition();
            StateChanged += (s, e) => _hud.Reposition();
            // The cursor clip is for this window only: it is lifted whenever another window
            // takes over, and put back on return.
            Activated += (s, e) => { if (_looking && _raw != null) _raw.ConfineToWindow(true); };
            Deactivated += (s, e) => { if (_raw != null) _raw.ReleaseConfinement(); };

            Closed += OnClosedHandler;
        }

        /// <summary>Direct3D 11 when the driver can draw, otherwise the WPF 3D renderer.</summary>
        private static IWalkRenderer CreateRenderer()
        {
            GpuCapabilities caps = GpuCapabilities.Probe();
            if (caps.Available)
            {
                try
                {
                    Log.Info("Walk 3D: " + caps);
                    return new D3D11Renderer();
                }
                catch (Exception ex) { Log.Warn("Walk 3D: Direct3D 11 not started: " + ex.Message); }
            }
            else
            {
                Log.Warn("Walk 3D: " + Strings.RendererUnavailable + " " + caps.Reason);
            }
            return new WpfSceneRenderer();
        }

        // ---- Visual tree ----

        /// <summary>The view on the left and the side column on the right; returns the column.</summary>
        private StackPanel BuildVisualTree()
        {
            Grid root = new Grid();
            root.ColumnDefinitions.Add(new ColumnDefinition());
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Content = root;

            Grid.SetColumn(_surfaceHost, 0);
            root.Children.Add(_surfaceHost);

            // The panels sit beside the view, not over it: the Direct3D surface is a native window
            // and WPF cannot draw on top of it, and the HUD over it lets every click through.
            StackPanel side = new StackPanel { Width = 280 };
            ScrollViewer scroll = new ScrollViewer
            {
                Content = side,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Background = new SolidColorBrush(WindowKit.Panel)
            };
            Grid.SetColumn(scroll, 1);
            root.Children.Add(scroll);

            return side;
        }

        private UIElement BuildExitButton()
        {
            Button exit = SideButton(Strings.ExitButton, Card, new Thickness(0, 0, 16, 16));
            exit.Click += (s, e) => AskToLeave();
            return exit;
        }

        private static Button SideButton(string text, Color back, Thickness margin)
        {
            return new Button
            {
                Content = text,
                Height = 28,
                Margin = margin,
                Background = new SolidColorBrush(back),
                Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(WindowKit.Line),
                BorderThickness = new Thickness(1),
                FontSize = 11.5,
                Cursor = Cursors.Hand
            };
        }

        /// <summary>A card of the side column: a title over the given rows.</summary>
        private static Border SideCard(string title, params UIElement[] rows)
        {
            StackPanel stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = title,
                Foreground = Brushes.White,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                FontFamily = new FontFamily("Consolas, Segoe UI"),
                Margin = new Thickness(0, 0, 0, 8)
            });
            foreach (UIElement row in rows) stack.Children.Add(row);
            return new Border
            {
                Background = new SolidColorBrush(Card),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 16, 16, 0),
                Child = stack
            };
        }

        private UIElement BuildInfoCard()
        {
            _info = new TextBlock
            {
                Text = Strings.NothingUnderCrosshair,
                Foreground = new SolidColorBrush(WindowKit.Muted),
                FontSize = 11,
                FontFamily = new FontFamily("Consolas"),
                TextWrapping = TextWrapping.Wrap
            };
            _selectInRevit = SideButton(Strings.SelectInRevit, WindowKit.Panel, new Thickness(0, 10, 0, 0));
            _selectInRevit.IsEnabled = false;
            _selectInRevit.Click += (s, e) => _handler.QueueSelectInRevit(_pickedId, _pickedLink);
            return SideCard(Strings.ElementPanelTitle, _info, _selectInRevit);
        }

        private UIElement BuildHelpCard()
        {
            return new TextBlock
            {
                Text = Strings.HelpText,
                Foreground = new SolidColorBrush(WindowKit.Muted),
                FontSize = 10.5,
                FontFamily = new FontFamily("Consolas"),
                Margin = new Thickness(14, 16, 16, 16)
            };
        }

        /// <summary>What is drawn over the view: the review layer, the route, the mini-map, the
        /// status lines and the crosshair. None of it takes the mouse.</summary>
        private void BuildHud()
        {
            var host = _hud.Host;
            host.Children.Add(_overlay.Canvas);
            if (_escapePanel != null) host.Children.Add(_escapePanel.Canvas);
            host.Children.Add(_miniMap.Root);

            _status = new TextBlock
            {
                Foreground = Brushes.White,
                FontSize = 12,
                FontFamily = new FontFamily("Consolas"),
                Margin = new Thickness(14, 12, 14, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Background = new SolidColorBrush(Color.FromArgb(160, 16, 20, 28)),
                Padding = new Thickness(8, 5, 8, 6)
            };
            host.Children.Add(_status);

            _crosshair = new TextBlock
            {
                Text = "+",
                Foreground = Brushes.White,
                FontSize = 20,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed
            };
            host.Children.Add(_crosshair);
        }

        // ---- Input ----

        private void OnSourceInitialized(object sender, EventArgs e)
        {
            // Raw input needs the window handle. Without it the look falls back to cursor moves.
            try { _raw = new RawMouseInput(HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)); }
            catch (Exception ex) { Log.Warn("Walk 3D raw mouse: " + ex.Message); }
        }

        private void OnSurfaceMove(double x, double y)
        {
            // The deltas only steer the camera when raw input is unavailable.
            if (_hasCursor)
            {
                _fallbackDx += x - _cursorX;
                _fallbackDy += y - _cursorY;
            }
            _cursorX = x;
            _cursorY = y;
            _hasCursor = true;
        }

        private void SetLooking(bool on)
        {
            _looking = on;
            _renderer.SetSurfaceCursorHidden(on);
            _surfaceHost.Cursor = on ? Cursors.None : null;
            _crosshair.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            if (_raw == null) return;
            _raw.Discard();
            if (on && IsActive) _raw.ConfineToWindow(true);
            else _raw.ReleaseConfinement();
        }

        /// <summary>Frees the cursor for a dialog; returns whether it was captured.</summary>
        private bool ReleaseCursor()
        {
            bool was = _looking;
            if (was) SetLooking(false);
            return was;
        }

        private bool Pressed(Key key)
        {
            bool down = Keyboard.IsKeyDown(key);
            bool was;
            _keys.TryGetValue(key, out was);
            _keys[key] = down;
            return down && !was;
        }

        private static double Axis(Key plus, Key minus)
        {
            return (Keyboard.IsKeyDown(plus) ? 1.0 : 0.0) - (Keyboard.IsKeyDown(minus) ? 1.0 : 0.0);
        }

        /// <summary>
        /// The keys of Strings.HelpText. They are polled rather than taken from key events, because
        /// with Direct3D the keyboard focus can sit in the surface's native window.
        /// </summary>
        private void ReadInput()
        {
            double dx = 0, dy = 0;
            if (_raw != null && _raw.IsAvailable) _raw.Consume(out dx, out dy);
            else { dx = _fallbackDx; dy = _fallbackDy; }
            _fallbackDx = _fallbackDy = 0;
            _input.ZoomDelta = -_wheel;     // wheel up brings the camera closer
            _wheel = 0;

            if (!IsActive)
            {
                _input.Forward = _input.Right = 0;
                _input.Run = false;
                _engine.Avatar.VerticalInput = 0;
                // Counted as held, so a key that closed a dialog does not act here on return.
                foreach (Key k in OneShotKeys) _keys[k] = true;
                return;
            }

            _input.Forward = Axis(Key.W, Key.S);
            _input.Right = Axis(Key.D, Key.A);
            _input.Run = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
            _engine.Avatar.VerticalInput = _engine.Ghost ? Axis(Key.E, Key.Q) : 0;
            if (_looking)
            {
                _input.LookDx = dx;
                _input.LookDy = dy;
                // Raw deltas do not need the cursor: it is held in the middle, under the hidden
                // pointer, instead of drifting onto the panels.
                if (_raw != null && _raw.IsAvailable) _raw.ConfineToWindow(true);
            }

            if (Pressed(Key.Space)) _input.Interact = true;
            if (Pressed(Key.R)) _input.ResetCamera = true;
            if (Pressed(Key.Tab)) SetLooking(!_looking);
            if (Pressed(Key.G)) ToggleGhost();
            if (Pressed(Key.H)) ToggleAvatar();
            if (Pressed(Key.X)) AvatarSettings.XRayEnabled = !AvatarSettings.XRayEnabled;
            if (Pressed(Key.M)) { _miniMap.Cycle(); Toast(_miniMap.StateText); }
            if (Pressed(Key.N)) _miniMap.ToggleNorthUp();
            if (Pressed(Key.F8)) TakeSnapshot();
            if (Pressed(Key.D1) | Pressed(Key.NumPad1)) _panel.SetMode(ReviewMode.Navigate);
            if (Pressed(Key.D2) | Pressed(Key.NumPad2)) _panel.SetMode(ReviewMode.Measure);
            if (Pressed(Key.D3) | Pressed(Key.NumPad3)) _panel.SetMode(ReviewMode.Markup);
            if (Pressed(Key.Escape)) OnEscapeKey();
        }

        /// <summary>Esc cancels what is under way - the run, then a half-made measurement - and
        /// otherwise asks whether to leave Walk 3D.</summary>
        private void OnEscapeKey()
        {
            if (_escape != null && _escape.IsRunning) { _escape.Cancel(_engine); return; }
            if (_measureTool.PendingCount > 0) { _measureTool.Reset(); return; }
            // Asked from the queue, not from inside the frame callback.
            Dispatcher.BeginInvoke((Action)AskToLeave);
        }

        /// <summary>Esc and the Exit button ask before leaving; Walk3DSession.Stop closes without asking.</summary>
        private void AskToLeave()
        {
            if (_closed) return;
            bool was = ReleaseCursor();
            int choice = ChoiceWindow.Ask(this, Strings.ExitConfirmTitle, Strings.ExitConfirmHeading, Strings.ExitConfirmBody,
                new[] { Strings.ExitConfirmLeave, Strings.ExitConfirmStay }, null, null);
            if (choice == 0) Close();
            else if (was && !_closed) SetLooking(true);
        }

        private void ToggleGhost()
        {
            bool on = !_engine.Ghost;
            _engine.Ghost = on;
            // Free flight can leave the body inside a slab: it is put back on the floor below.
            if (!on && _engine.Avatar.SettleAfterGhost(_engine.Collider)) Toast(Strings.GhostSettled);
        }

        private void ToggleAvatar()
        {
            bool hidden = !_renderer.AvatarHidden;
            _renderer.SetAvatarHidden(hidden);
            _panel.SetAvatarHidden(hidden);
            Toast(hidden ? Strings.AvatarHidden : Strings.AvatarShown);
        }

        private void TakeSnapshot()
        {
            byte[] bgra;
            int width, height;
            string path = null;
            // The measurements and markups go into the picture when Settings asks; the crosshair
            // and the panels never do.
            if (_renderer.TryCaptureFrame(out bgra, out width, out height))
                path = Snapshot.Save(bgra, width, height, AvatarSettings.SnapshotOverlay ? _overlay.Canvas : null, _docTitle);
            Toast(path != null ? Strings.SnapshotSaved + path : Strings.SnapshotFailed);
        }

        private void Toast(string text)
        {
            _toast = text;
            _toastUntil = _clock.Elapsed.TotalSeconds + 4.0;
        }

        // ---- X-Ray ----

        private void ApplyXRay()
        {
            // A run watched from a distance through glass shows everything as glass, whatever X-Ray is set to.
            _renderer.SetXRay(_shownGlass ? XRayCategories.Mask : AvatarSettings.XRayEnabled ? AvatarSettings.XRayCategoriesMask : (byte)0);
        }

        /// <summary>The settings can change from the X-Ray window or any other thread.</summary>
        private void OnXRayChanged()
        {
            WindowKit.OnUi(this, ApplyXRay);
        }

        // ---- Frame ----

        private void OnFrame(object sender, EventArgs e)
        {
            if (_closed) return;
            double now = _clock.Elapsed.TotalSeconds;
            double dt = now - _lastFrame;
            _lastFrame = now;
            try
            {
                // Live drawing waits while the run's video is drawn.
                if (_videoWriter != null) { StepVideo(now); return; }
                ReadInput();
                // The engine ignores a zero step and caps a stall at 0.1 s.
                _engine.Update(dt, _input);
                _input.ClearPerFrame();
                StepEscape();
                Present(dt);

                ViewProjection view = CurrentView();
                DrawReview(view, now);
                if (_escapePanel != null) _escapePanel.Update(_escape, view, _engine.Avatar.Speed);
                WriteStatus(now);
            }
            catch (Exception ex) { Log.Error("Walk3DWindow.OnFrame", ex); }
        }

        /// <summary>Hands the frame's camera and avatar to the renderer and the mini-map.</summary>
        private void Present(double dt)
        {
            CameraRig camera = _engine.Camera;
            AvatarController avatar = _engine.Avatar;

            if (_engine.Ghost != _shownGhost)
            {
                // Ghost changes from the G key and from an escape run alike.
                _shownGhost = _engine.Ghost;
                _renderer.SetAvatarGhost(_shownGhost);
                _panel.SetGhost(_shownGhost);
            }
            // The observer sees through everything, or has the model cut away a metre above the
            // person's head, following them up and down stairs; the cut goes when the run ends.
            bool observing = _escape != null && _escape.Observer;
            bool glass = observing && !AvatarSettings.EscapeObserverCutaway;
            if (glass != _shownGlass) { _shownGlass = glass; ApplyXRay(); }
            double cut = observing && !glass ? avatar.Position.Z + AvatarController.Height + AvatarUnits.M(1.0) : double.NaN;
            if (!double.IsNaN(cut) || !double.IsNaN(_shownCut)) { _shownCut = cut; _renderer.SetCutHeight(cut); }
            // Sky and time apply straight away, even with the window open.
            SkySettings sky = AvatarSettings.Sky;
            if (_sky == null || !_sky.SameAs(sky))
            {
                _sky = sky;
                _renderer.SetSky(sky);
            }
            _renderer.SetAvatarAutoHidden(camera.AvatarShouldHide);
            _renderer.UpdateAvatar(avatar.Position, avatar.Heading, dt, avatar.GroundZ);
            _renderer.SetVerticalFov(camera.VerticalFov, _renderer.SurfaceWidth, _renderer.SurfaceHeight);
            _renderer.UpdateCamera(camera.Eye, camera.Forward, dt);
            double outdoor = WeatherExposure(camera.Eye, camera.Forward);
            _renderer.SetWeatherExposure(outdoor);
            _miniMap.Update(avatar.Position.X, avatar.Position.Y, avatar.Position.Z, camera.Yaw);
            RecordTake(outdoor);
        }

        /// <summary>
        /// 1 outdoors, 0 indoors, for the rain: covered above the eye is indoors, unless the view
        /// looks out past the model - out of a window, through an open door. The view ray passes
        /// windows and curtain panels.
        /// </summary>
        private double WeatherExposure(XYZ eye, XYZ forward)
        {
            double reach = _renderer.ViewDistanceFeet, distance;
            if (!_engine.Collider.Raycast(eye, XYZ.BasisZ, reach, out distance)) return 1.0;
            return _engine.Collider.Raycast(eye, forward, reach, CollisionSoup.FlagWindow, out distance, out _, out _, out _) ? 0.0 : 1.0;
        }

        private ViewProjection CurrentView()
        {
            return new ViewProjection(_engine.Camera.Eye, _engine.Camera.Forward, _renderer.HorizontalFov,
                                      _renderer.SurfaceWidth, _renderer.SurfaceHeight);
        }

        /// <summary>Where a click or a hover points: the crosshair while the cursor is captured,
        /// the cursor otherwise.</summary>
        private void PickPoint(out double x, out double y)
        {
            if (_looking || !_hasCursor)
            {
                x = _renderer.SurfaceWidth * 0.5;
                y = _renderer.SurfaceHeight * 0.5;
                return;
            }
            x = _cursorX;
            y = _cursorY;
        }

        private void WriteStatus(double now)
        {
            AvatarController avatar = _engine.Avatar;
            var sb = new System.Text.StringBuilder();
            if (_engine.Ghost) sb.Append(Strings.GhostBanner).Append('\n');
            sb.Append(avatar.State == Locomotion.Run ? Strings.StateRun
                    : avatar.State == Locomotion.Walk ? Strings.StateWalk : Strings.StateIdle);
            if (!avatar.IsGrounded && !_engine.Ghost) sb.Append(Strings.Airborne);
            if (!_looking) sb.Append(Strings.CursorFreeHint);
            if (!_engine.Ghost && !_engine.Automatic && _engine.Doors.NearestDoor >= 0)
                sb.Append('\n').Append(_engine.Doors.NearestIsOpen ? Strings.DoorCloseHint : Strings.DoorOpenHint);
            string hint = ReviewHint();
            if (hint != null) sb.Append('\n').Append(hint);
            if (_take != null && _escape.IsRunning)
                sb.Append('\n').Append(Strings.VideoRecording).Append(_take.Seconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)).Append(" s");
            if (_videoStatus != null) sb.Append('\n').Append(_videoStatus);
            if (_toast != null && now < _toastUntil) sb.Append('\n').Append(_toast);
            string text = sb.ToString();
            if (_status.Text != text) _status.Text = text;
        }

        // ---- Element information ----

        private void Describe(ViewProjection view, double x, double y)
        {
            double distance;
            long element, link;
            if (!_engine.Collider.Raycast(view.Eye, view.RayThrough(x, y), PickReach, out distance, out element, out link)
                || element == 0)
            {
                _renderer.ClearHighlight();
                _pickedId = _pickedLink = 0;
                _selectInRevit.IsEnabled = false;
                _info.Text = Strings.NothingUnderCrosshair;
                return;
            }
            _pickedId = element;
            _pickedLink = link;
            _selectInRevit.IsEnabled = true;
            _renderer.SetHighlight(_scene, element, link);
            _info.Text = Strings.ReadingData;
            _handler.QueueDescribe(element, link, AvatarUnits.ToMeters(distance));
        }

        /// <summary>Arrives on the Revit API thread, which hands it to the window's own.</summary>
        private void OnDescribed(ElementInfo info)
        {
            if (_closed) return;
            Dispatcher.BeginInvoke((Action)delegate { if (!_closed) ShowElement(info); });
        }

        private void ShowElement(ElementInfo info)
        {
            if (info == null) { _info.Text = Strings.ElementNotResolved; return; }
            _info.Text = ElementInspector.Describe(info);
            _info.Foreground = Brushes.White;
        }

        // ---- Closing ----

        private void OnClosedHandler(object sender, EventArgs e)
        {
            // Runs before the session's own handler, which then drops the query event.
            _closed = true;
            CompositionTarget.Rendering -= OnFrame;
            AvatarSettings.XRayChanged -= OnXRayChanged;
            _handler.OnDescribed = null;
            _engine.Doors.OnAngleChanged = null;
            try
            {
                // Closing stops a video being drawn and keeps what is written.
                if (_videoWriter != null) EndVideo(true);
                // A run cut short by closing the window is released without a report.
                if (_escape != null && _escape.IsRunning)
                {
                    _escape.Ended = null;
                    _escape.Cancel(_engine);
                }
                _panel.Detach();
                if (_raw != null) { _raw.Dispose(); _raw = null; }
                try { _hud.Close(); } catch { }
                // The surface leaves the visual tree before its renderer is disposed.
                _surfaceHost.Child = null;
                _renderer.Dispose();
                IDisposable pose = _engine.Pose as IDisposable;
                if (pose != null) pose.Dispose();
            }
            catch (Exception ex) { Log.Warn("Walk 3D: closing: " + ex.Message); }
        }
    }
}
