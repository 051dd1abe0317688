/*
 * Implements the per-frame passes, the draining of pending changes, device setup and teardown for
 * the Direct3D 11 renderer. BuildMatrices gives the camera and sun matrices. The shadow pass
 * writes a depth map with the sun matrix. The main pass fills a colour target and a view-normal
 * target over the shared depth buffer. The SSAO pass turns the normals into an occlusion texture
 * and blurs it, and the post pass combines colour, blurred occlusion and normals straight into the
 * back buffer. ApplyPending copies the values queued under _gate and applies them to SceneGpu
 * outside the lock. Initialise builds shaders, buffers and fixed states once, and Dispose releases
 * them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using Autodesk.Revit.DB;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.Mathematics;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Scene;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.Rendering.D3D
{
    // Passaggi, aggiornamento del ciclo, inizializzazione e rilascio del renderer Direct3D 11.
    internal sealed partial class D3D11Renderer
    {
        // ------------------------------------------------------------ passaggi

        private Vector3 LightVector()
        {
            var sky = _sky;
            // The vector points from the scene toward the sun, because BuildMatrices places the
            // light eye along it, beyond the subject.
            return Vector3.Normalize(new Vector3((float)sky.SunX, (float)sky.SunY, (float)sky.SunZ));
        }

        // Matrici di vista, proiezione e luce del fotogramma.
        private void BuildMatrices(out Matrix4x4 view, out Matrix4x4 projection, out Matrix4x4 light)
        {
            // Revit XYZ doubles are narrowed to float for System.Numerics.
            var eye = new Vector3((float)_eye.X, (float)_eye.Y, (float)_eye.Z);
            var fwd = new Vector3((float)_forward.X, (float)_forward.Y, (float)_forward.Z);
            // A near-zero forward falls back to +Y, so Normalize and CreateLookAt get a usable
            // direction.
            if (fwd.LengthSquared() < 1.0e-9f) fwd = new Vector3(0.0f, 1.0f, 0.0f);
            fwd = Vector3.Normalize(fwd);

            // Se si guarda quasi esattamente in verticale, l'asse alto della camera non puo'
            // essere Z, altrimenti la base della vista e' degenere e tutta la geometria collassa.
            Vector3 up = Vector3.UnitZ;
            if (Math.Abs(Vector3.Dot(fwd, up)) > 0.999f) up = Vector3.UnitY;

            view = Matrix4x4.CreateLookAt(eye, eye + fwd, up);

            double v = _verticalFov * Math.PI / 180.0;
            // The angle is converted from degrees (55 gives about 0.96 rad). The near plane is
            // 0.25 and the far plane 2000, in model units.
            projection = Matrix4x4.CreatePerspectiveFieldOfView((float)v, (float)_aspect, 0.25f, 2000.0f);

            // La luce guarda un'area centrata appena davanti all'avatar: le ombre
            // servono dove ci si sta muovendo.
            Vector3 subject = new Vector3((float)_avatarPosition.X, (float)_avatarPosition.Y,
                (float)_avatarPosition.Z) + new Vector3(fwd.X, fwd.Y, 0.0f) * (float)SubjectForward;
            Vector3 ld = LightVector();
            // The light eye sits 60 units from the subject along the sun direction. With the
            // orthographic depth running from 1 to 140, geometry up to 80 units beyond the subject
            // still falls in the map, inside a 40 by 40 square.
            Vector3 lightEye = subject + ld * (float)LightDistance;
            // Swaps the up axis when the sun is within about 18 degrees of vertical (|z| above
            // 0.95), the same degeneracy guard as the camera.
            Vector3 lightUp = Math.Abs(ld.Z) > 0.95f ? Vector3.UnitY : Vector3.UnitZ;

            var lightView = Matrix4x4.CreateLookAt(lightEye, subject, lightUp);
            var lightProj = Matrix4x4.CreateOrthographic((float)ShadowExtent, (float)ShadowExtent,
                (float)ShadowNear, (float)ShadowFar);
            // Row-vector order: points go through the light view first and then the orthographic
            // projection, matching the view * projection used for the camera.
            light = lightView * lightProj;
        }

        private void PoseCharacter()
        {
            // Skips posing until the character mesh is uploaded and a procedural avatar is set.
            if (_character == null || !_character.Ready || _avatar == null) return;

            var move = Transform3.Translation(_avatarPosition.X, _avatarPosition.Y, _avatarPosition.Z);
            // Combines the avatar translation with a Z rotation by minus the heading. The bone
            // matrices come from the avatar itself.
            var pose = Transform3.Mul(move, Transform3.RotZ(-_avatarHeading));
            _character.SetPose(_avatar.SkinMatrices, pose);
        }

        /// <summary>
        /// Fills the 49 Vector4 light block, 784 bytes: slot 0 holds the count in x, slots 1 to 24
        /// hold position and inverse squared range, and slots 25 to 48 hold colour. The lights
        /// nearest the eye within reach are kept by an insertion sort, which keeps _lightDist and
        /// _lightIndex ordered by squared distance.
        /// </summary>
        private void UploadLights(ID3D11DeviceContext ctx, SkySettings sky)
        {
            int n = 0;
            bool projectLightsEnabled = AvatarSettings.ProjectLightsEnabled && _lights != null && _lights.Count > 0;
            // Without an enabled sky, night counts as full (1.0), so project lights are used at
            // any hour. With a sky they are skipped while night is 0.05 or less.
            double night = sky != null && sky.Enabled ? sky.Night : 1.0;
            if (projectLightsEnabled && night > 0.05)
            {
                int kept = 0;
                for (int i = 0; i < _lights.Count; i++)
                {
                    var lz = _lights[i];
                    double dx = lz.X - _eye.X, dy = lz.Y - _eye.Y, dz = lz.Z - _eye.Z;
                    double d2 = dx * dx + dy * dy + dz * dz;

                    // Fuori portata si scarta; dentro, una selezione parziale per distanza.
                    double r2 = (lz.Range + AvatarUnits.M(6.0)) * (lz.Range + AvatarUnits.M(6.0));
                    // Reach is the light range plus 6 metres converted by AvatarUnits.M. Squared
                    // values are compared, so no square root is taken.
                    if (d2 > r2) continue;
                    // Once 24 lights are kept, a candidate no closer than the farthest one is
                    // dropped. Otherwise it starts in the last slot, overwriting the farthest, and
                    // moves toward the front.
                    if (kept == MaxLights && d2 >= _lightDist[kept - 1]) continue;
                    int at = kept < MaxLights ? kept : MaxLights - 1;
                    // For example, with kept distances 1, 4 and 9 and a new d2 of 5: at starts at
                    // 3, 9 moves to index 3, and the new light lands at index 2.
                    while (at > 0 && _lightDist[at - 1] > d2)
                    {
                        _lightDist[at] = _lightDist[at - 1];
                        _lightIndex[at] = _lightIndex[at - 1];
                        at--;
                    }
                    _lightDist[at] = d2;
                    _lightIndex[at] = i;
                    if (kept < MaxLights) kept++;
                }

                // Colori sopra il bianco saturano in fretta su tre canali e il risultato
                // tira al giallo invece di illuminare di piu'.
                float scale = 0.45f * (float)(night * night);
                // The colour scale is 0.45 times night squared: night 0.5 gives 0.1125, and full
                // night gives 0.45.
                for (int k = 0; k < kept; k++)
                {
                    var lz = _lights[_lightIndex[k]];
                    // Range is floored at half a metre so the inverse square stays bounded. w
                    // carries 1/range², so a range of 4 gives 0.0625.
                    float range = (float)Math.Max(AvatarUnits.M(0.5), lz.Range);
                    _lightData[1 + k] = new Vector4((float)lz.X, (float)lz.Y, (float)lz.Z,
                        1.0f / (range * range));
                    _lightData[1 + MaxLights + k] = new Vector4(
                        (float)lz.R * scale, (float)lz.G * scale, (float)lz.B * scale, 0.0f);
                    n++;
                }
            }

            // Slots past the count are reset to black with w 1, so no entry from an earlier frame
            // remains in the buffer.
            for (int i = n; i < MaxLights; i++)
            {
                _lightData[1 + i] = new Vector4(0.0f, 0.0f, 0.0f, 1.0f);
                _lightData[1 + MaxLights + i] = new Vector4(0.0f, 0.0f, 0.0f, 0.0f);
            }
            _lightData[0] = new Vector4(n, 0.0f, 0.0f, 0.0f);
            _lightsUsed = n;
            // The whole array is uploaded each frame, even when no light is kept.
            ctx.UpdateSubresource(_lightData, _lightCb);
        }

        // Passaggio dell'ombra: mappa di profondita' dal punto di vista della luce
        private void ShadowPass(ID3D11DeviceContext ctx)
        {
            // Depth-only pass: there is no colour target, the shadow depth is cleared to 1, and
            // the viewport covers the full 2048-pixel square map.
            ctx.OMSetRenderTargets((ID3D11RenderTargetView)null, _targets.ShadowDepth);
            ctx.ClearDepthStencilView(_targets.ShadowDepth, DepthStencilClearFlags.Depth, 1.0f, 0);
            ctx.RSSetViewport(0.0f, 0.0f, ShadowMapSize, ShadowMapSize, 0.0f, 1.0f);

            if (_scene != null)
            {
                _scene.DrawShadow(ctx, _frameCb);
                // Each visible scene batch counts as one call here, and the same count is added
                // again in MainPass.
                DrawCalls += _scene.VisibleBatches;
            }
            // Il fantasma non proietta ombre: niente personaggio nella mappa.
            if (!_avatarGhost && !_avatarHidden && !_avatarAutoHidden && _character != null)
            {
                _character.DrawShadow(ctx, _frameCb);
                DrawCalls++;
            }
            // Unbinds the shadow depth target so MainPass can bind the same texture as a shader
            // resource.
            ctx.OMSetRenderTargets((ID3D11RenderTargetView)null, (ID3D11DepthStencilView)null);
        }

        // Passaggio principale: scena e avatar insieme, con il suo depth buffer
        private void MainPass(ID3D11DeviceContext ctx, Matrix4x4 viewProjection, SkySettings sky)
        {
            // Due bersagli: colore e normali di vista. Le normali servono all'SSAO.
            ctx.OMSetRenderTargets(
                new[] { _targets.ColourTarget, _targets.NormalTarget }, _gfx.DepthView);
            // Colour is cleared to the horizon colour, so with the sky off or its shaders missing
            // the background is that colour. Normals are cleared to zero.
            ctx.ClearRenderTargetView(_targets.ColourTarget, new Color4(
                (float)sky.HorizonR, (float)sky.HorizonG, (float)sky.HorizonB, 1.0f));
            ctx.ClearRenderTargetView(_targets.NormalTarget, new Color4(0.0f, 0.0f, 0.0f, 0.0f));
            ctx.ClearDepthStencilView(_gfx.DepthView, DepthStencilClearFlags.Depth, 1.0f, 0);
            ctx.RSSetViewport(0.0f, 0.0f, _gfx.Width, _gfx.Height, 0.0f, 1.0f);

            // The sky is drawn first with depth testing off, so the scene drawn afterwards covers
            // it.
            if (sky.Enabled) SkyPass(ctx, viewProjection, sky);

            ctx.PSSetSampler(0, _linearClamp);
            ctx.PSSetSampler(1, _pointClamp);
            // Slot 4 gets the shadow map only when ShadowPass ran this frame; otherwise it gets
            // null.
            ctx.PSSetShaderResource(SlotShadow, _shadowsThisFrame ? _targets.ShadowView : null);
            // The light block filled by UploadLights goes to pixel-shader slot b3.
            ctx.PSSetConstantBuffer(3, _lightCb);

            if (_scene != null)
            {
                _scene.Draw(ctx, _frameCb);
                DrawCalls += _scene.VisibleBatches;
            }

            // Il fantasma non disegna il personaggio: c'e' il cursore al suo posto.
            if (!_avatarGhost && !_avatarHidden && !_avatarAutoHidden && _character != null && _avatar != null)
            {
                _character.Draw(ctx, _frameCb);
                DrawCalls += _character.DrawCalls;
            }

            // Releases the shadow texture as an input before the next frame's ShadowPass writes it
            // as depth.
            ctx.PSSetShaderResource(SlotShadow, (ID3D11ShaderResourceView)null);
            // Unbinding both targets lets SsaoPass and PostPass read the normal and colour
            // textures.
            ctx.OMSetRenderTargets((ID3D11RenderTargetView)null, (ID3D11DepthStencilView)null);
        }

        // ------------------------------------------------------------ cielo

        private void SkyPass(ID3D11DeviceContext ctx, Matrix4x4 viewProjection, SkySettings sky)
        {
            // Returns without drawing when any sky resource is missing, which leaves the horizon
            // clear colour.
            if (_skyPs == null || _skyVs == null || _skyCb == null) return;

            Matrix4x4 inv;
            // If the view-projection cannot be inverted, the sky is skipped for this frame.
            if (!Matrix4x4.Invert(viewProjection, out inv)) return;

            // The sun height goes in SunDirection.w and the night factor in ZenithColour.w.
            // CloudParams carries cloud cover, the weather clock advanced by the loop's Simulate,
            // and a clouds on/off flag.
            var c = new SkyConstants
            {
                InverseViewProjection = inv,
                SunDirection = new Vector4((float)sky.SunX, (float)sky.SunY, (float)sky.SunZ, (float)sky.SunHeight),
                SunColour = new Vector4((float)sky.LightR, (float)sky.LightG, (float)sky.LightB, (float)sky.LightPower),
                ZenithColour = new Vector4((float)sky.ZenithR, (float)sky.ZenithG, (float)sky.ZenithB, (float)sky.Night),
                HorizonColour = new Vector4((float)sky.HorizonR, (float)sky.HorizonG, (float)sky.HorizonB, 0.0f),
                GroundColour = new Vector4((float)sky.GroundR, (float)sky.GroundG, (float)sky.GroundB, 0.0f),
                EyePosition = new Vector4((float)_eye.X, (float)_eye.Y, (float)_eye.Z, 1.0f),
                CloudLit = new Vector4((float)sky.CloudLitR, (float)sky.CloudLitG, (float)sky.CloudLitB, 0.0f),
                CloudDark = new Vector4((float)sky.CloudDarkR, (float)sky.CloudDarkG, (float)sky.CloudDarkB, 0.0f),
                CloudParams = new Vector4((float)sky.CloudCover, (float)_weatherClock,
                    sky.Clouds ? 1.0f : 0.0f, 0.0f),
            };
            ctx.UpdateSubresource(ref c, _skyCb);

            ctx.IASetInputLayout(null);
            ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
            ctx.VSSetShader(_skyVs);
            ctx.PSSetShader(_skyPs);
            ctx.PSSetConstantBuffer(0, _skyCb);
            ctx.RSSetState(_fullscreenRaster);
            ctx.OMSetDepthStencilState(_noDepth, 0);
            // Three vertices with no input layout and no vertex buffer, so positions come from the
            // vertex shader alone. Culling, depth clip and depth testing are off.
            ctx.Draw(3, 0);

            DrawCalls++;
            // Resets b0, the depth state and the raster state so the scene draws with its own
            // settings.
            ctx.PSSetConstantBuffer(0, (ID3D11Buffer)null);
            ctx.OMSetDepthStencilState((ID3D11DepthStencilState)null, 0);
            ctx.RSSetState((ID3D11RasterizerState)null);
        }

        // ------------------------------------------------------------ SSAO

        private void SsaoPass(ID3D11DeviceContext ctx, Matrix4x4 projection)
        {
            // Focal length in SSAO pixels is half the target height over the tangent of half the
            // vertical angle. For example, a height of 540 at 55 degrees gives 270 / tan 27.5° ≈
            // 519.
            double focalLength = _targets.SsaoHeight * 0.5
                / Math.Tan(_verticalFov * Math.PI / 360.0);

            var c = new SsaoConstants
            {
                Params = new Vector4(
                    (float)SsaoRadiusPixels, (float)SsaoScale, (float)SsaoMedianFactor, (float)focalLength),
                Screen = new Vector4(1.0f / _targets.SsaoWidth, 1.0f / _targets.SsaoHeight,
                    _targets.SsaoWidth, _targets.SsaoHeight),
            };
            ctx.UpdateSubresource(ref c, _ssaoCb);

            // The viewport follows the SSAO target size, which can differ from the window size.
            ctx.RSSetViewport(0.0f, 0.0f, _targets.SsaoWidth, _targets.SsaoHeight, 0.0f, 1.0f);
            ctx.IASetInputLayout(null);
            ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
            ctx.VSSetShader(_fullscreenVs);
            ctx.RSSetState(_fullscreenRaster);
            ctx.OMSetDepthStencilState(_noDepth, 0);
            // The first draw writes raw occlusion into SsaoTarget, reading the view normals from
            // t0.
            ctx.OMSetRenderTargets(_targets.SsaoTarget, (ID3D11DepthStencilView)null);

            ctx.PSSetShader(_ssaoPs);
            ctx.PSSetConstantBuffer(0, _ssaoCb);
            ctx.PSSetSampler(1, _pointClamp);
            ctx.PSSetShaderResource(0, _targets.NormalView);    // normali di vista, non profondita'
            ctx.Draw(3, 0);
            ctx.PSSetShaderResource(0, (ID3D11ShaderResourceView)null);

            // Binding the blur target unbinds SsaoTarget as an output, so the second draw can read
            // it through t1 and blur it into SsaoBlurTarget.
            ctx.OMSetRenderTargets(_targets.SsaoBlurTarget, (ID3D11DepthStencilView)null);
            ctx.PSSetShader(_ssaoBlurPs);
            ctx.PSSetShaderResource(1, _targets.SsaoView);
            ctx.Draw(3, 0);

            ctx.PSSetShaderResource(1, (ID3D11ShaderResourceView)null);
            // Unbinding leaves SsaoBlurView free to be read by PostPass.
            ctx.OMSetRenderTargets((ID3D11RenderTargetView)null, (ID3D11DepthStencilView)null);
        }

        // ------------------------------------------------------------ post-elaborazione

        private void PostPass(ID3D11DeviceContext ctx)
        {
            // SSAO strength drops to 0 when SSAO is off. FXAA and rain apply only in the final
            // debug view, and Flags.y carries the debug view index.
            var pc = new PostConstants
            {
                Params = new Vector4(1.0f / _gfx.Width, 1.0f / _gfx.Height,
                    SsaoEnabled ? (float)SsaoStrength : 0.0f, (float)Exposure),
                Flags = new Vector4(AntiAliasEnabled && Debug == DebugView.Final ? 1.0f : 0.0f,
                    (float)Debug, 0.0f, 0.0f),
                Rain = new Vector4(Debug == DebugView.Final ? (float)_sky.RainAmount : 0.0f,
                    (float)_weatherClock, (float)_weatherExposure, 0.0f),
            };
            ctx.UpdateSubresource(ref pc, _postCb);

            // Si disegna direttamente sul backbuffer: nessuna copia finale necessaria.
            ctx.OMSetRenderTargets(_gfx.BackBufferView, (ID3D11DepthStencilView)null);
            ctx.RSSetViewport(0.0f, 0.0f, _gfx.Width, _gfx.Height, 0.0f, 1.0f);
            ctx.IASetInputLayout(null);
            ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
            ctx.VSSetShader(_fullscreenVs);
            ctx.PSSetShader(_postPs);
            ctx.PSSetConstantBuffer(0, _postCb);
            ctx.PSSetSampler(0, _linearClamp);
            ctx.PSSetShaderResource(0, _targets.ColourView);
            // With SSAO off, t1 is null, matching the zero strength set above.
            ctx.PSSetShaderResource(1, SsaoEnabled ? _targets.SsaoBlurView : null);
            ctx.PSSetShaderResource(2, _targets.NormalView);
            ctx.RSSetState(_fullscreenRaster);
            ctx.OMSetDepthStencilState(_noDepth, 0);
            ctx.Draw(3, 0);

            // The inputs are unbound so the next MainPass can render into the colour and normal
            // textures again.
            ctx.PSSetShaderResource(0, (ID3D11ShaderResourceView)null);
            ctx.PSSetShaderResource(1, (ID3D11ShaderResourceView)null);
            ctx.PSSetShaderResource(2, (ID3D11ShaderResourceView)null);
        }

        // ------------------------------------------------------------ aggiornamento del ciclo

        private void ApplyPending()
        {
            // The pending values are copied into locals under the lock. The GPU work runs after
            // the lock is released, so setters on other threads wait only for the copy.
            SceneModel scene = null;
            List<RenderBatch> doorBatches = null;
            List<DoorInfo> doorList = null;
            long elementChoice = -1;
            bool highlightWasPending = false;
            byte xrayMask = 0;
            bool xrayWasPending = false;
            float cutHeight = SceneGpu.CutOff;
            bool cutWasPending = false;
            KeyValuePair<int, double>[] angles = null;

            lock (_gate)
            {
                // The scene and doors are taken and their pending fields cleared, so each one is
                // applied once.
                if (_pendingSky != null) { _sky = _pendingSky; _pendingSky = null; }
                if (_pendingScene != null) { scene = _pendingScene; _pendingScene = null; }
                if (_pendingDoorBatches != null)
                {
                    doorBatches = _pendingDoorBatches;
                    doorList = _pendingDoors;
                    _pendingDoorBatches = null;
                    _pendingDoors = null;
                }
                // Dirty flags let values such as -1, mask 0 or the cut-off count as real changes.
                if (_highlightDirty)
                {
                    elementChoice = _pendingHighlight;
                    highlightWasPending = true;
                    _highlightDirty = false;
                }
                if (_xrayDirty)
                {
                    xrayMask = _pendingXRay;
                    xrayWasPending = true;
                    _xrayDirty = false;
                }
                if (_cutDirty)
                {
                    cutHeight = _pendingCut;
                    cutWasPending = true;
                    _cutDirty = false;
                }
                if (_doorAngles.Count > 0)
                {
                    // Only the latest angle per batch survives, because SetDoorAngle overwrites
                    // the dictionary key. Clearing the dictionary means each angle is sent once.
                    angles = new KeyValuePair<int, double>[_doorAngles.Count];
                    ((System.Collections.Generic.ICollection<KeyValuePair<int, double>>)_doorAngles).CopyTo(angles, 0);
                    _doorAngles.Clear();
                }
            }

            // A new scene also replaces the light list read by UploadLights. Both are applied only
            // when SceneGpu exists.
            if (scene != null && _scene != null)
            {
                var sw = Stopwatch.StartNew();
                _scene.SetScene(scene);
                _lights = scene.Lights;

                SceneBuildSeconds = sw.Elapsed.TotalSeconds;
            }
            if (doorBatches != null && _scene != null)
            {
                _scene.SetDoors(doorBatches, doorList);
            }
            if (angles != null && _scene != null)
            {
                for (int i = 0; i < angles.Length; i++)
                {
                    _scene.SetDoorAngle(angles[i].Key, angles[i].Value);
                }
            }
            if (highlightWasPending && _scene != null)
            {
                // A negative id clears the highlight, matching ClearHighlight, which queues -1.
                if (elementChoice >= 0) _scene.SetHighlight(elementChoice);
                else _scene.ClearHighlight();
            }
            if (xrayWasPending && _scene != null)
            {
                _scene.XRayMask = xrayMask;
            }
            if (cutWasPending && _scene != null)
            {
                _scene.CutHeight = cutHeight;
            }

            // I valori dei controlli possono invece essere giunti PRIMA che i dati esistessero
            // (impostazioni persistenti ripristinate all'avvio, trasparenza di una categoria
            // scelta subito dopo il carico): senza questo passaggio la loro dirty bit verrebbe
            // spesa su un modello nullo e non verrebbe mai riapplicata.
            if (scene != null && _scene != null)
            {
                lock (_gate)
                {
                    _scene.XRayMask = _pendingXRay;
                    _scene.CutHeight = _pendingCut;
                }
            }

            // Il personaggio si carica sul ciclo di disegno, quando il dispositivo esiste gia',
            // e si ricarica se l'asset cambia.
            if (_character != null && _avatar != null && _avatar.Asset != null)
            {
                // Uploads again when the mesh is not ready or holds a different asset. After a
                // failure the check runs again on the next frame.
                if (!_character.Ready || !_character.Holds(_avatar.Asset))
                {
                    if (!_character.Upload(_avatar.Asset, _shaders))
                    {
                        Log.Warn("  Avatar Pipeline:   FAIL  " + _character.LastError);
                        return;
                    }
                    Log.Info("  Avatar Pipeline:   OK  " + _character.TriangleCount + " triangoli, "
                        + _character.MaterialCount + " materiali, "
                        + _character.TextureCount + " texture");
                    Log.Info("D3D11 AVATAR DIAGNOSTIC\n  " + _character.Diagnostic);
                }
            }
        }

        // ------------------------------------------------------------ inizializzazione

        private bool Initialise()
        {
            // Creates the device from the window handle and size recorded by OnSurfaceReady.
            if (!_gfx.Create(_pendingHwnd, _pendingWidth, _pendingHeight))
            {
                LastError = _gfx.LastError;
                return false;
            }

            // Minimal quality turns shadows and SSAO off. Medium caps SSAO strength at 0.35, so
            // the default 0.55 becomes 0.35.
            var cap = GpuCapabilities.Probe();
            if (cap.SuggestedQuality == RenderQuality.Minimal)
            {
                ShadowsEnabled = false;
                SsaoEnabled = false;
            }
            else if (cap.SuggestedQuality == RenderQuality.Medium && SsaoStrength > 0.35)
            {
                SsaoStrength = 0.35;
            }
            Log.Info("D3D11: adattatore " + cap.AdapterName + "  qualita' " + cap.SuggestedQuality
                + "  ombre " + (ShadowsEnabled ? "ON" : "OFF") + "  AO " + (SsaoEnabled ? "ON" : "OFF"));

            try
            {
                _shaders = new ShaderCompiler(_gfx.Device, _gfx.Level);
                _textures = new TextureManager(_gfx.Device);
                _targets = new RenderTargets(_gfx.Device);

                // La mappa dell'ombra e' indipendente dalle dimensioni della vista.
                if (!_targets.CreateShadow())
                {
                    LastError = _targets.LastError;
                    return false;
                }

                string post = ShaderLibrary.Source("PostProcess.hlsl");
                string ssao = ShaderLibrary.Source("Ssao.hlsl");
                // The post and SSAO sources are required and each supplies two entry points;
                // without them initialisation stops.
                if (post == null || ssao == null)
                {
                    LastError = "shader di post non trovati";
                    return false;
                }

                _fullscreenVs = _shaders.VertexShader("post", post, "VSMain");
                _postPs = _shaders.PixelShader("post", post, "PSMain");
                _ssaoPs = _shaders.PixelShader("ssao", ssao, "PSMain");
                _ssaoBlurPs = _shaders.PixelShader("ssao_blur", ssao, "PSBlur");

                if (_fullscreenVs == null || _postPs == null || _ssaoPs == null || _ssaoBlurPs == null)
                {
                    LastError = _shaders.LastError;
                    return false;
                }

                // Il cielo e' opzionale: se il file non compila, il fondo resta il colore
                // di orizzonte.
                string sky = ShaderLibrary.Source("Sky.hlsl");
                // A missing or failing sky shader only logs a warning. SkyPass then finds null
                // shaders and skips.
                if (sky != null)
                {
                    _skyVs = _shaders.VertexShader("sky", sky, "VSMain");
                    _skyPs = _shaders.PixelShader("sky", sky, "PSMain");
                    if (_skyVs == null || _skyPs == null)
                    {
                        Log.Warn("D3D11: cielo non disponibile: " + _shaders.LastError);
                    }
                }
                else
                {
                    Log.Warn("D3D11: Sky.hlsl non trovato fra le risorse: cielo disattivato");
                }

                // The sizes match the structures uploaded each frame. 784 bytes is 49 Vector4
                // values of 16 bytes, 48 is the three Vector4 fields of PostConstants, and 32 is
                // the two of SsaoConstants.
                _frameCb = _gfx.Device.CreateBuffer(new BufferDescription(
                    224, BindFlags.ConstantBuffer));
                _postCb = _gfx.Device.CreateBuffer(new BufferDescription(
                    48, BindFlags.ConstantBuffer));
                _ssaoCb = _gfx.Device.CreateBuffer(new BufferDescription(
                    32, BindFlags.ConstantBuffer));
                _skyCb = _gfx.Device.CreateBuffer(new BufferDescription(
                    208, BindFlags.ConstantBuffer));
                _lightCb = _gfx.Device.CreateBuffer(new BufferDescription(
                    784, BindFlags.ConstantBuffer));

                // The linear clamp sampler is bound at s0 and the point clamp sampler at s1 by the
                // passes.
                _linearClamp = _gfx.Device.CreateSamplerState(new SamplerDescription
                {
                    Filter = Filter.MinMagMipLinear,
                    AddressU = TextureAddressMode.Clamp,
                    AddressV = TextureAddressMode.Clamp,
                    AddressW = TextureAddressMode.Clamp,
                    ComparisonFunc = ComparisonFunction.Never,
                    MinLOD = 0.0f,
                    MaxLOD = float.MaxValue,
                });
                _pointClamp = _gfx.Device.CreateSamplerState(new SamplerDescription
                {
                    Filter = Filter.MinMagMipPoint,
                    AddressU = TextureAddressMode.Clamp,
                    AddressV = TextureAddressMode.Clamp,
                    AddressW = TextureAddressMode.Clamp,
                    ComparisonFunc = ComparisonFunction.Never,
                    MinLOD = 0.0f,
                    MaxLOD = float.MaxValue,
                });
                // No culling and no depth clip for the full-screen draws.
                _fullscreenRaster = _gfx.Device.CreateRasterizerState(new RasterizerDescription
                {
                    CullMode = CullMode.None,
                    FillMode = FillMode.Solid,
                    DepthClipEnable = false,
                });
                // Depth test and depth writes are off for the sky and full-screen passes.
                _noDepth = _gfx.Device.CreateDepthStencilState(new DepthStencilDescription
                {
                    DepthEnable = false,
                    DepthWriteMask = DepthWriteMask.Zero,
                    DepthFunc = ComparisonFunction.Always,
                });

                _scene = new SceneGpu(_gfx.Device);
                if (!_scene.CreateShaders(_shaders))
                {
                    LastError = _scene.LastError;
                    return false;
                }
                _character = new CharacterGpu(_gfx.Device, _textures);

                // _ready turns true only after every required resource exists. The targets are
                // sized once here and then on each frame by Draw.
                _ready = true;
                _targets.Resize(_gfx.Width, _gfx.Height);
                LogReport();
                return true;
            }
            catch (Exception ex)
            {
                // Any exception during setup leaves _ready false and records the exception type
                // and message.
                LastError = ex.GetType().Name + ": " + ex.Message;
                Log.Warn("D3D11: inizializzazione fallita: " + LastError);
                return false;
            }
        }

        // Resoconto di inizializzazione: backend, livello di funzionalita', nome della scheda,
        // stato di ogni componente.
        private void LogReport()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Renderer initialization:");
            sb.AppendLine("  Backend          D3D11");

            // Capabilities are probed again rather than kept from Initialise. The VRAM value
            // shifted right by 20 bits gives megabytes.
            var cap = GpuCapabilities.Probe();
            sb.AppendLine("  Feature level    " + cap.FeatureLevel);
            sb.AppendLine("  Adapter          " + cap.AdapterName);

            if (cap.DedicatedVideoMemory > 0)
            {
                sb.AppendLine("  VRAM             " + (cap.DedicatedVideoMemory >> 20) + " MB (solo diagnostica)");
            }
            for (int i = 0; i < cap.Steps.Count; i++) sb.AppendLine(cap.Steps[i]);

            sb.AppendLine("  Context          OK");
            sb.AppendLine("  Render target    " + _targets.Width + "x" + _targets.Height
                + "  R16G16B16A16_Float x2");
            sb.AppendLine("  Depth buffer     OK");
            sb.AppendLine("  Scene shader     " + (_scene != null && _scene.Ready ? "OK" : "FALLITO"));
            sb.AppendLine("  Skinning shader  " + (_character != null && _character.Ready ? "OK" : "in attesa dell'asset"));
            sb.AppendLine("  Shadow map       " + (ShadowsEnabled ? ShadowMapSize.ToString() + "x" + ShadowMapSize.ToString() : "DISABILITATA"));
            sb.AppendLine("  Sky              " + (_skyPs == null ? "shader assente" : (_sky.Enabled ? "ATTIVO  ore " + SkySettings.Clock(_sky.Hour) : "spento")));
            sb.AppendLine("  Normal map       " + (_character != null && _character.HasNormalMap ? "ATTIVA" : "assente"));
            sb.AppendLine("  PBR material     ATTIVO  (GGX + Smith + Fresnel)");
            sb.AppendLine("  SSAO             " + (SsaoEnabled ? _targets.SsaoWidth + "x" + _targets.SsaoHeight : "DISABILITATA"));
            sb.AppendLine("  Tone mapping     ATTIVO  (filmic, esposizione " + Exposure.ToString("0.00") + ")");
            sb.AppendLine("  Anti-alias       " + (AntiAliasEnabled ? "FXAA" : "spento"));
            sb.AppendLine("  Materials        " + (_character != null ? _character.MaterialCount : 0));
            sb.AppendLine("  Bones            " + CharacterGpu.MaxBones + " slot");
            sb.AppendLine("  Avatar triangles " + (_character != null ? _character.TriangleCount : 0));
            sb.AppendLine("  Scene triangles  " + (_scene != null ? _scene.TotalTriangles : 0));
            Log.Info(sb.ToString().TrimEnd());
        }

        // ------------------------------------------------------------ IWalkRenderer

        // Resoconto di validazione visiva, registrato su richiesta.
        public void LogValidationPassed()
        {
            var cap = GpuCapabilities.Probe();
            // Scene triangles here are the visible ones, unlike the total shown by LogReport.
            // Timings are those of the last frame.
            string line = "D3D11 VISUAL VALIDATION PASSED\n"
                + "  backend            Direct3D 11\n"
                + "  feature level      " + cap.FeatureLevel + "\n"
                + "  adapter            " + cap.AdapterName + "\n"
                + "  avatar triangles   " + (_character != null ? _character.TriangleCount : 0) + "\n"
                + "  scene triangles    " + (_scene != null ? _scene.VisibleTriangles : 0) + "\n"
                + "  draw calls         " + DrawCalls + "\n"
                + "  fps                " + _loop.FramesPerSecond.ToString("0") + "\n"
                + "  frame              " + _loop.FrameMilliseconds.ToString("0.0") + " ms  (picco " + _loop.WorstMilliseconds.ToString("0.0") + ")\n"
                + "  passaggi           ombra " + ShadowMs.ToString("0.00") + "  scena " + MainMs.ToString("0.00")
                + "  AO " + SsaoMs.ToString("0.00") + "  post " + PostMs.ToString("0.00") + "  present " + PresentMs.ToString("0.00") + " ms\n"
                + "  textures           " + (_character != null ? _character.TextureCount : 0) + "\n"
                + "  materials          " + (_character != null ? _character.MaterialCount : 0) + "\n"
                + "  bones              " + CharacterGpu.MaxBones + "\n"
                + "  shadow resolution  " + ShadowMapSize + "\n"
                + "  AO resolution      " + _targets.SsaoWidth + "x" + _targets.SsaoHeight;
            Log.Info(line);
        }

        /// <summary>
        /// Returns the same text as Status.
        /// </summary>
        public string GpuTimings { get { return Status(); } }

        public string Status()
        {
            if (!_ready)
            {
                return "D3D11 non attivo" + (LastError.Length > 0 ? ": " + LastError : "");
            }
            // Arguments are indexed, so present ({5}) prints after post and draw calls ({4}) print
            // last.
            return string.Format(
                "ombra {0:0.00}  scena {1:0.00}  AO {2:0.00}  post {3:0.00}  present {5:0.00} ms   fermo {6:0.0} ms   draw {4}",
                ShadowMs, MainMs, SsaoMs, PostMs, DrawCalls, PresentMs, IdleMs);
        }

        // ------------------------------------------------------------ rilascio

        public void Dispose()
        {
            // The loop is stopped and _ready cleared before anything is released, so Draw no
            // longer uses these resources.
            _loop.Stop();
            _loop.Dispose();
            _ready = false;

            try
            {
                // An exception here is logged and skips the rest of the block, but the device and
                // host below are still disposed.
                if (_scene != null) { _scene.Dispose(); _scene = null; }
                if (_character != null) { _character.Dispose(); _character = null; }
                if (_textures != null) { _textures.Dispose(); _textures = null; }
                if (_targets != null) { _targets.Dispose(); _targets = null; }

                Free(_noDepth); Free(_fullscreenRaster); Free(_pointClamp); Free(_linearClamp);
                Free(_skyCb); Free(_ssaoCb); Free(_postCb); Free(_frameCb); Free(_lightCb);
                if (_shaders != null) { _shaders.Dispose(); _shaders = null; }
            }
            catch (Exception ex)
            {
                Log.Warn("D3D11: rilascio: " + ex.Message);
            }

            _gfx.Dispose();
            try { if (_host != null) _host.Dispose(); } catch { }
            _host = null;
        }

        /// <summary>
        /// Swallows exceptions so one failing release does not stop the others in the same call.
        /// </summary>
        private static void Free(IDisposable d)
        {
            if (d == null) return;
            try { d.Dispose(); } catch { }
        }
    }
}
