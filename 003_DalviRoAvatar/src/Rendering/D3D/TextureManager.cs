/*
 * Caches Direct3D 11 textures by name, built from 8-bit BGRA images. Load hashes the incoming
 * data, returns early when a name already holds the same fingerprint, otherwise releases the old
 * resources and uploads an immutable texture with a mip chain built on the CPU. Get returns a
 * shader view, Stamp the fingerprint so callers can notice rebuilds, and LinearWrap a sampler
 * created on first use. Every created resource is tracked in _owned so Dispose can release it;
 * failures go to LastError and the log instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.Rendering.D3D
{
    /// <summary>Cache delle texture: le immagini 8 bit BGRA diventano texture GPU con catena di mip.</summary>
    internal sealed class TextureManager : IDisposable
    {
        /// <summary>
        /// Case-insensitive keys, so names differing only in case share one entry.
        /// </summary>
        private readonly Dictionary<string, ID3D11ShaderResourceView> _views =
            new Dictionary<string, ID3D11ShaderResourceView>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Textures and views in creation order; Forget removes entries before disposing them, so
        /// Dispose never releases them twice.
        /// </summary>
        private readonly List<IDisposable> _owned = new List<IDisposable>();
        /// <summary>
        /// Fingerprint each named texture was built from, compared on the next Load.
        /// </summary>
        private readonly Dictionary<string, long> _stamp =
            new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ID3D11Texture2D> _texture =
            new Dictionary<string, ID3D11Texture2D>(StringComparer.OrdinalIgnoreCase);

        private readonly ID3D11Device _device;
        private ID3D11SamplerState? _linearWrap;

        /// <summary>Impronta FNV di dimensioni, formato e di un campione dei byte: cambia se l'immagine
        /// e' sostituita da un'altra di pari dimensione, cosa che le dimensioni da sole non vedono.</summary>
        private static long Fingerprint(byte[] data, int width, int height, bool sRgb)
        {
            // Xor-then-multiply mixing. Size, length and the sRGB flag go in first, so identical
            // bytes loaded in another colour space give a different stamp.
            long h = 1469598103934665603L;
            h = (h ^ width) * 1099511628211L;
            h = (h ^ height) * 1099511628211L;
            h = (h ^ data.Length) * 1099511628211L;
            h = (h ^ (sRgb ? 1 : 0)) * 1099511628211L;
            // Only every step-th byte is mixed, about 4096 samples: a 1024x1024 image has
            // 4,194,304 bytes, so step is 1024; under 4096 bytes every byte is used.
            int step = data.Length / 4096;
            if (step < 1) step = 1;
            for (int i = 0; i < data.Length; i += step)
                h = (h ^ data[i]) * 1099511628211L;
            return h;
        }

        private void Forget(string name)
        {
            if (_views.TryGetValue(name, out var v))
            {
                _owned.Remove(v);
                // Disposal errors are ignored so the name is still removed from every map.
                try { v.Dispose(); } catch { }
                _views.Remove(name);
            }
            if (_texture.TryGetValue(name, out var t))
            {
                _owned.Remove(t);
                try { t.Dispose(); } catch { }
                _texture.Remove(name);
            }
            _stamp.Remove(name);
        }

        /// <summary>
        /// Not cleared by a later success.
        /// </summary>
        public string LastError { get; private set; } = "";

        /// <summary>Numero di texture GPU create.</summary>
        public int Count => _views.Count;

        public TextureManager(ID3D11Device device)
        {
            _device = device;
        }

        /// <summary>
        /// Trilinear, wrapping on all axes, no LOD cap so every mip level is usable. On failure
        /// null is returned and the next read tries again.
        /// </summary>
        public ID3D11SamplerState? LinearWrap
        {
            get
            {
                if (_linearWrap != null) return _linearWrap;
                try
                {
                    var desc = new SamplerDescription
                    {
                        Filter = Filter.MinMagMipLinear,
                        AddressU = TextureAddressMode.Wrap,
                        AddressV = TextureAddressMode.Wrap,
                        AddressW = TextureAddressMode.Wrap,
                        ComparisonFunc = ComparisonFunction.Never,
                        MinLOD = 0f,
                        MaxLOD = float.MaxValue
                    };
                    _linearWrap = _device.CreateSamplerState(desc);
                }
                catch (Exception ex)
                {
                    LastError = "campionatore: " + ex.Message;
                    Log.Warn("D3D11: " + LastError);
                }
                return _linearWrap;
            }
        }

        /// <summary>
        /// Zero for a null or unknown name.
        /// </summary>
        public long Stamp(string name) => name != null && _stamp.TryGetValue(name, out long s) ? s : 0L;

        public ID3D11ShaderResourceView? Get(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            return _views.TryGetValue(name, out var v) ? v : null;
        }

        /// <summary>Carica una texture da immagine 8 bit riga-per-riga, BGRA.</summary>
        public bool Load(string name, byte[]? bgra, int width, int height, bool sRgb)
        {
            // Invalid input returns false and leaves the cache untouched.
            if (bgra == null || width <= 0 || height <= 0) return false;
            long fp = Fingerprint(bgra, width, height, sRgb);
            // A matching fingerprint returns true without rebuilding. A changed one releases the
            // old texture first, so if later steps fail the name has no texture at all.
            if (_views.ContainsKey(name))
            {
                if (_stamp.TryGetValue(name, out long old) && old == fp) return true;
                // La texture e' cambiata a parita' di nome: va ricreata, altrimenti resta la vecchia.
                Log.Info("D3D11: texture '" + name + "' cambiata, si ricarica");
                Forget(name);
            }
            // At least 4 bytes per pixel with tightly packed rows; extra trailing bytes are
            // ignored.
            if (bgra.Length < width * height * 4)
            {
                LastError = name + ": " + bgra.Length + " byte per " + width + "x" + height;
                Log.Warn("D3D11: texture " + LastError);
                return false;
            }

            try
            {
                // Immutable textures take data only at creation, so all mip levels are built first
                // and passed together.
                byte[][] mips = BuildMipChain(bgra, width, height, sRgb);
                var desc = new Texture2DDescription
                {
                    Width = (uint)width, Height = (uint)height,
                    MipLevels = (uint)mips.Length, ArraySize = 1,
                    Format = sRgb ? Format.B8G8R8A8_UNorm_SRgb : Format.B8G8R8A8_UNorm,
                    SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Immutable,
                    BindFlags = BindFlags.ShaderResource,
                    CPUAccessFlags = CpuAccessFlags.None,
                    MiscFlags = ResourceOptionFlags.None
                };
                // Each level is pinned so CreateTexture2D can read it by pointer; the row pitch
                // follows the same width halving, floored at 1, as BuildMipChain.
                var pins = new GCHandle[mips.Length];
                var data = new SubresourceData[mips.Length];
                int w = width;
                try
                {
                    for (int i = 0; i < mips.Length; i++)
                    {
                        pins[i] = GCHandle.Alloc(mips[i], GCHandleType.Pinned);
                        data[i] = new SubresourceData(pins[i].AddrOfPinnedObject(), (uint)(w * 4));
                        w = w > 1 ? w / 2 : 1;
                    }
                    // Maps and _owned change only after both texture and view exist.
                    var tex = _device.CreateTexture2D(desc, data);
                    var srv = _device.CreateShaderResourceView(tex);
                    _owned.Add(tex);
                    _owned.Add(srv);
                    _views[name] = srv;
                    _texture[name] = tex;
                    _stamp[name] = fp;
                    // The size logged covers level 0 alone, in whole kilobytes.
                    Log.Info("D3D11: texture '" + name + "' " + width + "x" + height + " ("
                        + (width * height * 4 / 1024) + " KB, " + (sRgb ? "sRGB" : "lineare") + ", "
                        + mips.Length + " livelli)");
                    return true;
                }
                finally
                {
                    // IsAllocated skips slots never pinned if pinning failed partway.
                    for (int i = 0; i < pins.Length; i++)
                        if (pins[i].IsAllocated) pins[i].Free();
                }
            }
            catch (Exception ex)
            {
                LastError = name + ": " + ex.GetType().Name + ": " + ex.Message;
                Log.Warn("D3D11: texture " + LastError);
                return false;
            }
        }

        /// <summary>
        /// Maps an 8-bit sRGB channel to linear intensity 0..1 using the standard sRGB decoding
        /// curve.
        /// </summary>
        private static readonly float[] ToLinear = BuildToLinear();

        private static float[] BuildToLinear()
        {
            var t = new float[256];
            for (int i = 0; i < 256; i++)
            {
                double v = i / 255.0;
                t[i] = (float)(v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4));
            }
            return t;
        }

        /// <summary>
        /// Inverse of that curve: clamps to 0..1, encodes, rounds to the nearest byte.
        /// </summary>
        private static byte ToSrgb(float v)
        {
            if (v <= 0f) return 0;
            if (v >= 1f) return 255;
            double s = v <= 0.0031308 ? v * 12.92 : 1.055 * Math.Pow(v, 1.0 / 2.4) - 0.055;
            int q = (int)(s * 255.0 + 0.5);
            return (byte)(q < 0 ? 0 : q > 255 ? 255 : q);
        }

        /// <summary>Scende un mip alla volta con un filtro a quattro campioni, colore in lineare.</summary>
        private static byte[][] BuildMipChain(byte[] level0, int width, int height, bool sRgb)
        {
            // Each side halves, floored at 1, until both reach 1: 5x3 goes to 2x1 and then 1x1,
            // giving 3 levels.
            int levels = 1;
            int w = width, h = height;
            while (w > 1 || h > 1) { w = w > 1 ? w / 2 : 1; h = h > 1 ? h / 2 : 1; levels++; }

            var chain = new byte[levels][];
            // Level 0 is the caller's array itself.
            chain[0] = level0;
            byte[] src = level0;
            int sw = width, sh = height;
            for (int m = 1; m < levels; m++)
            {
                int dw = sw > 1 ? sw / 2 : 1;
                int dh = sh > 1 ? sh / 2 : 1;
                var dst = new byte[dw * dh * 4];
                for (int y = 0; y < dh; y++)
                {
                    // Each target pixel averages the 2x2 block at twice its coordinates. A side of
                    // 1 reuses its only row or column; an odd side above 1 leaves the last one
                    // unsampled, e.g. width 5 to 2 uses columns 0 to 3.
                    int y0 = y * 2, y1 = y * 2 + 1 < sh ? y * 2 + 1 : y0;
                    for (int x = 0; x < dw; x++)
                    {
                        int x0 = x * 2, x1 = x * 2 + 1 < sw ? x * 2 + 1 : x0;
                        int i00 = (y0 * sw + x0) * 4, i10 = (y0 * sw + x1) * 4;
                        int i01 = (y1 * sw + x0) * 4, i11 = (y1 * sw + x1) * 4;
                        int o = (y * dw + x) * 4;
                        for (int c = 0; c < 3; c++)
                        {
                            // sRGB colour is averaged in linear light, not on the encoded values.
                            if (sRgb)
                            {
                                float v = (ToLinear[src[i00 + c]] + ToLinear[src[i10 + c]]
                                    + ToLinear[src[i01 + c]] + ToLinear[src[i11 + c]]) * 0.25f;
                                dst[o + c] = ToSrgb(v);
                            }
                            else
                            {
                                // Adding 2 before shifting rounds the four-sample average to the
                                // nearest integer.
                                dst[o + c] = (byte)((src[i00 + c] + src[i10 + c] + src[i01 + c]
                                    + src[i11 + c] + 2) >> 2);
                            }
                        }
                        // Alpha is always averaged directly, never through the sRGB curve.
                        dst[o + 3] = (byte)((src[i00 + 3] + src[i10 + 3] + src[i01 + 3]
                            + src[i11 + 3] + 2) >> 2);
                    }
                }
                chain[m] = dst;
                src = dst;
                sw = dw; sh = dh;
            }
            return chain;
        }

        public void Dispose()
        {
            _views.Clear();
            _texture.Clear();
            _stamp.Clear();
            // Reverse creation order disposes each view before its texture; the device from the
            // constructor is not disposed here.
            for (int i = _owned.Count - 1; i >= 0; i--)
            {
                try { _owned[i].Dispose(); } catch { }
            }
            _owned.Clear();
            try
            {
                if (_linearWrap != null) { _linearWrap.Dispose(); _linearWrap = null; }
            }
            catch { }
        }
    }
}
