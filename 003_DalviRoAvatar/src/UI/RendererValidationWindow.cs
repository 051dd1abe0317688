/*
 * Hosts one character in a fixed validation scene and lets the user swap at runtime between a WPF
 * 3D renderer and a Direct3D 11 renderer, both fed the same ProceduralAvatar and scene. Attach
 * disposes the current IWalkRenderer, then creates the requested one. It feeds that renderer the
 * scene, doors, avatar and field of view before placing its Surface in the host border. A 33 ms
 * timer drives Tick, which advances time and an orbiting camera, animates the avatar for the
 * chosen pose and pushes avatar, camera and viewport size to the renderer; Refresh then rewrites
 * the status. Lighting and diagnostic controls act only while the Direct3D renderer is active.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Rendering;
using DalviRo.Avatar.Rendering.D3D;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.UI
{
    /// <summary>
    /// A stage on which to judge the avatar.
    ///
    /// Two backends, switched at runtime with no rebuild:
    ///
    ///   WPF 3D          the compatibility renderer
    ///   Direct3D 11     the hardware-accelerated renderer
    ///
    /// The same scene and the same character are handed to either backend, so
    /// a difference seen under only one of them is the renderer and not the data.
    /// </summary>
    internal sealed class RendererValidationWindow : Window
    {
        private static readonly Color Panel = Color.FromRgb(22, 26, 34);
        private static readonly Color Bar = Color.FromRgb(17, 20, 27);
        private static readonly Color Muted = Color.FromRgb(138, 148, 166);

        private enum PreviewPose
        {
            Rest,
            Idle,
            Walk,
            Run
        }

        private readonly TextBlock _status;
        private readonly DispatcherTimer _timer;
        private readonly DockPanel _root = new DockPanel { LastChildFill = true };
        /// <summary>
        /// The single slot that holds either the active renderer's surface or an error message; it
        /// is added to _root last, so it fills the space above the bar.
        /// </summary>
        private readonly Border _host = new Border();

        private IWalkRenderer _renderer;
        private ProceduralAvatar _avatar;

        /// <summary>
        /// Seconds of animation accumulated by Tick; it drives the avatar's forward position and
        /// the turning heading.
        /// </summary>
        private double _time;

        /// <summary>
        /// Camera in spherical form around the look point: _orbit is the azimuth in radians and
        /// advances 0.28 per second, _elevation is the fixed pitch, and _distance is the radius,
        /// held within 2 to 40 by the mouse wheel.
        /// </summary>
        private double _orbit = 0.6;
        private double _elevation = 0.18;
        private double _distance = 11.0;

        private PreviewPose _pose = PreviewPose.Idle;
        /// <summary>
        /// Timestamp of the previous tick, used to measure the real frame time.
        /// </summary>
        private DateTime _last = DateTime.UtcNow;

        public RendererValidationWindow(IntPtr owner)
        {
            Title = "Renderer validation - Syvonor Avatar";
            Width = 1180;
            Height = 760;
            Background = new SolidColorBrush(Panel);
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            if (owner != IntPtr.Zero)
            {
                try { new WindowInteropHelper(this).Owner = owner; }
                catch (Exception ex) { Log.Warn("Validation owner: " + ex.Message); }
            }

            Content = _root;

            var bar = new StackPanel { Background = new SolidColorBrush(Bar) };
            DockPanel.SetDock(bar, Dock.Bottom);
            _root.Children.Add(bar);

            _status = new TextBlock
            {
                Foreground = Brushes.White,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11.5,
                Margin = new Thickness(12, 8, 12, 4),
                TextWrapping = TextWrapping.Wrap
            };
            bar.Children.Add(_status);

            var buttons = new WrapPanel { Margin = new Thickness(10, 0, 10, 10) };
            bar.Children.Add(buttons);
            BuildControls(buttons);

            _root.Children.Add(_host);

            // One avatar instance is built here and handed to every renderer Attach creates, so
            // both backends draw the same character.
            _avatar = new ProceduralAvatar(AvatarSettings.Character);

            // Starts on the WPF 3D renderer; Direct3D 11 is tried only when its button is pressed.
            Attach(accelerated: false);

            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
            _timer.Tick += delegate { Tick(); };
            _timer.Start();

            MouseWheel += delegate(object sender, MouseWheelEventArgs e)
            {
                // Each wheel notch scales the distance instead of adding to it: from 11, scrolling
                // up gives 9.9 and scrolling down about 12.2; the clamps then hold it within 2 to
                // 40.
                _distance *= e.Delta > 0 ? 0.9 : 1.11;
                if (_distance < 2.0) _distance = 2.0;
                if (_distance > 40.0) _distance = 40.0;
            };

            Closed += delegate { Shutdown(); };
        }

        private void BuildControls(Panel into)
        {
            // Renderer
            Add(into, "Direct3D 11", delegate { Attach(accelerated: true); });
            Add(into, "WPF 3D", delegate { Attach(accelerated: false); });

            Separator(into);

            // Pose
            Add(into, "T-pose", delegate { _pose = PreviewPose.Rest; });
            Add(into, "Idle", delegate { _pose = PreviewPose.Idle; });
            Add(into, "Walk", delegate { _pose = PreviewPose.Walk; });
            Add(into, "Run", delegate { _pose = PreviewPose.Run; });

            Separator(into);

            // Lighting
            Toggle(into, "Shadows", true, delegate(bool v) { WithD3D(delegate(D3D11Renderer r) { r.ShadowsEnabled = v; }); });
            Toggle(into, "SSAO", true, delegate(bool v) { WithD3D(delegate(D3D11Renderer r) { r.SsaoEnabled = v; }); });
            Toggle(into, "Anti-alias", true, delegate(bool v) { WithD3D(delegate(D3D11Renderer r) { r.AntiAliasEnabled = v; }); });
            Toggle(into, "Wireframe", false, delegate(bool v) { WithD3D(delegate(D3D11Renderer r) { r.Wireframe = v; }); });

            Separator(into);

            // Diagnostics
            Add(into, "Final", delegate { WithD3D(delegate(D3D11Renderer r) { r.Debug = DebugView.Final; }); });
            Add(into, "AO only", delegate { WithD3D(delegate(D3D11Renderer r) { r.Debug = DebugView.Occlusion; }); });
            Add(into, "Normals", delegate { WithD3D(delegate(D3D11Renderer r) { r.Debug = DebugView.Normals; }); });
            Add(into, "Depth", delegate { WithD3D(delegate(D3D11Renderer r) { r.Debug = DebugView.Depth; }); });
            Add(into, "No tone map", delegate { WithD3D(delegate(D3D11Renderer r) { r.Debug = DebugView.NoTonemap; }); });

            Separator(into);

            Add(into, "Atlante regioni", ToggleRegionAtlas);
            Add(into, "Mark as PASSED", MarkPassed);
        }

        private void ToggleRegionAtlas()
        {
            // Flips the global diagnostic flag, then builds a fresh avatar and gives it to the
            // current renderer, so no reattach is needed.
            AvatarTexture.RegionDiagnostic = !AvatarTexture.RegionDiagnostic;
            _avatar = new ProceduralAvatar(AvatarSettings.Character);
            if (_renderer != null) _renderer.SetAvatar(_avatar);
            Log.Info("Validation: atlante diagnostico " + (AvatarTexture.RegionDiagnostic ? "ACCESO" : "spento") + " - personaggio ricostruito");
        }

        private void Add(Panel into, string text, Action action)
        {
            var button = new Button { Content = text, Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(9, 3, 9, 3), MinWidth = 60 };
            button.Click += delegate
            {
                // Any exception from an action is logged, so a failing control never escapes the
                // click handler.
                try { action(); }
                catch (Exception ex) { Log.Warn("Validation: " + ex.Message); }
            };
            into.Children.Add(button);
        }

        private void Toggle(Panel into, string text, bool initial, Action<bool> apply)
        {
            var box = new CheckBox { Content = text, Foreground = Brushes.White, IsChecked = initial, Margin = new Thickness(8, 6, 4, 0), VerticalAlignment = VerticalAlignment.Center };
            box.Checked += delegate { apply(true); };
            box.Unchecked += delegate { apply(false); };
            into.Children.Add(box);
        }

        private static void Separator(Panel into)
        {
            into.Children.Add(new Border
            {
                Width = 1,
                Background = new SolidColorBrush(Color.FromRgb(52, 58, 70)),
                Margin = new Thickness(8, 4, 8, 4)
            });
        }

        /// <summary>
        /// Runs the action only when the active renderer is the Direct3D one; with WPF 3D or no
        /// renderer the call does nothing.
        /// </summary>
        private void WithD3D(Action<D3D11Renderer> action)
        {
            var d3d = _renderer as D3D11Renderer;
            if (d3d != null) action(d3d);
        }

        private void MarkPassed()
        {
            var d3d = _renderer as D3D11Renderer;
            if (d3d == null) { Log.Warn("Validation: nessun backend accelerato attivo"); return; }
            // Recording a pass needs the accelerated backend; otherwise only a warning is logged.
            d3d.LogValidationPassed();
            Log.Info("Validation: esito registrato dall'utente.");
        }

        private void Attach(bool accelerated)
        {
            try
            {
                // The old surface is taken out of the visual tree before its renderer is disposed,
                // and the field is cleared, so a failure later in this method leaves no disposed
                // renderer referenced.
                if (_renderer != null)
                {
                    _host.Child = null;
                    _renderer.Dispose();
                    _renderer = null;
                }

                IWalkRenderer next = null;

                if (accelerated)
                {
                    // When the GPU probe reports no support, the reason is shown in the host and
                    // the method returns with no renderer attached; Tick then only refreshes the
                    // status until the user picks a backend again.
                    var caps = GpuCapabilities.Probe();
                    if (!caps.Available)
                    {
                        ShowMessage("Hardware-accelerated renderer unavailable - using compatibility renderer.\n\n" + caps.Reason);
                        Log.Warn("Validation: " + caps.Reason);
                        return;
                    }
                    next = new D3D11Renderer();
                }

                // Reached on the WPF request, since only the accelerated branch assigns next.
                if (next == null)
                    next = new WpfSceneRenderer();

                _renderer = next;
                // Scene, doors and avatar are set before the surface is displayed. The initial
                // field of view uses the window size, which Tick replaces each frame with the
                // host's actual size.
                _renderer.ViewDistanceFeet = 400;
                _renderer.SetScene(ValidationScene.Build());
                _renderer.SetDoors(ValidationScene.NoDoors, ValidationScene.NoDoorInfo);
                _renderer.SetAvatar(_avatar);
                _renderer.SetVerticalFov(48.0, Width, Height);
                _host.Child = _renderer.Surface;

                Log.Info("Validation: backend = " + _renderer.BackendName);
            }
            catch (Exception ex)
            {
                // Any failure while building or configuring puts the exception type and message in
                // the host in place of a surface.
                Log.Error("RendererValidationWindow.Attach", ex);
                ShowMessage(ex.GetType().Name + ": " + ex.Message);
            }
        }

        private void ShowMessage(string text)
        {
            _host.Child = new TextBlock
            {
                Text = text,
                Foreground = new SolidColorBrush(Muted),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 620,
                TextAlignment = System.Windows.TextAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
        }

        private void Tick()
        {
            DateTime now = DateTime.UtcNow;
            double dt = (now - _last).TotalSeconds;
            _last = now;
            // Frame times that are not positive or that exceed 0.25 s, such as after a stall, are
            // replaced with 0.033 s so the animation and orbit do not jump.
            if (dt <= 0 || dt > 0.25) dt = 0.033;

            _time += dt;
            _orbit += dt * 0.28;

            // Time and orbit keep advancing even with no renderer attached.
            if (_renderer == null) { Refresh(); return; }

            // Forward speed for each pose, converted through AvatarUnits.M: 4.6 for Run, 1.35 for
            // Walk, and 0 for Idle and Rest.
            double forward = _pose == PreviewPose.Run ? AvatarUnits.M(4.6)
                : _pose == PreviewPose.Walk ? AvatarUnits.M(1.35)
                : 0;

            // The rest pose skips setting Motion and calling Update on the avatar; Idle still
            // calls Update, with zero speed.
            if (_pose != PreviewPose.Rest)
            {
                _avatar.Motion = new LocomotionSample
                {
                    Forward = forward,
                    Lateral = 0,
                    Grounded = true,
                    Heading = 0,
                    X = 0,
                    Y = forward * _time
                };
                _avatar.Airborne = false;
                _avatar.Update(dt, Locomotion.Idle, forward);
            }

            // Heading turns at 0.22 radians per second of accumulated time, except in the rest
            // pose, where it stays at 0.
            double heading = _pose == PreviewPose.Rest ? 0 : _time * 0.22;

            // The character is always placed at the origin; its travel appears only through
            // Motion.
            var character = new Autodesk.Revit.DB.XYZ(0, 0, 0);
            _renderer.UpdateAvatar(character, heading, dt, 0);

            double lookHeight = AvatarUnits.M(1.02);
            Autodesk.Revit.DB.XYZ look = new Autodesk.Revit.DB.XYZ(0, 0, lookHeight);

            // The eye sits on a sphere around the look point: with orbit 0, elevation 0.18 and
            // distance 11, it is at about (0, -10.82, lookHeight + 1.97).
            Autodesk.Revit.DB.XYZ eye = new Autodesk.Revit.DB.XYZ(
                Math.Sin(_orbit) * _distance * Math.Cos(_elevation),
                -Math.Cos(_orbit) * _distance * Math.Cos(_elevation),
                lookHeight + _distance * Math.Sin(_elevation));

            // The view direction is the unit vector from the eye to the look point.
            Autodesk.Revit.DB.XYZ view = (look - eye).Normalize();
            _renderer.UpdateCamera(eye, view, dt);

            // Reads the host's actual size each tick, so resizing the window is picked up without
            // any resize handler.
            _renderer.UpdateFieldOfView(_host.ActualWidth, _host.ActualHeight);
            Refresh();
        }

        private void Refresh()
        {
            // No renderer means the accelerated request was refused or Attach failed; the status
            // then shows the fixed unavailable text.
            if (_renderer == null)
            {
                _status.Text = "Hardware-accelerated renderer unavailable - using compatibility renderer.";
                return;
            }

            string head = "Backend " + _renderer.BackendName;

            // The Direct3D backend reports fps, frame and peak times, stalls and its own status
            // line; other backends show visible and total triangle counts.
            var d3d = _renderer as D3D11Renderer;
            if (d3d != null)
            {
                _status.Text = head
                    + "    " + d3d.FramesPerSecond.ToString("0") + " fps"
                    + "   " + d3d.FrameMilliseconds.ToString("0.0") + " ms"
                    + "   picco " + d3d.WorstMilliseconds.ToString("0.0") + " ms"
                    + "   stalli " + d3d.Stalls + "\n"
                    + d3d.Status() + "\n"
                    + "triangoli  scena " + d3d.VisibleTriangles.ToString("N0")
                    + "   personaggio " + _avatar.VertexCount + " v";
                return;
            }

            _status.Text = head
                + "    triangoli " + _renderer.VisibleTriangles.ToString("N0") + " / " + _renderer.TotalTriangles.ToString("N0")
                + "   personaggio " + _avatar.VertexCount + " v";
        }

        private void Shutdown()
        {
            // Each release step is guarded separately so a failure in one does not skip the rest;
            // the renderer is detached and disposed before the avatar it draws.
            try { _timer.Stop(); } catch { }

            try
            {
                if (_renderer != null)
                {
                    _host.Child = null;
                    _renderer.Dispose();
                    _renderer = null;
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Validation: chiusura: " + ex.Message);
            }

            try
            {
                if (_avatar != null) { _avatar.Dispose(); _avatar = null; }
            }
            catch { }
        }

        /// <summary>Opens the validation window. Repeatable; each call is independent.</summary>
        public static void Open(IntPtr owner)
        {
            // Failures to build or show the window are logged and swallowed; each call creates an
            // independent window.
            try { new RendererValidationWindow(owner).Show(); }
            catch (Exception ex) { Log.Warn("Validation: apertura fallita: " + ex.Message); }
        }
    }
}
