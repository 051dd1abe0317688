/*
 * Builds a closed tube of head vertices and reshapes it. The constructor lofts one ellipse per row
 * from interpolated levels, placing rows and columns through the warp tables. Apply then displaces
 * vertices with brush strokes, and Relax smooths them toward their neighbours. ComputeNormals
 * reads whatever positions exist when it is called, so it belongs after the reshaping steps. All
 * of these share the flat _x, _y and _z arrays, indexed row * Sides + column, with columns
 * wrapping around each row.
 */
using System;
using System.Collections.Generic;

namespace DalviRo.Avatar.Rendering
{
    /// <summary>
    ///  A single loft of cross sections that becomes the whole head.
    ///
    ///  Each row is an ellipse at one height, interpolated from a list of levels; rows and
    ///  the columns around them are spaced unevenly so that more vertices fall where the
    ///  face needs them. Brush strokes then reshape the surface, a relaxation pass smooths
    ///  it, and normals are averaged from the faces around each vertex.
    /// </summary>
    internal sealed class HeadMesh
    {
        /// <summary>
        /// One cross section: its height Z, its half-widths Rx and Ry, and YOff, which shifts the
        /// ellipse centre along y. Sample and the constructor read the array as sorted by ascending
        /// Z.
        /// </summary>
        public struct Level
        {
            public double Z, Rx, Ry, YOff;
            public Level(double z, double rx, double ry, double yOff)
            {
                Z = z; Rx = rx; Ry = ry; YOff = yOff;
            }
        }

        public readonly int Sides, Rows;
        private readonly double[] _x, _y, _z;

        /// <summary>
        ///  The spacing of the columns around the loft: denser where the weights peak,
        ///  at the front of the face and at the sides.
        /// </summary>
        private static readonly double[] _around =
            Table(new[] { 0.500, 0.437, 0.563, 0.250, 0.750 },
                  new[] { 0.090, 0.055, 0.055, 0.035, 0.035 },
                  new[] { 2.6,   1.4,   1.4,   0.5,   0.5   });

        /// <summary>
        ///  The spacing of the rows along the head's height: denser where the weights peak.
        /// </summary>
        private static readonly double[] _along =
            Table(new[] { 0.406, 0.150, 0.235, 0.470, 0.060 },
                  new[] { 0.070, 0.055, 0.045, 0.040, 0.040 },
                  new[] {  1.9,   1.2,   0.8,   0.6,   0.5  });

        private const int Steps = 512;

        /// <summary>
        /// Density is 1 plus a Gaussian bump per centre. It is integrated by trapezoids into a
        /// cumulative curve and normalised to 0..1, then inverted. So map[i] is the parameter where
        /// the cumulative reaches i/Steps. Where density is high the cumulative rises steeply, and
        /// evenly spaced inputs land close together. With the 2.6 bump at 0.5, density there is
        /// about 3.6 against 1 far away, so samples near 0.5 sit roughly 3.6 times closer.
        /// </summary>
        private static double[] Table(double[] centre, double[] width, double[] amount)
        {
            double[] cum = new double[Steps + 1];
            for (int i = 0; i <= Steps; i++)
            {
                double s = (double)i / Steps, w = 1.0;
                for (int k = 0; k < centre.Length; k++)
                {
                    double t = (s - centre[k]) / width[k];
                    w += amount[k] * Math.Exp(-t * t);
                }
                cum[i] = w;
            }
            double[] c = new double[Steps + 1];
            c[0] = 0.0;
            for (int i = 1; i <= Steps; i++) c[i] = c[i - 1] + 0.5 * (cum[i] + cum[i - 1]);
            double total = c[Steps];
            for (int i = 0; i <= Steps; i++) c[i] /= total;

            double[] map = new double[Steps + 1];
            int j = 0;
            for (int i = 0; i <= Steps; i++)
            {
                double s = (double)i / Steps;
                while (j < Steps && c[j + 1] < s) j++;
                double span = c[j + 1] - c[j];
                double f = span > 1e-12 ? (s - c[j]) / span : 0.0;
                map[i] = (j + f) / Steps;
            }
            // Both ends are pinned so rounding in the normalisation cannot leave the map short of
            // 0 or past 1.
            map[0] = 0.0;
            map[Steps] = 1.0;
            return map;
        }

        /// <summary>
        /// Linear interpolation in a table; inputs outside 0..1 clamp. For s = 0.25, f = 128 and
        /// the result is exactly map[128].
        /// </summary>
        private static double Lookup(double[] map, double s)
        {
            if (s <= 0.0) return 0.0;
            if (s >= 1.0) return 1.0;
            double f = s * Steps;
            int i = (int)f;
            if (i >= Steps) return 1.0;
            double t = f - i;
            return map[i] + (map[i + 1] - map[i]) * t;
        }

        public static double WarpU(double s) { return Lookup(_around, s); }
        public static double WarpT(double t) { return Lookup(_along, t); }

        public int VertexCount { get { return Rows * Sides; } }

