/*
 * Builds a WPF 3D view of a prepared scene model and keeps it in step with the camera, the sky and
 * the display modes. SetScene turns each render batch into a frozen mesh. The X-ray, cut-height
 * and merged switches then build ghost or cap variants and regroup the meshes into an opaque group
 * and a translucent group, which SetCulling places in the viewport. UpdateCamera runs every frame:
 * it moves the camera, scrolls the Grid's cloud and rain layers and, with culling on, refills the
 * groups from throttled frustum tests. Doors, avatar, shadow and highlight each have their own
 * visuals, and a nested binder copies avatar poses into per-material meshes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Scene;
using DalviRo.Avatar.Util;
using WpfColor = System.Windows.Media.Color;
using XYZ = Autodesk.Revit.DB.XYZ;
namespace DalviRo.Avatar.Rendering
{
    /// <summary>
    /// Backend secondario su WPF 3D.
    ///
    /// La scena è ricostruita qui, indipendentemente dal renderer nativo, e condivide
    /// solo la sorgente dati <see cref="SceneModel"/>.
    ///
    /// Il culling decide i LOTTI, non le singole facce: un lotto invisibile è
    /// semplicemente NON aggiunto al <see cref="Model3DGroup"/>, senza ricostruire
    /// alcuna mesh congelata.
    /// </summary>
    internal sealed class WpfSceneRenderer : IWalkRenderer, IDisposable
    {
        /// <summary>
        /// Starting vertical field of view. SetVerticalFov later clamps any requested value to
        /// 30–90 degrees, and UpdateFieldOfView turns it into the horizontal angle that WPF uses.
        /// </summary>
        private const double VerticalFovDegrees = 55.0;
        /// <summary>
        /// Near clip distance in feet, which matches the feet-based scene coordinates. The far
        /// plane is set every frame in UpdateCamera from ViewDistanceFeet.
        /// </summary>
        private const double NearPlaneFeet = 0.25;

        /// <summary>
        /// Rebuilt by BuildChunkedGroups whenever the X-ray mask, the cut or the scene changes.
        /// Each child is whatever Current returns for a non-translucent batch. It is the content
        /// shown when culling and merged mode are both off.
        /// </summary>
        private Model3DGroup _staticChunked;                 // lotti opachi, senza culling
        /// <summary>
        /// Six category bits, kept after SetXRay masks the request with 63. Bit 32 veils every
        /// batch; the other bits veil batches whose XRay byte shares a bit. Zero means X-ray is
        /// off.
        /// </summary>
        private byte _xrayMask;
        /// <summary>
        /// Built only when X-ray is off, no cut is active and the scene stays within
        /// CullingTriangleThreshold, so after SetScene it exists only while culling is off.
        /// SetCulling shows it only if _useMerged is also set.
        /// </summary>
        private Model3DGroup _staticMerged;                 // scena intera per colore; null con X-Ray o spaccato acceso
        private int _mergedDrawCalls;                       // gruppi figlio di _staticMerged (uno per tinta)
        /// <summary>
        /// Holds the glass batches and any X-ray ghosts. It is assigned to _glassVisual whenever
        /// culling is off, merged mode included, because BuildMerged leaves glass out.
        /// </summary>
        private Model3DGroup _staticGlass;                   // lotti trasparenti, senza culling
        /// <summary>
        /// Stored even while culling is on, but it only takes effect through SetCulling(false).
        /// </summary>
        private bool _useMerged;                            // solo quando il culling è spento

        private SceneModel _sceneModel;                     // per ricostruire il merged all'uscita da X-Ray o spaccato
        private ModelVisual3D _sceneVisual;                 // geometria opaca
        private ModelVisual3D _glassVisual;                 // vetri e fantasmi: disegnati per ultimi
        private ModelVisual3D _highlightVisual;             // evidenziazione dell'elemento
        private ModelVisual3D _avatarVisual;                // personaggio: si muove senza rigenerarsi
        /// <summary>
        /// Recreated by SetAvatar and null until then. While it is null, UpdateAvatar does nothing
        /// and the visibility switches have no model to change.
        /// </summary>
        private AvatarMeshBinder _avatarBinder;
        /// <summary>
        /// _avatarAxisAngle inside _avatarRotate is applied before _avatarTranslate. The avatar
        /// therefore turns about its own local origin and is then moved to its world position.
        /// </summary>
        private RotateTransform3D _avatarRotate;
        private TranslateTransform3D _avatarTranslate;
        private AxisAngleRotation3D _avatarAxisAngle;
        /// <summary>
        /// Sum of TriangleCount over the door batches that produced a model in SetDoors. It is
        /// reset on every call.
        /// </summary>
        private int _doorTriangles;

        // La posa completa rimpiazza le posizioni della mesh: è la parte costosa
        // dell'aggiornamento del frame WPF, quindi si limita a 45 volte al secondo.
        private double _poseAccumulator;
        /// <summary>
        /// At a steady 60 frames per second (dt ≈ 0.0167 s) the accumulator reaches this interval
        /// every second frame. Because the remainder is dropped on reset, the pose is then copied
        /// about 30 times a second.
        /// </summary>
        private const double PoseInterval = 1d / 45d;
        /// <summary>
        /// Shortest gap in seconds between two culling passes unless visibility is marked dirty.
        /// Camera motion alone gives at most 12 passes a second.
        /// </summary>
        private const double MinVisibilityInterval = 1d / 12d;
        /// <summary>
        /// Camera travel that alone justifies a new culling pass, in feet like the rest of the
        /// scene (about 0.91 m).
        /// </summary>
        private const double CameraMoveThreshold = 3.0;
        /// <summary>
        /// Threshold on the dot product of the old and new forward directions. When both vectors
        /// are unit length, 0.9995 is the cosine of a turn of about 1.8 degrees.
        /// </summary>
        private const double CameraTurnThreshold = 0.9995;
        /// <summary>
        /// Scenes above this many triangles are culled per batch and never get a merged group. At
        /// or below it, SetScene turns culling off and builds the merged group when X-ray and cut
        /// allow.
        /// </summary>
        private const int CullingTriangleThreshold = 400000;
        /// <summary>
        /// Seconds since the last culling pass. It is reset only when a pass actually runs, so
        /// after a pause the next small move is tested at once.
        /// </summary>
        private double _visibilityAccumulator;

        private Grid _root;                                 // contenitore: cielo + nuvole + scena + pioggia
        private Rectangle _cloudLayer;                      // sprite di nuvole sopra il cielo (parallasse), sotto la scena
        /// <summary>
        /// _cloudBrush tiles the cloud texture, and UpdateWeather moves its absolute Viewport each
        /// frame for parallax and drift. _cloudClip limits the layer to the sky above the horizon.
        /// </summary>
        private ImageBrush _cloudBrush;
        private RectangleGeometry _cloudClip;
        private Rectangle _rainLayer;                       // pioggia sopra la scena
        private ImageBrush _rainBrush;
        /// <summary>
        /// Seconds accumulated by UpdateWeather, which drive cloud drift and rain fall. The clock
        /// does not advance while the surface is smaller than 2 pixels.
        /// </summary>
        private double _weatherClock;
        private ModelVisual3D _lightVisual;                 // luci della scena: cambiano con il cielo

        /// <summary>La scena contiene almeno un lotto di vetro.</summary>
        private bool _hasGlass;

        /// <summary>Alfa del fantasma X-Ray per le categorie scelte.</summary>
        private const byte GlassAlpha = 41;

        /// <summary>Alfa del fantasma X-Ray quando è scelta la categoria 32 (tutto velato).</summary>
        private const byte SeeThroughAlpha = 20;

        /// <summary>Alfa dei vetri di facciata.</summary>
        private const byte CurtainAlpha = 60;

        /// <summary>
        /// One entry per scene batch that produced a model, in SceneModel order. The culling pass
        /// and the group builders walk this list by index.
        /// </summary>
        private readonly List<Batch> _batches = new List<Batch>();
        /// <summary>
        /// The same two instances last for the renderer's whole life. With culling on they are the
        /// contents of _sceneVisual and _glassVisual, and RecomputeVisibility refills them in place
        /// instead of creating new groups.
        /// </summary>
        private readonly Model3DGroup _dynamicGroup = new Model3DGroup();
        private readonly Model3DGroup _dynamicGlass = new Model3DGroup();
        /// <summary>
        /// _doorVisuals, _doorSources and _doorModels are parallel arrays indexed by each door's
        /// BatchIndex. Slots for skipped doors stay null, and ApplyDoorCut passes over them.
        /// </summary>
        private ModelVisual3D[] _doorVisuals;               // un ModelVisual3D per porta: è lui a portare la trasformazione
        private RenderBatch[] _doorSources;
        private GeometryModel3D[] _doorModels;
        /// <summary>
        /// Kept for AvatarDiagnostic and for the shadow lobes that UpdateAvatar passes every frame.
        /// </summary>
        private IAvatarPoseSource _avatarPose;
        private ContactShadow _shadow;
        /// <summary>
        /// ApplyAvatarVisibility combines _avatarHidden and _avatarAutoHidden with OR, so either
        /// one hides the model. The ghost flag only changes materials and suppresses the shadow.
        /// </summary>
        private bool _avatarGhost;
        private bool _avatarHidden;
        private bool _avatarAutoHidden;

        /// <summary>
        /// Starts empty, so DoorCount is zero and SetDoorAngle rejects every index until SetDoors
        /// runs.
        /// </summary>
        private AxisAngleRotation3D[] _doorAngles = new AxisAngleRotation3D[0];

        /// <summary>Ultimo luogo in cui è stata misurata la visibilità per il culling. Se la
        /// camera non si muove di quasi nulla, il culling salta il giro.</summary>
        private XYZ _lastCullEye = XYZ.Zero;
        /// <summary>
        /// Initial forward of +Y, which matches the camera's initial LookDirection.
        /// </summary>
        private XYZ _lastCullForward = new XYZ(0, 1, 0);
        /// <summary>
        /// Starts true so that the first UpdateCamera with culling on runs a pass regardless of the
        /// interval and motion thresholds. SetCulling(true), SetXRay, SetCutHeight and
        /// UpdateFieldOfView set it again.
        /// </summary>
        private bool _visibilityDirty = true;

        /// <summary>
        /// Outdoor factor in 0..1 set by SetWeatherExposure. Rain opacity is RainAmount multiplied
        /// by this value.
        /// </summary>
        private double _weatherExposure = 1.0;

        /// <summary>Chiusura dello spaccato corrente (piedi); NaN quando è spento. Cambia con
        /// <see cref="SetCutHeight"/> a passi di 0,5 m.</summary>
        private double _cutHeight = double.NaN;

        /// <summary>Chiusura applicata ai gruppi delle porte.</summary>
        private double _doorCutAt = double.NaN;

        /// <summary>Cielo corrente per lo sfondo e le luci. Mai null.</summary>
        private SkySettings _sky = SkySettings.Off();

        /// <summary>
        /// Builds the camera and viewport, then the child visuals in drawing order: lights, opaque
        /// scene, highlight, and glass last so translucent surfaces blend over what is already
        /// drawn. BuildRoot then wraps the viewport in the sky and weather layers.
        /// </summary>
        public WpfSceneRenderer()
        {
            ViewDistanceFeet = 196.8503937007872; // 60 m

            // Z is up, matching the scene coordinates. FieldOfView 70 is only a starting value
            // that UpdateFieldOfView replaces once the surface size is known, and UpdateCamera
            // rewrites FarPlaneDistance on every call.
            Camera = new PerspectiveCamera
            {
                Position = new Point3D(0, 0, 0),
                LookDirection = new Vector3D(0, 1, 0),
                UpDirection = new Vector3D(0, 0, 1),
                FieldOfView = 70,
                NearPlaneDistance = NearPlaneFeet,
                FarPlaneDistance = 2000
            };

            // Hit testing is off; this backend takes no pointer input, as the empty SurfaceClick
            // and SurfaceMove accessors also show.
            Viewport = new Viewport3D
            {
                Camera = Camera,
                ClipToBounds = true,
                IsHitTestVisible = false
            };

            // Lights sit in their own visual, so SetSky can swap the whole group by replacing its
            // Content.
            _lightVisual = new ModelVisual3D { Content = BuildLights(_sky) };
            Viewport.Children.Add(_lightVisual);

            _sceneVisual = new ModelVisual3D();
            Viewport.Children.Add(_sceneVisual);

            _highlightVisual = new ModelVisual3D();
            Viewport.Children.Add(_highlightVisual);

            _glassVisual = new ModelVisual3D();
            Viewport.Children.Add(_glassVisual);

            BuildRoot();
        }

        public Viewport3D Viewport { get; private set; }
        public PerspectiveCamera Camera { get; private set; }

        /// <summary>Nuvole e pioggia attorno alla scena. In ordine di disegno: cielo,
        /// nuvole, scena del Viewport3D, pioggia; il Viewport WPF è trasparente sul
        /// fondo, così il cielo e le nuvole si vedono dietro la geometria.</summary>
        private void BuildRoot()
        {
            // Children of the Grid overlap in one cell, so the order of the Add calls below is the
            // stacking order. ClipToBounds keeps the oversized cloud and rain tiles inside the
            // window.
            _root = new Grid { ClipToBounds = true, IsHitTestVisible = false };
            _root.Background = SkyBrush(_sky);

            // Absolute ViewportUnits make the tile rectangle a pixel rectangle, which
            // UpdateWeather recomputes every frame. The texture itself is only assigned in
            // ApplyWeather.
            _cloudBrush = new ImageBrush { TileMode = TileMode.Tile, ViewportUnits = BrushMappingMode.Absolute, Stretch = Stretch.Fill };
            // Placeholder clip rectangle. UpdateWeather replaces it with the area above the
            // horizon.
            _cloudClip = new RectangleGeometry(new Rect(0, 0, 1, 1));
            _cloudLayer = new Rectangle { Fill = _cloudBrush, IsHitTestVisible = false, Visibility = Visibility.Collapsed, Clip = _cloudClip };
            _root.Children.Add(_cloudLayer);

            _root.Children.Add(Viewport);

            // No image yet: ApplyWeather loads the rain texture the first time rain is needed and
            // keeps it afterwards.
            _rainBrush = new ImageBrush { TileMode = TileMode.Tile, ViewportUnits = BrushMappingMode.Absolute, Stretch = Stretch.Fill, ImageSource = null };
            // Starts collapsed and fully transparent. ApplyWeather and SetWeatherExposure later
            // set its opacity to RainAmount times the outdoor factor.
            _rainLayer = new Rectangle
            {
                Fill = _rainBrush,
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed,
                Opacity = 0
            };
            _root.Children.Add(_rainLayer);
        }

        /// <summary>Cielo corrente.</summary>
        public SkySettings Sky => _sky;

        public int ArtificialLights => 0; // WPF usa illuminazione standard, non lampade iniettate da noi

        public string BackendName => "WPF 3D";

        // La surface di WPF è la Grid che contiene il cielo, le nuvole, la scena e la pioggia.
        public FrameworkElement Surface => _root;
        /// <summary>
        /// Sizes are read from the Viewport3D, not from the Grid; both fill the same cell.
        /// </summary>
        public double SurfaceWidth => Viewport == null ? 0 : Viewport.ActualWidth;
        public double SurfaceHeight => Viewport == null ? 0 : Viewport.ActualHeight;

        // Su WPF questi eventi e il cursore nascosto restano inerti.
        public event Action<double, double> SurfaceClick { add { } remove { } }
        public event Action<double, double> SurfaceMove { add { } remove { } }

        public void SetSurfaceCursorHidden(bool hidden)
        {
        }

        /// <summary>
        /// WPF's FieldOfView is the horizontal angle. The value 70 is reported only when there is
        /// no camera.
        /// </summary>
        public double HorizontalFov => Camera == null ? 70 : Camera.FieldOfView;

        /// <summary>Nessuna risorsa nativa da rilasciare.</summary>
        public void Dispose()
        {
        }
        /// <summary>
        /// Culling distance in feet, used by RecomputeVisibility. UpdateCamera derives the camera
        /// far plane from it with a 35 percent margin plus 40 feet.
        /// </summary>
        public double ViewDistanceFeet { get; set; }

        /// <summary>Lotti registrati nella scena.</summary>
        public int TotalBatches => _batches.Count;

        /// <summary>Triangoli totali misurati al momento della ricostruzione della scena.</summary>
        public int TotalTriangles { get; private set; }

        /// <summary>Lotti disegnati.</summary>
        public int VisibleBatches { get; private set; }

        /// <summary>Triangoli disegnati.</summary>
        public int VisibleTriangles { get; private set; }

        /// <summary>Tempo speso nell'ultimo culling WPF.</summary>
        public double CullMs { get; private set; }

        /// <summary>Tempo di costruzione mesh/materiali dell'ultima scena.</summary>
        public double SceneBuildSeconds { get; private set; }
        /// <summary>
        /// Always empty for this backend.
        /// </summary>
        public string GpuTimings => "";
        /// <summary>
        /// Reports the pose source's runtime type and vertex count once SetAvatar has been called.
        /// </summary>
        public string AvatarDiagnostic => _avatarPose == null
            ? "WPF: nessun personaggio"
            : "WPF (backend secondario): sorgente " + _avatarPose.GetType().Name + ", " + _avatarPose.VertexCount + " vertici";
        public double VerticalFov => _verticalFov;
        private double _verticalFov = VerticalFovDegrees;

        /// <summary>
        /// Example: a request of 100 degrees becomes 90. With 55 already set, a request of 55.03 is
        /// ignored because it differs by less than 0.05 degree, so it triggers neither a field
        /// update nor a culling pass.
        /// </summary>
        public void SetVerticalFov(double degrees, double width, double height)
        {
            if (degrees < 30) degrees = 30; else if (degrees > 90) degrees = 90;
            if (Math.Abs(degrees - _verticalFov) < 0.05) return;
            _verticalFov = degrees;
            UpdateFieldOfView(width, height);
        }

        /// <summary>Culling per lotti acceso: la scena supera la soglia di triangoli.</summary>
        public bool CullingEnabled { get; private set; }

        /// <summary>
        /// Full-size capture: the same as TryCaptureScaled with a scale of 1.
        /// </summary>
        public bool TryCaptureFrame(out byte[] bgra, out int width, out int height)
        {
            return TryCaptureScaled(1.0, out bgra, out width, out height);
        }

        /// <summary>Cattura della Grid intera (cielo, nuvole, scena, pioggia) alla
        /// dimensione della finestra moltiplicata per <paramref name="scale"/>.</summary>
        public bool TryCaptureScaled(double scale, out byte[] bgra, out int width, out int height)
        {
            bgra = null;
            width = 0;
            height = 0;
            // On every false return the outputs stay null and zero, so callers only need to test
            // the result.
            if (_root == null || Viewport == null) return false;

            // Scales at or below 0.1 become 0.1, and scales above 2 become 2.
            if (scale <= 0.1) scale = 0.1;            // mai sotto 10% del lato della scena
            else if (scale > 2.0) scale = 2.0;        // mai sopra il doppio

            // The size comes from the Viewport3D in device-independent units. A surface that is
            // not yet laid out reports zero, and the capture fails.
            int surfaceWidth = (int)Math.Round(Viewport.ActualWidth);
            int surfaceHeight = (int)Math.Round(Viewport.ActualHeight);
            if (surfaceWidth < 2 || surfaceHeight < 2) return false;

            // Clearing bit 0 rounds the size down to an even number. A 1279 by 719 surface at
            // scale 1 is captured as 1278 by 718. At scale 0.5 it becomes 640 by 360, because
            // Math.Round takes 639.5 to 640 and 359.5 to 360 by rounding to even.
            int w = (int)Math.Round(surfaceWidth * scale) & ~1; // pari: niente riga di pixel troncata in coda
            int h = (int)Math.Round(surfaceHeight * scale) & ~1;
            if (w < 2 || h < 2) return false;

            try
            {
                // 96*scale e non 96: la scala non cambia i DIP disegnati.
                double dpi = 96.0 * scale;
                // At 96 × scale dpi the whole Grid, measured in DIPs, fits the scaled pixel size:
                // at scale 0.5, that is 48 dpi, a 1280-DIP-wide surface lands in 640 pixels.
                var target = new RenderTargetBitmap(w, h, dpi, dpi, PixelFormats.Pbgra32);
                target.Render(_root);                 // tutta la Grid, cielo compreso
                target.Freeze();
                // The FormatConvertedBitmap turns the premultiplied Pbgra32 render into
                // straight-alpha Bgra32 before the bytes are copied.
                var converted = new FormatConvertedBitmap(target, PixelFormats.Bgra32, null, 0);
                converted.Freeze();

                // The stride is width × 4 bytes with no padding, so the array holds exactly w × h
                // pixels, top row first.
                var pixels = new byte[w * h * 4];
                converted.CopyPixels(pixels, w * 4, 0);
                bgra = pixels;
                width = w;
                height = h;
                return true;
            }
            catch (Exception ex)
            {
                // Any rendering or conversion error is logged and reported as a failed capture
                // instead of being thrown on.
                Log.Warn("WPF: cattura del fotogramma fallita: " + ex.Message);
                return false;
            }
        }

        /// <summary>Sfondo di <see cref="_root"/>: gradiente verticale a tre stop fra
        /// zenit (in alto), una miscela 55% orizzonte + 45% zenit (a 0,55) e orizzonte
        /// (in basso), convertiti da lineare a sRGB.</summary>
        public static Brush SkyBrush(SkySettings sky)
        {
            // A null sky is treated like the Off settings, so a brush is always returned.
            if (sky == null) sky = SkySettings.Off();
            WpfColor hi = Srgb(sky.ZenithR, sky.ZenithG, sky.ZenithB);
            // Worked value: a linear channel of 0.5 maps through the 1/2.2 power to about 0.730,
            // which is byte 186. The middle stop blends 55 percent horizon with 45 percent zenith
            // before this conversion.
            WpfColor mid = Srgb(sky.HorizonR * 0.55 + sky.ZenithR * 0.45,
                                sky.HorizonG * 0.55 + sky.ZenithG * 0.45,
                                sky.HorizonB * 0.55 + sky.ZenithB * 0.45);
            WpfColor lo = Srgb(sky.HorizonR, sky.HorizonG, sky.HorizonB);
            var ramp = new LinearGradientBrush { StartPoint = new Point(0.5, 0), EndPoint = new Point(0.5, 1) };
            ramp.GradientStops.Add(new GradientStop(hi, 0.0));
            ramp.GradientStops.Add(new GradientStop(mid, 0.55));
            ramp.GradientStops.Add(new GradientStop(lo, 1.0));
            // Frozen, so the returned brush is immutable. ApplyWeather replaces it rather than
            // editing it.
            ramp.Freeze();
            return ramp;
        }

        /// <summary>Lineare → sRGB (gamma 2,2).</summary>
        private static WpfColor Srgb(double r, double g, double b) =>
            WpfColor.FromRgb(SrgbByte(r), SrgbByte(g), SrgbByte(b));

        private static byte SrgbByte(double v)
        {
            // Values at or below zero map to 0. Values above 1 exceed 255 after the power and are
            // clamped on the next lines, so any input yields a valid byte.
            double s = v <= 0 ? 0 : Math.Pow(v, 1.0 / 2.2);
            int n = (int)Math.Round(s * 255.0);
            return (byte)(n < 0 ? 0 : n > 255 ? 255 : n);
        }

        /// <summary>Nuovo cielo: luci, sfondo, nuvole e pioggia.</summary>
        public void SetSky(SkySettings sky)
        {
            // Null is ignored rather than read as off. A sky that SameAs reports as equal skips
            // rebuilding the lights and textures.
            if (sky == null || sky.SameAs(_sky)) return;
            _sky = sky;
            // Lights are rebuilt first; background, clouds and rain follow in ApplyWeather.
            if (_lightVisual != null) _lightVisual.Content = BuildLights(sky);
            ApplyWeather();
        }

        public void SetWeatherExposure(double outdoor)
        {
            // Clamped to 0..1. Changes under 0.002 return without touching the rain layer.
            if (outdoor < 0) outdoor = 0; else if (outdoor > 1) outdoor = 1;
            if (Math.Abs(outdoor - _weatherExposure) < 0.002) return;
            _weatherExposure = outdoor;
            // Only the opacity changes here. ApplyWeather decides from RainAmount whether the rain
            // layer is visible at all.
            if (_rainLayer != null) _rainLayer.Opacity = _sky.RainAmount * _weatherExposure;
        }

        private void ApplyWeather()
        {
            if (_root == null) return;
            // The sky gradient is regenerated from _sky on every call, even when only the weather
            // flags changed.
            _root.Background = SkyBrush(_sky);

            // Clouds need both an enabled sky and its Clouds flag. The texture is requested from
            // WeatherTextures again on every call with clouds on.
            if (_sky.Enabled && _sky.Clouds)
            {
                _cloudBrush.ImageSource = WeatherTextures.Clouds(_sky);
                _cloudLayer.Visibility = Visibility.Visible;
            }
            else
                _cloudLayer.Visibility = Visibility.Collapsed;

            // Rain below 0.001 counts as none. The rain texture is created once and reused across
            // sky changes.
            if (_sky.RainAmount > 0.001)
            {
                if (_rainBrush.ImageSource == null) _rainBrush.ImageSource = WeatherTextures.Rain();
                _rainLayer.Visibility = Visibility.Visible;
                _rainLayer.Opacity = _sky.RainAmount * _weatherExposure;
            }
            else
            {
                _rainLayer.Visibility = Visibility.Collapsed;
                _rainLayer.Opacity = 0;
            }
        }

        /// <summary>Muove le nuvole con la camera (parallasse) e fa cadere la pioggia;
        /// tutto in pixel di <see cref="_root"/>. Per fotogramma.</summary>
        private void UpdateWeather(XYZ forward, double dt)
        {
            // Skipped before layout, because both layers are sized from the viewport. The weather
            // clock does not advance while skipped.
            if (_root == null) return;
            double surfaceWidth = Viewport == null ? 0 : Viewport.ActualWidth;
            double surfaceHeight = Viewport == null ? 0 : Viewport.ActualHeight;
            if (surfaceWidth < 2 || surfaceHeight < 2) return;
            _weatherClock += dt;

            if (_cloudLayer != null && _cloudLayer.Visibility == Visibility.Visible)
            {
                // Imbardata e beccheggio della camera, campo orizzontale e verticale.
                double yaw = Math.Atan2(forward.Y, forward.X);
                // Pitch is clamped into the domain of Asin, so a forward Z slightly beyond ±1
                // gives a finite angle instead of NaN.
                double pitch = Math.Asin(Clamp(forward.Z, -1.0, 1.0));
                double hfov = (Camera == null ? 70.0 : Camera.FieldOfView) * Math.PI / 180.0;
                // Vertical angle derived from WPF's horizontal FieldOfView and the surface aspect.
                // For example, 90 degrees across 1000 by 500 pixels gives 2·atan(0.5) ≈ 53
                // degrees.
                double vfov = 2.0 * Math.Atan(Math.Tan(hfov * 0.5) * surfaceHeight / Math.Max(surfaceWidth, 1));

                // One full yaw turn scrolls the clouds by period pixels, so the sky keeps pace
                // with the scene. At 1000 pixels wide with a 90-degree field, period is 4000, and
                // a 90-degree turn shifts the clouds by one screen width. The 0.2-radian floor
                // caps the period for tiny fields.
                double period = surfaceWidth * (2.0 * Math.PI / Math.Max(hfov, 0.2));
                // Eight sprites per turn. In the example each tile is 500 pixels wide and drifts 6
                // pixels a second, which is 0.012 of its width.
                double spriteWidth = period / 8.0;
                // Tiles are at least 1.6 surface heights tall, so they still reach the top edge
                // when the horizon drops.
                double tileHeight = Math.Max(spriteWidth / WeatherTextures.CloudTileAspect, surfaceHeight * 1.6);
                double drift = _weatherClock * spriteWidth * 0.012;
                double x = -yaw / (2.0 * Math.PI) * period + drift;

                // Linea d'orizzonte a metà altezza, spostata dal beccheggio.
                double horizonY = surfaceHeight * 0.5
                    + Math.Tan(Clamp(pitch, -1.4, 1.4)) / (2.0 * Math.Tan(vfov * 0.5)) * surfaceHeight;
                // The horizon starts at mid-height and moves by tan(pitch) relative to the
                // half-field tangent, with pitch clamped to ±1.4 radians so the tangent stays
                // finite. Looking up 10 degrees with a 53-degree vertical field on 500 pixels
                // moves it down by about 0.176 / 1 × 500 ≈ 88 pixels. The tile's bottom edge sits
                // on the horizon, but the tile never starts below the window top.
                double top = Math.Min(horizonY - tileHeight, 0);
                _cloudBrush.Viewport = new Rect(x, top, spriteWidth, tileHeight);
                // The clip height is kept within 0..surface height, so clouds show only above the
                // horizon and vanish when the horizon is above the window.
                _cloudClip.Rect = new Rect(0, 0, surfaceWidth, Math.Max(0, Math.Min(surfaceHeight, horizonY)));
            }

            if (_rainLayer != null && _rainLayer.Visibility == Visibility.Visible)
            {
                double yaw = Math.Atan2(forward.Y, forward.X);
                // Edge of the rain tile in pixels: 55 percent of the height, with a 120-pixel
                // minimum. At 800 pixels high that is 440.
                double period = Math.Max(surfaceHeight * 0.55, 120.0);
                // Rain falls 2.6 tiles a second, 1144 pixels a second in the example. The modulo
                // keeps the offset within one tile, because the tiled brush repeats.
                double fall = _weatherClock * period * 2.6;
                // Rain shifts three tile widths per full turn and follows yaw only, not pitch.
                double x = -yaw / (2.0 * Math.PI) * period * 3.0;
                _rainBrush.Viewport = new Rect(x, fall % period, period, period);
            }
        }

        private static double Clamp(double v, double lo, double hi) => v < lo ? lo : (v > hi ? hi : v);
        /// <summary>
        /// Rebuilds everything derived from the scene model: old batches and dynamic contents are
        /// dropped, then each RenderBatch becomes a frozen model. A null scene gives an empty batch
        /// list and zero triangles. Ghosts and cut caps are rebuilt for the current modes before
        /// the groups, so a mode left on carries over to the new scene.
        /// </summary>
        public void SetScene(SceneModel scene)
        {
            var frame = Stopwatch.StartNew();
            _batches.Clear();
            _dynamicGroup.Children.Clear();
            TotalTriangles = 0;
            _hasGlass = false;
            _sceneModel = scene;

            if (scene != null)
                foreach (var rb in scene.Batches)
                {
                    // Batches with fewer than three indices produce no model and are left out of
                    // _batches, so they are never drawn, counted or culled.
                    var m = BuildModel(rb);
                    if (m == null) continue;

                    // Glass batches get the curtain-wall alpha. If Glass returns null the opaque
                    // model is kept, but the batch still counts as glass for grouping.
                    if (rb.Glass)
                    {
                        var glassCandidate = Glass(m, CurtainAlpha);
                        if (glassCandidate != null) { m = glassCandidate; }
                    }

                    // The bounding sphere and triangle count are copied from the RenderBatch, so
                    // RecomputeVisibility can test batches without touching their meshes.
                    _batches.Add(new Batch
                    {
                        Model = m,
                        Source = rb,
                        XRay = rb.XRay,
                        IsGlass = rb.Glass,
                        Cx = rb.CenterX,
                        Cy = rb.CenterY,
                        Cz = rb.CenterZ,
                        Radius = rb.Radius,
                        Triangles = rb.TriangleCount
                    });
                    if (_batches[_batches.Count - 1].IsGlass) _hasGlass = true;
                    TotalTriangles += _batches[_batches.Count - 1].Triangles;
                }

            // Ghosts need the new batches' models, so they are built after the loop.
            if (_xrayMask != 0) BuildGhosts();
            if (!double.IsNaN(_cutHeight)) BuildCuts();

            // The chunked groups come after ghosts and cuts, because Current and IsTranslucent
            // read them.
            BuildChunkedGroups();
            _staticMerged = null;
            _mergedDrawCalls = 0;
            // Example: a 350,000-triangle scene with X-ray and cut off gets a merged group and
            // culling off. A 450,000-triangle scene gets no merged group and culling on.
            if (scene != null && _xrayMask == 0 && double.IsNaN(_cutHeight) && TotalTriangles <= CullingTriangleThreshold)
            {
                _staticMerged = BuildMerged(scene.Batches);
                _mergedDrawCalls = _staticMerged.Children.Count;
            }
            // Applies the choice at once by assigning the visual contents. Here scene size alone
            // decides culling, overriding any earlier SetCulling call.
            SetCulling(TotalTriangles > CullingTriangleThreshold);

            frame.Stop();
            SceneBuildSeconds = frame.Elapsed.TotalSeconds;
            Log.Info("WpfSceneRenderer: " + _batches.Count + " lotti" + (_hasGlass ? " (con vetro di facciata)" : "") + ", " + TotalTriangles.ToString("N0") + " triangoli, culling " + (CullingEnabled ? "ON" : "OFF") + ", costruzione mesh " + SceneBuildSeconds.ToString("0.00") + " s");
        }

        /// <summary>
        /// Off: shows the static groups and marks every batch visible, so the counters report the
        /// whole scene. On: puts in the emptied dynamic groups, marks every batch invisible and
        /// sets the dirty flag. The next UpdateCamera pass then sees every in-frustum batch as
        /// changed and refills the groups; until then no scene batch is drawn.
        /// </summary>
        public void SetCulling(bool enabled)
        {
            CullingEnabled = enabled;
            if (!enabled)
            {
                _dynamicGroup.Children.Clear();
                _dynamicGlass.Children.Clear();
                // Merged is used only if it is both requested and available. Otherwise the chunked
                // group is shown, and it reflects X-ray and cut.
                bool merged = _useMerged && _staticMerged != null;
                _sceneVisual.Content = merged ? _staticMerged : _staticChunked;
                _glassVisual.Content = _staticGlass;
                // Con il merged si conta un gruppo per tinta, non un lotto.
                VisibleBatches = merged ? _mergedDrawCalls : _batches.Count;
                VisibleTriangles = TotalTriangles;
                CullMs = 0;
                for (int i = 0; i < _batches.Count; i++) _batches[i].Visible = true;
                return;
            }

            _sceneVisual.Content = _dynamicGroup;
            _glassVisual.Content = _dynamicGlass;
            for (int i = 0; i < _batches.Count; i++) _batches[i].Visible = false;
            _dynamicGroup.Children.Clear();
            _dynamicGlass.Children.Clear();
            _visibilityDirty = true;
        }

        /// <summary>Geometria unita in uso: solo mentre il culling è spento.</summary>
        public bool MergedMode => _useMerged && _staticMerged != null;
        /// <summary>
        /// True when a merged group exists, whether or not it is being shown.
        /// </summary>
        public bool MergedAvailable => _staticMerged != null;

        /// <summary>
        /// With culling on the flag is only stored; it is shown the next time SetCulling(false)
        /// runs.
        /// </summary>
        public void SetMerged(bool merged)
        {
            _useMerged = merged;
            if (!CullingEnabled) SetCulling(false);
        }

        /// <summary>Geometria unita per la scena: una mesh per tinta RGB, tutte in un
        /// Model3DGroup. I vetri restano fuori.</summary>
        private static Model3DGroup BuildMerged(List<RenderBatch> batches)
        {
            // Per chiave intera, non per colore a virgola mobile.
            var byColor = new Dictionary<int, List<RenderBatch>>();
            foreach (var b in batches)
            {
                // Skips nulls, batches without a triangle, and glass, which stays in _staticGlass.
                if (b == null || b.Indices == null || b.Indices.Length < 3 || b.Glass) continue;
                // Packs the byte colour into one int, so (200, 214, 228) becomes 0xC8D6E4 and
                // equal tints share a key exactly.
                int key = (b.R << 16) | (b.G << 8) | b.B;
                List<RenderBatch> list;
                if (!byColor.TryGetValue(key, out list)) { list = new List<RenderBatch>(); byColor[key] = list; }
                list.Add(b);
            }

            var group = new Model3DGroup();
            foreach (var kv in byColor)
            {
                int vertexCount = 0, indexCount = 0;
                // Totals are computed first, so each tint's arrays are allocated only once.
                foreach (var b in kv.Value) { vertexCount += b.Positions.Length / 3; indexCount += b.Indices.Length; }
                if (vertexCount == 0 || indexCount == 0) continue;

                var positions = new Point3D[vertexCount];
                var normals = new Vector3D[vertexCount];
                var indices = new int[indexCount];
                int o = 0, ki = 0;
                foreach (var b in kv.Value)
                {
                    // Indices are shifted by the number of vertices already copied. If the first
                    // batch has 4 vertices, the second batch's triangle 0, 1, 2 becomes 4, 5, 6.
                    int baseVertex = o;
                    int vc = b.Positions.Length / 3;
                    for (int v = 0; v < vc; v++)
                    {
                        int k = v * 3;
                        positions[o] = new Point3D(b.Positions[k], b.Positions[k + 1], b.Positions[k + 2]);
                        normals[o] = new Vector3D(b.Normals[k], b.Normals[k + 1], b.Normals[k + 2]);
                        o++;
                    }
                    for (int j = 0; j < b.Indices.Length; j++) indices[ki++] = baseVertex + b.Indices[j];
                }

                var geo = new MeshGeometry3D
                {
                    Positions = new Point3DCollection(positions),
                    Normals = new Vector3DCollection(normals),
                    TriangleIndices = new Int32Collection(indices)
                };
                geo.Freeze();

                // The key is unpacked back into red, green and blue bytes for the material of this
                // tint.
                var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)((kv.Key >> 16) & 0xFF), (byte)((kv.Key >> 8) & 0xFF), (byte)(kv.Key & 0xFF)));
                brush.Freeze();
                var mat = new DiffuseMaterial(brush);
                mat.Freeze();

                // BackMaterial is the same as the front material, so faces render from either
                // side, as in BuildModel.
                var m = new GeometryModel3D(geo, mat) { BackMaterial = mat };
                m.Freeze();
                group.Children.Add(m);
            }
            // Frozen as a whole, so the group cannot be edited. Modes that change batches discard
            // it, and it is rebuilt later with BuildMerged.
            group.Freeze();
            return group;
        }

        /// <summary>Canali X-Ray attivi (bit = categoria del lotto).</summary>
        public byte XRayMask => _xrayMask;

        /// <summary>Canali di categoria (1, 2, 4, 8, 16, 32) letti dai lotti dello
        /// SceneModel; 32 vela tutto. <c>0</c> disattiva.</summary>
        public void SetXRay(byte categoryMask)
        {
            // Masking with 63 keeps the six category bits, so a request of 65 becomes 1. An
            // unchanged mask returns without any work.
            byte m = (byte)(categoryMask & 63);
            if (m == _xrayMask) return;
            _xrayMask = m;
            // Ghosts are built before the groups that use them. When X-ray turns off, the cached
            // ghosts are kept, and Current simply stops choosing them.
            if (m != 0) BuildGhosts();
            BuildChunkedGroups();
            if (m != 0)
            {
                // Spento per il momento: si ricostruisce all'uscita da X-Ray.
                _staticMerged = null;
                _mergedDrawCalls = 0;
            }
            else if (_sceneModel != null && _staticMerged == null && double.IsNaN(_cutHeight)
                     && TotalTriangles <= CullingTriangleThreshold)
            {
                _staticMerged = BuildMerged(_sceneModel.Batches);
                _mergedDrawCalls = _staticMerged.Children.Count;
            }
            // Reapplies the current culling state so the visuals pick up the new groups. With
            // culling on, the dirty flag forces a fresh pass.
            SetCulling(CullingEnabled);
            _visibilityDirty = true;
            Log.Info("WpfSceneRenderer: X-Ray maschera " + m);
        }

        /// <summary>Mesh che un lotto mostra ora: con lo spaccato attivo, la calotta
        /// (<c>Cut</c>); con l'X-Ray, il fantasma.</summary>
        private GeometryModel3D Current(Batch b)
        {
            // Order of precedence: an active cut wins over X-ray, then a ghost when the mask
            // selects it, otherwise the solid. A null Cut, as for batches wholly above the cut,
            // leaves the batch out of both groups.
            if (!double.IsNaN(_cutHeight)) return b.Cut;
            // Example with mask 4: a batch whose XRay is 6 shows its ghost, while one with XRay 1
            // stays solid. With bit 32 set, every batch that has a ghost is veiled.
            if (((_xrayMask & 32) != 0 || (b.XRay & _xrayMask) != 0) && b.Ghost != null) return b.Ghost;
            return b.Model;
        }

        /// <summary>Quota dello spaccato in piedi; NaN quando è spento.</summary>
        public double CutHeight => _cutHeight;

        /// <param name="feet">Bordo superiore voluto, NaN o infinito per spegnere.</param>
        public void SetCutHeight(double feet)
        {
            // NaN or either infinity turns the cut off.
            bool off = double.IsNaN(feet) || double.IsInfinity(feet);
            bool was = !double.IsNaN(_cutHeight);
            if (!off && was)
            {
                // Stesso passo: niente ricostruzione.
                double delta = feet - _cutHeight;
                // Hysteresis with CutStep 0.5 m and CutSlack 0.12 m: with the cut at 1.0 m,
                // requests above 0.88 m and below 1.62 m are ignored, so small jitter in height
                // never rebuilds meshes.
                if (delta > -CutSlack && delta < CutStep + CutSlack) return;
            }

            // Snapped down to the step grid: a request of 1.7 m gives 1.5 m, and 0.8 m gives 0.5
            // m.
            double cut = off ? double.NaN : Math.Floor(feet / CutStep) * CutStep;
            bool on = !off;
            // Off to off, or on to the same snapped height, changes nothing.
            if (was == on && (!on || Math.Abs(cut - _cutHeight) < 1e-9)) return;
            _cutHeight = cut;

            // Caps must exist before ApplyDoorCut and BuildChunkedGroups read the new height.
            // Turning the cut off keeps the cached caps, and Current stops using them.
            if (on) BuildCuts();                       // calotte alla nuova altezza
            ApplyDoorCut();
            BuildChunkedGroups();

            // A cut makes the merged group invalid, because it has no caps. Turning the cut off
            // rebuilds the merged group only if X-ray is also off and the scene is within the
            // culling threshold.
            if (on)
            {
                _staticMerged = null;
                _mergedDrawCalls = 0;
            }
            else if (_sceneModel != null && _staticMerged == null && _xrayMask == 0
                     && TotalTriangles <= CullingTriangleThreshold)
            {
                _staticMerged = BuildMerged(_sceneModel.Batches);
                _mergedDrawCalls = _staticMerged.Children.Count;
            }
            SetCulling(CullingEnabled);
            _visibilityDirty = true;
            Log.Info("WpfSceneRenderer: spaccato " + (on ? "a " + AvatarUnits.ToMeters(_cutHeight).ToString("0.00") + " m" : "spento"));
        }

        /// <summary>Una calotta per lotto alla quota corrente. I lotti interamente sopra
        /// spariscono, quelli interamente sotto riusano <c>Model</c>.</summary>
        private void BuildCuts()
        {
            // Batches already built for this exact height are skipped, so only the ones whose
            // CutAt differs are counted as rebuilt.
            var frame = Stopwatch.StartNew();
            int rebuilt = 0;
            for (int i = 0; i < _batches.Count; i++)
            {
                var b = _batches[i];
                if (b.Source == null) continue;
                if (b.CutAt == _cutHeight) continue;
                b.CutAt = _cutHeight;

                // Example with the cut at 1.5 m: a batch spanning 2 to 3 m is hidden, one spanning
                // 0 to 1.2 m reuses its solid, and one spanning 1 to 2 m gets a new cap.
                if (b.Source.MinZ >= _cutHeight) { b.Cut = null; continue; }   // sopra: niente
                if (b.Source.MaxZ <= _cutHeight) { b.Cut = b.Model; continue; } // sotto: condiviso

                // A null result, when every triangle lies at or above the cut, hides the batch
                // just like the wholly-above case.
                b.Cut = BuildCut(b.Source, _cutHeight);
                // Una calotta di vetro resta vetro.
                if (b.IsGlass && b.Cut != null)
                {
                    var gc = Glass(b.Cut, CurtainAlpha);
                    if (gc != null) b.Cut = gc;
                }
                rebuilt++;
            }
            frame.Stop();
            Log.Info("WpfSceneRenderer: spaccato ricostruito su " + rebuilt + " lotti in " + frame.Elapsed.TotalMilliseconds.ToString("0") + " ms");
        }

        /// <summary>Solido spaccato alla quota: i vertici sopra la quota vengono portati
        /// in quota, le normali restano quelle originali.</summary>
        private static GeometryModel3D BuildCut(RenderBatch rb, double cut)
        {
            if (rb == null || rb.Indices == null || rb.Indices.Length < 3) return null;
            int vertexCount = rb.Positions.Length / 3;
            var positions = new Point3D[vertexCount];
            var normals = new Vector3D[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                int k = i * 3;
                double z = rb.Positions[k + 2];
                // Every vertex is copied, including vertices used only by dropped triangles.
                // Vertices above the cut are pulled down to it, while x and y stay the same.
                positions[i] = new Point3D(rb.Positions[k], rb.Positions[k + 1], z > cut ? cut : z);
                normals[i] = new Vector3D(rb.Normals[k], rb.Normals[k + 1], rb.Normals[k + 2]);
            }

            // Si scartano i triangoli interamente sopra la quota; quelli attraversati
            // restano e vengono schiacciati per vertice.
            var kept = new List<int>(rb.Indices.Length);
            for (int i = 0; i < rb.Indices.Length; i += 3)
            {
                int ta = rb.Indices[i], tb = rb.Indices[i + 1], tc = rb.Indices[i + 2];
                double az = rb.Positions[ta * 3 + 2], bz = rb.Positions[tb * 3 + 2], cz = rb.Positions[tc * 3 + 2];
                // A vertex exactly at the cut counts as above, so a triangle lying in the cut
                // plane is dropped. Example with the cut at 4: z values 2, 5, 8 are kept and
                // become 2, 4, 4, while z values 4, 5, 6 are dropped.
                if (az >= cut && bz >= cut && cz >= cut) continue;
                kept.Add(ta); kept.Add(tb); kept.Add(tc);
            }
            // Nothing is left to draw if no triangle survives.
            if (kept.Count < 3) return null;

            var cutGeo = new MeshGeometry3D
            {
                Positions = new Point3DCollection(positions),
                Normals = new Vector3DCollection(normals),
                TriangleIndices = new Int32Collection(kept)
            };
            cutGeo.Freeze();

            var brush = new SolidColorBrush(WpfColor.FromRgb(rb.R, rb.G, rb.B));
            brush.Freeze();
            var mat = new DiffuseMaterial(brush);
            mat.Freeze();

            // BackMaterial uguale al fronte: la calotta resta visibile anche dall'interno.
            var cutModel = new GeometryModel3D(cutGeo, mat) { BackMaterial = mat };
            cutModel.Freeze();
            return cutModel;
        }

        /// <summary>Fantasmi X-Ray: stesso gusco, materiale velato. Con la categoria 32
        /// ogni lotto ha il fantasma, con <see cref="SeeThroughAlpha"/>; altrimenti solo
        /// i lotti con categoria, con <see cref="GlassAlpha"/>.</summary>
        private void BuildGhosts()
        {
            // Ghost alpha depends on the mode: 20 when everything is veiled, 41 otherwise.
            bool all = (_xrayMask & 32) != 0;
            byte alpha = all ? SeeThroughAlpha : GlassAlpha;
            for (int i = 0; i < _batches.Count; i++)
            {
                var b = _batches[i];
                if (b.Model == null) continue;
                // Without bit 32, ghosts are made for every batch with any category, not only the
                // selected ones, so switching between categories needs no rebuild.
                if (!all && b.XRay == 0) continue;
                // A ghost is rebuilt only when it is missing or was made with the other alpha, for
                // example after bit 32 is toggled.
                if (b.Ghost == null || b.GhostAlpha != alpha)
                {
                    // If Glass returns null, Ghost stays null and Current falls back to the solid.
                    b.Ghost = Glass(b.Model, alpha);
                    b.GhostAlpha = alpha;
                }
            }
        }

        /// <summary>Il lotto va nel gruppo trasparente: vetro, o fantasma X-Ray senza
        /// spaccato.</summary>
        private bool IsTranslucent(Batch b)
        {
            // Glass is always translucent, even under a cut. Under a cut every other batch is
            // opaque, because its cap replaces the ghost.
            if (b.IsGlass) return true;
            if (!double.IsNaN(_cutHeight)) return false;
            // Mirrors the ghost test in Current, so a non-glass batch lands in the translucent
            // group exactly when it shows a ghost.
            return ((_xrayMask & 32) != 0 || (b.XRay & _xrayMask) != 0) && b.Ghost != null;
        }

        /// <summary>Tutti i lotti nel gruppo opaco o in quello trasparente.</summary>
        private Model3DGroup BuildChunkedGroup(bool translucent)
        {
            // The translucency test puts each batch into exactly one of the two groups. Batches
            // whose Current is null are left out.
            var group = new Model3DGroup();
            for (int i = 0; i < _batches.Count; i++)
            {
                if (IsTranslucent(_batches[i]) != translucent) continue;
                var m = Current(_batches[i]);
                if (m != null) group.Children.Add(m);
            }
            group.Freeze();
            return group;
        }

        private void BuildChunkedGroups()
        {
            _staticChunked = BuildChunkedGroup(false);
            _staticGlass = BuildChunkedGroup(true);
        }

        /// <summary>
        /// Returns a veiled copy that shares the solid's geometry. It takes the solid's colour when
        /// the material is a DiffuseMaterial with a SolidColorBrush, and a fixed pale colour
        /// otherwise. Using the same material on both faces keeps the veil visible from inside.
        /// </summary>
        private static GeometryModel3D Glass(GeometryModel3D solid, byte alpha)
        {
            try
            {
                var diffuse = solid.Material as DiffuseMaterial;
                var c = System.Windows.Media.Color.FromRgb(200, 214, 228);
                var solidBrush = diffuse == null ? null : diffuse.Brush as SolidColorBrush;
                if (solidBrush != null) c = solidBrush.Color;
                var brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(alpha, c.R, c.G, c.B));
                brush.Freeze();
                var mat = new DiffuseMaterial(brush);
                mat.Freeze();
                var m = new GeometryModel3D(solid.Geometry, mat)
                {
                    BackMaterial = mat
                };
                m.Freeze();
                return m;
            }
            catch (Exception ex)
            {
                // The failure is logged and null is returned; callers then keep the solid model.
                Log.Warn("X-Ray: materiale vetro non creato (" + ex.Message + ")");
                return null;
            }
        }

        /// <summary>MeshGeometry3D + DiffuseMaterial dalle stesse snapshot della scena nativa.</summary>
        private static GeometryModel3D BuildModel(RenderBatch rb)
        {
            // Positions and normals are flat arrays of three doubles per vertex. Indices are used
            // as given.
            if (rb == null || rb.Indices == null || rb.Indices.Length < 3) return null;

            int vertexCount = rb.Positions.Length / 3;
            var positions = new Point3D[vertexCount];
            var normals = new Vector3D[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                int k = i * 3;
                positions[i] = new Point3D(rb.Positions[k], rb.Positions[k + 1], rb.Positions[k + 2]);
                normals[i] = new Vector3D(rb.Normals[k], rb.Normals[k + 1], rb.Normals[k + 2]);
            }

            var geo = new MeshGeometry3D
            {
                Positions = new Point3DCollection(positions),
                Normals = new Vector3DCollection(normals),
                TriangleIndices = new Int32Collection(rb.Indices)
            };
            geo.Freeze();

            var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(rb.R, rb.G, rb.B));
            brush.Freeze();
            var mat = new DiffuseMaterial(brush);
            mat.Freeze();

            var model = new GeometryModel3D(geo, mat)
            {
                // Entrambi i lati visibili, qualunque sia l'avvolgimento dei triangoli.
                BackMaterial = mat
            };
            model.Freeze();
            return model;
        }

        /// <summary>Anteprima del personaggio che ruota su sé stesso (un giro in 14 s),
        /// inquadrato in base alle dimensioni misurate.</summary>
        /// <param name="heightMetres">Statura in metri, usata se la mesh non ha dimensioni misurabili.</param>
        public static Viewport3D BuildPreview(IAvatarPoseSource pose, double heightMetres)
        {
            // The preview has its own viewport, neutral lights and binder, and uses no renderer
            // instance, so the method is static.
            var viewport = new Viewport3D
            {
                ClipToBounds = true,
                IsHitTestVisible = false
            };
            viewport.Children.Add(new ModelVisual3D { Content = BuildLights(SkySettings.Off()) });

            var binder = new AvatarMeshBinder(pose);
            // One pose update fills the meshes. The eye point, 3 m in front and 1.5 m up in local
            // space, only orders the alpha-textured triangles.
            binder.UpdateLocalPose(new Point3D(0, -AvatarUnits.M(3.0), AvatarUnits.M(1.5)));

            // Inquadramento reale: centro delle dimensioni misurate della mesh.
            var bounds = binder.Model.Bounds;
            // Bounds count as measured only if the mesh is more than 0.01 tall. Otherwise framing
            // falls back to the given stature.
            bool measured = !bounds.IsEmpty && bounds.SizeZ > 0.01;
            double offsetX = measured ? bounds.X + bounds.SizeX * 0.5 : 0.0;
            double offsetY = measured ? bounds.Y + bounds.SizeY * 0.5 : 0.0;

            var angle = new AxisAngleRotation3D(new Vector3D(0, 0, 1), 0);
            var local = new Transform3DGroup();
            // Transform order matters: the mesh is first moved so its horizontal centre lies on
            // the Z axis and only then spun, so it turns in place instead of orbiting.
            local.Children.Add(new TranslateTransform3D(-offsetX, -offsetY, 0));
            local.Children.Add(new RotateTransform3D(angle));
            viewport.Children.Add(new ModelVisual3D { Content = binder.Model, Transform = local });

            // Metres to feet: a stature of 1.8 m gives about 5.91 ft, a fallback centre of 2.95 ft
            // and a fallback radius of 1.30 ft.
            double heightFeet = heightMetres * 3.28083989501312;
            double centreZ = measured
                ? bounds.Z + bounds.SizeZ * 0.5
                : heightFeet * 0.5;
            double halfHeight = measured ? bounds.SizeZ * 0.5 : heightFeet * 0.5;
            double radius = heightFeet * 0.22;
            if (measured)
            {
                double halfX = bounds.SizeX * 0.5;
                double halfY = bounds.SizeY * 0.5;
                // Horizontal half-diagonal of the bounds, the widest extent the turning mesh can
                // show.
                radius = Math.Sqrt(halfX * halfX + halfY * halfY);
            }

            // Keeps a nearly flat footprint from collapsing the fit distance.
            if (radius < 0.05) radius = heightFeet * 0.22;

            // Initial position at twice the stature along +Y, looking back at the mesh. Every size
            // change replaces it with the result of FitDistance.
            var camera = new PerspectiveCamera
            {
                Position = new Point3D(0, heightFeet * 2.0, centreZ),
                LookDirection = new Vector3D(0, -1, 0),
                UpDirection = new Vector3D(0, 0, 1),
                FieldOfView = 34,
                NearPlaneDistance = 0.05,
                FarPlaneDistance = 400
            };
            viewport.Camera = camera;

            // La distanza dipende dal rapporto larghezza/altezza del rettangolo.
            viewport.SizeChanged += (sender, e) =>
            {
                // Skipped until the viewport is at least 4 pixels in each direction.
                var source = sender as Viewport3D;
                var perspective = source == null ? null : source.Camera as PerspectiveCamera;
                if (perspective == null || source.ActualWidth < 4 || source.ActualHeight < 4) return;
                perspective.Position = new Point3D(0, FitDistance(perspective.FieldOfView,
                    source.ActualWidth, source.ActualHeight, radius, halfHeight), centreZ);
            };

            var spin = new DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = TimeSpan.FromSeconds(14),
                RepeatBehavior = RepeatBehavior.Forever
            };
            // A full turn every 14 seconds, repeated forever, animated on the rotation inside the
            // preview's transform group.
            angle.BeginAnimation(AxisAngleRotation3D.AngleProperty, spin);
            return viewport;
        }

        /// <summary>
        /// Distance at which a box of half-width radius and half-height halfHeight fits with a 10
        /// percent margin, given WPF's horizontal field. Example: 34 degrees (tan 17° ≈ 0.306), 300
        /// by 400 pixels, radius 1 and halfHeight 3. The horizontal fit needs 3.60, the vertical
        /// tangent of 0.408 needs 8.10, and the minimum is 2.7, so the result is 8.10. The tiny
        /// floors avoid division by zero.
        /// </summary>
        private static double FitDistance(double horizontalFovDegrees, double width,
            double height, double radius, double halfHeight)
        {
            double half = Math.Tan(horizontalFovDegrees * Math.PI / 180.0 * 0.5);
            double vertical = half * (height / Math.Max(width, 0.000001));
            double horizontal = (radius / Math.Max(half, 0.000001)) * 1.10;
            double verticalDistance = (halfHeight / Math.Max(vertical, 0.000001)) * 1.10;
            double needed = Math.Max(horizontal, verticalDistance);
            // Never closer than 2.2 radii plus half a unit.
            double minimum = radius * 2.2 + 0.5;
            return needed < minimum ? minimum : needed;
        }

        /// <summary>Luci della scena a partire dal cielo. Senza cielo le tre luci fisse.</summary>
        private static Model3DGroup BuildLights(SkySettings sky)
        {
            if (sky == null) sky = SkySettings.Off();
            var group = new Model3DGroup();
            // Without a sky: a fixed grey ambient light plus a key light and a dimmer fill light.
            if (!sky.Enabled)
            {
                group.Children.Add(new AmbientLight(System.Windows.Media.Color.FromRgb(98, 98, 102)));
                group.Children.Add(new DirectionalLight(System.Windows.Media.Color.FromRgb(168, 166, 160), new Vector3D(-0.35, -0.55, -0.75)));
                group.Children.Add(new DirectionalLight(System.Windows.Media.Color.FromRgb(74, 78, 86), new Vector3D(0.6, 0.40, -0.25)));
                group.Freeze();
                return group;
            }

            // Sole: la luce va dal sole verso la scena.
            Vector3D sun = new Vector3D(sky.SunX, sky.SunY, sky.SunZ);
            // Sun intensity scales with LightPower: a power of 3.1 gives 0.66 + 0.10 = 0.76 of the
            // light colour, and a power of zero still leaves 0.10.
            double s = sky.LightPower * 0.66 / 3.1 + 0.10;
            // DirectionalLight's direction is the way the light travels, hence the negated sun
            // vector.
            group.Children.Add(new DirectionalLight(
                Tone(sky.LightR * s, sky.LightG * s, sky.LightB * s),
                new Vector3D(-sun.X, -sun.Y, -sun.Z)));

            // Ambiente del cielo.
            double aS = sky.AmbientPower * 0.62 + 0.14;
            // Ambient scale is AmbientPower × 0.62 + 0.14, so a power of 1 gives 0.76.
            group.Children.Add(new AmbientLight(
                Tone(sky.AmbientR * aS, sky.AmbientG * aS, sky.AmbientB * aS)));

            // Rimbalzo dell'orizzonte.
            double gS = 0.18 + sky.AmbientPower * 0.14;
            // The horizon bounce uses the horizon colour at 0.18 + 0.14 × AmbientPower, which is
            // 0.32 at power 1. It takes the sun's horizontal components with a fixed slight
            // downward tilt.
            group.Children.Add(new DirectionalLight(
                Tone(sky.HorizonR * gS, sky.HorizonG * gS, sky.HorizonB * gS),
                new Vector3D(sun.X, sun.Y, -0.25)));

            // Night adds a warm ambient light only when AvatarSettings.ProjectLightsEnabled is set
            // and Night exceeds 0.05. At Night 1 the colour is about (66, 54, 41).
            if (AvatarSettings.ProjectLightsEnabled && sky.Night > 0.05)
            {
                double ni = 0.26 * sky.Night;
                group.Children.Add(new AmbientLight(Tone(1.0 * ni, 0.82 * ni, 0.62 * ni)));
            }

            group.Freeze();
            return group;
        }

        private static WpfColor Tone(double r, double g, double b)
            => WpfColor.FromRgb(Byte8(r), Byte8(g), Byte8(b));

        /// <summary>
        /// Unlike SrgbByte there is no gamma step: values are scaled by 255, rounded and clamped,
        /// so 1.2 gives 255 and −0.1 gives 0.
        /// </summary>
        private static byte Byte8(double v)
        {
            int i = (int)Math.Round(v * 255.0);
            return (byte)(i < 0 ? 0 : i > 255 ? 255 : i);
        }

        /// <summary>Ogni porta è un ModelVisual3D a sé, legato a una RotateTransform3D
        /// che ruota attorno ai cardini.</summary>
        public int DoorCount => _doorAngles.Length;
        public int DoorTriangles => _doorTriangles;

        public void SetDoors(List<RenderBatch> doorBatches, List<DoorInfo> doors)
        {
            // Old door visuals are removed first, so a repeated call replaces the set instead of
            // adding to it.
            if (_doorVisuals != null)
                foreach (var old in _doorVisuals)
                    if (old != null) Viewport.Children.Remove(old);
            // Arrays are sized by the number of door batches and indexed by each door's
            // BatchIndex, which is the index SetDoorAngle takes.
            int n = doorBatches == null ? 0 : doorBatches.Count;
            _doorAngles = new AxisAngleRotation3D[n];
            _doorVisuals = new ModelVisual3D[n];
            _doorSources = new RenderBatch[n];
            _doorModels = new GeometryModel3D[n];
            // Setting NaN here works together with the NaN.Equals(NaN) test in ApplyDoorCut. With
            // no cut active, the call below returns at once and leaves the full models assigned in
            // the loop; with a cut on, the new doors get caps immediately.
            _doorCutAt = Double.NaN;
            _doorTriangles = 0;
            // Null inputs leave arrays that are sized but hold only null slots.
            if (doorBatches == null || doors == null) return;

            foreach (var d in doors)
            {
                // Doors that point outside the batch list, or at a batch without triangles, are
                // skipped, and their slots stay null.
                if (d.BatchIndex < 0 || d.BatchIndex >= doorBatches.Count) continue;
                var m = BuildModel(doorBatches[d.BatchIndex]);
                if (m == null) continue;

                var angle = new AxisAngleRotation3D(new Vector3D(0, 0, 1), 0);
                // Rotation about a vertical axis through the hinge. The z of the centre does not
                // matter for a Z axis.
                var rot = new RotateTransform3D(angle, new Point3D(d.HingeX, d.HingeY, 0));

                var visual = new ModelVisual3D { Content = m, Transform = rot };
                // Appended after the glass visual, so door visuals are drawn after the translucent
                // scene.
                Viewport.Children.Add(visual);

                _doorAngles[d.BatchIndex] = angle;
                _doorVisuals[d.BatchIndex] = visual;
                _doorSources[d.BatchIndex] = doorBatches[d.BatchIndex];
                _doorModels[d.BatchIndex] = m;
                _doorTriangles += doorBatches[d.BatchIndex].TriangleCount;
            }

            ApplyDoorCut();
            Log.Info("WpfSceneRenderer: " + doors.Count + " porte, " + _doorTriangles.ToString("N0") + " triangoli");
        }

        private void ApplyDoorCut()
        {
            if (_doorVisuals == null) return;
            // Solo al cambio di quota.
            if (_doorCutAt.Equals(_cutHeight)) return;
            _doorCutAt = _cutHeight;
            bool off = double.IsNaN(_cutHeight);
            for (int i = 0; i < _doorVisuals.Length; i++)
            {
                var v = _doorVisuals[i];
                if (v == null) continue;
                // With the cut off, each door gets back its full model.
                if (off) { v.Content = _doorModels[i]; continue; }
                var rb = _doorSources[i];
                if (rb == null) { v.Content = null; continue; }
                // Same rules as BuildCuts: a door above the cut is hidden and one below keeps its
                // full model. A straddling door gets a fresh cap each time the height changes,
                // since door caps are not cached.
                if (rb.MinZ >= _cutHeight) { v.Content = null; continue; }
                if (rb.MaxZ <= _cutHeight) { v.Content = _doorModels[i]; continue; }
                v.Content = BuildCut(rb, _cutHeight);
            }
        }

        /// <summary>Angolo dell'anta in radianti: aggiorna la <see cref="AxisAngleRotation3D"/>
        /// di quel lotto, che WPF rivaluta da sola.</summary>
        public void SetDoorAngle(int batchIndex, double radians)
        {
            // Out-of-range indices and the slots of skipped doors are ignored.
            if (batchIndex < 0 || batchIndex >= _doorAngles.Length) return;
            var a = _doorAngles[batchIndex];
            // Radians to degrees, so π/2 gives 90. Changing the live AxisAngleRotation3D moves the
            // door without rebuilding any mesh.
            if (a != null) a.Angle = radians * 180.0 / Math.PI;
        }

        public void UpdateFieldOfView(double width, double height)
        {
            // Zero or negative sizes, as before layout, leave the field unchanged.
            if (width <= 0 || height <= 0) return;

            // Il campo verticale è fisso; l'orizzontale di WPF ne deriva dal rapporto.
            double vertical = _verticalFov * Math.PI / 180.0;
            // Example: 55 degrees vertical on 1920 by 1080 gives 2·atan(tan 27.5° × 1.778) ≈ 85.6
            // degrees horizontal. The result is clamped to 20..120.
            double horizontal = 2.0 * Math.Atan(Math.Tan(vertical * 0.5) * (width / height)) * 180.0 / Math.PI;
            Camera.FieldOfView = horizontal < 20.0 ? 20.0 : (horizontal > 120.0 ? 120.0 : horizontal);
            // A wider or narrower frustum changes what is visible, so the next camera update culls
            // again.
            _visibilityDirty = true;
        }

        public void UpdateCamera(XYZ eye, XYZ forward, double dt)
        {
            // Camera and weather layers are updated on every call; only culling is throttled
            // below.
            Camera.Position = new Point3D(eye.X, eye.Y, eye.Z);
            Camera.LookDirection = new Vector3D(forward.X, forward.Y, forward.Z);
            // With the default 60 m view distance the far plane is 196.85 × 1.35 + 40 ≈ 305.7 ft,
            // beyond the distance RecomputeVisibility culls at.
            Camera.FarPlaneDistance = ViewDistanceFeet * 1.35 + 40.0;
            UpdateWeather(forward, dt);
            if (!CullingEnabled) return;

            _visibilityAccumulator += dt;
            // Within 1/12 s of the last pass, only the dirty flag forces a new one.
            if (_visibilityAccumulator < MinVisibilityInterval && !_visibilityDirty) return;

            bool movedEnough = eye.DistanceTo(_lastCullEye) > CameraMoveThreshold;
            bool turnedEnough = forward.DotProduct(_lastCullForward) < CameraTurnThreshold;
            // After the interval a pass still needs motion: more than 3 ft away from the last
            // culled eye, or a turn of about 1.8 degrees. Both are measured against the last
            // culled pose, not the last frame, so slow drift builds up until it crosses a
            // threshold.
            if (!_visibilityDirty && !movedEnough && !turnedEnough) return;

            _visibilityAccumulator = 0;
            _visibilityDirty = false;
            _lastCullEye = eye;
            _lastCullForward = forward;
            RecomputeVisibility(eye, forward);
        }

        private void RecomputeVisibility(XYZ eye, XYZ forward)
        {
            // Projects each batch's bounding sphere into the camera basis and tests it against a
            // widened frustum. The counters are updated on every call, but the dynamic groups are
            // rebuilt only when some batch's visibility flipped.
            long cullStart = Stopwatch.GetTimestamp();
            // Z in alto; con lo sguardo verticale si usa X come destra.
            XYZ worldUp = XYZ.BasisZ;
            // Right is forward × Z. Looking straight up or down makes it vanish, and +X is used
            // instead.
            XYZ right = forward.CrossProduct(worldUp);
            if (right.GetLength() < 0.000001) right = new XYZ(1, 0, 0);
            else right = right.Normalize();
            // Up completes the orthonormal basis used to project the batch centres.
            XYZ up = right.CrossProduct(forward).Normalize();

            // FieldOfView di WPF è orizzontale; il verticale ne deriva dal rapporto.
            double tanX = Math.Tan(Camera.FieldOfView * Math.PI / 180.0 * 0.5) * 1.15;
            double tanY = tanX;
            try
            {
                const double fallbackAspect = 1.7;
                double aspect = Viewport.ActualWidth > 0 && Viewport.ActualHeight > 0
                    ? Viewport.ActualWidth / Viewport.ActualHeight
                    : fallbackAspect;
                // Vertical tangent from the aspect, with 1.7 assumed before layout. For example, a
                // horizontal tangent of 1.065 on 16:9 gives 0.599.
                tanY = tanX / aspect;
            }
            catch { }

            // Culling uses ViewDistanceFeet, not the camera's far plane.
            double far = ViewDistanceFeet;
            bool changed = false;
            int visible = 0;
            int triangles = 0;
            for (int i = 0; i < _batches.Count; i++)
            {
                var b = _batches[i];
                double dx = b.Cx - eye.X, dy = b.Cy - eye.Y, dz = b.Cz - eye.Z;
                double z = dx * forward.X + dy * forward.Y + dz * forward.Z;
                double radius = b.Radius;
                bool inFrustum = true;

                // Depth test on the bounding sphere: a batch is dropped if it lies wholly behind
                // the eye or wholly beyond the view distance.
                if (z + radius < 0 || z - radius > far)
                    inFrustum = false;
                else
                {
                    double x = dx * right.X + dy * right.Y + dz * right.Z;
                    double upOff = dx * up.X + dy * up.Y + dz * up.Z;
                    // Lateral test against the frustum width at the sphere's far depth z + r,
                    // which leans towards keeping batches. Example: a centre 10 ft ahead and 5 ft
                    // right with radius 1 and tanX 1.065 gives 5 − 1 = 4 ≤ 11 × 1.065 ≈ 11.7, so
                    // the batch is visible.
                    double depth = z + radius;
                    inFrustum = Math.Abs(x) - radius <= depth * tanX
                             && Math.Abs(upOff) - radius <= depth * tanY;
                }

                // Only a change in some batch's state triggers rebuilding the groups.
                if (inFrustum != b.Visible)
                {
                    b.Visible = inFrustum;
                    changed = true;
                }
                if (inFrustum)
                {
                    visible++;
                    triangles += b.Triangles;
                }
            }
            VisibleBatches = visible;
            VisibleTriangles = triangles;

            if (changed)
            {
                _dynamicGroup.Children.Clear();
                _dynamicGlass.Children.Clear();
                // Refilled in batch order with each batch's current mesh, split by the same
                // translucency test as the static groups. Null meshes, such as batches above the
                // cut, add nothing.
                for (int i = 0; i < _batches.Count; i++)
                    if (_batches[i].Visible) { var cm = Current(_batches[i]); if (cm != null) { if (IsTranslucent(_batches[i])) _dynamicGlass.Children.Add(cm); else _dynamicGroup.Children.Add(cm); } }
            }
            // Elapsed Stopwatch ticks converted to milliseconds.
            CullMs = (Stopwatch.GetTimestamp() - cullStart) * 1000.0 / Stopwatch.Frequency;
        }

        /// <summary>Mesh WPF del personaggio, legata a rotazione e traslazione.</summary>
        public void SetAvatar(IAvatarPoseSource pose)
        {
            // Removes any previous avatar and its shadow, so repeated calls swap them instead of
            // stacking them.
            if (_avatarVisual != null) Viewport.Children.Remove(_avatarVisual);
            if (_shadow != null) Viewport.Children.Remove(_shadow.Visual);
            _avatarBinder = new AvatarMeshBinder(pose);
            _avatarPose = pose;
            _avatarAxisAngle = new AxisAngleRotation3D(new Vector3D(0, 0, 1), 0);
            _avatarRotate = new RotateTransform3D(_avatarAxisAngle);
            _avatarTranslate = new TranslateTransform3D(0, 0, 0);
            // Rotation first, translation second: Transform3DGroup applies its children in order.
            var placement = new Transform3DGroup();
            placement.Children.Add(_avatarRotate);
            placement.Children.Add(_avatarTranslate);
            _avatarVisual = new ModelVisual3D
            {
                Content = _avatarBinder.Model,
                Transform = placement
            };
            // Il personaggio va prima di _glassVisual, così i trasparenti restano gli ultimi.
            {
                // Inserting at the glass visual's index puts the avatar just before it, so glass
                // and ghosts still blend over the avatar.
                int gi = _glassVisual != null ? Viewport.Children.IndexOf(_glassVisual) : -1;
                if (gi >= 0) Viewport.Children.Insert(gi, _avatarVisual);
                else Viewport.Children.Add(_avatarVisual);
            }

            _shadow = new ContactShadow();
            // The shadow visual is appended at the end, after the glass.
            Viewport.Children.Add(_shadow.Visual);
        }

        /// <summary>Fantasma del personaggio: materiali velati tenuti di scorta.</summary>
        public void SetAvatarGhost(bool ghost)
        {
            // Stored so that UpdateAvatar drops the shadow while ghosted. The binder only swaps
            // the materials of textured parts; flat-colour parts have no spare materials.
            _avatarGhost = ghost;
            if (_avatarBinder != null) _avatarBinder.SetGhost(ghost);
        }

        public bool AvatarGhost => _avatarGhost;

        public bool AvatarHidden => _avatarHidden;
        public void SetAvatarHidden(bool hidden)
        {
            if (_avatarHidden == hidden) return;
            _avatarHidden = hidden;
            ApplyAvatarVisibility();
        }

        /// <summary>
        /// A second hiding flag, independent of the one SetAvatarHidden sets. ApplyAvatarVisibility
        /// combines the two.
        /// </summary>
        public void SetAvatarAutoHidden(bool hidden)
        {
            if (_avatarAutoHidden == hidden) return;
            _avatarAutoHidden = hidden;
            ApplyAvatarVisibility();
        }

        private void ApplyAvatarVisibility()
        {
            // Hiding removes the content rather than the visual, so transforms and pose keep
            // updating while the avatar is hidden.
            bool hidden = _avatarHidden || _avatarAutoHidden;
            if (_avatarVisual != null && _avatarBinder != null)
                _avatarVisual.Content = hidden ? null : _avatarBinder.Model;
        }

        public void UpdateAvatar(XYZ position, double heading, double dt)
        {
            // Without a separate ground height, the shadow is placed at the avatar's own Z.
            UpdateAvatar(position, heading, dt, position.Z);
        }

        public void UpdateAvatar(XYZ position, double heading, double dt, double groundZ)
        {
            // Does nothing until SetAvatar has run.
            if (_avatarBinder == null) return;

            _poseAccumulator += dt;
            if (_poseAccumulator >= PoseInterval)
            {
                _poseAccumulator = 0;

                // Occhio della camera nello spazio locale del personaggio, per ordinare
                // i triangoli trasparenti.
                var cam = Camera.Position;
                // Local eye: the camera offset rotated by +heading, the inverse of the avatar's
                // −heading rotation, so it is expressed in the mesh's own frame. Z is only offset.
                double dx = cam.X - position.X;
                double dy = cam.Y - position.Y;
                double cos = Math.Cos(heading);
                double sin = Math.Sin(heading);
                var localEye = new Point3D(
                    dx * cos - dy * sin,
                    dx * sin + dy * cos,
                    cam.Z - position.Z);
                _avatarBinder.UpdateLocalPose(localEye);
            }

            // The heading in radians is negated and converted to degrees for the Z rotation, so a
            // heading of π/2 gives −90.
            _avatarAxisAngle.Angle = -heading * 180.0 / Math.PI;
            _avatarTranslate.OffsetX = position.X;
            _avatarTranslate.OffsetY = position.Y;
            _avatarTranslate.OffsetZ = position.Z;

            // No shadow lobes are passed while the avatar is ghosted, hidden by either flag, or
            // has no pose source.
            if (_shadow != null) _shadow.Update(position.X, position.Y, groundZ, heading, _avatarGhost || _avatarHidden || _avatarAutoHidden || _avatarPose == null ? null : _avatarPose.ShadowLobes);
        }

        /// <summary>Evidenziazione dell'elemento cliccato.</summary>
        public void SetHighlight(SceneModel scene, long elementId, long linkId)
        {
            // Replaces any previous highlight. A null result clears it.
            _highlightVisual.Content = BuildHighlight(scene, elementId, linkId, MaxHighlightTriangles);
        }

        /// <summary>Torna a nessuna evidenziazione.</summary>
        public void ClearHighlight()
        {
            _highlightVisual.Content = null;
        }

        /// <summary>
        /// Cap on highlighted triangles. A larger element shows only its first matching triangles,
        /// in collision order.
        /// </summary>
        private const int MaxHighlightTriangles = 60000;

        private static Model3D BuildHighlight(SceneModel scene, long elementId, long linkId, int maxTriangles = MaxHighlightTriangles)
        {
            // Needs collision data and a non-zero element id. Both the element id and the link id
            // must match, so the same element id from different links stays separate.
            if (scene == null || scene.Collision == null || scene.Collision.IsEmpty || elementId == 0) return null;
            var c = scene.Collision;
            var tris = new List<int>();
            for (int i = 0; i < c.Count; i++)
            {
                if (c.ElementIds[i] != elementId || c.LinkIds[i] != linkId) continue;
                tris.Add(i);
                if (tris.Count >= maxTriangles) break;
            }
            if (tris.Count == 0) return null;

            var positions = new Point3D[tris.Count * 3];
            var normals = new Vector3D[tris.Count * 3];
            var indices = new int[tris.Count * 3];
            for (int t = 0; t < tris.Count; t++)
            {
                // Each collision triangle is nine consecutive values, three per corner.
                int o = tris[t] * 9;
                var a = new Point3D(c.Vertices[o], c.Vertices[o + 1], c.Vertices[o + 2]);
                var b = new Point3D(c.Vertices[o + 3], c.Vertices[o + 4], c.Vertices[o + 5]);
                var d = new Point3D(c.Vertices[o + 6], c.Vertices[o + 7], c.Vertices[o + 8]);
                // Flat face normal from two edges. A degenerate triangle gets +Z.
                var fn = Vector3D.CrossProduct(b - a, d - a);
                double len = fn.Length;
                if (len > 1e-12) fn = fn / len; else fn = new Vector3D(0, 0, 1);
                var push = fn * 0.02;          // 6 mm davanti per non duellare con la mesh
                int j = t * 3;
                // Each corner is pushed along the face normal. Vertices are not shared: each
                // triangle has its own three, with indices 0, 1, 2, then 3, 4, 5, and so on.
                positions[j] = a + push; positions[j + 1] = b + push; positions[j + 2] = d + push;
                normals[j] = fn; normals[j + 1] = fn; normals[j + 2] = fn;
                indices[j] = j; indices[j + 1] = j + 1; indices[j + 2] = j + 2;
            }

            var geo = new MeshGeometry3D
            {
                Positions = new Point3DCollection(positions),
                Normals = new Vector3DCollection(normals),
                TriangleIndices = new Int32Collection(indices)
            };
            geo.Freeze();

            // A diffuse orange plus a dark emissive term, which adds colour independent of the
            // lights. The same material group is used on both faces.
            var material = new MaterialGroup();
            var diff = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 138, 60)); // arancio
            diff.Freeze();
            material.Children.Add(new DiffuseMaterial(diff));
            var emissive = new SolidColorBrush(System.Windows.Media.Color.FromRgb(80, 40, 8));
            emissive.Freeze();
            material.Children.Add(new EmissiveMaterial(emissive));
            material.Freeze();

            var model = new GeometryModel3D(geo, material) { BackMaterial = material };
            model.Freeze();
            return model;
        }

        /// <summary>
        /// Metre values converted through AvatarUnits.M. CutStep is the grid that SetCutHeight
        /// snaps to, and CutSlack is its hysteresis margin.
        /// </summary>
        private static readonly double CutStep = AvatarUnits.M(0.5);   // 0,5 m, in piedi
        private static readonly double CutSlack = AvatarUnits.M(0.12);

        /// <summary>
        /// Per-batch state: the solid model, ghost and cut variants built on demand, and the
        /// bounding data used by culling.
        /// </summary>
        private sealed class Batch
        {
            public GeometryModel3D Model;
            public GeometryModel3D Ghost;       // stesso gusco, materiale di fantasma per l'X-Ray
            public GeometryModel3D Cut;         // calotta sotto il piano di taglio: al posto del gusco quando lo spaccato è attivo
            public RenderBatch Source;          // snapshot del lotto per tagliarlo al piano
            public double CutAt = Double.NaN;   // altezza per cui <see cref="Cut"/> ha senso
            public byte GhostAlpha;             // alfa per cui <see cref="Ghost"/> ha senso: rebuild solo se cambia
            public byte XRay;                   // bit della categoria X-Ray
            public bool IsGlass;
            /// <summary>
            /// Bounding sphere in scene coordinates, copied from the RenderBatch.
            /// </summary>
            public double Cx, Cy, Cz, Radius;
            public int Triangles;
            /// <summary>
            /// Meaningful only with culling on, where RecomputeVisibility compares it to decide
            /// whether to rebuild the groups. With culling off, SetCulling sets it true for every
            /// batch.
            /// </summary>
            public bool Visible;
        }

        /// <summary>Mesh WPF del personaggio: una parte per materiale o per tinta. Le
        /// posizioni sono nello spazio locale del personaggio.</summary>
        private sealed class AvatarMeshBinder
        {
            /// <summary>Opacità dei pennelli del fantasma.</summary>
            private const double GhostOpacity = 0.42;
            /// <summary>
            /// Eye movement in the mesh's frame, 0.05 m, below which transparent parts keep their
            /// previous order.
            /// </summary>
            private static readonly double ResortMove = AvatarUnits.M(0.05);
            private readonly IAvatarPoseSource _pose;
            private readonly List<Part> _parts = new List<Part>();

            public Model3DGroup Model { get; private set; }

            public AvatarMeshBinder(IAvatarPoseSource pose)
            {
                _pose = pose;
                Model = new Model3DGroup();
                // Texture path first; when it returns false, the flat-colour path runs instead.
                if (!BuildTextured()) Build();
            }

            /// <summary>
            /// A diffuse layer plus an optional grey specular layer. For example, SpecularLevel 31
            /// at ghost opacity 0.42 gives level 13. Masked alpha parts never get specular.
            /// </summary>
            private static MaterialGroup BuildMaterial(Brush brush, AvatarMaterial m, double opacity, bool masked)
            {
                var group = new MaterialGroup();
                var diffuse = new DiffuseMaterial(brush);
                diffuse.Freeze();
                group.Children.Add(diffuse);
                if (m.SpecularLevel > 0 && !masked)
                {
                    byte level = (byte)(m.SpecularLevel * opacity);
                    if (level > 0)
                    {
                        var specBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(level, level, level));
                        specBrush.Freeze();
                        var specular = new SpecularMaterial(specBrush, m.Shininess);
                        specular.Freeze();
                        group.Children.Add(specular);
                    }
                }
                group.Freeze();
                return group;
            }

            /// <summary>
            /// Swaps front and back materials of each textured part. Parts from the flat-colour
            /// path have no Model and are skipped, so ghosting leaves them unchanged.
            /// </summary>
            public void SetGhost(bool ghost)
            {
                foreach (var part in _parts)
                {
                    if (part.Model == null) continue;
                    Material material = ghost ? part.Ghost : part.Normal;
                    if (material == null) continue;
                    part.Model.Material = material;
                    part.Model.BackMaterial = material;
                }
            }

            /// <summary>Mesh con texture: un atlante unico o una texture per sottogruppo.
            /// false se la sorgente non ha coordinate di texture.</summary>
            private bool BuildTextured()
            {
                // Needs UVs and a material index per vertex. The atlas path also needs materials
                // and a texture of positive size; the per-submesh path needs only the submesh
                // textures.
                double[] uv = _pose.TexCoords;
                int[] vertexMaterial = _pose.VertexMaterial;
                AvatarMaterial[] materials = _pose.Materials;
                byte[] texture = _pose.TextureBgra;
                var submeshSource = _pose as IAvatarSubmeshSource;
                AvatarSubmeshTexture[] subTex = submeshSource != null ? submeshSource.SubmeshTextures : null;
                bool perSubmesh = subTex != null && subTex.Length != 0;
                if (uv == null || vertexMaterial == null) return false;
                if (!perSubmesh)
                {
                    if (materials == null || texture == null || _pose.TextureWidth <= 0 || _pose.TextureHeight <= 0) return false;
                }

                ImageBrush atlas = null;
                ImageBrush atlasGhost = null;
                if (!perSubmesh)
                {
                    try
                    {
                        int w = _pose.TextureWidth;
                        int h = _pose.TextureHeight;
                        // The raw BGRA bytes are wrapped with a stride of width × 4. Any exception
                        // here falls back to flat colours.
                        var bitmap = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, texture, w * 4);
                        bitmap.Freeze();
                        // An absolute viewport of (0, 0, 1, 1) with Fill maps texture coordinates
                        // 0..1 directly onto the image.
                        atlas = new ImageBrush(bitmap)
                        {
                            ViewportUnits = BrushMappingMode.Absolute,
                            Viewport = new Rect(0, 0, 1, 1),
                            TileMode = TileMode.None,
                            Stretch = Stretch.Fill
                        };
                        atlas.Freeze();
                        // The ghost brush is a clone at 0.42 opacity, frozen like the atlas.
                        atlasGhost = atlas.Clone();
                        atlasGhost.Opacity = GhostOpacity;
                        atlasGhost.Freeze();
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("Avatar texture non creata, si torna alle tinte piatte: " + ex.Message);
                        return false;
                    }
                }

                int[] indices = _pose.Indices;
                var byMaterial = new Dictionary<int, List<int>>();
                // Triangles are grouped by the material of their first vertex. The t + 2 bound
                // ignores a trailing partial triangle.
                for (int t = 0; t + 2 < indices.Length; t += 3)
                {
                    int key = vertexMaterial[indices[t]];
                    List<int> list;
                    if (!byMaterial.TryGetValue(key, out list)) { list = new List<int>(); byMaterial[key] = list; }
                    list.Add(t);
                }

                // Prima i sottogruppi opachi, poi quelli con alfa.
                var keys = new List<int>(byMaterial.Keys);
                // Opaque groups come first and alpha groups last, each in ascending key order, so
                // blended parts are added to the model group after the opaque ones.
                keys.Sort((a, b) =>
                {
                    bool alphaA = perSubmesh && a < subTex.Length && subTex[a] != null && subTex[a].HasAlpha;
                    bool alphaB = perSubmesh && b < subTex.Length && subTex[b] != null && subTex[b].HasAlpha;
                    if (alphaA != alphaB) return alphaA ? 1 : -1;
                    return a.CompareTo(b);
                });

                foreach (int key in keys)
                {
                    List<int> tris = byMaterial[key];
                    // Each group gets its own compact vertex list. Triangles (10, 11, 12) and (11,
                    // 12, 13) give source [10, 11, 12, 13] and local indices 0, 1, 2, 1, 2, 3.
                    var remap = new Dictionary<int, int>(tris.Count * 2);
                    var source = new List<int>(tris.Count * 2);
                    var local = new List<int>(tris.Count * 3);
                    var texCoords = new List<Point>(tris.Count * 2);
                    for (int t = 0; t < tris.Count; t++)
                    {
                        int first = tris[t];
                        for (int c = 0; c < 3; c++)
                        {
                            int vertex = indices[first + c];
                            int li;
                            if (!remap.TryGetValue(vertex, out li))
                            {
                                li = source.Count;
                                source.Add(vertex);
                                remap[vertex] = li;
                                texCoords.Add(new Point(uv[vertex * 2], uv[vertex * 2 + 1]));
                            }
                            local.Add(li);
                        }
                    }

                    // Positions and normals are left empty here; UpdateLocalPose fills them from
                    // the pose.
                    var mesh = new MeshGeometry3D
                    {
                        TriangleIndices = new Int32Collection(local),
                        TextureCoordinates = new PointCollection(texCoords)
                    };

                    AvatarMaterial material;
                    Brush brush;
                    Brush ghostBrush;
                    if (perSubmesh)
                    {
                        // A missing submesh entry uses a default AvatarMaterial and a grey brush.
                        AvatarSubmeshTexture st = key < subTex.Length ? subTex[key] : null;
                        material = st != null && st.Material != null ? st.Material : new AvatarMaterial(31, 47.0);
                        brush = SubmeshBrush(st, 1.0);
                        ghostBrush = SubmeshBrush(st, GhostOpacity);
                        // The UV range is gathered only for the log line below. Start values
                        // outside 0..1 make sure any real coordinate replaces them.
                        double uMin = 2.0, uMax = -1.0, vMin = 2.0, vMax = -1.0;
                        for (int i = 0; i < source.Count; i++)
                        {
                            double u = uv[source[i] * 2];
                            double v = uv[source[i] * 2 + 1];
                            if (u < uMin) uMin = u;
                            if (u > uMax) uMax = u;
                            if (v < vMin) vMin = v;
                            if (v > vMax) vMax = v;
                        }
                        Log.Info(string.Format("  gruppo {0} '{1}' {2} tri  png {3} byte  {4}  uv[{5:0.00}..{6:0.00}, {7:0.00}..{8:0.00}]  spec {9}",
                            key,
                            st != null ? st.Name : "(nessuno)",
                            tris.Count,
                            st != null && st.Png != null ? st.Png.Length : 0,
                            Describe(brush),
                            uMin, uMax, vMin, vMax,
                            material.SpecularLevel));
                    }
                    else
                    {
                        // A key outside the material array falls back to material 0.
                        material = materials[key < materials.Length ? key : 0];
                        brush = atlas;
                        ghostBrush = atlasGhost;
                    }

                    // A submesh whose texture has alpha is marked as masked: it gets no specular,
                    // and its triangles are sorted back to front on each pose update.
                    bool masked = perSubmesh && key < subTex.Length && subTex[key] != null && subTex[key].HasAlpha;
                    MaterialGroup normal = BuildMaterial(brush, material, 1.0, masked);
                    MaterialGroup ghost = BuildMaterial(ghostBrush, material, GhostOpacity, masked);
                    // The model is not frozen, so SetGhost can swap its materials later.
                    var model = new GeometryModel3D(mesh, normal) { BackMaterial = normal };
                    Model.Children.Add(model);
                    // Sorting buffers are allocated once per masked part and reused by
                    // SortBackToFront.
                    _parts.Add(new Part
                    {
                        Source = source.ToArray(),
                        Mesh = mesh,
                        Positions = new Point3D[source.Count],
                        Normals = new Vector3D[source.Count],
                        Model = model,
                        Normal = normal,
                        Ghost = ghost,
                        Transparent = masked,
                        Tri = masked ? local.ToArray() : null,
                        SortKey = masked ? new double[local.Count / 3] : null,
                        SortOrder = masked ? new int[local.Count / 3] : null,
                        Sorted = masked ? new int[local.Count] : null
                    });
                }

                Log.Info("Avatar testurizzato: " + _pose.VertexCount + " vertici, " + (indices.Length / 3) + " triangoli, " + _parts.Count + " draw call, " + (perSubmesh ? "una texture per sottogruppo" : "atlante " + _pose.TextureWidth + "x" + _pose.TextureHeight));
                return true;
            }

            /// <summary>Descrizione di un pennello per il log: dimensioni e colore medio.</summary>
            private static string Describe(Brush brush)
            {
                // Builds a short text for logs: solid and null brushes are named, and images are
                // averaged.
                var image = brush as ImageBrush;
                if (image == null)
                {
                    var solid = brush as SolidColorBrush;
                    if (solid == null) return "pennello " + (brush == null ? "nullo" : brush.GetType().Name);
                    return "tinta piatta " + solid.Color.ToString();
                }

                var bitmap = image.ImageSource as BitmapSource;
                if (bitmap == null) return "immagine assente";

                try
                {
                    BitmapSource bgra = bitmap.Format == PixelFormats.Bgra32
                        ? bitmap
                        : new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
                    int w = bgra.PixelWidth;
                    int h = bgra.PixelHeight;
                    // Samples about 32 whole rows; a 512-pixel-high image is read every 16th row.
                    int step = Math.Max(1, h / 32);
                    var row = new byte[w * 4];
                    long sumB = 0, sumG = 0, sumR = 0, sumA = 0, count = 0;
                    for (int y = 0; y < h; y += step)
                    {
                        bgra.CopyPixels(new Int32Rect(0, y, w, 1), row, w * 4, 0);
                        for (int x = 0; x < w; x++)
                        {
                            sumB += row[x * 4];
                            sumG += row[x * 4 + 1];
                            sumR += row[x * 4 + 2];
                            sumA += row[x * 4 + 3];
                        }
                        count += w;
                    }
                    if (count == 0) return w + "x" + h + " (nessun pixel letto)";
                    // Per-channel averages over the sampled pixels, using integer division.
                    return string.Format("{0}x{1} rgb({2},{3},{4}) alfa {5}", w, h, sumR / count, sumG / count, sumB / count, sumA / count);
                }
                catch (Exception ex)
                {
                    return bitmap.PixelWidth + "x" + bitmap.PixelHeight + " non misurabile: " + ex.Message;
                }
            }

            /// <summary>Pennello della texture PNG di un sottogruppo; grigio se manca o non
            /// si decodifica.</summary>
            private static Brush SubmeshBrush(AvatarSubmeshTexture st, double opacity)
            {
                // A missing or empty PNG yields flat grey at the requested opacity.
                if (st == null || st.Png == null || st.Png.Length == 0)
                {
                    var grey = new SolidColorBrush(System.Windows.Media.Color.FromRgb(150, 150, 150));
                    grey.Opacity = opacity;
                    grey.Freeze();
                    return grey;
                }

                try
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    image.StreamSource = new MemoryStream(st.Png);
                    // OnLoad decodes the whole image during EndInit, so the bitmap no longer
                    // depends on the stream.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.EndInit();
                    image.Freeze();
                    var brush = new ImageBrush(image)
                    {
                        ViewportUnits = BrushMappingMode.Absolute,
                        Viewport = new Rect(0, 0, 1, 1),
                        TileMode = TileMode.None,
                        Stretch = Stretch.Fill,
                        Opacity = opacity
                    };
                    brush.Freeze();
                    return brush;
                }
                catch (Exception ex)
                {
                    // A decoding error is logged and replaced by the same grey.
                    Log.Warn("Texture del sottogruppo '" + st.Name + "' non decodificata: " + ex.Message);
                    var grey = new SolidColorBrush(System.Windows.Media.Color.FromRgb(150, 150, 150));
                    grey.Opacity = opacity;
                    grey.Freeze();
                    return grey;
                }
            }

            /// <summary>Mesh a tinte piatte: una parte per colore di vertice.</summary>
            private void Build()
            {
                int[] indices = _pose.Indices;
                // Each triangle's colour comes from its first vertex. Only red, green and blue are
                // used; the transparency is ignored.
                Autodesk.Revit.DB.ColorWithTransparency[] colors = _pose.Colors;
                var byColor = new Dictionary<int, List<int>>();
                for (int t = 0; t + 2 < indices.Length; t += 3)
                {
                    var color = colors[indices[t]];
                    int key = (int)color.GetRed() << 16 | (int)color.GetGreen() << 8 | (int)color.GetBlue();
                    List<int> list;
                    if (!byColor.TryGetValue(key, out list)) { list = new List<int>(); byColor[key] = list; }
                    list.Add(t);
                }

                foreach (var kv in byColor)
                {
                    List<int> tris = kv.Value;
                    var remap = new Dictionary<int, int>(tris.Count * 2);
                    var source = new List<int>(tris.Count * 2);
                    var local = new List<int>(tris.Count * 3);
                    for (int t = 0; t < tris.Count; t++)
                    {
                        int first = tris[t];
                        for (int c = 0; c < 3; c++)
                        {
                            int vertex = indices[first + c];
                            int li;
                            if (!remap.TryGetValue(vertex, out li))
                            {
                                li = source.Count;
                                source.Add(vertex);
                                remap[vertex] = li;
                            }
                            local.Add(li);
                        }
                    }

                    // Model and materials are not stored in the part, so this path supports pose
                    // updates but not ghosting.
                    var mesh = new MeshGeometry3D { TriangleIndices = new Int32Collection(local) };
                    byte r = (byte)((kv.Key >> 16) & 0xFF);
                    byte g = (byte)((kv.Key >> 8) & 0xFF);
                    byte b = (byte)(kv.Key & 0xFF);
                    var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
                    brush.Freeze();
                    var mat = new DiffuseMaterial(brush);
                    mat.Freeze();
                    Model.Children.Add(new GeometryModel3D(mesh, mat) { BackMaterial = mat });
                    _parts.Add(new Part
                    {
                        Source = source.ToArray(),
                        Mesh = mesh,
                        Positions = new Point3D[source.Count],
                        Normals = new Vector3D[source.Count]
                    });
                }
            }

            /// <summary>Copia la posa corrente nelle mesh e riordina i triangoli trasparenti
            /// rispetto all'occhio locale.</summary>
            public void UpdateLocalPose(Point3D localEye)
            {
                XYZ[] positions = _pose.LocalPositions;
                XYZ[] normals = _pose.LocalNormals;
                // A pose without positions or normals leaves the meshes unchanged.
                if (positions == null || normals == null) return;

                for (int i = 0; i < _parts.Count; i++)
                {
                    var part = _parts[i];
                    int[] source = part.Source;
                    for (int v = 0; v < source.Length; v++)
                    {
                        int s = source[v];
                        XYZ p = positions[s];
                        part.Positions[v] = new Point3D(p.X, p.Y, p.Z);
                        XYZ n = normals[s];
                        part.Normals[v] = new Vector3D(n.X, n.Y, n.Z);
                    }
                    // New collections are assigned on each update rather than editing the old
                    // ones.
                    part.Mesh.Positions = new Point3DCollection(part.Positions);
                    part.Mesh.Normals = new Vector3DCollection(part.Normals);
                    // Only masked parts are reordered; opaque parts are drawn in their original
                    // order.
                    if (part.Transparent) SortBackToFront(part, localEye);
                }
            }

            /// <summary>Triangoli dal più lontano al più vicino; si riordina solo se
            /// l'occhio si è spostato più di <see cref="ResortMove"/>.</summary>
            private static void SortBackToFront(Part part, Point3D eye)
            {
                int[] tri = part.Tri;
                // Fewer than two triangles need no sorting.
                if (tri == null || tri.Length < 6) return;
                if (part.EverSorted)
                {
                    double mx = eye.X - part.LastEye.X;
                    double my = eye.Y - part.LastEye.Y;
                    double mz = eye.Z - part.LastEye.Z;
                    // Compared as squares: an eye move of less than 0.05 m keeps the last order.
                    if (mx * mx + my * my + mz * mz < ResortMove * ResortMove) return;
                }

                int count = tri.Length / 3;
                double[] keys = part.SortKey;
                int[] order = part.SortOrder;
                Point3D[] positions = part.Positions;
                for (int i = 0; i < count; i++)
                {
                    int k = i * 3;
                    Point3D a = positions[tri[k]];
                    Point3D b = positions[tri[k + 1]];
                    Point3D c = positions[tri[k + 2]];
                    double dx = (a.X + b.X + c.X) * (1.0 / 3.0) - eye.X;
                    double dy = (a.Y + b.Y + c.Y) * (1.0 / 3.0) - eye.Y;
                    double dz = (a.Z + b.Z + c.Z) * (1.0 / 3.0) - eye.Z;
                    // The key is the negative squared distance, so the ascending sort puts the
                    // farthest triangle first. Squared distances of 9 and 1 give keys −9 and −1,
                    // and the triangle at distance 3 is drawn first.
                    keys[i] = -(dx * dx + dy * dy + dz * dz);
                    order[i] = i;
                }
                // Array.Sort with an items array reorders the triangle numbers in step with their
                // keys.
                Array.Sort(keys, order);

                int[] sorted = part.Sorted;
                for (int i = 0; i < count; i++)
                {
                    int from = order[i] * 3;
                    int to = i * 3;
                    sorted[to] = tri[from];
                    sorted[to + 1] = tri[from + 1];
                    sorted[to + 2] = tri[from + 2];
                }
                // Triangle indices still point into the same local vertex list; only their order
                // changes.
                part.Mesh.TriangleIndices = new Int32Collection(sorted);
                part.LastEye = eye;
                part.EverSorted = true;
            }

            /// <summary>
            /// One per-material piece of the avatar mesh with its copy buffers. The sorting fields
            /// are used only when Transparent is set.
            /// </summary>
            private sealed class Part
            {
                public int[] Source;            // vertice locale → indice nella posa
                public MeshGeometry3D Mesh;
                public Point3D[] Positions;
                public Vector3D[] Normals;
                public bool Transparent;        // texture con alfa: triangoli ordinati per distanza
                public int[] Tri;               // triangoli nel loro ordine originale
                public double[] SortKey;        // -d² di ogni triangolo dall'occhio
                public int[] SortOrder;         // indici dei triangoli dopo l'ordinamento
                public int[] Sorted;            // indici dei vertici in ordine
                public Point3D LastEye;
                public bool EverSorted;
                public GeometryModel3D Model;
                public Material Normal;         // materiale opaco
                public Material Ghost;          // materiale del fantasma
            }
        }
    }
}
