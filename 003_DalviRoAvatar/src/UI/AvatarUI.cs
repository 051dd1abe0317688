/*
 * Provides three WPF windows used around a 3D model view: a transparent overlay that tracks an
 * anchor element, a progress window for the build, and a dialog that picks build options.
 * LoadOptionsWindow.Ask runs first and blocks until a choice is made; it returns a
 * SceneBuilder.BuildOptions preset, or null when cancelled. LoadingWindow.Open then shows
 * progress, Report is called repeatedly while the main thread builds, and Done closes it.
 * HudOverlayWindow is independent of the other two: callers add content to Host, call Follow with
 * an element, then Attach, and call Reposition again whenever the anchor moves or resizes.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using DalviRo.Avatar.Scene;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.UI
{
    /// <summary>Transparent, click-through window kept over an anchor element.</summary>
    internal sealed class HudOverlayWindow : Window
    {
        /// <summary>
        /// Win32 extended-style index and flags, applied once the native handle exists.
        /// WsExTransparent lets mouse input fall through to the windows below. WsExNoActivate keeps
        /// the overlay from taking focus. WsExToolWindow keeps it out of the Alt+Tab list.
        /// </summary>
        private const int GwlExStyle = -20;
        private const int WsExTransparent = 0x20;
        private const int WsExNoActivate = 0x08000000;
        private const int WsExToolWindow = 0x80;

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(nint hwnd, int index);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern int SetWindowLong(nint hwnd, int index, int value);

        /// <summary>
        /// Root panel of the overlay, exposed through Host so callers can place HUD elements inside
        /// the tracked area.
        /// </summary>
        private readonly Grid _content = new Grid();
        /// <summary>
        /// Owner applied lazily in Attach, so the overlay stays above that window and minimises
        /// with it.
        /// </summary>
        private readonly Window _owner;
        /// <summary>
        /// Element whose on-screen rectangle the overlay copies. It stays null until Follow is
        /// called, and Reposition does nothing while it is null.
        /// </summary>
        private FrameworkElement _anchor;

        public Panel Host => _content;

        public HudOverlayWindow(Window owner)
        {
            _owner = owner;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            ShowActivated = false;
            Focusable = false;
            // Along with the extended styles set below, this makes the overlay purely visual:
            // clicks reach the window underneath.
            IsHitTestVisible = false;
            Content = _content;

            // The extended styles can only be changed once the HWND exists, so they are added in
            // SourceInitialized. Existing bits are OR-ed in rather than replaced, which keeps the
            // layered style that AllowsTransparency needs.
            SourceInitialized += (s, e) =>
            {
                nint hwnd = new WindowInteropHelper(this).Handle;
                int ex = GetWindowLong(hwnd, GwlExStyle);
                SetWindowLong(hwnd, GwlExStyle,
                    ex | WsExTransparent | WsExNoActivate | WsExToolWindow);
            };
        }

        /// <summary>Sets the element to cover and moves the window over it.</summary>
        public void Follow(FrameworkElement anchor)
        {
            _anchor = anchor;
            Reposition();
        }

        public void Reposition()
        {
            // Hidden anchors leave the overlay where it was instead of moving it.
            if (_anchor == null || !_anchor.IsVisible)
            {
                return;
            }
            try
            {
                // Before the anchor's first layout its size is zero, so copying it would collapse
                // the overlay.
                if (_anchor.ActualWidth <= 0 || _anchor.ActualHeight <= 0)
                {
                    return;
                }
                // PointToScreen returns device pixels and throws if the anchor is not connected to
                // a presentation source. The catch below turns that into a warning.
                Point topLeft = _anchor.PointToScreen(new Point(0, 0));
                Matrix device = Matrix.Identity;
                // The anchor's composition target converts device pixels to device-independent
                // units, which is what Left and Top expect. Example: at 150% scaling, screen point
                // (300, 150) becomes (200, 100). Without a target, the identity matrix leaves the
                // point unchanged.
                if (PresentationSource.FromVisual(_anchor) is HwndSource hs &&
                    hs.CompositionTarget != null)
                {
                    device = hs.CompositionTarget.TransformFromDevice;
                }
                Point dip = device.Transform(topLeft);
                Left = dip.X;
                Top = dip.Y;
                // ActualWidth and ActualHeight are already in device-independent units, so they
                // are copied without conversion.
                Width = _anchor.ActualWidth;
                Height = _anchor.ActualHeight;
            }
            catch (Exception ex)
            {
                Log.Warn("HUD overlay: riposizionamento: " + ex.Message);
            }
        }

        public void Attach()
        {
            try
            {
                // The owner is assigned only once, which lets Attach be called again without
                // touching an existing Owner.
                if (_owner != null && Owner == null)
                {
                    Owner = _owner;
                }
                // The first call places the window before it becomes visible. The second reapplies
                // the placement after Show has created the native window.
                Reposition();
                Show();
                Reposition();
            }
            catch (Exception ex)
            {
                Log.Warn("HUD overlay: apertura: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Small window with a progress bar, pumps the dispatcher so it draws
    /// during the building. It does nothing else.
    /// </summary>
    internal sealed class LoadingWindow : Window
    {
        /// <summary>
        /// Palette for the dark progress window.
        /// </summary>
        private static readonly Color Panel = Color.FromRgb(0x16, 0x1A, 0x22);
        private static readonly Color Track = Color.FromRgb(0x24, 0x2A, 0x36);
        private static readonly Color Accent = Color.FromRgb(0x4F, 0x9D, 0xE0);
        private static readonly Color Muted = Color.FromRgb(0x8A, 0x94, 0xA6);

        private readonly TextBlock _status;
        private readonly TextBlock _percent;
        private readonly Border _fill;
        private readonly Grid _track;
        /// <summary>
        /// Last fraction that was actually painted. Throttled calls never update it.
        /// </summary>
        private double _value;

        public LoadingWindow(nint ownerHandle)
        {
            Title = "Loading 3D model...";
            Width = 460;
            Height = 150;
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = false;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(Panel);
            UseLayoutRounding = true;
            // The owner is a native handle rather than a WPF Window, so it is set through
            // WindowInteropHelper. If this fails, the window is still shown, just unowned.
            if (ownerHandle != IntPtr.Zero)
            {
                try
                {
                    new WindowInteropHelper(this).Owner = ownerHandle;
                }
                catch (Exception ex)
                {
                    Log.Warn("Loading owner window: " + ex.Message);
                }
            }

            Border frame = new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x2E, 0x35, 0x43)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(24, 20, 24, 20)
            };
            Content = frame;
            StackPanel stack = new StackPanel();
            frame.Child = stack;

            stack.Children.Add(new TextBlock
            {
                Text = "Loading 3D model",
                Foreground = Brushes.White,
                FontSize = 16,
                FontWeight = FontWeights.SemiBold
            });

            // Two columns: the status text takes the remaining width and is trimmed with an
            // ellipsis, while the percentage column sizes to its text.
            Grid statusRow = new Grid { Margin = new Thickness(0, 14, 0, 8) };
            statusRow.ColumnDefinitions.Add(new ColumnDefinition());
            statusRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _status = new TextBlock
            {
                Text = "",
                Foreground = new SolidColorBrush(Muted),
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(_status, 0);
            statusRow.Children.Add(_status);
            _percent = new TextBlock
            {
                Text = "0%",
                Foreground = new SolidColorBrush(Muted),
                FontSize = 12,
                FontFamily = new FontFamily("Consolas"),
                Margin = new Thickness(12, 0, 0, 0)
            };
            Grid.SetColumn(_percent, 1);
            statusRow.Children.Add(_percent);
            stack.Children.Add(statusRow);

            // The track is the full-width background of the bar. _fill sits left-aligned inside
            // it, and Report sets its width directly.
            Grid track = new Grid { Height = 6, Background = new SolidColorBrush(Track) };
            track.HorizontalAlignment = HorizontalAlignment.Stretch;
            _track = track;
            _fill = new Border
            {
                Background = new SolidColorBrush(Accent),
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = 0
            };
            _track.Children.Add(_fill);
            stack.Children.Add(_track);

            stack.Children.Add(new TextBlock
            {
                Text = "Extracting geometry from the model. This happens once.",
                Foreground = new SolidColorBrush(Color.FromRgb(0x60, 0x69, 0x7A)),
                FontSize = 11,
                Margin = new Thickness(0, 12, 0, 0)
            });
        }

        /// <summary>Repaint cadence cap, about 30 repaints per second.</summary>
        private const double MinRepaintSeconds = 1.0 / 30.0;
        /// <summary>
        /// Started when the window is built; it supplies the timestamps for the repaint throttle.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// Starting at -1 guarantees that the first Report call passes the throttle, because now
        /// minus -1 is at least one second.
        /// </summary>
        private double _lastPaint = -1.0;
        /// <summary>
        /// Label currently shown. Comparing against it decides whether a call is forced through the
        /// throttle.
        /// </summary>
        private string _label = "";

        /// <summary>fraction is 0..1; label is shown above the bar. The window drains its own
        /// dispatcher queue so it repaints while the main thread is busy building.</summary>
        public void Report(double fraction, string label)
        {
            // Out-of-range fractions are clamped: -0.2 becomes 0 and 1.3 becomes 1.
            if (fraction < 0)
            {
                fraction = 0;
            }
            else if (fraction > 1)
            {
                fraction = 1;
            }
            // A label change always repaints so no label is ever skipped. Otherwise throttle
            // to MinRepaintSeconds.
            bool forced = label != null && label != _label;
            double now = _clock.Elapsed.TotalSeconds;
            // Example: a call 0.02 s after the last paint with the same label returns here, and
            // its fraction is dropped. A call 0.04 s after repaints.
            if (!forced && now - _lastPaint < MinRepaintSeconds)
            {
                return;
            }
            _lastPaint = now;
            _value = fraction;
            if (label != null)
            {
                _label = label;
            }
            try
            {
                _status.Text = _label;
                // Example: fraction 0.456 displays "46%".
                _percent.Text = ((int)Math.Round(fraction * 100)).ToString() + "%";
                double w = _track.ActualWidth;
                // Before the first layout the track has no ActualWidth, so an estimate is taken
                // from the window width. Width 460 gives 410, and fraction 0.456 then yields a
                // fill of about 187.
                if (w <= 0)
                {
                    w = Width - 50;
                }
                _fill.Width = w * fraction;
                // Pumping happens only on calls that get past the throttle, so the number of
                // paints stays near the cap.
                Pump();
            }
            catch (Exception ex)
            {
                Log.Warn("LoadingWindow.Report: " + ex.Message);
            }
        }

        /// <summary>
        /// Cached no-op delegate, so each pump allocates no new delegate.
        /// </summary>
        private static readonly Action EmptyAction = () => { };

        private void Pump()
        {
            try
            {
                // Called on the window's own thread, Invoke queues the no-op at Render priority
                // and waits until it runs. Queued work of that priority and above, including
                // layout and rendering, is processed first. This is what lets the bar redraw while
                // the caller keeps the thread busy.
                Dispatcher.Invoke(EmptyAction, System.Windows.Threading.DispatcherPriority.Render);
            }
            catch (Exception ex)
            {
                Log.Warn("LoadingWindow.Pump: " + ex.Message);
            }
        }

        /// <summary>Creates, shows and returns the window.</summary>
        public static LoadingWindow Open(nint owner)
        {
            // The window is returned even if Show or the first Report fails. Callers can therefore
            // always call Report and Done on it.
            LoadingWindow w = new LoadingWindow(owner);
            try
            {
                w.Show();
                // The label differs from the initial empty label, so this first report is painted
                // immediately.
                w.Report(0, "Reading the model");
            }
            catch (Exception ex)
            {
                Log.Warn("LoadingWindow.Open: " + ex.Message);
            }
            return w;
        }

        public void Done()
        {
            try
            {
                // "Ready" differs from any earlier build label, so this final report bypasses the
                // throttle. The bar shows 100% before the window closes.
                Report(1.0, "Ready");
                Close();
            }
            catch (Exception ex)
            {
                Log.Warn("LoadingWindow.Done: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Asked before the build. The radius decides how much geometry is extracted and how
    /// long the first-person window takes to open.
    /// </summary>
    internal sealed class LoadOptionsWindow : Window
    {
        /// <summary>
        /// Palette for the dialog. Row and RowOver are the option tile colours for the normal and
        /// hovered states.
        /// </summary>
        private static readonly Color Panel = Color.FromRgb(0x16, 0x1A, 0x22);
        private static readonly Color Edge = Color.FromRgb(0x2E, 0x35, 0x43);
        private static readonly Color Accent = Color.FromRgb(0x4F, 0x9D, 0xE0);
        private static readonly Color Muted = Color.FromRgb(0x8A, 0x94, 0xA6);
        private static readonly Color Faint = Color.FromRgb(0x60, 0x69, 0x7A);
        private static readonly Color Row = Color.FromRgb(0x1D, 0x22, 0x2C);
        private static readonly Color RowOver = Color.FromRgb(0x25, 0x2C, 0x39);

        /// <summary>0 = cancelled, otherwise the chosen preset.</summary>
        private int _choice;

        private LoadOptionsWindow(nint ownerHandle)
        {
            Title = "Walk 3D - Syvonor Avatar";
            Width = 560;
            // Only the width is fixed; the height follows the option tiles and the wrapped text.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.None;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(Panel);
            UseLayoutRounding = true;
            if (ownerHandle != IntPtr.Zero)
            {
                try
                {
                    new System.Windows.Interop.WindowInteropHelper(this).Owner = ownerHandle;
                }
                catch (Exception ex)
                {
                    Log.Warn("Load options owner window: " + ex.Message);
                }
            }

            Border frame = new Border
            {
                BorderBrush = new SolidColorBrush(Edge),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(24, 20, 24, 18)
            };
            Content = frame;
            StackPanel stack = new StackPanel();
            frame.Child = stack;

            stack.Children.Add(new TextBlock
            {
                Text = "How much of the model should be loaded?",
                Foreground = Brushes.White,
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            stack.Children.Add(new TextBlock
            {
                Text = "Geometry is extracted once when the window opens. A wider radius means a longer wait and a lower frame rate.\n\nThe radius starts from the point where you place the avatar.",
                Foreground = new SolidColorBrush(Muted),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 16)
            });

            // The numbers passed here must match the cases in Ask and the keys handled in OnKey:
            // 1, 2 and 3.
            stack.Children.Add(Option("Fast - 30 m radius",
                "A couple of seconds. Ideal for a room or a single floor.", 1));
            stack.Children.Add(Option("Recommended - 60 m radius",
                "Covers a normally sized building.", 2));
            stack.Children.Add(Option("Whole model",
                "Can take a while and use a lot of memory on large models. Small elements are dropped automatically to keep navigation fluid.", 3));

            Grid footer = new Grid { Margin = new Thickness(0, 14, 0, 0) };
            stack.Children.Add(footer);
            footer.Children.Add(new TextBlock
            {
                Text = "Controls: W A S D, Shift to run, mouse to look, click for element info, Esc to exit.",
                Foreground = new SolidColorBrush(Faint),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 380,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left
            });
            Button cancel = new Button
            {
                Content = "Cancel",
                MinWidth = 100,
                Height = 32,
                FontSize = 12,
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Row),
                BorderBrush = new SolidColorBrush(Edge),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand
            };
            // Cancel records 0 explicitly, so Ask returns null.
            cancel.Click += (s, e) => { _choice = 0; Close(); };
            footer.Children.Add(cancel);

            KeyDown += OnKey;
        }

        /// <summary>
        /// Builds one clickable tile. The lambdas capture value, so each tile closes the dialog
        /// with its own preset number.
        /// </summary>
        private Border Option(string title, string hint, int value)
        {
            StackPanel inner = new StackPanel();
            inner.Children.Add(new TextBlock
            {
                Text = "→   " + title,
                Foreground = new SolidColorBrush(Accent),
                FontSize = 14,
                FontWeight = FontWeights.SemiBold
            });
            inner.Children.Add(new TextBlock
            {
                Text = hint,
                Foreground = new SolidColorBrush(Muted),
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(26, 3, 0, 0)
            });
            Border b = new Border
            {
                Background = new SolidColorBrush(Row),
                BorderBrush = new SolidColorBrush(Edge),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(14, 11, 14, 12),
                Margin = new Thickness(0, 0, 0, 8),
                Cursor = Cursors.Hand,
                Child = inner
            };
            // Hover swaps the background by creating a fresh brush on each enter and each leave.
            b.MouseEnter += (s, e) => b.Background = new SolidColorBrush(RowOver);
            b.MouseLeave += (s, e) => b.Background = new SolidColorBrush(Row);
            // Selection happens on button release over the tile, not on press.
            b.MouseLeftButtonUp += (s, e) => { _choice = value; Close(); };
            return b;
        }

        private void OnKey(object sender, KeyEventArgs e)
        {
            // Escape cancels. The digit keys on both the main row and the numpad pick a preset,
            // and Enter is treated as preset 2, the recommended one.
            if (e.Key == Key.Escape)
            {
                _choice = 0;
                Close();
                e.Handled = true;
            }
            else if (e.Key == Key.D1 || e.Key == Key.NumPad1)
            {
                _choice = 1;
                Close();
                e.Handled = true;
            }
            else if (e.Key == Key.D2 || e.Key == Key.NumPad2 || e.Key == Key.Enter)
            {
                _choice = 2;
                Close();
                e.Handled = true;
            }
            else if (e.Key == Key.D3 || e.Key == Key.NumPad3)
            {
                _choice = 3;
                Close();
                e.Handled = true;
            }
        }

        /// <summary>Returns the chosen build options, or null if cancelled.</summary>
        public static SceneBuilder.BuildOptions Ask(nint owner)
        {
            LoadOptionsWindow w = new LoadOptionsWindow(owner);
            // ShowDialog blocks until one of the handlers calls Close. After it returns, _choice
            // holds the selection.
            w.ShowDialog();
            // Maps the choice to a preset. Each wider preset raises the radius, vertical range,
            // triangle budget, chunk size and minimum element size together. Any value other than
            // 1 to 3, including 0, returns null.
            switch (w._choice)
            {
                // With a minimum element size of zero, this preset applies no size-based element
                // filter.
                case 1:
                    return new SceneBuilder.BuildOptions
                    {
                        RadiusMeters = 30.0,
                        VerticalMeters = 20.0,
                        MaxTriangles = 500000,
                        ChunkSizeMeters = 10.0,
                        MinElementSizeMeters = 0.0
                    };
                case 2:
                    return new SceneBuilder.BuildOptions
                    {
                        RadiusMeters = 60.0,
                        VerticalMeters = 30.0,
                        MaxTriangles = 800000,
                        ChunkSizeMeters = 14.0,
                        MinElementSizeMeters = 0.12
                    };
                // Only this preset sets LevelOfDetail; the other two leave it at whatever
                // BuildOptions initialises it to.
                case 3:
                    // Whole model: radius 0 = no limit.
                    return new SceneBuilder.BuildOptions
                    {
                        RadiusMeters = 0.0,
                        VerticalMeters = 0.0,
                        MaxTriangles = 1500000,
                        ChunkSizeMeters = 18.0,
                        MinElementSizeMeters = 0.3,
                        LevelOfDetail = 0.1
                    };
                default:
                    return null;
            }
        }
    }
}
