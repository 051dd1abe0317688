using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Scene;

namespace DalviRo.Avatar.UI
{
    /// <summary>
    /// Mappa in piccolo del modello: pianta dall'alto che segue chi cammina. Pareti e
    /// stanze sopra nero, la posizione dell'utente e il cono dello sguardo, e il piano che
    /// cambia insieme al pavimento su cui si cammina.
    /// La pianta arriva gia' pronta da <see cref="PlanMap"/>, come sequenza di segmenti in
    /// coordinate del modello: qui resta solo da disegnare e da far scorrere.
    /// </summary>
    internal sealed class MiniMap
    {
        // Dimensione della casetta sullo schermo, in pixel.
        private const double BoxSize = 240.0;

        // Il giro con M scorre tra i raggi qua sotto (in metri) e poi la nasconde.
        private static readonly double[] ZoomRadiusMeters = { 18.0, 45.0, 0.0 }; // 0 = tutto

        /// <summary>Il riquadro da mettere dentro la casetta del minimappa.</summary>
        public UIElement Root => _root;

        private static readonly Color Back = Color.FromRgb(0x12, 0x16, 0x1E);
        private static readonly Color Line = Color.FromRgb(0x2E, 0x35, 0x43);
        private static readonly Color WallInk = Color.FromRgb(0xC8, 0xCF, 0xDB);
        private static readonly Color RoomInk = Color.FromRgb(0x33, 0x3D, 0x4E);
        private static readonly Color Accent = Color.FromRgb(0x4F, 0x9D, 0xE0);
        private static readonly Color Muted = Color.FromRgb(0x86, 0x90, 0xA2);

        private PlanMap _plan;
        private PlanLevel _level;

        private Border _root;
        private Canvas _canvas;
        private Path _rooms;
        private Path _walls;
        private Path _marker, _cone;
        private TextBlock _caption;
        private TextBlock _north;

        // Una catena sola: centra sull'utente, porta a scala, gira sullo sguardo, mette al
        // centro della casetta.
        private TranslateTransform _centre;
        private ScaleTransform _scale;
        private RotateTransform _spin;
        private TranslateTransform _origin;
        private TransformGroup _world;

        private Path _halo;

        // Ogni puntino gira attorno al proprio perno; la toppa qua sotto lo porta al posto
        // giusto dentro la casetta.
        private RotateTransform _coneSpin, _haloSpin, _markerSpin;
        private TranslateTransform _conePut, _haloPut, _markerPut;
        private RotateTransform _northSpin;

        // La pianta si disegna a coordinate del modello e la scala sta nel transform, cosi'
        // uno zoom non la rifa' da capo. Si costruisce una volta sola per ogni piano.
        private readonly System.Collections.Generic.Dictionary<PlanLevel, Geometry> _wallCache
            = new System.Collections.Generic.Dictionary<PlanLevel, Geometry>();
        private readonly System.Collections.Generic.Dictionary<PlanLevel, Geometry> _roomCache
            = new System.Collections.Generic.Dictionary<PlanLevel, Geometry>();

        private int _zoom;
        private bool _hidden;
        private bool _northUp;
        private double _pixelsPerFoot = -1.0;

        public MiniMap()
        {
            Build();
        }

        // -------------------------------------------------------------- build

