using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Windows;
using Autodesk.Revit.DB;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Scene;
using DalviRo.Avatar.Util;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.Mathematics;

namespace DalviRo.Avatar.Rendering.D3D
{
    /// <summary>
    /// Renderer diretto Direct3D 11 integrato in Revit.
    ///
    /// L'avatar e l'edificio sono disegnati con il medesimo depth buffer, nello stesso frame.
    ///
    /// Si espone tramite <see cref="IWalkRenderer"/>: il resto della soluzione continua a
    /// funzionare invariato, perche' l'interfaccia e' il suo contratto.
    /// </summary>
    internal sealed partial class D3D11Renderer : IWalkRenderer, IDisposable
    {
        // ------------------------------------------------------------ superficie e dispositivo

        private SwapChainHost _host;
        /// <summary>
        /// Constructing this does not create the device. Draw creates it on the loop thread on the
        /// first frame, using the handle and size held in the _pending fields.
        /// </summary>
        private readonly GraphicsDevice _gfx = new GraphicsDevice();
        private readonly RenderLoop _loop = new RenderLoop();

        private RenderTargets _targets;
        private ShaderCompiler _shaders;
        private TextureManager _textures;
        private CharacterGpu _character;
        private SceneGpu _scene;

        /// <summary>
        /// Only the low six bits are ever stored here (see SetXRay). Written under _gate and handed
        /// to the scene by ApplyPending.
        /// </summary>
        private byte _pendingXRay;              // categorie in trasparenza
        private bool _xrayDirty;

        /// <summary>
        /// Each pass binds its own buffer at register b0 just before drawing, so these four never
        /// need to be bound together.
        /// </summary>
        private ID3D11Buffer _frameCb;          // per-fotogramma    (b0)
        private ID3D11Buffer _postCb;           // passaggio di post (b0)
        private ID3D11Buffer _ssaoCb;           // passaggio AO      (b0)
        private ID3D11Buffer _skyCb;            // cielo             (b0)

        private ID3D11VertexShader _fullscreenVs;
        private ID3D11PixelShader _postPs;
        private ID3D11PixelShader _ssaoPs;
        private ID3D11PixelShader _ssaoBlurPs;
        private ID3D11VertexShader _skyVs;
        private ID3D11PixelShader _skyPs;
        private ID3D11SamplerState _linearClamp;
        private ID3D11SamplerState _pointClamp;
        private ID3D11RasterizerState _fullscreenRaster;
        private ID3D11DepthStencilState _noDepth;

        // ------------------------------------------------------------ residenza personaggio

        private ProceduralAvatar _avatar;
        /// <summary>
        /// Any one of _avatarGhost, _avatarHidden and _avatarAutoHidden keeps the character out of
        /// both the shadow map and the main pass.
        /// </summary>
        private bool _avatarGhost;              // cursore al posto del personaggio (niente disegno)
        private bool _avatarHidden;             // personaggio spento (solo corpo)
        private SkySettings _pendingSky;
        private double _weatherClock;           // secondi, per nuvole e scorrimento

        // Cattura del fotogramma: stato per il passaggio a tre istanti
        // (richiesta, servitura in Draw, lettura del backbuffer) senza lock incrociati.
        // _captureState: 0 libero, 1 richiesta pronta, 2 pronta, 3 fallita.
        private volatile int _captureState;
        /// <summary>
        /// The draw loop fills these before it sets _captureState to 2, and the caller reads them
        /// only after it sees 2. The volatile write and read of the state order the handover.
        /// </summary>
        private byte[] _captureBgra;
        private int _captureWidth;
        private int _captureHeight;

        // ------------------------------------------------------------ rendering

        private volatile bool _ready;
        /// <summary>
        /// Held from OnSurfaceReady until the first Draw creates the device with them.
        /// </summary>
        private nint _pendingHwnd;
        private int _pendingWidth;
        private int _pendingHeight;
        private bool _created;              // creazione del dispositivo solo dopo la prima dimensione

        /// <summary>
        /// The sky starts disabled and changes only when ApplyPending takes a value queued by
        /// SetSky.
        /// </summary>
        private SkySettings _sky = SkySettings.Off();
        // Fattore di esposizione della pioggia nel passaggio POST (0..1): il default 1
        // mantiene l'esposizione invariata.
        private double _weatherExposure = 1.0;

