using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace DalviRo.Avatar.Rendering
{
    /// <summary>
    /// The two procedural images of the sky: the cloud band and the rain sheet. There are no
    /// image files: both are generated in code. The density field and the rain sheet are
    /// computed once and cached.
    /// </summary>
    internal static class WeatherTextures
    {
        private const int CloudW = 512, CloudH = 1024;
        private const int RainW = 256, RainH = 256;
        /// <summary>
        /// The rain sheet: short vertical streaks on transparent, brightest in the middle and
        /// tapered at both ends. It is deterministic (fixed seed). Pre-multiplied BGRA.
        /// </summary>
        private static BitmapSource _rain;
        /// <summary>
        /// Scalar field of cloud mass, one byte per texel: not colour, a DENSITY. It is cached:
        /// ~525 thousand bytes computed once (CloudW/CloudH fixed).
        /// </summary>
        private static byte[] _field;
        public static BitmapSource Clouds(SkySettings sky)
        {
            if (sky == null) sky = SkySettings.Off();
            byte[] f = Field();
            // This buffer is rebuilt on every call because its colours and cover depend on sky;
            // only the density field is cached.
            byte[] p = new byte[CloudW * CloudH * 4];
            double cover = Clamp01(sky.CloudCover);
            // Density threshold and soft transition both shrink as the cover grows.
            double thr0 = 0.86 - cover * 0.78;
            double soft = 0.22 - cover * 0.18;
            // The floor keeps the divisor below positive, so the ramp never becomes a hard step.
            if (soft < 0.04) soft = 0.04;
            for (int y = 0; y < CloudH; y++)
            {
                double rowFrac = (y + 0.5) / (double)CloudH;                        // 0 = top / 1 = bottom
                double rowHoriz = rowFrac * rowFrac;
                // The quadratic lowers the threshold by 0.055 at mid-height and by about 0.22 at
                // the bottom row.
                double thr = thr0 - rowHoriz * 0.22;                               // more clouds toward the horizon
                // The fades span the top 4% (about 41 rows) and the bottom 5% (about 51 rows).
                double rowFade = Smooth(Clamp01(rowFrac / 0.04))                    // fade at the top edge
                              * Smooth(Clamp01((1 - rowFrac) / 0.05));              // fade at the bottom edge
                // The first 6 rows compare against row 0.
                int rowAbove = Math.Max(y - 6, 0);
                for (int x = 0; x < CloudW; x++)
                {
                    double v = f[y * CloudW + x] / 255.0;
                    double raw = Clamp01((v - thr) / soft);
                    double a = Smooth(raw) * rowFade;
                    int i = (y * CloudW + x) * 4;
                    // Near-transparent texels are written as all zero, so no colour remains under
                    // zero alpha.
                    if (a <= 0.003) { p[i] = 0; p[i + 1] = 0; p[i + 2] = 0; p[i + 3] = 0; continue; }
                    // Shading: denser cores are darker; the density difference to the field
                    // above and beside the texel lights the edges.
                    double shield = Clamp01((v - thr) / 0.34);
                    double top = 1.0 - shield;
                    top = top * top;
                    double above = f[rowAbove * CloudW + x] / 255.0;
                    // The sample wraps in X, matching the horizontal tiling of the field.
                    double side = f[y * CloudW + (x + 5) % CloudW] / 255.0;
                    double lum = Clamp01(0.5 + (v - above) * 2.2 + (v - side) * 1.2);
                    top = Clamp01(top * 0.55 + lum * 0.55);
                    double r2 = Mix(sky.CloudDarkR, sky.CloudLitR, top);
                    double g2 = Mix(sky.CloudDarkG, sky.CloudLitG, top);
                    double b2 = Mix(sky.CloudDarkB, sky.CloudLitB, top);
                    // Pre-multiplied: the colour of a transparent texel is black (0,0,0,0),
                    // so linear filtering does not pull the edges toward a wrong colour.
                    byte a8 = B8(a);
                    // Srgb returns at most 1, so each colour byte stays at or below a8 as
                    // premultiplied format requires.
                    p[i]     = B8(Srgb(b2) * a);
                    p[i + 1] = B8(Srgb(g2) * a);
                    p[i + 2] = B8(Srgb(r2) * a);
                    p[i + 3] = a8;
                }
            }
            var bs = BitmapSource.Create(CloudW, CloudH, 96, 96, PixelFormats.Pbgra32, null, p, CloudW * 4);
            bs.Freeze();
            return bs;
        }
        public static BitmapSource Rain()
        {
            if (_rain != null) return _rain;
            byte[] p = new byte[RainW * RainH * 4];
            // The fixed seed gives the same sheet on every run.
            var rnd = new Random(20260913);
            const int Variants = 260;
            for (int k = 0; k < Variants; k++)
            {
                int x0 = rnd.Next(RainW), y0 = rnd.Next(RainH);
                // Streaks are 10..35 texels long, with a peak alpha of 0.25..0.75.
                int len = 10 + rnd.Next(26);
                double peak = 0.25 + rnd.NextDouble() * 0.5;
                for (int i = 0; i < len; i++)
                {
                    // Wrapping both axes lets the sheet tile without seams.
                    int ry = (y0 + i) % RainH;
                    // Integer division moves one texel right every 7 rows, so a 35-texel streak
                    // drifts 5 texels.
                    int rx = (x0 + i / 7) % RainW;                      // slight slant
                    double u = (double)i / (double)len;
                    // The envelope is 0 at i = 0, so Plot's threshold skips each streak's first
                    // texel.
                    double env = Math.Sin(u * Math.PI);
                    double a = peak * env;
                    Plot(p, rx, ry, a);
                    Plot(p, (rx + 1) % RainW, ry, a * 0.35);         // a touch of width
                }
            }
            var bs = BitmapSource.Create(RainW, RainH, 96, 96, PixelFormats.Pbgra32, null, p, RainW * 4);
            bs.Freeze();
            _rain = bs;
            return bs;
        }
        // ---- procedural matter ----
        /// <summary>
        /// Aspect ratio (width / height) of the cloud band.
        /// </summary>
        public static double CloudTileAspect { get { return 0.5; } }
        // ---------------------------------------------------------------------------------------
        private static byte[] Field()
        {
            if (_field != null) return _field;
            byte[] f = new byte[CloudW * CloudH];
            // Octave amplitudes
            double[] amps = { 0.44, 0.25, 0.16, 0.10, 0.05 };
            for (int y = 0; y < CloudH; y++)
            {
                for (int x = 0; x < CloudW; x++)
                {
                    // Sampling at texel centres puts u in (0,1), so u*cx never reaches the wrapped
                    // column.
                    double u = (x + 0.5) / CloudW, t = (y + 0.5) / CloudH;
                    // At the bottom row t = 1 gives v = 1.6, which packs more vertical cells near
                    // the base.
                    double v = t + 0.6 * t * t * t * t;           // settling toward the base
                    double sum = 0;
                    for (int o = 0; o < amps.Length; o++)
                    {
                        // Octave o uses 4..64 cells across and 6..96 down. Whole numbers make
                        // column cx wrap back to column 0.
                        int cx = 4 << o, cy = 6 << o;            // integer cell counts: the band wraps seamlessly in X
                        // A distinct seed per octave keeps the octaves from repeating the same
                        // lattice.
                        sum += amps[o] * ValueNoise(u * cx, v * cy, cx, cy, o * 131);
                    }
                    // The amplitudes sum to 1.0, and the sum in [0.2, 0.8] is stretched to [0, 1].
                    // For example, 0.5 maps to 0.5 and 0.35 maps to 0.25.
                    double d = Clamp01((sum - 0.2) / 0.6);
                    f[y * CloudW + x] = B8(d);
                }
            }
            _field = f;
            return f;
        }
        private static double ValueNoise(double x, double y, int nx, int ny, int seed)
        {
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            double fx = x - x0, fy = y - y0;
            double sx = Smooth(fx), sy = Smooth(fy);
            double a = Lattice(x0, y0, nx, ny, seed), b = Lattice(x0 + 1, y0, nx, ny, seed);
            double c = Lattice(x0, y0 + 1, nx, ny, seed), d = Lattice(x0 + 1, y0 + 1, nx, ny, seed);
            return Mix(Mix(a, b, sx), Mix(c, d, sx), sy);
        }
        /// <summary>
        /// Hash lattice point → value in [0,1]. X is taken modulo nx, so the texture tiles
        /// horizontally; negative Y is clamped to 0.
        /// </summary>
        private static double Lattice(int x, int y, int nx, int ny, int seed)
        {
            // The double modulo maps negatives into range: -1 with nx = 4 gives 3.
            x = ((x % nx) + nx) % nx;
            if (y < 0) y = 0;
            unchecked
            {
                // Overflow wraps by design inside unchecked; a checked context would throw here.
                int n = x * 374761393 + y * 668265263 + seed * 1442695040;
                n = (n ^ (n >> 13)) * 1274126177;
                n = n ^ (n >> 16);
                // Masking the sign bit leaves 0..2^31-1, so dividing gives exactly [0, 1].
                return ((uint)n & 0x7FFFFFFF) / 2147483647.0;
            }
        }
        /// <summary>
        /// Accumulates a premultiplied white texel: alpha adds up and saturates at 1, so
        /// overlapping streaks get brighter.
        /// </summary>
        private static void Plot(byte[] pixels, int x, int y, double a)
        {
            if (a <= 0.002) return;
            int i = (y * RainW + x) * 4;
            // Overlapping streaks add their alpha, capped at 1.
            double src = Clamp01(pixels[i + 3] / 255.0 + a);             // alpha: up to 1
            // The colour is 0.9 times alpha, which never exceeds alpha and so stays a valid
            // premultiplied grey-white.
            byte g = B8(src * 0.9);                              // premultiplied white
            pixels[i] = g; pixels[i + 1] = g; pixels[i + 2] = g;
            pixels[i + 3] = B8(src);
        }
        /// <summary>
        /// Linear value to display gamma (approximate sRGB, power 1/2.2).
        /// </summary>
        private static double Srgb(double v)
        {
            if (v <= 0) return 0;
            if (v > 1) v = 1;
            return Math.Pow(v, 1.0 / 2.2);
        }

        private static byte B8(double v)
        {
            // Math.Round rounds halves to even, so 0.5 gives 127.5, which becomes 128.
            int i = (int)Math.Round(v * 255.0);
            if (i < 0) i = 0; else if (i > 255) i = 255;
            return (byte)i;
        }

        /// <summary>
        /// Smoothstep has a slope of 0 at t = 0 and t = 1, which hides the lattice cell edges.
        /// </summary>
        private static double Smooth(double t) { return t * t * (3 - 2 * t); }
        private static double Mix(double a, double b, double t) { return a + (b - a) * t; }
        private static double Clamp01(double v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }
    }
}