        private void Build()
        {
            _rooms = new Path
            {
                Fill = new SolidColorBrush(RoomInk),
                IsHitTestVisible = false
            };
            _walls = new Path
            {
                Stroke = new SolidColorBrush(WallInk),
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                IsHitTestVisible = false
            };

            _centre = new TranslateTransform();
            _scale = new ScaleTransform();
            _spin = new RotateTransform();
            // The final translate puts the followed model point at the box centre, 120 by 120
            // pixels for a 240-pixel box.
            _origin = new TranslateTransform(BoxSize / 2.0, BoxSize / 2.0);
            _world = new TransformGroup();
            // Order matters: the spin comes after centring and scaling, so the plan turns about
            // the followed point in pixel space rather than about the model origin.
            _world.Children.Add(_centre);      // prima l'utente finisce al centro
            _world.Children.Add(_scale);       // poi diventa pixel con Y invertita
            _world.Children.Add(_spin);        // poi gira con lo sguardo
            _world.Children.Add(_origin);      // poi va al centro della casetta
            _rooms.RenderTransform = _world;
            _walls.RenderTransform = _world;

            // Ogni puntino ha la sua sagoma e il disegno gira attorno al proprio perno, cosi'
            // il mirino e l'alone girano sul posto.
            Geometry wedge = Wedge();
            Geometry arrow = Arrow(1.7);
            Geometry disk = Arrow(1.0);

            _cone = Marker(wedge, new SolidColorBrush(Color.FromArgb(72, Accent.R, Accent.G, Accent.B)),
                           out _coneSpin, out _conePut);
            _halo = Marker(arrow, Brushes.White, out _haloSpin, out _haloPut);
            _marker = Marker(disk, new SolidColorBrush(Accent), out _markerSpin, out _markerPut);

            _canvas = new Canvas
            {
                Width = BoxSize,
                Height = BoxSize,
                ClipToBounds = true,
                IsHitTestVisible = false,
                Background = new SolidColorBrush(Back)
            };
            // Children draw in this order: rooms under walls, then the cone, then the larger white
            // halo arrow, with the smaller accent arrow on top, so the halo shows as a white rim
            // around it.
            _canvas.Children.Add(_rooms);
            _canvas.Children.Add(_walls);
            _canvas.Children.Add(_cone);
            _canvas.Children.Add(_halo);
            _canvas.Children.Add(_marker);

            _caption = new TextBlock
            {
                Foreground = new SolidColorBrush(Muted),
                FontFamily = new FontFamily("Consolas, Segoe UI"),
                FontSize = 10.5,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(_caption, 8.0);
            Canvas.SetTop(_caption, BoxSize - 17.0);
            _canvas.Children.Add(_caption);

            _northSpin = new RotateTransform();
            _north = new TextBlock
            {
                Text = "N",
                Foreground = new SolidColorBrush(Muted),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                IsHitTestVisible = false,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = _northSpin
            };
            Canvas.SetLeft(_north, BoxSize - 20.0);
            Canvas.SetTop(_north, 7.0);
            _canvas.Children.Add(_north);

            // Starts collapsed, and only SetPlan or Cycle make it visible.
            _root = new Border
            {
                Width = BoxSize,
                Height = BoxSize,
                CornerRadius = new CornerRadius(8),
                BorderBrush = new SolidColorBrush(Line),
                BorderThickness = new Thickness(1),
                Background = new SolidColorBrush(Back),
                ClipToBounds = true,
                IsHitTestVisible = false,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 16, 16),
                Visibility = Visibility.Collapsed,
                Child = _canvas
            };
        }

