using System;
using System.IO;
using System.Reflection;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.Rendering
{
    /// <summary>
    ///  The shipped head mesh, loaded once from the embedded resource <c>Assets/head.bin</c>.
    ///
    ///  Each vertex carries position, normal, texture coordinates, a material id and four
    ///  weight maps (lips, brow, lashes, nostrils). <see cref="Morph"/> reshapes the
    ///  positions per figure from its preset.
    ///
    ///  <see cref="Load"/> returns <c>null</c> when the resource is missing or unreadable.
    /// </summary>
    internal sealed class HeadAsset
    {
        public const byte MatSkin = 0;
        public const byte MatEye = 1;

        private const string ResourceSuffix = "Assets.head.bin";
        private const int Magic = 0x44485641;   // 'AVHD'

        public readonly int VertexCount;
        public readonly float[] Px, Py, Pz;
        public readonly float[] Nx, Ny, Nz;
        public readonly float[] U, V;
        public readonly byte[] Material;
        public readonly int[] Index;                // 3 per triangle
        public readonly byte[] WLips, WBrow, WLash, WNostril;

        /// <summary>
        /// Load runs only once. A failure leaves _cached null with _tried set, so later calls
        /// return null without retrying or logging again.
        /// </summary>
        private static HeadAsset _cached;
        private static bool _tried;

        private HeadAsset(int vertices, int triangles)
        {
            VertexCount = vertices;
            Px = new float[vertices]; Py = new float[vertices]; Pz = new float[vertices];
            Nx = new float[vertices]; Ny = new float[vertices]; Nz = new float[vertices];
            U = new float[vertices]; V = new float[vertices];
            Material = new byte[vertices];
            WLips = new byte[vertices]; WBrow = new byte[vertices];
            WLash = new byte[vertices]; WNostril = new byte[vertices];
            Index = new int[triangles * 3];
        }

        public static HeadAsset Load()
        {
            if (_tried) return _cached;
            _tried = true;

            try
            {
                Assembly asm = typeof(HeadAsset).Assembly;
                string name = null;
                foreach (string n in asm.GetManifestResourceNames())
                    if (n.EndsWith(ResourceSuffix, StringComparison.OrdinalIgnoreCase)) { name = n; break; }
                if (name == null) { Log.Warn("HeadAsset: risorsa Assets.head.bin non trovata nella DLL"); return null; }

                using (Stream s = asm.GetManifestResourceStream(name))
                using (BinaryReader r = new BinaryReader(s))
                {
                    // Header: four Int32 values, read little-endian by BinaryReader: magic,
                    // version, vertex count, triangle count.
                    if (r.ReadInt32() != Magic) { Log.Warn("HeadAsset: firma del file non valida"); return null; }
                    int version = r.ReadInt32();
                    int vertices = r.ReadInt32();
                    int triangles = r.ReadInt32();
                    // Only version 2 is accepted, and both counts must be positive before any
                    // array is sized from them.
                    if (version != 2 || vertices <= 0 || triangles <= 0)
                    {
                        Log.Warn("HeadAsset: intestazione incoerente (v" + version + ", " +
                                 vertices + " vertici, " + triangles + " triangoli)");
                        return null;
                    }

                    HeadAsset h = new HeadAsset(vertices, triangles);
                    // Each vertex record is eight floats then five bytes, 37 bytes in all, read in
                    // this order.
                    for (int i = 0; i < vertices; i++)
                    {
                        h.Px[i] = r.ReadSingle(); h.Py[i] = r.ReadSingle(); h.Pz[i] = r.ReadSingle();
                        h.Nx[i] = r.ReadSingle(); h.Ny[i] = r.ReadSingle(); h.Nz[i] = r.ReadSingle();
                        h.U[i] = r.ReadSingle();  h.V[i] = r.ReadSingle();
                        h.Material[i] = r.ReadByte();
                        h.WLips[i] = r.ReadByte(); h.WBrow[i] = r.ReadByte();
                        h.WLash[i] = r.ReadByte(); h.WNostril[i] = r.ReadByte();
                    }
                    for (int i = 0; i < h.Index.Length; i++) h.Index[i] = r.ReadInt32();

                    Log.Info("HeadAsset: testa CC0 caricata, " + vertices + " vertici, " + triangles + " triangoli");
                    _cached = h;
                    return h;
                }
            }
            catch (Exception ex)
            {
                Log.Warn("HeadAsset: lettura fallita (" + ex.Message + ")");
                return null;
            }
        }

        /// <summary>
        /// Fills the morphed coordinates for one figure. The normals are left as the
        /// asset's own.
        ///
        /// Only the jaw, cheeks, nose, brow and head size are morphed here.
        /// </summary>
        public void Morph(CharacterPreset p, double[] x, double[] y, double[] z)
        {
            double jaw = p.JawWidth, nose = p.NoseProjection, brow = p.BrowWeight, cheek = p.CheekFullness;
            double size = p.HeadSize;

            for (int i = 0; i < VertexCount; i++)
            {
                double X = Px[i], Y = Py[i], Z = Pz[i];

                // Jaw: the face scaled in x, weighted to the jaw's own height.
                if (jaw != 1.0)
                {
                    // Weight is 1 at or below z = -0.03, 0 at or above 0.045, and smoothstepped
                    // between: z = 0.0075 gives 0.5. JawWidth 1.04 at full weight widens x by 4%.
                    double w = Band(Z, 0.045, -0.03);
                    X *= 1.0 + (jaw - 1.0) * w;
                }

                // Cheeks: fullness bulges x and pushes the cheek forward a little,
                // more so away from the centreline.
                if (cheek != 1.0)
                {
                    double w = Bell(Z, 0.062, 0.028);
                    // This reads X after the jaw scaling, so the two widenings compound where
                    // their bands overlap.
                    X *= 1.0 + (cheek - 1.0) * 0.55 * w;
                    // The forward push grows with |X| and reaches full strength from 0.055
                    // outward.
                    Y += (cheek - 1.0) * 0.004 * w * Clamp01(Math.Abs(X) / 0.055);
                }

                // Nose: projection scales only what lies in front of the axis, weighted
                // to the nose's height and the facial centreline.
                if (nose != 1.0)
                {
                    double w = Bell(Z, 0.048, 0.026) * Bell(X, 0.0, 0.028);
                    double max = AxisY(Z);
                    // For example, NoseProjection 0.9 at full weight turns a point 0.02 ahead of
                    // the axis into one 0.018 ahead. Points behind the axis never move.
                    if (Y > max) Y = max + (Y - max) * (1.0 + (nose - 1.0) * w);
                }

                // Brow: pushes the brow forward within its own height band.
                if (brow != 1.0)
                {
                    double w = Bell(Z, 0.098, 0.016) * Clamp01(1.0 - Math.Abs(X) / 0.07);
                    Y += (brow - 1.0) * 0.006 * w;
                }

                // Head size: a scale of x, of y about the axis and of z about the base.
                if (size != 1.0)
                {
                    double axisy = AxisY(Z);
                    X *= size;
                    Y = axisy + (Y - axisy) * size;
                    // The base at z = -0.029 stays fixed. This is also where AxisY stops changing.
                    Z = -0.029 + (Z + 0.029) * size;
                }

                x[i] = X; y[i] = Y; z[i] = Z;
            }
        }

        /// <summary>
        /// The head's vertical centreline at height z, as a piecewise linear map.
        /// </summary>
        private static double AxisY(double z)
        {
            if (z <= -0.029) return 0.005;
            if (z >= 0.200) return 0.023;
            if (z < 0.040) return 0.005 + (z + 0.029) * 0.027 / 0.069;
            if (z < 0.120) return 0.032 + (z - 0.040) * (0.018 - 0.032) / 0.080;
            return 0.018 + (z - 0.120) * (0.023 - 0.018) / 0.080;
        }

        /// <summary>
        /// After the swap, the weight is always 1 at the lower bound and 0 at the upper, whichever
        /// way round the bounds were passed.
        /// </summary>
        private static double Band(double v, double zero, double full)
        {
            if (full > zero) { double t = full; full = zero; zero = t; }
            double t2 = Clamp01((zero - v) / (zero - full));
            return Smooth(t2);
        }

        /// <summary>
        /// 1 at the centre and about 0.37 one width away. It never reaches exactly zero.
        /// </summary>
        private static double Bell(double v, double centre, double width)
        {
            double t = (v - centre) / width;
            return Math.Exp(-t * t);
        }

        private static double Smooth(double t) { return t * t * (3.0 - 2.0 * t); }
        private static double Clamp01(double t) { return t < 0 ? 0 : (t > 1 ? 1 : t); }
    }
}
