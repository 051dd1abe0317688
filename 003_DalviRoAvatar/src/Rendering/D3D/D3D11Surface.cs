/*
 * Shows a Direct3D 11 preview inside a SwapChainHost, driven by a RenderLoop whose Simulate, Draw
 * and DeviceLost callbacks are wired in the constructor. The host's window handle and size are
 * stored and the loop started; the device is only created on the first Draw, through Initialise.
 * Each frame draws either a spinning diagnostic triangle or the character, chosen by Mode and
 * CharacterReady. A failed Present or a lost device clears the ready flag, so later frames skip
 * drawing. Status formats timings and state, and Dispose stops the loop before releasing GPU
 * objects.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using DalviRo.Avatar.Character;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Util;
using V3 = System.Numerics.Vector3;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace DalviRo.Avatar.Rendering.D3D
{
    /// <summary>
    /// Direct3D 11 surface driven by a fixed-timestep render loop. It draws
    /// a diagnostic triangle until the character renderer is ready, then the
    /// shared character model.
    /// </summary>
    internal sealed class D3D11Surface : IDisposable
    {
        public SwapChainHost Host { get; private set; }
        public GpuCapabilities Capabilities { get; private set; }
        public RenderLoop Loop { get { return _loop; } }

        /// <summary>True when the pipeline is up and can draw.</summary>
        public bool Ready { get { return _ready; } }
        public PreviewMode Mode { get; set; } = PreviewMode.RestPose;

        #region Views
        /// <summary>
        /// Moves the camera target up to _headZ and narrows the orbit radius and field of view in
        /// DrawCharacter.
        /// </summary>
        public bool FaceView { get; set; }

        /// <summary>Translucent triangle mesh overlaid by the renderer.</summary>
        public bool Wireframe { get; set; }

        /// <summary>Yaw of the head relative to the body, in radians.</summary>
        public double HeadTurn { get; set; }
        #endregion

        #region Character renderer
        /// <summary>
        /// True when the character renderer has built its buffers. False
        /// leaves the diagnostic triangle on screen, so a GPU that accepts
        /// the context but refuses the geometry still produces an image.
        /// </summary>
        public bool CharacterReady { get { return _character != null && _character.Ready; } }
        #endregion


        #region Direct3D 11 objects
        private TextureManager _textures;
        private ShaderCompiler _shaders;
        private CharacterGpu _character;
        private ProceduralAvatar _avatar;
        /// <summary>
        /// _centre, _headZ and _radius come from the asset bounds in LoadCharacter and frame the
        /// camera. _radius starts at 1, so camera maths has a nonzero scale before loading.
        /// </summary>
        private V3 _centre;
        private float _headZ;
        private float _radius = 1f;

        private readonly GraphicsDevice _gfx = new GraphicsDevice();
        private readonly RenderLoop _loop = new RenderLoop();

        private ID3D11VertexShader _vs;
        private ID3D11PixelShader _ps;
        private ID3D11InputLayout _layout;
        /// <summary>
        /// _constants holds one 64-byte matrix for the triangle. _frameCb holds 224 bytes of
        /// FrameConstants: two 4x4 matrices (128 bytes) plus six four-float vectors (96 bytes).
        /// </summary>
        private ID3D11Buffer _vertices, _constants, _frameCb;
        private ID3D11RasterizerState _raster;
        private ID3D11DepthStencilState _depth;

        private double _time, _orbit;
        private bool _ready;
        #endregion

        public D3D11Surface()
        {
            Host = new SwapChainHost();
            Host.SurfaceReady += OnSurfaceReady;
            Host.SurfaceResized += OnSurfaceResized;
            _loop.Simulate = Simulate;
            _loop.Draw = Draw;
            _loop.DeviceLost = OnDeviceLost;
        }

        #region Host events
        private IntPtr _pendingHwnd;
        private int _pendingWidth, _pendingHeight;
        private bool _created;

        /// <summary>
        /// Only stores the window and starts the loop; device creation waits for the first Draw,
        /// which reads these pending values.
        /// </summary>
        private void OnSurfaceReady(IntPtr hwnd, int width, int height)
        {
            _pendingHwnd = hwnd;
            _pendingWidth = width;
            _pendingHeight = height;
            _loop.Start();
        }

        private void OnSurfaceResized(int width, int height)
        {
            // The size is queued on GraphicsDevice and applied at the start of the next drawn
            // frame.
            _gfx.RequestResize(width, height);
        }

        private void OnDeviceLost()
        {
            // With _ready cleared, Draw returns early on every later frame; nothing here recreates
            // the device.
            _ready = false;
            LastError = _gfx.LastError;
        }
        #endregion

        private void Simulate(double dt)
        {
            _time += dt;
            // At 0.35 rad per second, the camera completes one orbit in about 18 seconds (2π /
            // 0.35 ≈ 17.95).
            _orbit += dt * 0.35;
            // Time and orbit advance before this check, so the camera and triangle keep moving
            // even with no avatar or in a still mode.
            if (_avatar == null || Mode == PreviewMode.Idle || Mode == PreviewMode.RestPose)
                return;

            // Run and Walk give forward speeds of 4.6 and 1.35 through AvatarUnits.M; any other
            // animated mode updates the avatar with speed 0.
            double fwd = Mode == PreviewMode.Run ? AvatarUnits.M(4.6)
                       : Mode == PreviewMode.Walk ? AvatarUnits.M(1.35) : 0;

            var m = new LocomotionSample { Forward = fwd, Lateral = 0, Grounded = true, CameraYaw = HeadTurn };
            // Y is speed times total elapsed time rather than an accumulated step, so changing
            // speed rescales the whole distance.
            m.X = 0; m.Y = fwd * _time; m.Heading = 0;
            _avatar.Motion = m;
            _avatar.Airborne = false;
            _avatar.Update(dt, Locomotion.Idle, fwd);
        }

        /// <summary>Builds the procedural character and uploads it to the GPU.</summary>
        private void LoadCharacter()
        {
            try
            {
                _avatar = new ProceduralAvatar();
                CharacterAsset asset = _avatar.Asset;
                if (asset == null) { LastError = "asset del personaggio non costruito"; return; }

                // The bounding-box centre is the camera target. The floor of 0.001 on the radius
                // keeps orbit distance and near plane above zero for a degenerate asset.
                _centre = new V3((asset.MinX + asset.MaxX) * 0.5f,
                                 (asset.MinY + asset.MaxY) * 0.5f,
                                 (asset.MinZ + asset.MaxZ) * 0.5f);
                _radius = Math.Max(asset.BoundingRadius, 0.001f);
                // The head height sits 8% of the total height below the top; with MinZ 0 and MaxZ
                // 1.8 that is 1.8 - 0.144 = 1.656.
                _headZ = asset.MaxZ - (asset.MaxZ - asset.MinZ) * 0.08f;

                _textures = new TextureManager(_gfx.Device);
                _character = new CharacterGpu(_gfx.Device, _textures);
                // Upload uses _shaders, so this must run after Initialise creates the compiler. A
                // false result leaves CharacterReady false and the triangle on screen, with the
                // message in LastError.
                if (!_character.Upload(asset, _shaders))
                {
                    LastError = _character.LastError;
                    Log.Warn("D3D11: personaggio non caricato: " + LastError);
                }
            }
            catch (Exception e)
            {
                LastError = "personaggio: " + e.GetType().Name + ": " + e.Message;
                Log.Warn("D3D11: " + LastError);
            }
        }

        #region Frame
        private void Draw(double alpha)
        {
            // _created is set before Initialise runs, so a failed start is not retried. _ready
            // then stays false and every later frame returns here.
            if (!_created)
            {
                _created = true;
                if (!Initialise()) return;
            }
            if (!_ready) return;

            _gfx.ApplyPendingResize();
            _gfx.BeginFrame(0.09f, 0.10f, 0.12f);

            // Idle always shows the triangle; the other modes show it only until the character
            // renderer is ready.
            if (Mode == PreviewMode.Idle || !CharacterReady)
                DrawTriangle();
            else
                DrawCharacter();

            if (!_gfx.Present()) _ready = false;
        }

        private void DrawTriangle()
        {
            ID3D11DeviceContext ctx = _gfx.Context;
            // The aspect ratio falls back to 1 while the height is 0, avoiding a division by zero.
            float aspect = _gfx.Height > 0 ? (float)_gfx.Width / _gfx.Height : 1f;

            var world = System.Numerics.Matrix4x4.CreateRotationY((float)(_time * 0.9));
            var view = System.Numerics.Matrix4x4.CreateLookAt(
                new System.Numerics.Vector3(0f, 0.6f, -3.2f), System.Numerics.Vector3.Zero, System.Numerics.Vector3.UnitY);
            var proj = System.Numerics.Matrix4x4.CreatePerspectiveFieldOfView(0.96f, aspect, 0.05f, 100f);

            // The triangle turns at 0.9 rad/s about Y, seen from (0, 0.6, -3.2) with a 0.96 rad
            // field of view. The combined matrix is the only constant TestShader reads.
            var constants = world * view * proj;
            ctx.UpdateSubresource(ref constants, _constants);

            ctx.IASetInputLayout(_layout);
            ctx.IASetPrimitiveTopology(Vortice.Direct3D.PrimitiveTopology.TriangleList);
            // The stride is the Vertex size, 28 bytes: a 12-byte position then a 16-byte colour,
            // matching the COLOR offset of 12 in the layout.
            ctx.IASetVertexBuffer(0, _vertices, (uint)Marshal.SizeOf(typeof(Vertex)), 0);

            ctx.VSSetShader(_vs);
            ctx.VSSetConstantBuffer(0, _constants);
            ctx.PSSetShader(_ps);
            ctx.RSSetState(_raster);
            ctx.OMSetDepthStencilState(_depth);

            ctx.Draw(3, 0);
        }

        /// <summary>Draws the shared character model with an orbiting camera.</summary>
        private void DrawCharacter()
        {
            _character.Wireframe = Wireframe;
            // RestPose shows the bind pose; the other modes use the avatar's current skin
            // matrices.
            if (Mode == PreviewMode.RestPose) _character.SetRestPose();
            else _character.SetPose(_avatar.SkinMatrices);

            float aspect = _gfx.Height > 0 ? (float)_gfx.Width / _gfx.Height : 1f;

            V3 target = FaceView ? new V3(_centre.X, _centre.Y, _headZ) : _centre;
            float radius = FaceView ? _radius * 0.42f : _radius * 2.25f;
            double orbit = _orbit;
            // The eye orbits the target in the XY plane with Z up. At orbit 0 it sits radius units
            // along -Y, and at π/2 along +X. It is raised by 0.28 of the model radius, or 0.04 in
            // face view.
            V3 eye = new V3(
                target.X + (float)Math.Sin(orbit) * radius,
                target.Y - (float)Math.Cos(orbit) * radius,
                target.Z + (FaceView ? _radius * 0.04f : _radius * 0.28f));

            System.Numerics.Matrix4x4 view = System.Numerics.Matrix4x4.CreateLookAt(eye, target, V3.UnitZ);
            // Near and far planes scale with the model: for a radius of 1 they are 0.01 and 40,
            // whatever the model's size.
            System.Numerics.Matrix4x4 proj = System.Numerics.Matrix4x4.CreatePerspectiveFieldOfView(
                FaceView ? 0.62f : 0.8f, aspect, _radius * 0.01f, _radius * 40f);

            V3 light = V3.Normalize(new V3(-0.45f, -0.62f, 0.65f));
            // The light direction is normalised before upload. Viewport carries the size and its
            // reciprocals, with Math.Max guarding the reciprocals against a zero dimension.
            FrameConstants frame = new FrameConstants
            {
                ViewProjection = view * proj,
                LightViewProjection = System.Numerics.Matrix4x4.Identity,
                LightDirection = new System.Numerics.Vector4(light, 0),
                LightColour = new System.Numerics.Vector4(1.0f, 0.97f, 0.92f, 2.6f),
                AmbientColour = new System.Numerics.Vector4(0.42f, 0.48f, 0.60f, 0.55f),
                CameraPosition = new System.Numerics.Vector4(eye, 1),
                ShadowParams = new System.Numerics.Vector4(0, 0, 0, 0),
                Viewport = new System.Numerics.Vector4(_gfx.Width, _gfx.Height, 1f / System.Math.Max(1, _gfx.Width), 1f / System.Math.Max(1, _gfx.Height)),
            };
            _gfx.Context.UpdateSubresource(ref frame, _frameCb);

            _character.Draw(_gfx.Context, _frameCb);
        }
        #endregion

        #region Setup
        /// <summary>
        /// The capability probe runs first and aborts on failure. Then the device and swap chain
        /// are created from the pending window, then shaders, layout, buffers and states. _ready is
        /// set before LoadCharacter, so a character failure leaves the triangle path working.
        /// </summary>
        private bool Initialise()
        {
            Capabilities = GpuCapabilities.Probe();
            if (!Capabilities.Available)
            {
                LastError = Capabilities.Reason;
                return false;
            }

            if (!_gfx.Create(_pendingHwnd, _pendingWidth, _pendingHeight))
            {
                LastError = _gfx.LastError;
                return false;
            }

            try
            {
                _shaders = new ShaderCompiler(_gfx.Device, _gfx.Level);
                _vs = _shaders.VertexShader("test", TestShader, "VSMain");
                _ps = _shaders.PixelShader("test", TestShader, "PSMain");

                if (_vs == null || _ps == null)
                {
                    LastError = _shaders.LastError;
                    return false;
                }

                var layoutElements = new[]
                {
                    new InputElementDescription("POSITION", 0, Format.R32G32B32_Float,    0,  0),
                    new InputElementDescription("COLOR",    0, Format.R32G32B32A32_Float, 12, 0),
                };
                _layout = _gfx.Device.CreateInputLayout(layoutElements, _shaders.VertexBytecode("test"));

                var verts = new[]
                {
                    new Vertex(0f,    1f, 0f,  0.31f, 0.62f, 0.88f),
                    new Vertex(1f, -0.8f, 0f,  0.90f, 0.72f, 0.35f),
                    new Vertex(-1f,-0.8f, 0f,  0.85f, 0.35f, 0.40f),
                };
                _vertices = _gfx.Device.CreateBuffer(verts, BindFlags.VertexBuffer);

                // 64 bytes is one float4x4, the WorldViewProjection cbuffer of TestShader.
                _constants = _gfx.Device.CreateBuffer(new BufferDescription
                    (64, BindFlags.ConstantBuffer));
                _frameCb = _gfx.Device.CreateBuffer(new BufferDescription
                    (224, BindFlags.ConstantBuffer));

                // Culling is off, so the rotating triangle stays visible from behind. Depth uses
                // LessEqual with writes enabled.
                _raster = _gfx.Device.CreateRasterizerState(new RasterizerDescription
                {
                    CullMode = CullMode.None, FillMode = FillMode.Solid,
                    DepthClipEnable = true, MultisampleEnable = false,
                });
                _depth = _gfx.Device.CreateDepthStencilState(new DepthStencilDescription
                {
                    DepthEnable = true, DepthWriteMask = DepthWriteMask.All,
                    DepthFunc = ComparisonFunction.LessEqual,
                });

                _ready = true;
                Log.Info("D3D11: superficie pronta - " + Capabilities);
                LoadCharacter();
                return true;
            }
            catch (Exception e)
            {
                // Any exception during pipeline setup leaves _ready false and is logged with its
                // type name.
                LastError = e.GetType().Name + ": " + e.Message;
                Log.Warn("D3D11: inizializzazione fallita: " + LastError);
                return false;
            }
        }

        private struct Vertex
        {
            public System.Numerics.Vector3 Position;
            public System.Numerics.Vector4 Color;
            public Vertex(float x, float y, float z, float r, float g, float b)
            {
                Position = new System.Numerics.Vector3(x, y, z);
                Color = new System.Numerics.Vector4(r, g, b, 1f);
            }
        }

        /// <summary>Minimal shader that proves context, constant buffer, shader compile for the active feature level, input layout, buffer upload and draw.</summary>
        private const string TestShader =
@"
cbuffer Frame : register(b0)
{
    float4x4 WorldViewProjection;
};

struct VSIn  { float3 pos : POSITION; float4 col : COLOR; };
struct VSOut { float4 pos : SV_POSITION; float4 col : COLOR; };

VSOut VSMain(VSIn input)
{
    VSOut o;
    o.pos = mul(float4(input.pos, 1.0f), WorldViewProjection);
    o.col = input.col;
    return o;
}

float4 PSMain(VSOut input) : SV_TARGET
{
    return input.col;
}
";
        #endregion

        #region Status
        public string LastError { get; private set; } = "";

        /// <summary>
        /// When not ready, only the last error is shown. Otherwise loop timings come first, then
        /// either the triangle with any character error or the mode with vertex, triangle and
        /// draw-call counts, then the capability summary.
        /// </summary>
        public string Status()
        {
            if (!_ready)
                return "D3D11 non attivo" + (string.IsNullOrEmpty(LastError) ? "" : ": " + LastError);

            string what = !CharacterReady
                ? "triangolo" + (string.IsNullOrEmpty(LastError) ? "" : " - " + LastError)
                : string.Format("{0}  {1} v  {2} tri  {3} draw", Mode,
                    _character.VertexCount, _character.TriangleCount, _character.DrawCalls);

            return string.Format("D3D11  {0:F0} fps  {1:F1} ms  picco {2:F1} ms  sim {3:F2} ms  stalli {4}  |  {5}  |  {6}",
                _loop.FramesPerSecond, _loop.FrameMilliseconds, _loop.WorstMilliseconds,
                _loop.SimulationMilliseconds, _loop.Stalls, what,
                Capabilities != null ? Capabilities.ToString() : "");
        }
        #endregion

        public void Dispose()
        {
            // The loop is stopped and disposed before any GPU object is released, since Draw and
            // Simulate use those objects. The character goes before the texture manager it was
            // built with, the graphics device after everything created from it, and the host last.
            _loop.Stop();
            _loop.Dispose();
            try
            {
                if (_character != null) { _character.Dispose(); _character = null; }
                if (_textures != null) { _textures.Dispose(); _textures = null; }
                if (_avatar != null) { _avatar.Dispose(); _avatar = null; }
                if (_depth != null) _depth.Dispose();
                if (_raster != null) _raster.Dispose();
                if (_frameCb != null) _frameCb.Dispose();
                if (_constants != null) _constants.Dispose();
                if (_vertices != null) _vertices.Dispose();
                if (_layout != null) _layout.Dispose();
                if (_shaders != null) _shaders.Dispose();
            }
            catch (Exception e) { Log.Warn("D3D11: rilascio risorse: " + e.Message); }
            _gfx.Dispose();
            try { if (Host != null) Host.Dispose(); } catch {}
            Host = null;
        }
    }
}