        private ID3D11Buffer _lightCb;      // luci locali   (b3, pixel shader)
        private int _lightsUsed;
        /// <summary>
        /// Camera in Revit model coordinates. The default forward looks along +Y.
        /// </summary>
        private Autodesk.Revit.DB.XYZ _eye = Autodesk.Revit.DB.XYZ.Zero;
        private Autodesk.Revit.DB.XYZ _forward = new Autodesk.Revit.DB.XYZ(0, 1, 0);
        private Autodesk.Revit.DB.XYZ _avatarPosition = Autodesk.Revit.DB.XYZ.Zero;
        private double _avatarHeading;
        private bool _avatarAutoHidden;     // camera vicino al viso
        private double _groundZ;
        private double _verticalFov = 55.0;     // gradi verticali della vista di Revit
        private double _aspect = 16.0 / 9.0;

        /// <summary>
        /// Guards every _pending field, every dirty flag and _doorAngles. The draw loop holds it
        /// only while copying them out in ApplyPending.
        /// </summary>
        private readonly object _gate = new object();

        // ------------------------------------------------------------ modello e porte
        //
        // Il modello arriva nella rappresentazione neutra della soluzione (SceneModel) e
        // viene tradotto in GPU sul ciclo di disegno. Le porte sono un indice di gruppi mobili.
        private SceneModel _pendingScene;
        private List<SceneLight> _lights;
        private List<RenderBatch> _pendingDoorBatches;
        private List<DoorInfo> _pendingDoors;
        /// <summary>
        /// Keyed by door batch index. A later angle for the same door replaces the earlier one, so
        /// each frame applies only the latest angle per door.
        /// </summary>
        private readonly Dictionary<int, double> _doorAngles = new Dictionary<int, double>();

        /// <summary>
        /// -1 means no highlight. ApplyPending clears the scene highlight for any negative value.
        /// </summary>
        private long _pendingHighlight = -1L;

        private bool _highlightDirty;

        // Le ombre del fotogramma in corso, su cui si regge il campionamento del pixel shader:
        // si decidono all'inizio del fotogramma e non di istante in istante, perche' la mappa
        // di profondita' si popola solo se la passata dell'ombra viene eseguita.
        private bool _shadowsThisFrame = false;

        private bool _cutDirty;

        public DebugView Debug { get; set; }

        public string BackendName { get { return "Direct3D 11"; } }

        // ------------------------------------------------------------ IWalkRenderer: superficie

        public FrameworkElement Surface { get { return _host; } }
        public double SurfaceWidth { get { return _host == null ? 0.0 : _host.ActualWidth; } }
        public double SurfaceHeight { get { return _host == null ? 0.0 : _host.ActualHeight; } }

        public event Action<double, double> SurfaceClick;
        public event Action<double, double> SurfaceMove;

        public void SetSurfaceCursorHidden(bool hidden)
        {
            if (_host != null)
            {
                _host.HideCursor = hidden;
            }
        }

        public double VerticalFov
        {
            get { return _verticalFov; }
        }

        public double HorizontalFov
        {
            get
            {
                // Stessa conversione che usa tutto il resto della soluzione:
                // verticale per rapporto d'aspetto, poi di nuovo in orizzontale.
                double v = _verticalFov * Math.PI / 180.0;
                // Example: 55 degrees vertical at 16:9 gives tan(27.5°) × 1.778 ≈ 0.926, atan ≈
                // 42.8°, so about 85.6 degrees horizontal.
                return 2.0 * Math.Atan(Math.Tan(v * 0.5) * _aspect) * 180.0 / Math.PI;
            }
        }

        public double ViewDistanceFeet
        {
            get
            {
                // Reports 200 until the scene exists. A value set before then is dropped, not
                // stored.
                return _scene != null ? _scene.ViewDistance : 200.0;
            }
            set
            {
                if (_scene != null)
                {
                    _scene.ViewDistance = value;
                }
            }
        }

        public bool CullingEnabled
        {
            // Reads as enabled until the scene exists.
            get { return _scene == null || _scene.CullingEnabled; }
        }

        // ------------------------------------------------------------ IWalkRenderer: modello

        // Modalita' merged: nel renderer D3D11 e' assente. I metodi restano nell'interfaccia
        // per non rompere il chiamante generico e per accettare comunque, silenziosamente,
        // un `SetMerged(true)` accidentale.
        public bool MergedMode { get { return false; } }

