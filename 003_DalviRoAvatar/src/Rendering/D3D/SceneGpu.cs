using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using Autodesk.Revit.DB;
using DalviRo.Avatar.Scene;
using DalviRo.Avatar.Util;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace DalviRo.Avatar.Rendering.D3D
{
    /// <summary>
    /// La geometria della scena sulla GPU: lotti statici e porte, con il culling per
    /// distanza e per cono di vista.
    /// </summary>
    internal sealed class SceneGpu : IDisposable
    {
        public bool Ready { get; private set; }

        /// <summary>
        /// Quello che il viewer disegna in questo momento: filo di ferro al posto dei
        /// triangoli quando è attivo. I lotti sono gli stessi, cambia solo lo stato della pipeline.
        /// </summary>
        public bool Wireframe { get; set; }

        /// <summary>Maschera delle categorie trasparenti, vedi <see cref="RenderSettings.XRayMask"/>.</summary>
        public byte XRayMask { get; set; }

        /// <summary>
        /// Altezza del taglio nella scena, in piedi.
        /// </summary>
        public float CutHeight { get; set; } = CutOff;

        /// <summary>
        /// Il taglio spento per il pass dell'ombra: CutHeight non viene toccato, il valore
        /// passa fra le costanti del shader al suo posto.
        /// </summary>
        public const float CutOff = 1e9f;

        /// <summary>
        /// Oltre questo raggio i lotti non si disegnano affatto.
        /// </summary>
        public double ViewDistance { get; set; } = 200.0;

        /// <summary>Falso per disegnare tutti i lotti senza culling.</summary>
        public bool CullingEnabled { get; set; } = true;

        public int TotalBatches { get { return _static.Count + _doors.Count; } }
        public int TotalTriangles { get; private set; }
        public int VisibleBatches { get; private set; }
        public int VisibleTriangles { get; private set; }
        public int DoorCount { get { return _doors.Count; } }
        public int DoorTriangles { get; private set; }
        public string LastError { get; private set; } = "";

        public double CullMilliseconds { get; private set; }

        private readonly ID3D11Device _device;

        private ID3D11VertexShader _vs;
        private ID3D11VertexShader _vsShadow;    // pass dell'ombra
        private ID3D11PixelShader _ps;
        private ID3D11InputLayout _layout;
        private ID3D11Buffer _objectCb;
        private ID3D11RasterizerState _solid;
        private ID3D11RasterizerState _wireframe;  // filo di ferro, a parità delle altre opzioni
        private ID3D11RasterizerState _shadowRaster;
        private ID3D11DepthStencilState _depth;

        private readonly List<Batch> _static = new List<Batch>();
        private readonly List<Batch> _doors = new List<Batch>();

        public SceneGpu(ID3D11Device device)
        {
            _device = device;
        }

        public bool CreateShaders(ShaderCompiler shaders)
        {
            try
            {
                string source = ShaderLibrary.Combined("Common.hlsli", "Scene.hlsl");
                if (source == null)
                {
                    LastError = "Scene.hlsl non trovato";
                    return false;
                }

                _vs = shaders.VertexShader("scene", source, "VSMain");
                _ps = shaders.PixelShader("scene", source, "PSMain");
                _vsShadow = shaders.VertexShader("scene_shadow", source, "VSShadow");
                if (_vs == null || _ps == null || _vsShadow == null)
                {
                    LastError = shaders.LastError;
                    return false;
                }

                // Offsets 0 and 12 must match SceneVertex: Position then Normal, three floats
                // each.
                InputElementDescription[] layout =
                {
                    new InputElementDescription("POSITION", 0, Format.R32G32B32_Float,   0),
                    new InputElementDescription("NORMAL",   0, Format.R32G32B32_Float,  12)
                };
                // The layout is validated against the "scene" bytecode, so VertexShader("scene")
                // must have succeeded before this line.
                _layout = _device.CreateInputLayout(layout, shaders.VertexBytecode("scene"));

                _objectCb = _device.CreateBuffer(new BufferDescription(ObjectConstants.Size, BindFlags.ConstantBuffer));

                _solid = _device.CreateRasterizerState(new RasterizerDescription
                {
                    CullMode = CullMode.Back,
                    FillMode = FillMode.Solid,
                    DepthClipEnable = true
                });

                _wireframe = _device.CreateRasterizerState(new RasterizerDescription
                {
                    CullMode = CullMode.Back,
                    FillMode = FillMode.Wireframe,
                    DepthClipEnable = true
                });

                // Ombra: facce anteriori scartate e bias di profondità.
                _shadowRaster = _device.CreateRasterizerState(new RasterizerDescription
                {
                    CullMode = CullMode.Front,
                    FillMode = FillMode.Solid,
                    DepthClipEnable = true,
                    DepthBias = 900,
                    SlopeScaledDepthBias = 2.4f
                });

                _depth = _device.CreateDepthStencilState(new DepthStencilDescription
                {
                    DepthEnable = true,
                    DepthWriteMask = DepthWriteMask.All,
                    DepthFunc = ComparisonFunction.Less
                });

                // Set only once every object exists; until then Draw and DrawShadow do nothing.
                Ready = true;
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.GetType().Name + ": " + ex.Message;
                Log.Warn("D3D11: scena, shader: " + LastError);
                return false;
            }
        }

        /// <summary>Carica la geometria statica: va fatto una volta per modello caricato.</summary>
        public void SetScene(SceneModel scene)
        {
            // Calling again replaces the previous scene. A null scene leaves it empty with zero
            // triangles.
            ReleaseBatches(_static);
            TotalTriangles = 0;
            if (scene == null)
            {
                return;
            }

            Stopwatch clock = Stopwatch.StartNew();
            int withheld = 0;
            for (int i = 0; i < scene.Batches.Count; i++)
            {
                // Glass batches are not uploaded and are left out of TotalTriangles. They are only
                // counted for the log.
                if (scene.Batches[i] != null && scene.Batches[i].Glass)
                {
                    withheld++;     // vetri: nella passata forward translucida, non nell'opaca
                    continue;
                }

                Batch batch = Upload(scene.Batches[i]);
                if (batch != null)
                {
                    _static.Add(batch);
                    TotalTriangles += batch.TriangleCount;
                }
            }

            Log.Info("D3D11: scena caricata - " + _static.Count + " lotti, " + TotalTriangles.ToString("N0")
                + " triangoli, " + clock.Elapsed.TotalSeconds.ToString("0.00") + " s"
                + (withheld > 0 ? ("  |  " + withheld + " lotti di vetro non disegnati (serve la passata forward)") : ""));
        }

        /// <summary>
        /// Carica le porte come lotti a parte, con il loro cardine: fuori dalla scena statica, perché
        /// la porta si appoggia a un angolo che cambia.
        /// </summary>
        public void SetDoors(List<RenderBatch> batches, List<DoorInfo> doors)
        {
            ReleaseBatches(_doors);
            DoorTriangles = 0;
            if (batches == null)
            {
                return;
            }

            for (int i = 0; i < batches.Count; i++)
            {
                Batch batch = Upload(batches[i]);
                if (batch == null)
                {
                    continue;
                }

                batch.IsDoor = true;
                batch.DoorIndex = i;
                if (doors != null)
                {
                    for (int j = 0; j < doors.Count; j++)
                    {
                        // The first DoorInfo whose BatchIndex matches the position in batches
                        // wins. With no match the hinge stays at (0, 0) and ElementId comes from
                        // the source batch.
                        if (doors[j].BatchIndex == i)
                        {
                            batch.HingeX = doors[j].HingeX;
                            batch.HingeY = doors[j].HingeY;
                            batch.ElementId = doors[j].ElementId;
                            break;
                        }
                    }
                }

                _doors.Add(batch);
                DoorTriangles += batch.TriangleCount;
            }
        }

        private Batch Upload(RenderBatch source)
        {
            // Fewer than three indices cannot make a triangle, so the batch is dropped.
            if (source == null || source.Indices == null || source.Indices.Length < 3)
            {
                return null;
            }

            try
            {
                int n = source.VertexCount;
                SceneVertex[] verts = new SceneVertex[n];
                for (int i = 0; i < n; i++)
                {
                    // Positions and normals are flat x, y, z arrays, three floats per vertex.
                    int v = i * 3;
                    verts[i].Position = new Vector3(source.Positions[v], source.Positions[v + 1], source.Positions[v + 2]);
                    verts[i].Normal = new Vector3(source.Normals[v], source.Normals[v + 1], source.Normals[v + 2]);
                }

                Batch batch = new Batch();
                batch.Vertices = _device.CreateBuffer(verts, BindFlags.VertexBuffer);
                batch.Indices = _device.CreateBuffer(source.Indices, BindFlags.IndexBuffer);
                batch.IndexCount = source.Indices.Length;
                batch.TriangleCount = source.TriangleCount;
                batch.Cx = source.CenterX; batch.Cy = source.CenterY; batch.Cz = source.CenterZ;
                batch.Radius = source.Radius;
                batch.ElementId = source.ElementId;
                batch.XRay = source.XRay;

                batch.Tint = new Vector4(
                    ToLinear(source.R),
                    ToLinear(source.G),
                    ToLinear(source.B),
                    1f);
                return batch;
            }
            catch (Exception ex)
            {
                // A failed batch is skipped by the caller, and only the last failure is kept.
                LastError = "lotto: " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// I colori nella scena stanno in lineare: da sRGB a lineare.
        /// </summary>
        private static float ToLinear(byte c)
        {
            // Example: 128 → 0.502 → ((0.502 + 0.055) / 1.055)^2.4 ≈ 0.216. 10 → 0.0392 / 12.92 ≈
            // 0.003.
            double v = c / 255.0;
            return (float)(v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4));
        }

        /// <summary>
        /// Ruota la porta all'angolo richiesto attorno al suo cardine, sull'asse Z.
        /// </summary>
        public void SetDoorAngle(int index, double radians)
        {
            // The index is the door's position in the batches list given to SetDoors, as the
            // renderer passes it. A door whose batch did not upload, or an unknown index, is ignored.
            Batch door = _doors.Find(d => d.DoorIndex == index);
            if (door == null)
            {
                return;
            }
            // Row vectors, so the point is moved to the hinge first, then rotated, then moved
            // back. Example: hinge (2, 3), 90°, point (3, 3) → (1, 0) → (0, 1) → (2, 4). Only X
            // and Y of the hinge are used, and Z stays fixed.
            door.World = Matrix4x4.CreateTranslation((float)-door.HingeX, (float)-door.HingeY, 0f)
                       * Matrix4x4.CreateRotationZ((float)radians)
                       * Matrix4x4.CreateTranslation((float)door.HingeX, (float)door.HingeY, 0f);
        }

        /// <summary>Elemento da mettere in evidenziato, -1 per togliere l'evidenziato.</summary>
        public void SetHighlight(long elementId)
        {
            _highlightElement = elementId;
        }

        public void ClearHighlight()
        {
            _highlightElement = -1;
        }

        private long _highlightElement = -1;

        /// <summary>
        /// A ogni frame: il frustum si esegue qui, sui centri e sui raggi precalcolati.
        /// </summary>
        public void Cull(XYZ eye, XYZ forward, double verticalFovDegrees, double aspect)
        {
            long clock = Stopwatch.GetTimestamp();
            VisibleBatches = 0;
            VisibleTriangles = 0;

            double ex = eye.X, ey = eye.Y, ez = eye.Z;
            double fx = forward.X, fy = forward.Y, fz = forward.Z;
            double fl = Math.Sqrt(fx * fx + fy * fy + fz * fz);
            // A zero-length forward falls back to +Y so the division below stays finite.
            if (fl < 1e-9) { fx = 0; fy = 1; fz = 0; fl = 1; }
            fx /= fl; fy /= fl; fz /= fl;

            // Semiapertura del cono: quella verticale allargata per il formato, con un margine,
            // limitata a ~83 °.
            double halfRad = verticalFovDegrees * Math.PI / 180.0 * 0.5;
            // Example: vertical 60°, aspect 1.5 gives 0.5236 × 1.5 + 0.35 = 1.135 rad, so the
            // threshold is cos ≈ 0.422. The cap of 1.45 rad keeps the threshold above zero.
            double cosMinusHalfV = Math.Cos(Math.Min(1.45, halfRad * Math.Max(1.0, aspect) + 0.35));
            // Oltre la distanza di vista niente.
            double viewDistance = ViewDistance;

            for (int pass = 0; pass < 2; pass++)
            {
                List<Batch> list = pass == 0 ? _static : _doors;
                for (int i = 0; i < list.Count; i++)
                {
                    Batch b = list[i];
                    // Every batch is kept visible and counted.
                    if (!CullingEnabled)
                    {
                        b.Visible = true; VisibleBatches++; VisibleTriangles += b.TriangleCount; continue;
                    }
                    double dx = b.Cx - ex, dy = b.Cy - ey, dz = b.Cz - ez;
                    double distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                    // Culled only when the whole sphere lies beyond the radius, so a large batch
                    // whose edge is within range is still tested.
                    if (distance - b.Radius > viewDistance)
                    {
                        b.Visible = false;      // fuori dal raggio, senza neanche chiedersi dove guarda
                        continue;
                    }
                    // With the eye inside or on the sphere the cone test is skipped and the batch
                    // stays visible. This also keeps distance from being zero in the division
                    // below.
                    if (distance > b.Radius)
                    {
                        // Alignment is the cosine between forward and the direction to the centre.
                        // Radius/distance is the sine of the sphere's angular radius, added so
                        // bounds that reach into the cone keep the batch. Example: centre at 70°
                        // (cos 0.342) with r/d 0.1 gives 0.442, which is kept against 0.422.
                        double alignment = (dx * fx + dy * fy + dz * fz) / distance;
                        double sine = b.Radius / distance;
                        if (alignment + sine < cosMinusHalfV)
                        {
                            b.Visible = false;
                            continue;
                        }
                    }
                    b.Visible = true; VisibleBatches++; VisibleTriangles += b.TriangleCount;
                }
            }

            CullMilliseconds = (Stopwatch.GetTimestamp() - clock) * 1000.0 / Stopwatch.Frequency;
        }

        public void Draw(ID3D11DeviceContext ctx, ID3D11Buffer frameCb)
        {
            if (!Ready)
            {
                return;
            }

            ctx.IASetInputLayout(_layout);
            ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
            ctx.VSSetShader(_vs);
            ctx.VSSetConstantBuffer(0, frameCb);
            ctx.VSSetConstantBuffer(1, _objectCb);
            ctx.PSSetShader(_ps);
            ctx.PSSetConstantBuffer(0, frameCb);
            ctx.PSSetConstantBuffer(1, _objectCb);
            ctx.OMSetDepthStencilState(_depth);

            // A zero mask makes every batch opaque, so the whole scene is drawn once with the
            // wireframe state and the second pass is skipped.
            byte mask = Wireframe ? (byte)0 : XRayMask;     // il filo di ferro scopre già tutto

            // Passata 1: l'opaco. Le categorie trasparenti non si disegnano, così davanti non
            // coprono più quello che contengono.
            ctx.RSSetState(Wireframe ? _wireframe : _solid);
            DrawList(ctx, _static, false, mask, false);
            DrawList(ctx, _doors, false, mask, false);
            // Nothing is marked translucent, so the second pass would draw nothing.
            if (mask == 0)
            {
                return;
            }

            // Passata 2: le categorie trasparenti, a filo di ferro, sopra.
            ctx.RSSetState(_wireframe);
            DrawList(ctx, _static, false, mask, true);
            DrawList(ctx, _doors, false, mask, true);
        }

        /// <summary>
        /// Il pass dell'ombra: la geometria, dal punto di vista della luce, solo profondità.
        /// </summary>
        public void DrawShadow(ID3D11DeviceContext ctx, ID3D11Buffer frameCb)
        {
            if (!Ready)
            {
                return;
            }

            ctx.IASetInputLayout(_layout);
            ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
            // Depth only, with front faces culled and a depth bias from _shadowRaster. The shadow
            // vertex shader shares the scene input layout.
            ctx.VSSetShader(_vsShadow);
            ctx.VSSetConstantBuffer(0, frameCb);
            ctx.VSSetConstantBuffer(1, _objectCb);
            ctx.PSSetShader(null);          // solo profondità
            ctx.RSSetState(_shadowRaster);
            ctx.OMSetDepthStencilState(_depth);

            // La stessa maschera delle categorie trasparenti, con il taglio spento.
            DrawList(ctx, _static, true, XRayMask, false);
            DrawList(ctx, _doors, true, XRayMask, false);
        }

        private void DrawList(ID3D11DeviceContext ctx, List<Batch> list, bool shadowPass, byte xrayMask, bool xrayPass)
        {
            for (int i = 0; i < list.Count; i++)
            {
                Batch b = list[i];
                if (!b.Visible)
                {
                    continue;
                }
                // Il lotto trasparente si disegna nella passata di filo di ferro, l'opaco in
                // quella piena; nell'ombra i trasparenti non proiettano.
                bool translucent = (xrayMask & XRayCategories.Everything) != 0 || (b.XRay & xrayMask) != 0;
                if (translucent != xrayPass)
                {
                    continue;
                }

                ObjectConstants constants = new ObjectConstants
                {
                    World = b.World,
                    Tint = b.Tint,
                    Options = new Vector4(
                        (!shadowPass && _highlightElement >= 0 && b.ElementId == _highlightElement) ? 1f : 0f,
                        shadowPass ? CutOff : CutHeight,
                        0f, 0f)
                };
                // Rewritten before each draw, so every batch sees its own World, Tint and Options.
                ctx.UpdateSubresource(ref constants, _objectCb);
                ctx.IASetVertexBuffer(0, b.Vertices, SceneVertex.Size);
                ctx.IASetIndexBuffer(b.Indices, Format.R32_UInt, 0);
                // The index buffer is read as 32-bit unsigned.
                ctx.DrawIndexed((uint)b.IndexCount, 0, 0);
            }
        }

        private static void ReleaseBatches(List<Batch> list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                try { if (list[i].Vertices != null) { list[i].Vertices.Dispose(); } } catch { }
                try { if (list[i].Indices != null) { list[i].Indices.Dispose(); } } catch { }
            }
            list.Clear();
        }

        public void Dispose()
        {
            Ready = false;
            ReleaseBatches(_static);
            ReleaseBatches(_doors);
            // The shaders are not freed here. They come from the ShaderCompiler cache, and its
            // Dispose releases them.
            Free(_depth); Free(_shadowRaster); Free(_wireframe); Free(_solid); Free(_objectCb); Free(_layout);
        }

        private static void Free(IDisposable d)
        {
            if (d == null)
            {
                return;
            }
            try { d.Dispose(); } catch { }
        }

        private sealed class Batch
        {
            public ID3D11Buffer Vertices, Indices;
            public int IndexCount;
            public int TriangleCount;
            public Vector4 Tint;
            public double Cx, Cy, Cz, Radius;
            public double HingeX, HingeY;   // le porte: cardine
            public bool IsDoor;
            public int DoorIndex;           // le porte: posizione nella lista passata a SetDoors
            public long ElementId;
            public byte XRay;
            public bool Visible = true;
            public Matrix4x4 World = Matrix4x4.Identity;
        }
    }
}
