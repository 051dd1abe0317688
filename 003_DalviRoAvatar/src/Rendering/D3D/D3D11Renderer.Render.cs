/*
 * Runs one frame of the Direct3D 11 renderer and holds the camera, avatar and capture entry points
 * that feed it. Other threads hand over the scene under _gate and write camera and avatar values
 * as plain fields. Draw is called by the render loop: on its first call it creates the device,
 * then it applies pending changes, builds the matrices, runs the shadow, main, optional SSAO and
 * post passes, and presents. Frame capture is a handshake through _captureState. TryCaptureFrame
 * sets it to 1 and polls; Draw sees 1 and calls ServeCapture before Present, which leaves 2 with
 * the pixels or 3 on failure.
 */
using System;
using System.Diagnostics;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using Autodesk.Revit.DB;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.Mathematics;
using Vortice.DXGI;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Scene;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.Rendering.D3D
{
    // Ciclo del fotogramma, cattura e camera del renderer Direct3D 11.
    internal partial class D3D11Renderer
    {
        // ------------------------------------------------------------ IWalkRenderer: modello

        public void SetScene(SceneModel scene)
        {
            // Only the reference is stored. ApplyPending takes it on the next frame and clears it,
            // so a second call before then replaces the first.
            lock (_gate)
            {
                _pendingScene = scene;
            }
        }

        // ------------------------------------------------------------ fotogramma

        private void Draw(double alpha)
        {
            // _created is set before Initialise runs, so a failed initialisation is not retried on
            // later frames: _ready stays false and each later call returns at the next check.
            if (!_created)
            {
                _created = true;
                if (!Initialise()) return;
            }
            if (!_ready) return;

            // Queued resizes are applied first, so the width and height read below belong to this
            // frame.
            _gfx.ApplyPendingResize();

            ApplyPending();
            // Returning here skips the whole frame, Present included, when the size-dependent
            // targets cannot be made for the current size.
            if (!_targets.Resize(_gfx.Width, _gfx.Height)) return;

            var ctx = _gfx.Context;
            DrawCalls = 0;

            Matrix4x4 view, projection, light;
            BuildMatrices(out view, out projection, out light);

            // Culling uses the same eye, direction, field of view and aspect that BuildMatrices
            // has just used.
            if (_scene != null) _scene.Cull(_eye, _forward, _verticalFov, _aspect);

            PoseCharacter();

            var sky = _sky;
            // With no sky, or with the sky disabled, the sun counts as up. Otherwise shadows need
            // a sun height above 0.02: a height of 0.01 skips the shadow pass and sets
            // ShadowParams.w to 0.
            bool sunUp = sky == null || !sky.Enabled || sky.SunHeight > 0.02;
            bool shadows = ShadowsEnabled && sunUp;  // ombre solo di giorno
            _shadowsThisFrame = shadows;
            var fc = new FrameConstants
            {
                ViewProjection = view * projection,
                LightViewProjection = light,
                LightDirection = new Vector4(LightVector(), 0.0f),
                LightColour = new Vector4((float)sky.LightR, (float)sky.LightG, (float)sky.LightB, (float)sky.LightPower),
                AmbientColour = new Vector4((float)sky.AmbientR, (float)sky.AmbientG, (float)sky.AmbientB, (float)sky.AmbientPower),
                CameraPosition = new Vector4((float)_eye.X, (float)_eye.Y, (float)_eye.Z, 1.0f),
                ShadowParams = new Vector4(1.0f / ShadowMapSize, 0.0016f, 0.78f, shadows ? 1.0f : 0.0f),
                Viewport = new Vector4(_gfx.Width, _gfx.Height, 1.0f / _gfx.Width, 1.0f / _gfx.Height),
            };
            ctx.UpdateSubresource(ref fc, _frameCb);

            // Luci artificiali: le piu' vicine al punto di vista, attenuate per l'ora.
            UploadLights(ctx, sky);

            // Timestamps bracket each pass. A skipped shadow or SSAO pass records a near-zero time
            // instead of keeping its old value.
            long t0 = Stopwatch.GetTimestamp();
            if (shadows)
            {
                ShadowPass(ctx);
            }
            long t1 = Stopwatch.GetTimestamp();
            MainPass(ctx, view * projection, sky);
            long t2 = Stopwatch.GetTimestamp();
            if (SsaoEnabled) SsaoPass(ctx, projection);
            long t3 = Stopwatch.GetTimestamp();
            PostPass(ctx);
            long t4 = Stopwatch.GetTimestamp();

            ShadowMs = Ms(t0, t1);
            MainMs = Ms(t1, t2);
            SsaoMs = Ms(t2, t3);
            PostMs = Ms(t3, t4);

            // Si copia il backbuffer PRIMA del Present: dopo, in flip-discard, non e' piu'
            // garantito e la cattura coglierebbe un frame vuoto.
            if (_captureState == 1)
            {
                ServeCapture();
            }

            long t5 = Stopwatch.GetTimestamp();
            // A failed Present clears _ready, so the following frames return early at the
            // readiness check.
            if (!_gfx.Present()) _ready = false;
            PresentMs = Ms(t5, Stopwatch.GetTimestamp());
        }

        // ------------------------------------------------------------ cattura

        private void ServeCapture()
        {
            // Reads the back buffer as BGRA. An exception is logged and handled like a failed
            // read, so once this runs the state always ends at 2 or 3, never at 1.
            byte[] bgra;
            int w, h;
            bool got = false;
            try
            {
                got = _gfx.ReadBackBuffer(out bgra, out w, out h);
            }
            catch (Exception ex)
            {
                Log.Warn("D3D11: cattura fallita: " + ex.Message);
                bgra = null;
                w = 0;
                h = 0;
            }
            if (got && bgra != null)
            {
                _captureBgra = bgra;
                _captureWidth = w;
                _captureHeight = h;
                _captureState = 2;
                return;
            }
            _captureState = 3;
        }

        private static double Ms(long a, long b)
        {
            // Converts a tick difference to milliseconds. For example, 30000 ticks at a frequency
            // of 10,000,000 gives 3.0 ms.
            return (b - a) * 1000.0 / Stopwatch.Frequency;
        }

        public bool TryCaptureScaled(double scale, out byte[] bgra, out int width, out int height)
        {
            return TryCaptureFrame(out bgra, out width, out height);
        }

        /// <summary>
        /// Must run on a thread other than the draw loop, because it sleeps while Draw serves the
        /// request. It returns false at once when the renderer is not ready. It polls up to 400
        /// times at 5 ms intervals.
        /// </summary>
        public bool TryCaptureFrame(out byte[] bgra, out int width, out int height)
        {
            bgra = null;
            width = 0;
            height = 0;
            if (!_ready) return false;

            _captureBgra = null;
            _captureWidth = 0;
            _captureHeight = 0;
            // The request is raised only after the result fields are cleared, so Draw never hands
            // back an earlier buffer as the answer.
            _captureState = 1;

            // Il ciclo di disegno serve la richiesta al fotogramma successivo: si attende
            // al massimo circa 2 s.
            for (int i = 0; i < 400 && _captureState == 1; i++)
            {
                Thread.Sleep(5);
            }

            bool got = _captureState == 2 && _captureBgra != null;
            if (got)
            {
                bgra = _captureBgra;
                width = _captureWidth;
                height = _captureHeight;
            }
            _captureBgra = null;
            // Resetting to 0 after a timeout means a later Draw finds no request and does not read
            // the back buffer.
            _captureState = 0;
            return got;
        }

        /// <summary>
        /// These plain fields are read on the next frame by BuildMatrices and PoseCharacter.
        /// </summary>
        public void UpdateAvatar(XYZ position, double heading, double dt, double groundZ)
        {
            _avatarPosition = position;
            _avatarHeading = heading;
            _groundZ = groundZ;
        }

        // ------------------------------------------------------------ IWalkRenderer: camera

        public void UpdateCamera(XYZ eye, XYZ forward, double dt)
        {
            // A null argument keeps the previous eye or direction.
            if (eye != null) _eye = eye;
            if (forward != null) _forward = forward;
        }

        public void UpdateFieldOfView(double width, double height)
        {
            // Non-positive sizes are ignored, so a collapsed view keeps its last aspect instead of
            // dividing by zero.
            if (width > 0.0 && height > 0.0) _aspect = width / height;
        }

        public void SetVerticalFov(double degrees, double width, double height)
        {
            // Stesso intervallo di tutto il resto della soluzione (30..90).
            if (degrees < 30.0) degrees = 30.0;
            // For example, 120 becomes 90 and 10 becomes 30. The aspect is refreshed only when
            // both sizes are positive.
            if (degrees > 90.0) degrees = 90.0;
            _verticalFov = degrees;
            UpdateFieldOfView(width, height);
        }
    }
}
