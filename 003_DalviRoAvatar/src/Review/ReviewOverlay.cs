/*
 * Draws one frame of review graphics (measurements, a pending measurement, markups and a snap
 * marker) as WPF shapes on a canvas laid over the view. A caller is expected to call BeginFrame,
 * then the Draw methods, then EndFrame on each redraw; the Next* helpers hand out pooled elements
 * in that order and reset every visual property they use. Each world point goes through
 * ViewProjection.Project, and a point that does not project draws nothing and uses no pool slot.
 * Markup plates also record screen rectangles that MarkerAt searches until the next BeginFrame or
 * Clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Autodesk.Revit.DB;
using Line = System.Windows.Shapes.Line;
using Ellipse = System.Windows.Shapes.Ellipse;

namespace DalviRo.Avatar.Review
{
    // =================================================================
    // OVERLAY — the 2D drafting layer
    //
    // This overlay is a POOL. Lines, dots and plates are created once
    // and reused; per frame only their positions, brushes and visibility
    // change, and the unused tail of each pool is collapsed rather than
    // removed.
    //
    // The canvas itself is not hit-testable: marker hits are recorded
    // as rectangles while drawing and looked up in MarkerAt.
    // =================================================================
    internal sealed class ReviewOverlay
    {
        static readonly System.Windows.Media.Color MeasureColor = System.Windows.Media.Color.FromRgb(0xFF, 0xC4, 0x3C);
        static readonly System.Windows.Media.Color MarkupColor  = System.Windows.Media.Color.FromRgb(0xFF, 0x5A, 0x4E);
        static readonly System.Windows.Media.Color SnapColor    = System.Windows.Media.Color.FromRgb(0x55, 0xE0, 0x9A);
        static readonly System.Windows.Media.Color PendingColor = System.Windows.Media.Color.FromRgb(0x7F, 0xD4, 0xFF);

        /// <summary>
        /// One frozen brush per role, shared by every pooled shape; frozen brushes cannot be
        /// changed, so one instance can safely back any number of elements.
        /// </summary>
        readonly System.Windows.Media.Brush _measureBrush, _markupBrush, _snapBrush, _pendingBrush, _plateBrush;
        readonly List<Line>      _lines = new List<Line>();
        readonly List<Ellipse>   _dots = new List<Ellipse>();
        readonly List<Border>    _plates = new List<Border>();
        /// <summary>
        /// Count of pool slots handed out since BeginFrame; EndFrame collapses everything from
        /// these indexes onward.
        /// </summary>
        int _lineUsed, _dotUsed, _plateUsed;

        public System.Windows.Controls.Canvas Canvas { get; private set; }

        public ReviewOverlay()
        {
            _measureBrush = Freeze(new SolidColorBrush(MeasureColor));
            _markupBrush = Freeze(new SolidColorBrush(MarkupColor));
            _snapBrush = Freeze(new SolidColorBrush(SnapColor));
            _pendingBrush = Freeze(new SolidColorBrush(PendingColor));
            _plateBrush = Freeze(new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x10, 0x14, 0x1C)));
            // ClipToBounds keeps shapes whose projected coordinates fall outside the canvas from
            // painting beyond it.
            Canvas = new System.Windows.Controls.Canvas
            {
                IsHitTestVisible = false,
                ClipToBounds = true
            };
        }

        /// <summary>
        /// Returns the same brush after freezing it, so it can be used inline in the constructor.
        /// </summary>
        static System.Windows.Media.Brush Freeze(System.Windows.Media.Brush b) { b.Freeze(); return b; }

        // ----- frame lifecycle ------------------------------------
        public void BeginFrame()
        {
            // Resetting the counters lets this frame reuse slots from index 0; clearing the hit
            // list makes MarkerAt answer only for markups drawn in this frame.
            _lineUsed = 0; _dotUsed = 0; _plateUsed = 0;
            _markerHits.Clear();
        }

        /// <summary>
        /// Must follow the draw calls of a frame: shapes handed out this frame were already made
        /// visible by NextLine, NextDot or NextPlate.
        /// </summary>
        public void EndFrame()
        {
            // Hide the unused tail of each pool instead of destroying it.
            for (int i = _lineUsed; i < _lines.Count; i++) _lines[i].Visibility = System.Windows.Visibility.Collapsed;
            for (int i = _dotUsed; i < _dots.Count; i++) _dots[i].Visibility = System.Windows.Visibility.Collapsed;
            for (int i = _plateUsed; i < _plates.Count; i++) _plates[i].Visibility = System.Windows.Visibility.Collapsed;
        }

        Line NextLine(System.Windows.Media.Brush brush, double thickness, bool dashed)
        {
            Line line;
            // A new line is appended to both the pool and the canvas, so the pool index and the
            // canvas child order stay aligned.
            if (_lineUsed < _lines.Count) line = _lines[_lineUsed];
            else
            {
                line = new Line();
                _lines.Add(line);
                Canvas.Children.Add(line);
            }
            _lineUsed++;
            line.Visibility = System.Windows.Visibility.Visible;
            line.Stroke = brush;
            line.StrokeThickness = thickness;
            // Set on every call, including null for solid lines, so a reused slot never keeps the
            // dashes from an earlier frame.
            line.StrokeDashArray = dashed ? new DoubleCollection(new double[] { 4, 4 }) : null;
            return line;
        }

        Ellipse NextDot(System.Windows.Media.Brush brush, double size, bool hollow)
        {
            Ellipse dot;
            if (_dotUsed < _dots.Count) dot = _dots[_dotUsed];
            else
            {
                dot = new Ellipse();
                _dots.Add(dot);
                Canvas.Children.Add(dot);
            }
            _dotUsed++;
            dot.Visibility = System.Windows.Visibility.Visible;
            dot.Width = dot.Height = size;
            // A hollow dot has no fill and a 2 px ring; a filled dot uses the same brush for fill
            // and a 1 px outline.
            dot.Fill = hollow ? null : brush;
            dot.Stroke = brush;
            dot.StrokeThickness = hollow ? 2 : 1;
            return dot;
        }

        Border NextPlate(System.Windows.Media.Brush foreground, string text, double fontSize, bool bold)
        {
            Border plate;
            TextBlock tb;
            if (_plateUsed < _plates.Count)
            {
                plate = _plates[_plateUsed];
                // Only plates built below are ever in the pool, so the child is always the
                // TextBlock created with it.
                tb = (TextBlock)plate.Child;
            }
            else
            {
                tb = new TextBlock
                {
                    FontFamily = new FontFamily("Consolas, Segoe UI")
                };
                plate = new Border
                {
                    Background = _plateBrush,
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(6, 2, 6, 3),
                    Child = tb
                };
                _plates.Add(plate);
                Canvas.Children.Add(plate);
            }
            _plateUsed++;
            plate.Visibility = System.Windows.Visibility.Visible;
            tb.Text = text;
            tb.Foreground = foreground;
            tb.FontSize = fontSize;
            tb.FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal;
            return plate;
        }

        static void Place(System.Windows.UIElement e, double x, double y)
        {
            System.Windows.Controls.Canvas.SetLeft(e, x);
            System.Windows.Controls.Canvas.SetTop(e, y);
        }

        // ----- primitives ------------------------------------------
        void Segment(ViewProjection view, XYZ a, XYZ b, System.Windows.Media.Brush brush, double thickness, bool dashed)
        {
            double ax, ay, ad, bx, by, bd;
            // Both ends must project; if either fails, the whole segment is dropped, not clipped,
            // and no line slot is used.
            if (!view.Project(a, out ax, out ay, out ad)) return;
            if (!view.Project(b, out bx, out by, out bd)) return;
            Line l = NextLine(brush, thickness, dashed);
            l.X1 = ax; l.Y1 = ay; l.X2 = bx; l.Y2 = by;
        }

        void Dot(ViewProjection view, XYZ p, System.Windows.Media.Brush brush, double size, bool hollow)
        {
            double x, y, d;
            if (!view.Project(p, out x, out y, out d)) return;
            Ellipse e = NextDot(brush, size, hollow);
            // Centres the ellipse on the point, e.g. size 8 at (100, 50) puts its top-left corner
            // at (96, 46).
            Place(e, x - size * 0.5, y - size * 0.5);
        }

        void Label(ViewProjection view, XYZ p, string text, System.Windows.Media.Brush brush, double dx, double dy, double fontSize = 12, bool bold = true)
        {
            double x, y, d;
            if (!view.Project(p, out x, out y, out d)) return;
            Border plate = NextPlate(brush, text, fontSize, bold);
            // Measuring with unbounded size gives the plate's natural DesiredSize before layout,
            // so it can be centred now.
            plate.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            // The plate is centred horizontally on x + dx, with its top edge at y + dy; a negative
            // dy lifts it above the point.
            Place(plate, x + dx - plate.DesiredSize.Width * 0.5, y + dy);
        }

        // ----- measurements ----------------------------------------
        public void DrawMeasurement(ViewProjection view, Measurement m)
        {
            // Only the first two points are drawn; a measurement with fewer than two draws
            // nothing.
            if (m == null || m.Points.Count < 2) return;
            XYZ a = MeasureTool.ToXyz(m.Points[0]);
            XYZ b = MeasureTool.ToXyz(m.Points[1]);

            // Reference geometry for horizontal/vertical: a dashed
            // construction line so the measured axis is readable at a glance.
            Segment(view, a, b, _measureBrush, 2, false);
            Dot(view, a, _measureBrush, 8, true);
            Dot(view, b, _measureBrush, 8, true);
            if (m.Kind == MeasureKind.Horizontal || m.Kind == MeasureKind.Vertical)
            {
                // Example with a = (0,0,0) and b = (3,4,2): Horizontal gives corner (3,4,0), a
                // dashed drop from b to a's height; Vertical gives corner (0,0,2), a dashed line
                // from b to the point above a at b's height.
                XYZ corner = m.Kind == MeasureKind.Horizontal
? new XYZ(b.X, b.Y, a.Z)
                    : new XYZ(a.X, a.Y, b.Z);
                Segment(view, b, corner, _measureBrush, 1, true);
            }

            XYZ mid = new XYZ((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5, (a.Z + b.Z) * 0.5);
            // The plate shows the id, three spaces, then the label, 26 px above the projected
            // midpoint.
            Label(view, mid, m.Id + "   " + m.Label, _measureBrush, 0, -26);
        }

        public void DrawPendingMeasure(ViewProjection view, XYZ a, XYZ b, string label)
        {
            if (a == null) return;
            // With only a, just a hollow start dot is drawn; b adds a dashed segment but no end
            // dot, and the label needs b as well.
            Dot(view, a, _pendingBrush, 9, true);
            if (b == null) return;
            Segment(view, a, b, _pendingBrush, 1.6, true);
            if (!string.IsNullOrEmpty(label))
            {
                XYZ mid = new XYZ((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5, (a.Z + b.Z) * 0.5);
                Label(view, mid, label, _pendingBrush, 0, -26);
            }
        }

        // ----- markups ---------------------------------------------
        public void DrawMarkup(ViewProjection view, Markup m, bool selected)
        {
            if (m == null) return;
            XYZ anchor = new XYZ(m.Position.X, m.Position.Y, m.Position.Z);
            double x, y, d;
            // An anchor that does not project draws nothing and leaves no hit record, so MarkerAt
            // cannot return this markup in this frame.
            if (!view.Project(anchor, out x, out y, out d)) return;

            System.Windows.Media.Brush c = StatusBrush(m);

            // Stem from the element up to the plate, so the marker visibly
            // belongs TO the geometry.
            Line stem = NextLine(c, 1.4, false);
            // Screen y grows downward, so the stem runs 30 px up from the anchor.
            stem.X1 = x; stem.Y1 = y;
            stem.X2 = x; stem.Y2 = y - 30;

            double dotSize = selected ? 11 : 8;
            Ellipse dot = NextDot(c, dotSize, false);
            Place(dot, x - dotSize * 0.5, y - dotSize * 0.5);

            string title = m.Id + (string.IsNullOrEmpty(m.Title) ? "" : "  " + m.Title);
            // The "[?]" suffix is added only when an element reference exists and is flagged
            // Missing.
            if (m.Element != null && m.Element.Missing) title += "  [?]";
            Border plate = NextPlate(c, title, selected ? 12.5 : 11.5, true);
            plate.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            double px = x - plate.DesiredSize.Width * 0.5;
            // The plate's bottom edge meets the stem's top end; the hit rectangle recorded next
            // spans the plate plus 4 px on each side, and its height of plate + 30 + 12 carries it
            // down past the stem and dot to 8 px below the anchor.
            double py = y - 30 - plate.DesiredSize.Height;
            Place(plate, px, py);

            // Pointer-event hit record (manual because the canvas is not
            // hit-testable).
            _markerHits.Add(new KeyValuePair<string, System.Windows.Rect>(
                m.Id,
                new System.Windows.Rect(px - 4, py - 4, plate.DesiredSize.Width + 8, plate.DesiredSize.Height + 30 + 12)));
        }

        System.Windows.Media.Brush StatusBrush(Markup m)
        {
            // Resolved status takes precedence over kind, so a resolved note still uses the snap
            // brush.
            if (m.Status == MarkupStatus.Resolved) return _snapBrush;
            if (m.Kind == MarkupKind.Note || m.Kind == MarkupKind.Comment) return _pendingBrush;
            return _markupBrush;
        }

        // ----- snap -------------------------------------------------
        public void DrawSnap(ViewProjection view, SnapHit hit)
        {
            // Nothing is drawn for a missing, invalid or None hit.
            if (hit == null || !hit.Valid || hit.Kind == SnapKind.None) return;
            double x, y, d;
            if (!view.Project(hit.Point, out x, out y, out d)) return;

            // Vertex hits get a 13 px ring, other kinds 10 px.
            double size = hit.Kind == SnapKind.Vertex ? 13 : 10;
            Ellipse dot = NextDot(_snapBrush, size, true);
            Place(dot, x - size * 0.5, y - size * 0.5);
            // Face hits get only the ring; other kinds get a small non-bold label 12 px below the
            // point.
            if (hit.Kind != SnapKind.Face)
                Label(view, hit.Point, hit.KindLabel, _snapBrush, 0, 12, 10, false);
        }

        // ----- hit testing ------------------------------------------
        readonly List<KeyValuePair<string, System.Windows.Rect>> _markerHits = new List<KeyValuePair<string, System.Windows.Rect>>();

        public string MarkerAt(double x, double y)
        {
            // Searching from the end means the record added last wins where rectangles overlap;
            // its plate also takes a later canvas child, so it is painted on top; null means no
            // marker at that point.
            for (int i = _markerHits.Count - 1; i >= 0; i--)
                if (_markerHits[i].Value.Contains(new System.Windows.Point(x, y))) return _markerHits[i].Key;
            return null;
        }

        public void Clear()
        {
            // Collapses every pooled element and empties the hit list while keeping the pools for
            // reuse.
            BeginFrame();
            EndFrame();
        }
    }
}
