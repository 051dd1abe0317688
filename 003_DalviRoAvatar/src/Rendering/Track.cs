using System.Collections.Generic;

namespace DalviRo.Avatar.Rendering
{
    /// <summary>
    /// The key history of one bone across a clip's cycle. The last segment closes back to the first
    /// key across the cycle seam. Keys store three raw components, so nothing here knows what it is
    /// modulating.
    /// </summary>
    internal sealed class Track
    {
        public readonly int Bone;
        private readonly List<double> _t = new List<double>(8);
        private readonly List<double> _x = new List<double>(8);
        private readonly List<double> _y = new List<double>(8);
        private readonly List<double> _z = new List<double>(8);

        public Track(int bone) { Bone = bone; }

        public int Count { get { return _t.Count; } }

        /// <summary>
        /// Keys must be added in rising time within [0, 1). Evaluate scans them in order and adds 1
        /// to close the last segment.
        /// </summary>
        public Track Key(double t, double x, double y, double z)
        {
            _t.Add(t); _x.Add(x); _y.Add(y); _z.Add(z);
            return this;
        }

        /// <summary>Components at cycle time t, interpolated Catmull-Rom style across the cycle seam.
        /// A single key gives just that key, and an empty track gives all zero.</summary>
        public void Evaluate(double t, out double x, out double y, out double z)
        {
            int n = _t.Count;
            if (n == 0) { x = y = z = 0; return; }
            if (n == 1) { x = _x[0]; y = _y[0]; z = _z[0]; return; }
            // segment b spans [t_b, t_{b+1}), the last one closes back through t=1 to the first key:
            int b = n - 1;
            // The first key later than t ends the segment. Past the last key, segment n-1 runs on
            // to the first key plus 1.
            for (int i = 0; i + 1 < n; i++) if (t < _t[i + 1]) { b = i; break; }
            int p0 = (b - 1 + n) % n, p2 = (b + 1) % n, p3 = (b + 2) % n;
            // Keys at 0, 0.25, 0.5 and 0.75 with t = 0.9 give b = 3, span 0.25 and f = 0.6.
            double t1 = _t[b], span = (b + 1 < n ? _t[b + 1] : _t[0] + 1) - t1;
            if (span < 1e-9) { x = _x[b]; y = _y[b]; z = _z[b]; return; }
            double f = (t - t1) / span;
            if (f < 0) f = 0; else if (f > 1) f = 1;
            // The tangent spacing runs from the key before to the key after, shifted by one cycle
            // where the index wraps.
            double d1 = (b + 1 < n ? _t[b + 1] : _t[0] + 1) - (b - 1 >= 0 ? _t[b - 1] : _t[n - 1] - 1);
            double d2 = (b + 2 < n ? _t[b + 2] : _t[p3] + 1) - t1;
            // Coincident keys would divide by zero, so the segment's own span is used instead.
            if (d1 < 1e-9) d1 = span;
            if (d2 < 1e-9) d2 = span;
            x = Hermite(_x[b], _x[p2], (_x[p2] - _x[p0]) / d1, (_x[p3] - _x[b]) / d2, span, f);
            y = Hermite(_y[b], _y[p2], (_y[p2] - _y[p0]) / d1, (_y[p3] - _y[b]) / d2, span, f);
            z = Hermite(_z[b], _z[p2], (_z[p2] - _z[p0]) / d1, (_z[p3] - _z[b]) / d2, span, f);
        }

        private static double Hermite(double p0, double p1, double m0, double m1, double span, double f)
        {
            double f2 = f * f, f3 = f2 * f;
            double h00 = 2 * f3 - 3 * f2 + 1, h10 = f3 - 2 * f2 + f, h01 = -2 * f3 + 3 * f2, h11 = f3 - f2;
            // Tangents are per unit of cycle time, so they are scaled by span for the 0..1
            // parameter.
            return h00 * p0 + h10 * span * m0 + h01 * p1 + h11 * span * m1;
        }
    }
}
