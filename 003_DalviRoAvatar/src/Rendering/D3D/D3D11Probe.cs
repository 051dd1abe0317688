/*
 * Finds out whether Direct3D 11 can really draw on this machine and records the answer in a
 * GpuCapabilities object. Probe creates the object and runs Detect on it. Any exception becomes a
 * readable Reason, so callers get an object back instead of an exception. SmokeTest takes an
 * existing device and context, renders one triangle into an 8x8 offscreen target, copies it to a
 * staging texture and checks the centre pixel. Each stage appends a line to Steps through Step.
 * The other static helpers turn feature levels into text and back, clamp native memory sizes into
 * long, and pick a RenderQuality tier.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace DalviRo.Avatar.Rendering.D3D
{
    /// <summary>
    /// What the local graphics driver actually provides, discovered the way
    /// a game discovers it at first launch - by trying to create a device.
    /// </summary>
    internal sealed partial class GpuCapabilities
    {
        #region Result
        /// <summary>
        /// Stays false unless detection sets it; ToString uses it to choose between the Reason
        /// message and the adapter summary.
        /// </summary>
        public bool Available { get; private set; }

        /// <summary>Why the device could not be created. Empty when it could.</summary>
        public string Reason { get; private set; } = "";

        /// <summary>Human readable description of the adapter.</summary>
        public string AdapterName { get; private set; } = "sconosciuto";

        /// <summary>Level actually achieved.</summary>
        public string FeatureLevel { get; private set; } = "";

        /// <summary>
        /// Byte counts. Suggest compares the dedicated figure against 512 MB and 2 GB, and shared
        /// memory plays no part in the tier.
        /// </summary>
        public long DedicatedVideoMemory { get; private set; }
        public long SharedSystemMemory { get; private set; }

        /// <summary>All checks that ran, in order, pass or fail.</summary>
        public readonly List<string> Steps = new List<string>(10);
        #endregion

        #region Adaptive quality
        public bool SupportsShadowMapping { get; private set; }
        public bool SupportsComputeShaders { get; private set; }

        /// <summary>Quality tier the driver can honestly afford.</summary>
        public RenderQuality SuggestedQuality { get; private set; } = RenderQuality.Medium;
        #endregion

        /// <summary>
        /// Appends one line made of two spaces, the name plus a colon padded to 18 characters, a
        /// space, OK or FAIL, then two spaces and the detail if there is one. For example,
        /// Step("DepthBuffer", true, "D32_Float") gives "  DepthBuffer:       OK  D32_Float".
        /// </summary>
        private void Step(string name, bool ok, string detail = null)
        {
            Steps.Add(string.Format("  {0,-18} {1}{2}", name + ":", ok ? "OK" : "FAIL",
                string.IsNullOrEmpty(detail) ? "" : "  " + detail));
        }

        public GpuCapabilities() { }

        public override string ToString()
        {
            if (!Available) return "Direct3D 11 non disponibile: " + Reason;
            var sb = new StringBuilder();
            sb.Append(AdapterName);
            sb.Append("  ").Append(FeatureLevel);
            if (DedicatedVideoMemory > 0)
                sb.Append("  ").Append(DedicatedVideoMemory / (1024 * 1024)).Append(" MB VRAM");
            sb.Append("  qualita' ").Append(SuggestedQuality);
            return sb.ToString();
        }

        /// <summary>Creates, uses and releases a real device.</summary>
        public static GpuCapabilities Probe()
        {
            var caps = new GpuCapabilities();
            // Detect fills caps in place, so any fields it set before throwing stay on the
            // returned object next to the Reason. The catches only change the wording; the
            // COMException case adds the HRESULT as eight hex digits.
            try { Detect(caps); }
            catch (FileNotFoundException e) { caps.Reason = "libreria grafica mancante: " + e.Message; }
            catch (FileLoadException e) { caps.Reason = "conflitto di versione fra librerie grafiche (un altro add-in ha caricato una versione diversa): " + e.Message; }
            catch (TypeLoadException e) { caps.Reason = "libreria grafica incompatibile: " + e.Message; }
            catch (COMException e) { caps.Reason = "il driver grafico ha rifiutato la creazione del device (HRESULT 0x" + e.HResult.ToString("X8") + "): " + e.Message; }
            catch (Exception e) { caps.Reason = e.GetType().Name + ": " + e.Message; }
            return caps;
        }

        /// <summary>
        /// Render target, depth buffer, a real compile, and a real draw call
        /// into an offscreen target - the exact set of operations the first
        /// frame of a game performs. Returning success from D3D11CreateDevice
        /// alone is not treated as proof the GPU can draw.
        /// </summary>
        private static bool SmokeTest(ID3D11Device device, ID3D11DeviceContext context,
                                      GpuCapabilities caps, out string why)
        {
            why = "";
            ID3D11Texture2D colourTarget = null, depthTarget = null, readback = null;
            ID3D11RenderTargetView rtv = null;
            ID3D11DepthStencilView dsv = null;
            ID3D11VertexShader vs = null;
            ID3D11PixelShader ps = null;
            ID3D11InputLayout layout = null;
            ID3D11Buffer vertices = null;
            // At eight pixels square, the centre pixel (4,4) exists and the test stays cheap.
            const int Size = 8;

            try
            {
                const int W = Size, H = Size;

                colourTarget = device.CreateTexture2D(new Texture2DDescription
                {
                    Width = W, Height = H, MipLevels = 1, ArraySize = 1,
                    Format = Format.R8G8B8A8_UNorm,
                    SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Default, BindFlags = BindFlags.RenderTarget,
                });
                rtv = device.CreateRenderTargetView(colourTarget);
                caps.Step("RenderTarget", true, W + "x" + H);

                depthTarget = device.CreateTexture2D(new Texture2DDescription
                {
                    Width = W, Height = H, MipLevels = 1, ArraySize = 1,
                    Format = Format.D32_Float,
                    SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Default, BindFlags = BindFlags.DepthStencil,
                });
                dsv = device.CreateDepthStencilView(depthTarget);
                caps.Step("DepthBuffer", true, "D32_Float");

                // The compiler targets the level parsed back from the FeatureLevel text, so the
                // probe shaders are built for the level the device reported.
                var shaders = new ShaderCompiler(device, ToLevel(caps.FeatureLevel));
                vs = shaders.VertexShader("probe", ProbeShader, "VSMain");
                ps = shaders.PixelShader("probe", ProbeShader, "PSMain");
                // A null shader means compilation failed, and LastError carries the compiler
                // message into both Steps and why.
                if (vs == null || ps == null)
                {
                    caps.Step("Shaders", false, shaders.LastError);
                    why = "compilazione degli shader fallita: " + shaders.LastError;
                    return false;
                }
                caps.Step("Shaders", true, "vertex + pixel compilati");

                // The one POSITION element at offset 0 matches the float3 input of VSMain and is
                // checked against the vertex bytecode from the same compile.
                layout = device.CreateInputLayout(new[]
                {
                    new InputElementDescription("POSITION", 0, Format.R32G32B32_Float, 0, 0),
                }, shaders.VertexBytecode("probe"));

                // Homogeneous coordinates -> the triangle covers every pixel.
                float[] verts = { -3f, -1f, 0f,   0f, 3f, 0f,   3f, -1f, 0f };
                vertices = device.CreateBuffer(verts, BindFlags.VertexBuffer);

                // Colour is cleared to opaque black, so an undrawn centre reads r=g=0. Depth is
                // cleared to 1, so the triangle at z=0 passes the depth test.
                context.OMSetRenderTargets(rtv, dsv);
                context.RSSetViewport(0, 0, W, H, 0f, 1f);
                context.ClearRenderTargetView(rtv, new Vortice.Mathematics.Color4(0f, 0f, 0f, 1f));
                context.ClearDepthStencilView(dsv, DepthStencilClearFlags.Depth, 1f, 0);

                context.IASetInputLayout(layout);
                context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
                // The stride is 12 bytes, three floats per vertex, matching the POSITION layout.
                context.IASetVertexBuffer(0, vertices, 3 * sizeof(float), 0);
                context.VSSetShader(vs);
                context.PSSetShader(ps);
                context.Draw(3, 0);
                context.Flush();
                caps.Step("First Draw Call", true, "1 triangolo");

                // Copy the result into a CPU-readable texture and read the
                // centre pixel. A driver that accepts every call yet produces
                // nothing would pass creation and fail this, which is the
                // point of the test.
                readback = device.CreateTexture2D(new Texture2DDescription
                {
                    Width = W, Height = H, MipLevels = 1, ArraySize = 1,
                    Format = Format.R8G8B8A8_UNorm,
                    SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Staging, BindFlags = BindFlags.None,
                    CPUAccessFlags = CpuAccessFlags.Read,
                });
                context.CopyResource(readback, colourTarget);

                MappedSubresource map = context.Map(readback, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
                // RowPitch is used instead of W*4 because a mapped row may be padded. With W=H=8,
                // the centre offset is 4*RowPitch + 16, the first byte of pixel (4,4) in RGBA8.
                int centre = (H / 2) * (int)map.RowPitch + (W / 2) * 4;
                byte r = Marshal.ReadByte(map.DataPointer, centre);
                byte g = Marshal.ReadByte(map.DataPointer, centre + 1);
                // PSMain writes (1,1,0,1), which stores red and green as 255, while the black
                // clear leaves 0; the threshold of 200 separates the two with room to spare. Blue
                // and alpha are not checked.
                bool drawn = r > 200 && g > 200;
                context.Unmap(readback, 0);

                if (!drawn)
                {
                    caps.Step("Pixel Readback", false, "il triangolo non ha lasciato traccia");
                    why = "la pipeline si crea ma non disegna: il pixel centrale e' rimasto vuoto";
                    return false;
                }
                caps.Step("Pixel Readback", true, "il triangolo e' stato disegnato");

                shaders.Dispose();
                return true;
            }
            catch (Exception e)
            {
                // Any exception from creation, binding or mapping is recorded as a failed pipeline
                // test and never reaches Probe.
                caps.Step("Pipeline Test", false, e.GetType().Name + ": " + e.Message);
                why = "prova della pipeline fallita: " + e.GetType().Name + ": " + e.Message;
                return false;
            }
            finally
            {
                // Render targets are unbound before their views are released, so the context holds
                // no reference to them. Drop then releases everything in roughly reverse order of
                // creation and skips nulls left by an early return.
                context.OMSetRenderTargets((ID3D11RenderTargetView)null, null);
                Drop(vertices); Drop(layout); Drop(ps); Drop(vs);
                Drop(dsv); Drop(rtv);
                Drop(readback); Drop(depthTarget); Drop(colourTarget);
            }
        }

        /// <summary>
        /// A coarse inverse of Describe: any text containing "10", such as "FL 10.0" or "FL 10.1",
        /// maps to 10.0. Everything else, including "FL 12.1" or an empty string, maps to 11.0.
        /// </summary>
        private static FeatureLevel ToLevel(string described)
        {
            if (described != null && described.Contains("10"))
                return Vortice.Direct3D.FeatureLevel.Level_10_0;
            return Vortice.Direct3D.FeatureLevel.Level_11_0;
        }

        /// <summary>
        /// Skips null and swallows any exception from Dispose, so one failing release in a finally
        /// block does not stop the rest.
        /// </summary>
        private static void Drop(IDisposable d)
        {
            if (d == null) return;
            try { d.Dispose(); } catch { }
        }

        /// <summary>
        /// D3D11 reports memory as unsigned; some interop bindings deliver it
        /// as UIntPtr, which Convert cannot take directly.
        /// </summary>
        private static long ToBytes(object nativeUnsigned)
        {
            try
            {
                // A UIntPtr goes through ToUInt64 and anything else through Convert. A value above
                // long.MaxValue is clamped, and a value Convert rejects, such as a negative number
                // or a non-numeric object, yields 0.
                ulong v = nativeUnsigned is UIntPtr p ? p.ToUInt64() : Convert.ToUInt64(nativeUnsigned);
                return (long)(v > (ulong)long.MaxValue ? long.MaxValue : v);
            }
            catch { return 0; }
        }

        private static string Describe(Vortice.Direct3D.FeatureLevel level)
        {
            switch (level)
            {
                case Vortice.Direct3D.FeatureLevel.Level_12_2: return "FL 12.2";
                case Vortice.Direct3D.FeatureLevel.Level_12_1: return "FL 12.1";
                case Vortice.Direct3D.FeatureLevel.Level_12_0: return "FL 12.0";
                case Vortice.Direct3D.FeatureLevel.Level_11_1: return "FL 11.1";
                case Vortice.Direct3D.FeatureLevel.Level_11_0: return "FL 11.0";
                case Vortice.Direct3D.FeatureLevel.Level_10_1: return "FL 10.1";
                case Vortice.Direct3D.FeatureLevel.Level_10_0: return "FL 10.0";
                default: return level.ToString();
            }
        }

        /// <summary>
        /// A device without shadow mapping or with under 512 MB dedicated gets Low, under 2 GB gets
        /// Medium, and anything more gets High. For example, shadow support with 1024 MB gives
        /// Medium, and with 4096 MB gives High.
        /// </summary>
        private static RenderQuality Suggest(GpuCapabilities caps)
        {
            if (!caps.SupportsShadowMapping) return RenderQuality.Low;
            if (caps.DedicatedVideoMemory < 512L * 1024 * 1024) return RenderQuality.Low;
            if (caps.DedicatedVideoMemory < 2L * 1024 * 1024 * 1024) return RenderQuality.Medium;
            return RenderQuality.High;
        }

        /// <summary>Shader used only to prove the GPU can draw.</summary>
        private const string ProbeShader =
@"
struct VSIn  { float3 pos : POSITION; };
struct VSOut { float4 pos : SV_POSITION; };
VSOut VSMain(VSIn i) { VSOut o; o.pos = float4(i.pos, 1.0f); return o; }
float4 PSMain(VSOut i) : SV_TARGET { return float4(1.0f, 1.0f, 0.0f, 1.0f); }
";
    }
}