        /// <summary>
        /// Only the column wraps: -1 becomes Sides - 1 and Sides becomes 0. Rows are not wrapped,
        /// so callers keep them in range.
        /// </summary>
        public int Index(int row, int column)
        {
            int c = column % Sides;
            if (c < 0) c += Sides;
            return row * Sides + c;
        }

        public double X(int i) { return _x[i]; }
        public double Y(int i) { return _y[i]; }
        public double Z(int i) { return _z[i]; }

        public HeadMesh(Level[] levels, int sides, int rows)
        {
            Sides = sides;
            Rows = rows;
            int count = rows * sides;
            _x = new double[count];
            _y = new double[count];
            _z = new double[count];

            double zMin = levels[0].Z, zMax = levels[levels.Length - 1].Z;
            for (int r = 0; r < rows; r++)
            {
                // The rows > 1 guard avoids dividing by zero; a single row sits at zMin.
                double tNorm = rows > 1 ? (double)r / (rows - 1) : 0.0;
                double t = zMin + (zMax - zMin) * WarpT(tNorm);
                double rx, ry, yOff;
                Sample(levels, t, out rx, out ry, out yOff);

                for (int s = 0; s < sides; s++)
                {
                    // s / sides never reaches 1, so the last column does not repeat the first.
                    // Column 0 is at theta -π/2, which is (0, yOff - ry). u = 0.5 gives theta π/2,
                    // which is (0, yOff + ry), where _around's largest weight sits.
                    double uNorm = WarpU((double)s / sides);
                    double theta = -Math.PI / 2.0 + 2.0 * Math.PI * uNorm;
                    int i = r * sides + s;
                    _x[i] = rx * Math.Cos(theta);
                    _y[i] = ry * Math.Sin(theta) + yOff;
                    _z[i] = t;
                }
            }
        }

        /// <summary>
        /// Interpolates linearly between the two levels that bracket z and clamps to the end levels
        /// outside their range. Two levels with the same Z give the lower one.
        /// </summary>
        private static void Sample(Level[] l, double z, out double rx, out double ry, out double yOff)
        {
            if (z <= l[0].Z) { rx = l[0].Rx; ry = l[0].Ry; yOff = l[0].YOff; return; }
            int last = l.Length;
            if (z >= l[last - 1].Z) { rx = l[last - 1].Rx; ry = l[last - 1].Ry; yOff = l[last - 1].YOff; return; }
            for (int i = 0; i + 1 < last; i++)
            {
                if (z <= l[i + 1].Z)
                {
                    double span = l[i + 1].Z - l[i].Z;
                    double f = span > 1e-12 ? (z - l[i].Z) / span : 0.0;
                    rx = l[i].Rx + (l[i + 1].Rx - l[i].Rx) * f;
                    ry = l[i].Ry + (l[i + 1].Ry - l[i].Ry) * f;
                    yOff = l[i].YOff + (l[i + 1].YOff - l[i].YOff) * f;
                    return;
                }
            }
            rx = l[last - 1].Rx; ry = l[last - 1].Ry; yOff = l[last - 1].YOff;
        }

        /// <summary>
        /// Brushes run in list order, so each stroke moves the positions left by the ones before
        /// it. The mirrored copy goes to -Px with -Dx. It is skipped when Px is practically zero,
        /// so a centreline stroke is not applied twice.
        /// </summary>
        public void Apply(IList<SculptBrush> brushes)
        {
            for (int b = 0; b < brushes.Count; b++)
            {
                SculptBrush s = brushes[b];
                Stroke(s, s.Px, s.Dx);
                if (s.Mirror && Math.Abs(s.Px) > 1e-9) Stroke(s, -s.Px, -s.Dx);
            }
        }

        /// <summary>
        /// Distances are divided per axis by Sx, Sy and Sz before being compared with Radius, so a
        /// larger scale stretches the reach along that axis. Weight goes from 1 at the centre to 0
        /// at the rim through smoothstep, optionally raised to Falloff. At half the radius, a = 0.5
        /// and k = 0.5. With the default 1.6, k ≈ 0.33, so a 2 mm stroke moves that vertex about
        /// 0.66 mm.
        /// </summary>
        private void Stroke(SculptBrush s, double cx, double dx)
        {
            // The displacement is Millimetres / 1000 in mesh units.
            double amount = s.Millimetres / 1000.0;
            double invr = 1.0 / s.Radius;
            int n = _x.Length;
            for (int i = 0; i < n; i++)
            {
                double ddx = (_x[i] - cx) / s.Sx, ddy = (_y[i] - s.Py) / s.Sy, ddz = (_z[i] - s.Pz) / s.Sz;
                double d = ddx * ddx + ddy * ddy + ddz * ddz;
                if (d >= s.Radius * s.Radius) continue;
                double a = 1.0 - Math.Sqrt(d) * invr;
                double k = a * a * (3.0 - 2.0 * a);
                if (s.Falloff != 1.0) k = Math.Pow(k, s.Falloff);
                _x[i] += dx * amount * k;
                _y[i] += s.Dy * amount * k;
                _z[i] += s.Dz * amount * k;
            }
        }

