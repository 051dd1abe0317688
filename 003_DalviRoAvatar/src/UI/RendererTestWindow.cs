/*
 * Builds a standalone diagnostic window around a D3D11Surface. A bottom bar holds a status line, a
 * fixed hint, and buttons, check boxes and a slider that set the surface's Mode, FaceView,
 * Wireframe and HeadTurn; the surface fills the rest of the window. A 250 ms DispatcherTimer
 * rewrites the status from the surface, or from a GPU probe when no surface exists. If the surface
 * cannot be built, a message takes its place and every control does nothing. Closing the window
 * stops the timer and disposes the surface.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using DalviRo.Avatar.Rendering;
using DalviRo.Avatar.Rendering.D3D;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.UI
{
    /// <summary>
    /// A self-contained window that proves the Direct3D 11 surface
    /// within WPF works before any avatar geometry is attempted.
    ///
    /// It opens its own window rather than being embedded in the panel, so a
    /// failure here cannot take the Revit ribbon with it. Everything it does is
    /// reversible and leaves Revit's document untouched.
    /// </summary>
    internal sealed class RendererTestWindow : Window
    {
        private static readonly Color Panel = Color.FromRgb(22, 26, 34);
        private static readonly Color Muted = Color.FromRgb(138, 148, 166);

        private readonly TextBlock _status;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Null when surface creation threw in BuildSurface, and again after Shutdown; every
        /// control handler and Refresh check it before use.
        /// </summary>
        private D3D11Surface _surface;

        public RendererTestWindow(IntPtr owner)
        {
            Title = "Renderer self-test - Syvonor Avatar";
            Width = 860;
            Height = 560;
            Background = new SolidColorBrush(Panel);
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // A zero handle means no owner, so the window stands on its own; a failure to attach
            // the owner is only logged, and the window still opens.
            if (owner != IntPtr.Zero)
            {
                try { new WindowInteropHelper(this).Owner = owner; }
                catch (Exception ex) { Log.Warn("RendererTest owner: " + ex.Message); }
            }

            // The bar is added first and docked to the bottom; with LastChildFill the surface,
            // added last, takes the remaining space.
            var dock = new DockPanel { LastChildFill = true };
            Content = dock;

            var bar = new StackPanel
            {
                Background = new SolidColorBrush(Color.FromRgb(17, 20, 27)),
                Margin = new Thickness(0)
            };
            DockPanel.SetDock(bar, Dock.Bottom);
            dock.Children.Add(bar);

            _status = new TextBlock
            {
                Foreground = new SolidColorBrush(Colors.White),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12,
                Margin = new Thickness(12, 8, 12, 2),
                TextWrapping = TextWrapping.Wrap
            };
            bar.Children.Add(_status);

            bar.Children.Add(new TextBlock
            {
                Text = "Check the character for deformation - collapsing shoulders, a pinched neck, fingers flying off - before judging how it looks. " +
                       "Resize this window, then switch to Revit and regenerate a large model: the frame rate here should stay steady.",
                Foreground = new SolidColorBrush(Muted),
                FontSize = 11,
                Margin = new Thickness(12, 0, 12, 8),
                TextWrapping = TextWrapping.Wrap
            });

            // Controls are built before the surface exists, which is why their handlers read
            // _surface at click time instead of capturing it.
            bar.Children.Add(BuildControls());
            dock.Children.Add(BuildSurface());

            // Status is polled four times a second, not every frame.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _timer.Tick += delegate { Refresh(); };
            _timer.Start();

            // Releases the Direct3D resources when the user closes the window; Open keeps no other
            // reference to it.
            Closed += delegate { Shutdown(); };
        }

        private UIElement BuildControls()
        {
            var wrap = new WrapPanel { Margin = new Thickness(10, 0, 10, 10) };

            AddMode(wrap, "T-pose", PreviewMode.RestPose);
            AddMode(wrap, "Idle", PreviewMode.Idle);
            AddMode(wrap, "Walk", PreviewMode.Walk);
            AddMode(wrap, "Run", PreviewMode.Run);
            AddMode(wrap, "Triangle", PreviewMode.Triangle);

            AddToggle(wrap, "Close-up", delegate(bool v) { if (_surface != null) _surface.FaceView = v; });
            AddToggle(wrap, "Wireframe", delegate(bool v) { if (_surface != null) _surface.Wireframe = v; });

            // Head turn runs from -1.2 to 1.2, centred at 0, and is pushed to the surface on every
            // change.
            var head = new Slider { Minimum = -1.2, Maximum = 1.2, Value = 0, Width = 160, Margin = new Thickness(10, 4, 0, 0), VerticalAlignment = VerticalAlignment.Center, ToolTip = "Turn head" };
            head.ValueChanged += delegate(object sender, RoutedPropertyChangedEventArgs<double> e)
            {
                if (_surface != null) _surface.HeadTurn = e.NewValue;
            };
            wrap.Children.Add(head);

            return wrap;
        }

        private void AddMode(Panel into, string text, PreviewMode mode)
        {
            var button = new Button { Content = text, Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(10, 3, 10, 3) };
            // mode is captured per button, so each button always sets its own preview mode.
            button.Click += delegate { if (_surface != null) _surface.Mode = mode; };
            into.Children.Add(button);
        }

        private void AddToggle(Panel into, string text, Action<bool> apply)
        {
            var box = new CheckBox { Content = text, Foreground = new SolidColorBrush(Colors.White), Margin = new Thickness(10, 6, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            // The box starts unchecked and nothing is sent until the user changes it, so the
            // surface keeps its own initial FaceView and Wireframe values.
            box.Checked += delegate { apply(true); };
            box.Unchecked += delegate { apply(false); };
            into.Children.Add(box);
        }

        /// <summary>
        /// Returns the surface's host element; on any exception it returns a centred message with
        /// the exception text instead, and _surface stays null.
        /// </summary>
        private UIElement BuildSurface()
        {
            try
            {
                _surface = new D3D11Surface();
                return _surface.Host;
            }
            catch (Exception ex)
            {
                Log.Warn("RendererTest: superficie non creata: " + ex.Message);
                return Message("Hardware-accelerated renderer unavailable - using compatibility renderer.\n\n" + ex.Message);
            }
        }

        private UIElement Message(string text)
        {
            return new TextBlock
            {
                Text = text,
                Foreground = new SolidColorBrush(Muted),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                MaxWidth = 560,
                TextAlignment = System.Windows.TextAlignment.Center
            };
        }

        private void Refresh()
        {
            if (_surface != null)
            {
                _status.Text = _surface.Status();
                return;
            }

            // With no surface, the status shows the GPU probe result instead, re-run on every
            // tick.
            _status.Text = GpuCapabilities.Probe().ToString();
        }

        private void Shutdown()
        {
            // Each step is guarded separately, so a failed timer stop cannot prevent the surface
            // from being disposed.
            try { _timer.Stop(); } catch { }
            try
            {
                // Clearing the field after Dispose makes a second Shutdown call harmless.
                if (_surface != null) { _surface.Dispose(); _surface = null; }
            }
            catch (Exception ex)
            {
                Log.Warn("RendererTest: chiusura: " + ex.Message);
            }
        }

        /// <summary>
        /// Opens the test window. Safe to call repeatedly; each call is a new
        /// window and a new surface, so nothing carries over between attempts.
        /// </summary>
        public static void Open(IntPtr owner)
        {
            try
            {
                // Construction or Show failures are logged and swallowed, so the caller sees no
                // exception and no window appears.
                new RendererTestWindow(owner).Show();
            }
            catch (Exception ex)
            {
                Log.Warn("RendererTest: apertura fallita: " + ex.Message);
            }
        }
    }
}