        public bool MergedAvailable { get { return false; } }

        public void SetMerged(bool merged) { }

        public bool AvatarGhost { get { return _avatarGhost; } }

        // ------------------------------------------------------------ statistiche (overlay)

        public int TotalBatches { get { return _scene == null ? 0 : _scene.TotalBatches; } }
        public int VisibleBatches { get { return _scene == null ? 0 : _scene.VisibleBatches; } }
        public int TotalTriangles { get { return _scene == null ? 0 : _scene.TotalTriangles; } }
        public int VisibleTriangles { get { return _scene == null ? 0 : _scene.VisibleTriangles; } }
        public int DoorCount { get { return _scene == null ? 0 : _scene.DoorCount; } }
        public int DoorTriangles { get { return _scene == null ? 0 : _scene.DoorTriangles; } }
        public double CullMs { get { return _scene == null ? 0.0 : _scene.CullMilliseconds; } }

        // Durata dell'ultima costruzione della scena sulla GPU, in secondi.
        public double SceneBuildSeconds { get; private set; }

        public double FramesPerSecond { get { return _loop.FramesPerSecond; } }
        public double FrameMilliseconds { get { return _loop.FrameMilliseconds; } }
        public double WorstMilliseconds { get { return _loop.WorstMilliseconds; } }
        public int Stalls { get { return _loop.Stalls; } }
        public double IdleMs { get { return _loop.IdleMilliseconds; } }

        // Tempi per passaggio (millisecondi), per capire DOVE il frame costa.
        public double ShadowMs { get; private set; }
        public double MainMs { get; private set; }
        public double SsaoMs { get; private set; }
        public double PostMs { get; private set; }
        public double PresentMs { get; private set; }
        public int DrawCalls { get; private set; }

        // Wireframe: sulla scena si delega alla pila (modello statico); sulla pelle e'
        // la rasterizzazione in stato di riempimento del personaggio.
        public bool Wireframe
        {
            get { return _scene != null && _scene.Wireframe; }
            set
            {
                if (_scene != null) _scene.Wireframe = value;
                if (_character != null) _character.Wireframe = value;
            }
        }

        // ------------------------------------------------------------ IWalkRenderer: qualita'

        public string LastError { get; private set; } = "";

        public bool ShadowsEnabled { get; set; } = true;
        public bool SsaoEnabled { get; set; } = true;
        public bool AntiAliasEnabled { get; set; } = true;
        public double Exposure { get; set; } = 1.15;
        public double SsaoStrength { get; set; } = 0.55;
        private float _pendingCut = SceneGpu.CutOff;

        // ------------------------------------------------------------ costruzione

        public D3D11Renderer()
        {
            _host = new SwapChainHost();
            _host.SurfaceReady += OnSurfaceReady;
            _host.SurfaceResized += OnSurfaceResized;
            _host.MouseClicked += (x, y) =>
            {
                // The handler is copied first so that an unsubscribe between the null check and
                // the call cannot null it.
                var handler = SurfaceClick;
                if (handler != null) handler(x, y);
            };
            _host.MouseMoved += (x, y) =>
            {
                var handler = SurfaceMove;
                if (handler != null) handler(x, y);
            };
            // Advances only in the simulation step. It drives cloud drift in the sky pass and rain
            // scrolling in the post pass.
            _loop.Simulate = dt => { _weatherClock += dt; };
            _loop.Draw = Draw;
            _loop.DeviceLost = OnDeviceLost;
        }

        private void OnSurfaceReady(nint hwnd, int width, int height)
        {
            // Only records the surface. Device creation is deferred to the first Draw, which runs
            // on the loop.
            _pendingHwnd = hwnd;
            _pendingWidth = width;
            _pendingHeight = height;
            _loop.Start();
        }

        private void OnSurfaceResized(int width, int height)
        {
            // The swap chain is resized at the start of the next Draw, not here.
            _gfx.RequestResize(width, height);
            // A zero height keeps the previous aspect ratio instead of dividing by zero.
            if (height > 0)
            {
                _aspect = (double)width / height;
            }
        }

        private void OnDeviceLost()
        {
            // _ready is set to true only inside Initialise, which runs once, so every later Draw
            // returns early.
            _ready = false;
            LastError = _gfx.LastError;
            Log.Warn("D3D11: device perso - " + LastError);
        }