        /// <summary>
        /// Each pass reads neighbours from the current arrays and writes into copies, so results do
        /// not depend on visiting order. The first and last rows are never visited and stay fixed.
        /// strength 1 moves a vertex fully to the mean of its four neighbours; 0 leaves it
        /// unchanged.
        /// </summary>
        public void Relax(int passes, double strength)
        {
            double[] nx = new double[_x.Length], ny = new double[_y.Length], nz = new double[_z.Length];
            for (int p = 0; p < passes; p++)
            {
                Array.Copy(_x, nx, _x.Length);
                Array.Copy(_y, ny, _y.Length);
                Array.Copy(_z, nz, _z.Length);
                for (int r = 1; r < Rows - 1; r++)
                    for (int s = 0; s < Sides; s++)
                    {
                        int i = Index(r, s);
                        int lo = Index(r - 1, s), hi = Index(r + 1, s), bk = Index(r, s - 1), fw = Index(r, s + 1);
                        nx[i] += ((_x[lo] + _x[hi] + _x[bk] + _x[fw]) * 0.25 - _x[i]) * strength;
                        ny[i] += ((_y[lo] + _y[hi] + _y[bk] + _y[fw]) * 0.25 - _y[i]) * strength;
                        nz[i] += ((_z[lo] + _z[hi] + _z[bk] + _z[fw]) * 0.25 - _z[i]) * strength;
                    }
                Array.Copy(nx, _x, _x.Length);
                Array.Copy(ny, _y, _y.Length);
                Array.Copy(nz, _z, _z.Length);
            }
        }

        /// <summary>
        /// Each quad between rows r and r + 1 is split into two triangles, a-b-c and a-c-d. Each
        /// vertex sums the face normals around it. A sum of zero length falls back to (0, 1, 0).
        /// </summary>
        public void ComputeNormals(out double[] nx, out double[] ny, out double[] nz)
        {
            int n = VertexCount;
            nx = new double[n]; ny = new double[n]; nz = new double[n];
            for (int r = 0; r + 1 < Rows; r++)
                for (int s = 0; s < Sides; s++)
                {
                    int a = Index(r, s), b = Index(r, s + 1), c = Index(r + 1, s + 1), d = Index(r + 1, s);
                    Accumulate(a, b, c, nx, ny, nz);
                    Accumulate(a, c, d, nx, ny, nz);
                }
            for (int i = 0; i < n; i++)
            {
                double len = Math.Sqrt(nx[i] * nx[i] + ny[i] * ny[i] + nz[i] * nz[i]);
                if (len > 1e-12) { nx[i] /= len; ny[i] /= len; nz[i] /= len; }
                else { nx[i] = 0; ny[i] = 1; nz[i] = 0; }
            }
        }

        private void Accumulate(int a, int b, int c, double[] nx, double[] ny, double[] nz)
        {
            double ux = _x[b] - _x[a], uy = _y[b] - _y[a], uz = _z[b] - _z[a];
            double vx = _x[c] - _x[a], vy = _y[c] - _y[a], vz = _z[c] - _z[a];
            // The cross product is left unnormalised, so larger triangles weigh more in the
            // average. Its sign follows the a-b-c winding.
            double cx = uy * vz - uz * vy, cy = uz * vx - ux * vz, cz = ux * vy - uy * vx;
            nx[a] += cx; ny[a] += cy; nz[a] += cz;
            nx[b] += cx; ny[b] += cy; nz[b] += cz;
            nx[c] += cx; ny[c] += cy; nz[c] += cz;
        }
    }

    /// <summary>
    ///  One brush stroke of the head editor: the centre, the radius, the direction
    ///  (normalised), the strength in millimetres, the falloff exponent, whether it is
    ///  mirrored across x = 0, and a per-axis scale of the brush's reach.
    /// </summary>
    internal struct SculptBrush
    {
        public double Px, Py, Pz;
        public double Radius;
        public double Dx, Dy, Dz;
        public double Millimetres;
        public double Falloff;
        public bool Mirror;
        public double Sx, Sy, Sz;

        /// <summary>
        /// Falloff defaults to 1.6 and Mirror to true. The direction is normalised here, so
        /// Millimetres alone sets the distance moved. A zero direction is divided by 1 and stays
        /// zero, which makes the stroke move nothing.
        /// </summary>
        public static SculptBrush At(double px, double py, double pz, double radius,
                                     double dx, double dy, double dz, double millimetres,
                                     double falloff = 1.6, bool mirror = true,
                                     double sx = 1.0, double sy = 1.0, double sz = 1.0)
        {
            double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (len < 1e-12) len = 1.0;
            return new SculptBrush
            {
                Px = px, Py = py, Pz = pz, Radius = radius,
                Dx = dx / len, Dy = dy / len, Dz = dz / len,
                Millimetres = millimetres, Falloff = falloff, Mirror = mirror,
                Sx = sx, Sy = sy, Sz = sz,
            };
        }
    }
}