        public void SetPlan(PlanMap plan)
        {
            // A plan with nothing in it is kept as null, so Available, Cycle, StateText and Update
            // all treat it as no plan.
            _plan = plan != null && !plan.IsEmpty ? plan : null;
            // Nascosta finche' non c'e' una pianta da mostrare.
            if (_plan == null)
                _root.Visibility = Visibility.Collapsed;
            else
                _root.Visibility = _hidden ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>C'e' qualcosa da mostrare: almeno una parete o una stanza piazzata.</summary>
        public bool Available => _plan != null;

        // ------------------------------------------------------------- comandi

        /// <summary>Il giro del tasto M: stretto, largo, intero modello, poi sparisce.</summary>
        public void Cycle()
        {
            if (_plan == null)
                return;
            // With three entries the sequence runs 18 m, 45 m, whole floor, off, then back to 18
            // m. Hiding resets _zoom to 0, so it always indexes ZoomRadiusMeters.
            if (_hidden)
            {
                _hidden = false;
                _zoom = 0;
            }
            else
            {
                _zoom++;
                if (_zoom >= ZoomRadiusMeters.Length)
                {
                    _hidden = true;
                    _zoom = 0;
                }
            }
            _root.Visibility = _hidden ? Visibility.Collapsed : Visibility.Visible;
            // The value -1 marks the scale as unknown, so the next Update writes the new scale
            // into the transform.
            _pixelsPerFoot = -1.0;
            RefreshCaption();
        }

        /// <summary>Su = nord invece che avanti in su. Cambiarlo non toglie la scala.</summary>
        public void ToggleNorthUp()
        {
            // This only flips the flag, and the map turns on the next Update call.
            _northUp = !_northUp;
        }

        public string StateText
        {
            get
            {
                if (_plan == null)
                    return "No mini-map: this model has no walls and no placed rooms.";
                if (_hidden)
                    return "Mini-map off";
                double metres = ZoomRadiusMeters[_zoom];
                return metres <= 0.0 ? "Mini-map  whole floor" : "Mini-map  " + metres.ToString("0") + " m";
            }
        }

        // -------------------------------------------------------- aggiornamento

        /// <summary>
        /// Ridisegna il piccolo in scala e in rotazione, senza toccare nulla del modello.
        /// Posizione e verso vengono dalla telecamera, il verso in radianti.
        /// </summary>
        public void Update(double x, double y, double z, double heading)
        {
            if (_plan == null || _hidden)
                return;
            // The level is chosen by height. The check is by reference, so geometry is fetched
            // only when At returns a different PlanLevel object.
            PlanLevel level = _plan.At(z);
            if (!ReferenceEquals(level, _level))
                SwitchLevel(level);
            // At a height with no level the drawing is already cleared, and no transform is
            // touched.
            if (_level == null)
                return;

            double metres = ZoomRadiusMeters[_zoom];
            bool whole = metres <= 0.0;

            // La scala cambia raramente, non ogni frame. Per il piano intero la scala fa
            // stare tutto il piano nella casetta.
            double ppf;
            if (whole)
            {
                double span = Math.Max(_level.SpanX, _level.SpanY);
                // On the whole floor the longer side fills the box less 18 px, leaving 9 px on
                // each side. For example, a span of 100 gives 222 / 100 = 2.22 px per unit. A
                // near-zero span falls back to 1 so there is no division by zero.
                ppf = span > 1e-6 ? (BoxSize - 18.0) / span : 1.0;
            }
            else
            {
                // When zoomed, the chosen radius spans half the box, from the centre to the edge.
                ppf = (BoxSize / 2.0) / AvatarUnits.M(metres);
            }
            // The scale is rewritten only when it changes, so each frame touches just the
            // translations and angles.
            if (Math.Abs(ppf - _pixelsPerFoot) > 1e-9)
            {
                // The render transform scales the stroke along with the geometry, so 1.7 / ppf
                // comes out as 1.7 px on screen. At 2.22 px per unit that is about 0.77 units.
                _pixelsPerFoot = ppf;
                _scale.ScaleX = ppf;
                _scale.ScaleY = -ppf;                       // il CAD viene su, lo schermo verso il basso
                _walls.StrokeThickness = 1.7 / ppf;         // pixel reali
            }

            // Il floor intero sta centrato invece che seguire l'utente, e allora la punta del
            // cono non dice nulla: si toglie e resta il puntino.
            double cx = whole ? _level.CenterX : x;
            double cy = whole ? _level.CenterY : y;
            // Negated so that the followed point lands at 0,0 before scaling and spinning.
            _centre.X = -cx;
            _centre.Y = -cy;

            double degrees = heading * 180.0 / Math.PI;
            // Con nord in su o con il piano intero la mappa non gira: girano le punte.
            bool flat = _northUp || whole;
            // The map and the markers never both turn. Either the map turns by minus the heading
            // and the markers keep pointing up, or the map stays still and the markers turn by the
            // heading. The N label turns with the map.
            double invert = flat ? degrees : 0.0;   // le punte hanno il perno al centro
            _spin.Angle = flat ? 0.0 : -degrees;
            _northSpin.Angle = flat ? 0.0 : -degrees;
            _coneSpin.Angle = invert;
            _haloSpin.Angle = invert;
            _markerSpin.Angle = invert;

            // Running the user's point through the same chain gives its place in the box. While
            // following, this is always the centre, 120 by 120. On the whole floor it moves across
            // the plan.
            Point p = _world.Value.Transform(new Point(x, y));
            // Each marker is placed with the same geometry it was built with, so its pivot and its
            // offset both come from one set of bounds.
            Place(_conePut, _cone.Data, p);
            Place(_haloPut, _halo.Data, p);
            Place(_markerPut, _marker.Data, p);

            _cone.Visibility = whole ? Visibility.Collapsed : Visibility.Visible;
        }

        private void SwitchLevel(PlanLevel level)
        {
            _level = level;
            _pixelsPerFoot = -1.0;
            // With no level at this height the drawing is emptied, so the previous floor is not
            // left showing.
            if (level == null)
            {
                _walls.Data = null;
                _rooms.Data = null;
                _caption.Text = "";
                return;
            }
            _walls.Data = WallGeometry(level);
            _rooms.Data = RoomGeometry(level);
            RefreshCaption();
        }

        private void RefreshCaption()
        {
            if (_caption == null)
                return;
            string scale = ZoomRadiusMeters[_zoom] > 0.0
                ? ZoomRadiusMeters[_zoom].ToString("0") + " m"
                : "whole floor";
            string name = _level != null ? _level.Name : "";
            // For example, a level named Ground gives "Ground   18 m", and a level with no name
            // gives just "18 m".
            _caption.Text = (name.Length > 0 ? name + "   " : "") + scale;
        }

        // ------------------------------------------------------------ disegni

        /// <summary>
        /// Mette un disegno dentro un transform rigido: prima gira attorno al perno, poi una
        /// seconda toppa lo porta dove si vuole. La bbox serve per il perno.
        /// </summary>
        private static Path Marker(Geometry shape, Brush fill, out RotateTransform spin, out TranslateTransform put)
        {
            // Rotation and translation are kept as separate transforms so Update can set the angle
            // and the position independently each frame.
            Rect b = shape.Bounds;
            spin = new RotateTransform { CenterX = -b.Left, CenterY = -b.Top };
            put = new TranslateTransform();
            TransformGroup group = new TransformGroup();
            group.Children.Add(spin);
            group.Children.Add(put);
            Path path = new Path { Data = shape, Fill = fill, IsHitTestVisible = false };
            path.RenderTransform = group;
            return path;
        }

        private static void Place(TranslateTransform put, Geometry shape, Point p)
        {
            Rect b = shape.Bounds;
            put.X = p.X + b.Left;
            put.Y = p.Y + b.Top;
        }

        /// <summary>Il cono dello sguardo, punta al vertice.</summary>
        private static Geometry Wedge()
        {
            StreamGeometry g = new StreamGeometry();
            using (StreamGeometryContext c = g.Open())
            {
                // The apex sits at the origin and the wedge opens towards negative Y, which is up
                // on screen. It is 36 px wide and 31 px deep.
                c.BeginFigure(new Point(0, 0), true, true);
                c.LineTo(new Point(-18, -31), true, false);
                c.LineTo(new Point(18, -31), true, false);
            }
            g.Freeze();
            return g;
        }

        /// <summary>La freccetta dello sguardo. Il disco e' la stessa figura a k=1.</summary>
        private static Geometry Arrow(double k)
        {
            StreamGeometry g = new StreamGeometry();
            using (StreamGeometryContext c = g.Open())
            {
                // The tip is at -7k and the notch at 2.6k. At k = 1 the arrow is 10 by 12.4 px,
                // and at k = 1.7 the halo is 17 by about 21 px.
                c.BeginFigure(new Point(0 * k, -7 * k), true, true);
                c.LineTo(new Point(5 * k, 5.4 * k), true, false);
                c.LineTo(new Point(0 * k, 2.6 * k), true, false);
                c.LineTo(new Point(-5 * k, 5.4 * k), true, false);
            }
            g.Freeze();
            return g;
        }

        private Geometry WallGeometry(PlanLevel level)
        {
            Geometry cached;
            if (_wallCache.TryGetValue(level, out cached))
                return cached;

            StreamGeometry g = new StreamGeometry();
            using (StreamGeometryContext c = g.Open())
            {
                float[] pts = level.Walls;
                // Walls is a flat list of x1, y1, x2, y2. Each group of four becomes its own open,
                // unfilled segment, and an incomplete trailing group is ignored.
                for (int i = 0; i + 3 < pts.Length; i += 4)
                {
                    c.BeginFigure(new Point(pts[i], pts[i + 1]), false, false);
                    c.LineTo(new Point(pts[i + 2], pts[i + 3]), true, false);
                }
            }
            // Frozen geometry can no longer change, so one instance can be held by the cache and
            // by the Path at once.
            g.Freeze();
            // The cache is keyed by the PlanLevel object, so returning to a floor reuses its
            // geometry.
            _wallCache[level] = g;
            return g;
        }

        private Geometry RoomGeometry(PlanLevel level)
        {
            Geometry cached;
            if (_roomCache.TryGetValue(level, out cached))
                return cached;

            StreamGeometry g = new StreamGeometry();
            // Nonzero keeps overlaps between rooms wound the same way filled, where EvenOdd would
            // punch them out.
            g.FillRule = FillRule.Nonzero;

            using (StreamGeometryContext c = g.Open())
            {
                for (int i = 0; i < level.Rooms.Count; i++)
                {
                    float[] pts = level.Rooms[i];
                    // Fewer than three points enclose no area, so the room is skipped.
                    if (pts.Length < 6)
                        continue;
                    c.BeginFigure(new Point(pts[0], pts[1]), true, true);
                    // Edges are not stroked, so rooms show as fill only. A trailing odd value is
                    // ignored.
                    for (int j = 2; j + 1 < pts.Length; j += 2)
                        c.LineTo(new Point(pts[j], pts[j + 1]), false, false);
                }
            }
            g.Freeze();
            _roomCache[level] = g;
            return g;
        }
    }
}