        public int ArtificialLights { get { return _lightsUsed; } }

        public void SetDoors(List<RenderBatch> doorBatches, List<DoorInfo> doors)
        {
            lock (_gate)
            {
                // Both lists are swapped in together, so ApplyPending always passes matching
                // batches and door info.
                _pendingDoorBatches = doorBatches;
                _pendingDoors = doors;
            }
        }

        public void SetDoorAngle(int batchIndex, double radians)
        {
            lock (_gate)
            {
                _doorAngles[batchIndex] = radians;
            }
        }

        public void SetHighlight(SceneModel scene, long elementId, long linkId)
        {
            lock (_gate)
            {
                _pendingHighlight = elementId;
                _highlightDirty = true;
            }
        }

        public void ClearHighlight()
        {
            lock (_gate)
            {
                _pendingHighlight = -1L;
                _highlightDirty = true;
            }
        }

        public void SetCulling(bool enabled)
        {
            if (_scene != null) _scene.CullingEnabled = enabled;
        }

        public void SetXRay(byte categoryMask)
        {
            lock (_gate)
            {
                // Example: 0xFF is stored as 0x3F.
                _pendingXRay = (byte)(categoryMask & 0x3F);
                _xrayDirty = true;
            }
        }

        public byte XRayMask
        {
            get
            {
                lock (_gate)
                {
                    return _pendingXRay;
                }
            }
        }

        public void SetCutHeight(double feet)
        {
            // NaN or an infinity becomes the 1e9 sentinel for "no cut". CutHeight reports the
            // sentinel back as NaN.
            float cut = double.IsNaN(feet) || double.IsInfinity(feet) ? SceneGpu.CutOff : (float)feet;
            lock (_gate)
            {
                _pendingCut = cut;
                _cutDirty = true;
            }
        }

        public double CutHeight
        {
            get
            {
                lock (_gate)
                {
                    // Any stored value at or above the sentinel reads back as NaN.
                    return _pendingCut >= SceneGpu.CutOff ? double.NaN : _pendingCut;
                }
            }
        }

        // ------------------------------------------------------------ avatar

        public void SetAvatar(IAvatarPoseSource pose)
        {
            // Only a ProceduralAvatar is drawn, because PoseCharacter needs its SkinMatrices. Any
            // other source leaves _avatar null and raises the warning.
            _avatar = pose as ProceduralAvatar;
            // Cleared first, so a warning from an earlier source does not outlive a switch back to
            // a procedural avatar.
            AvatarSourceWarning = null;
            if (_avatar == null && pose != null)
            {
                AvatarSourceWarning = "AVATAR PRECOTTO (" + pose.GetType().Name
                    + "): il personaggio procedurale NON e' in uso. Cancellare Resources/avatar-*.avtr per tornare a quello generato.";
                Log.Warn("D3D11: " + AvatarSourceWarning);
            }
        }

        public string AvatarSourceWarning { get; private set; }

        public string AvatarDiagnostic
        {
            get
            {
                // The source warning takes precedence over the character diagnostic.
                if (AvatarSourceWarning != null) return AvatarSourceWarning;
                if (_character == null) return "nessun renderer di personaggio";
                return _character.Diagnostic;
            }
        }

        public void SetAvatarGhost(bool ghost)
        {
            _avatarGhost = ghost;
        }

        public bool AvatarHidden { get { return _avatarHidden; } }

        public void SetAvatarHidden(bool hidden)
        {
            _avatarHidden = hidden;
        }

        public void SetAvatarAutoHidden(bool hidden)
        {
            _avatarAutoHidden = hidden;
        }

        // ------------------------------------------------------------ cielo e meteo

        public void SetSky(SkySettings sky)
        {
            // Null is ignored and the current sky stays in use.
            if (sky == null) return;
            lock (_gate)
            {
                // Takes effect at the next ApplyPending. Calls made in between keep only the last
                // value.
                _pendingSky = sky;
            }
        }

        public void SetWeatherExposure(double outdoor)
        {
            // Clamped to 0..1. Example: 1.4 is stored as 1.0.
            if (outdoor < 0.0) outdoor = 0.0;
            else if (outdoor > 1.0) outdoor = 1.0;
            _weatherExposure = outdoor;
        }
    }
}
