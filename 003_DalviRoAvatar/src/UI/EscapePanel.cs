/*
 * Draws an escape run as a WPF overlay: a status card in Root with the run's state and figures,
 * and a Canvas showing the route, the START and EXIT markers and which part of the route has been
 * walked. The constructor builds every visual once, all collapsed, and Update is then called
 * repeatedly with the current run and a ViewProjection to refresh the card and redraw the route.
 * DrawRoute projects each route segment to screen coordinates and reuses Line shapes from a pool
 * that only grows, hiding any it did not use. Hide collapses everything but keeps the pooled
 * shapes on the Canvas.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using XYZ = Autodesk.Revit.DB.XYZ;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Escape;
using DalviRo.Avatar.Review;

namespace DalviRo.Avatar.UI
{
    // Draws the escape route in the view - START, EXIT, and the path the avatar
    // is walking - together with a status card for the running simulation.
    //
    // Deliberately an overlay and nothing else: none of it belongs to the Revit
    // model.
    internal sealed class EscapePanel
    {
        /// <summary>
        /// Shared palette: Good and Alert tint the START and EXIT markers, Accent marks route
        /// segments still ahead and Done marks those already walked.
        /// </summary>
        private static readonly Color Panel  = Color.FromRgb(18, 22, 30);
        private static readonly Color Line   = Color.FromRgb(46, 53, 67);
        private static readonly Color Muted  = Color.FromRgb(134, 144, 162);
        private static readonly Color Accent = Color.FromRgb(79, 157, 224);
        private static readonly Color Done   = Color.FromRgb(62, 98, 128);
        private static readonly Color Alert  = Color.FromRgb(232, 156, 58);
        private static readonly Color Good   = Color.FromRgb(92, 201, 138);

        /// <summary>
        /// Added to the Z of every route point before projection, so all route lines and markers
        /// are drawn from points lifted the same amount above the route.
        /// </summary>
        private static readonly double LiftFeet = AvatarUnits.M(0.06);

        // While the run is going, the route is shown at full strength for this
        // long, then fades out over PreviewFade seconds.
        private const double PreviewSeconds = 2.5;
        /// <summary>
        /// Worked example while running: at 3.1 s elapsed the fade is 0.6 s in, so alpha = 1 - 0.6
        /// / 1.2 = 0.5; from 3.7 s on alpha is 0.
        /// </summary>
        private const double PreviewFade    = 1.2;

        private readonly Ellipse _startDot, _exitDot;
        private readonly Border _startPlate, _exitPlate;
        /// <summary>
        /// Pool of route lines already on the Canvas; _used counts how many of them the current
        /// DrawRoute pass has handed out.
        /// </summary>
        private readonly List<Line> _segments = new List<Line>();
        private int _used;

        private TextBlock _status, _routeName, _elapsed, _distance, _clashes, _speed;
        private Button _cancel;

        public Canvas Canvas { get; private set; }
        public Border Root { get; private set; }

        /// <summary>
        /// Invoked by the Cancel button; it stays null until a caller assigns it, and the click
        /// handler checks for that.
        /// </summary>
        public Action CancelRequested;

        public EscapePanel()
        {
            // Not hit-testable, so the overlay never takes mouse input from what lies beneath;
            // clipping keeps off-screen lines inside the canvas.
            Canvas = new Canvas { IsHitTestVisible = false, ClipToBounds = true };
            _startDot = Dot(Good);
            _exitDot = Dot(Alert);
            Canvas.Children.Add(_startDot);
            Canvas.Children.Add(_exitDot);
            _startPlate = Plate("START", Good);
            _exitPlate = Plate("EXIT", Alert);
            Canvas.Children.Add(_startPlate);
            Canvas.Children.Add(_exitPlate);
            BuildStatus();
        }

        /// <summary>
        /// Brushes are frozen because they never change; the marker stays collapsed until Place
        /// positions it.
        /// </summary>
        private static Ellipse Dot(Color c)
        {
            var fill = new SolidColorBrush(c);
            fill.Freeze();
            var ring = new SolidColorBrush(Colors.White);
            ring.Freeze();
            return new Ellipse
            {
                Width = 13, Height = 13,
                Fill = fill, Stroke = ring, StrokeThickness = 1.6,
                Visibility = Visibility.Collapsed
            };
        }

        /// <summary>
        /// Label tag drawn beside a marker, on a mostly opaque dark background with an edge and
        /// text in the marker's colour.
        /// </summary>
        private static Border Plate(string text, Color c)
        {
            var back = new SolidColorBrush(Color.FromArgb(221, 16, 20, 28));
            back.Freeze();
            var edge = new SolidColorBrush(c);
            edge.Freeze();
            var ink = new SolidColorBrush(c);
            ink.Freeze();
            return new Border
            {
                Background = back,
                BorderBrush = edge,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(6, 2, 6, 3),
                Visibility = Visibility.Collapsed,
                Child = new TextBlock
                {
                    Text = text, Foreground = ink, FontSize = 10,
                    FontFamily = new FontFamily("Consolas"), FontWeight = FontWeights.SemiBold
                }
            };
        }

        /// <summary>
        /// Creates Root and the text blocks that Update writes to, so it must run (as the
        /// constructor does) before any Update call. The stack order below is the top-to-bottom
        /// order on the card.
        /// </summary>
        private void BuildStatus()
        {
            var stack = new StackPanel();
            Root = new Border
            {
                Background = new SolidColorBrush(Panel),
                BorderBrush = new SolidColorBrush(Accent),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 12, 14, 12),
                Width = 250,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 10, 0, 0),
                Visibility = Visibility.Collapsed,
                Child = stack
            };

            stack.Children.Add(new TextBlock
            {
                Text = "ESCAPE SIMULATION", Foreground = Brushes.White, FontSize = 12,
                FontWeight = FontWeights.SemiBold, FontFamily = new FontFamily("Consolas, Segoe UI"),
                Margin = new Thickness(0, 0, 0, 8)
            });

            _routeName = Value("", Muted, 10.5);
            _routeName.TextWrapping = TextWrapping.Wrap;
            _routeName.Margin = new Thickness(0, 0, 0, 10);
            stack.Children.Add(_routeName);

            _status = Value("", Accent, 13);
            _status.FontWeight = FontWeights.SemiBold;
            _status.Margin = new Thickness(0, 0, 0, 10);
            stack.Children.Add(_status);

            stack.Children.Add(Label("ELAPSED"));
            _elapsed = Value("0.00 s", Colors.White, 16);
            stack.Children.Add(_elapsed);

            stack.Children.Add(Label("DISTANCE"));
            _distance = Value("0.0 / 0.0 m", Colors.White, 13);
            stack.Children.Add(_distance);

            stack.Children.Add(Label("SPEED"));
            _speed = Value("0.00 m/s", Colors.White, 13);
            stack.Children.Add(_speed);

            stack.Children.Add(Label("CLASHES"));
            _clashes = Value("0", Colors.White, 16);
            stack.Children.Add(_clashes);

            _cancel = new Button
            {
                Content = "Cancel simulation", Height = 28,
                Margin = new Thickness(0, 12, 0, 0),
                Background = new SolidColorBrush(Color.FromRgb(28, 33, 43)),
                Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(Line), BorderThickness = new Thickness(1),
                FontSize = 11, Cursor = System.Windows.Input.Cursors.Hand
            };
            // The handler reads CancelRequested at click time, so a handler assigned after
            // construction is still called.
            _cancel.Click += (s, e) => { if (CancelRequested != null) CancelRequested(); };
            stack.Children.Add(_cancel);
        }

        private static TextBlock Label(string text)
        {
            return new TextBlock
            {
                Text = text, Foreground = new SolidColorBrush(Muted), FontSize = 9.5,
                Margin = new Thickness(0, 6, 0, 1)
            };
        }

        private static TextBlock Value(string text, Color c, double size)
        {
            return new TextBlock
            {
                Text = text, Foreground = new SolidColorBrush(c), FontSize = size,
                FontFamily = new FontFamily("Consolas")
            };
        }

        /// <summary>
        /// Collapses the card and every overlay shape; pooled segments stay on the Canvas for reuse
        /// on the next draw.
        /// </summary>
        public void Hide()
        {
            Root.Visibility = Visibility.Collapsed;

            for (int i = 0; i < _segments.Count; i++)
            {
                _segments[i].Visibility = Visibility.Collapsed;
            }
            _startDot.Visibility = Visibility.Collapsed;
            _exitDot.Visibility = Visibility.Collapsed;
            _startPlate.Visibility = Visibility.Collapsed;
            _exitPlate.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Refreshes the card text and redraws the route for one frame. A null run or a run without
        /// a route hides the overlay instead. The speed shown comes from avatarSpeedFeet, not from
        /// the run.
        /// </summary>
        public void Update(EscapeRun run, ViewProjection view, double avatarSpeedFeet)
        {
            if (run == null || run.Route == null)
            {
                Hide();
                return;
            }

            Root.Visibility = Visibility.Visible;
            // Cancelling only makes sense while the run is active, so the button is hidden for any
            // finished, failed or preparing state.
            _cancel.Visibility = run.IsRunning ? Visibility.Visible : Visibility.Collapsed;

            _routeName.Text = run.Route.Display;
            switch (run.Status)
            {
                case EscapeStatus.Running:
                    _status.Text = "RUNNING";
                    _status.Foreground = new SolidColorBrush(Accent);
                    break;
                case EscapeStatus.Completed:
                    _status.Text = "COMPLETE";
                    _status.Foreground = new SolidColorBrush(Good);
                    break;
                case EscapeStatus.Cancelled:
                    _status.Text = "CANCELLED";
                    _status.Foreground = new SolidColorBrush(Alert);
                    break;
                case EscapeStatus.Failed:
                    _status.Text = "FAILED";
                    _status.Foreground = new SolidColorBrush(Color.FromRgb(232, 92, 92));
                    break;
                default:
                    _status.Text = "PREPARING";
                    _status.Foreground = new SolidColorBrush(Muted);
                    break;
            }

            // Invariant culture keeps '.' as the decimal separator whatever the user's locale.
            _elapsed.Text = run.Elapsed.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " s";
            double m = AvatarUnits.ToMeters(run.ProgressFeet);
            double total = AvatarUnits.ToMeters(run.TotalFeet);
            _distance.Text = m.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " / " +
                             total.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " m";
            _speed.Text = AvatarUnits.ToMeters(avatarSpeedFeet).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " m/s";
            _clashes.Text = run.ClashCount.ToString(System.Globalization.CultureInfo.InvariantCulture);

            DrawRoute(run, view);
        }

        private void DrawRoute(EscapeRun run, ViewProjection view)
        {
            // Restarting the count at zero lets this pass reuse pooled lines from the first one
            // onward.
            _used = 0;

            // Full strength for the first stretch of the run, then a fade; once
            // faded only the exit marker stays.
            double alpha = 1.0;
            // Runs that are not running keep alpha at 1, so a finished, cancelled or failed run
            // shows the whole route at full strength.
            if (run.IsRunning)
            {
                double after = run.Elapsed - PreviewSeconds;
                if (after >= PreviewFade) alpha = 0;
                else if (after > 0) alpha = 1.0 - after / PreviewFade;
            }

            // Once faded, skip projecting the route entirely and leave only the exit marker at
            // full opacity.
            if (alpha <= 0.001)
            {
                for (int i = 0; i < _segments.Count; i++) _segments[i].Visibility = Visibility.Collapsed;
                _startDot.Visibility = Visibility.Collapsed;
                _startPlate.Visibility = Visibility.Collapsed;
                Place(_exitDot, _exitPlate, view, run.Route.Exit, 1.0);
                return;
            }

            List<Vec3> pts = run.Route.Points;
            double progress = run.ProgressFeet;
            double walked = 0;

            // Starts at 1 so each pass pairs a point with the one before it; a route with fewer
            // than two points draws no lines.
            for (int i = 1; i < pts.Count; i++)
            {
                Vec3 a = pts[i - 1];
                Vec3 b = pts[i];
                double len = a.Distance(b);
                // A segment counts as walked only when its far end lies within the progress
                // distance. Example: lengths 10 and 10 ft with progress 12 ft give walked ends at
                // 10 (done) and 20 (not done). A partly walked segment is drawn wholly as ahead.
                bool done = walked + len <= progress;
                // Added before the projection checks so segments skipped below still count towards
                // the distance for later segments.
                walked += len;

                double ax, ay, za, bx, by, zb;
                if (!view.Project(new XYZ(a.X, a.Y, a.Z + LiftFeet), out ax, out ay, out za)) continue;
                if (!view.Project(new XYZ(b.X, b.Y, b.Z + LiftFeet), out bx, out by, out zb)) continue;
                // A segment is dropped only when both ends fall outside the screen plus a 400
                // margin, so lines crossing the view edge are still drawn.
                if (!view.OnScreen(ax, ay, 400) && !view.OnScreen(bx, by, 400)) continue;

                Line seg = NextSegment();
                seg.X1 = ax; seg.Y1 = ay; seg.X2 = bx; seg.Y2 = by;
                // The portion already walked dims rather than vanishing, so the
                // whole route - the part behind as well as the part ahead -
                // stays readable for the duration of the run.
                seg.Stroke = new SolidColorBrush(done ? Done : Accent);
                seg.StrokeThickness = done ? 2.0 : 3.4;
                seg.Opacity = (done ? 0.55 : 0.95) * alpha;
            }

            // Lines left over from a longer earlier pass would otherwise keep showing stale
            // positions.
            for (int i = _used; i < _segments.Count; i++)
            {
                _segments[i].Visibility = Visibility.Collapsed;
            }

            Place(_startDot, _startPlate, view, run.Route.Start, alpha);
            Place(_exitDot, _exitPlate, view, run.Route.Exit, 1.0);
        }

        /// <summary>
        /// Hands out the next pooled line, creating and adding one to the Canvas only when the pool
        /// is exhausted; lines are never removed.
        /// </summary>
        private Line NextSegment()
        {
            Line seg;
            if (_used < _segments.Count)
            {
                seg = _segments[_used];
            }
            else
            {
                seg = new Line { StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
                _segments.Add(seg);
                Canvas.Children.Add(seg);
            }
            _used++;
            seg.Visibility = Visibility.Visible;
            return seg;
        }

        /// <summary>
        /// Positions a marker dot and its label at a projected route point, with show as their
        /// opacity; a show near zero or a point that fails to project or lies beyond the 120 margin
        /// collapses both.
        /// </summary>
        private static void Place(Ellipse dot, Border plate, ViewProjection view, Vec3 p, double show)
        {
            if (show <= 0.001)
            {
                dot.Visibility = Visibility.Collapsed;
                plate.Visibility = Visibility.Collapsed;
                return;
            }

            double sx, sy, z;
            if (!view.Project(new XYZ(p.X, p.Y, p.Z + LiftFeet), out sx, out sy, out z) ||
                !view.OnScreen(sx, sy, 120))
            {
                dot.Visibility = Visibility.Collapsed;
                plate.Visibility = Visibility.Collapsed;
                return;
            }

            dot.Opacity = show;
            plate.Opacity = show;

            dot.Visibility = Visibility.Visible;
            // Centres the dot on the point: with the 13-unit size, left = sx - 6.5 and top = sy -
            // 6.5.
            Canvas.SetLeft(dot, sx - dot.Width * 0.5);
            Canvas.SetTop(dot, sy - dot.Height * 0.5);

            plate.Visibility = Visibility.Visible;
            // The label sits just right of the dot and slightly above its centre so it does not
            // cover the marker.
            Canvas.SetLeft(plate, sx + 11);
            Canvas.SetTop(plate, sy - 9);
        }
    }
}
