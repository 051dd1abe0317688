using System;
using System.Collections.Generic;

namespace DalviRo.Avatar.Rendering
{
    /// <summary>
    /// A morph target's cross-sectional shape, kept as a short ADDITIVE sum of terms in
    /// (angle around the axis, height along it).
    ///
    ///   shape(u, z) = 1 + sum over terms of amp * shape_k(u, z) * window_k(z)
    ///
    /// Each term is axially windowed, so a term only acts over its own span of the target --
    /// the head term only inside the head, the neck term only at the neck.
    ///
    /// Three kinds of term build the cross-section:
    ///
    ///   BUMP     a soft localised swell at one angle -- the building block of the
    ///            anatomical models;
    ///   HARMONIC a wave, cos(2*pi*k*(u - phase)) -- a space mode round the axis;
    ///   BOX      a rounded-square cross-section.
    /// </summary>
    internal sealed class ShapeField
    {
        /// <summary>
        /// Terms are summed independently, so the order they are added in does not change the
        /// result.
        /// </summary>
        private readonly List<ShapeTerm> _terms = new List<ShapeTerm>(24);

        public int Count { get { return _terms.Count; } }

        /// <summary>A soft raised lobe: 1 at angle u, 0 once |u - u0| reaches spread, on window [z0, z1].</summary>
        public ShapeField Bump(double u, double spread, double z0, double z1, double fade, double amp)
        {
            // The spread floor keeps the division in Evaluate finite, and the fade floor does the
            // same in Window. A reversed window is swapped, not rejected.
            _terms.Add(new ShapeTerm
            {
                Mode = ShapeMode.Bump,
                U = u, Spread = spread <= 1e-6 ? 1e-6 : spread,
                Z0 = Math.Min(z0, z1), Z1 = Math.Max(z0, z1),
                Fade = fade <= 0 ? 1e-6 : fade, Amp = amp
            });
            return this;
        }

        /// <summary>A mirrored pair of bumps, offsetFromFront from the front of the cross-section.</summary>
        public ShapeField Pair(double offsetFromFront, double spread,
            double z0, double z1, double fade, double amp)
        {
            // Both bumps mirror about u = 0.5: an offset of 0.1 places them at 0.4 and 0.6. An
            // offset of 0 stacks both at one angle, doubling the amplitude.
            Bump(0.5 - offsetFromFront, spread, z0, z1, fade, amp);
            Bump(0.5 + offsetFromFront, spread, z0, z1, fade, amp);
            return this;
        }

        /// <summary>
        /// A spatial wave, cos(2*pi*order*(u - phaseTurns)). order is an integer, so the wave
        /// closes round the axis.
        /// </summary>
        public ShapeField Harmonic(int order, double phaseTurns, double z0, double z1, double fade, double amp)
        {
            // Spread carries the order here, not a width. Order 0 gives cos 0 = 1 everywhere, a
            // uniform swell of amp inside the window.
            _terms.Add(new ShapeTerm
            {
                Mode = ShapeMode.Harmonic,
                U = phaseTurns,
                Spread = order,                 // integer -- 0 leaves the cross-section round
                Z0 = Math.Min(z0, z1), Z1 = Math.Max(z0, z1),
                Fade = fade <= 0 ? 1e-6 : fade, Amp = amp
            });
            return this;
        }

        /// <summary>
        /// A superellipse cross-section: shape = 1/((|cos|^n+|sin|^n)^(1/n)) - 1. n = 2 is the circle
        /// itself (amp 0); larger n starts pulling the outline into a rounded square.
        /// </summary>
        public ShapeField Box(double exponent, double z0, double z1, double fade, double amp)
        {
            // Exponents below 2 are raised to 2, so r stays at or below 1 and this term can only
            // push the outline out, never pinch it.
            _terms.Add(new ShapeTerm
            {
                Mode = ShapeMode.Box,
                U = 0,
                Spread = exponent < 2 ? 2 : exponent,
                Z0 = Math.Min(z0, z1), Z1 = Math.Max(z0, z1),
                Fade = fade <= 0 ? 1e-6 : fade, Amp = amp
            });
            return this;
        }

        /// <summary>
        /// shape(u, z): the additive sum of every term, each windowed on z.
        /// A human cross-section never folds inside-out, so the shape is held at 0.2 or above.
        /// </summary>
        public double Evaluate(double u, double z)
        {
            double sum = 0.0;
            for (int i = 0; i < _terms.Count; i++)
            {
                ShapeTerm t = _terms[i];

                double win = Window(z, t.Z0, t.Z1, t.Fade);
                if (win <= 0.0) continue;

                double s;
                switch (t.Mode)
                {
                    case ShapeMode.Bump:
                    {
                        // Wrap takes the shorter way round, so a bump at 0.95 reaches u = 0.05
                        // across the seam.
                        double d = Math.Abs(Wrap(u - t.U));
                        if (d >= t.Spread) continue;
                        // Example: spread 0.1 at distance 0.05 gives c = 0.5 and a lobe of 0.5. At
                        // distance 0 the lobe is 1.
                        double c = 1.0 - d / t.Spread;
                        s = c * c * (3.0 - 2.0 * c);          // smoothstep lobe
                        break;
                    }
                    case ShapeMode.Harmonic:
                        s = Math.Cos(2.0 * Math.PI * t.Spread * (u - t.U));
                        break;
                    default:
                    {
                        // The superellipse cross-section: n = 2 is a circle (amp 0), larger n
                        // pulls the outline toward a rounded square.
                        double a = -Math.PI * 0.5 + 2.0 * Math.PI * u;
                        double cx = Math.Abs(Math.Cos(a));
                        double cy = Math.Abs(Math.Sin(a));
                        double n = t.Spread;
                        double r = Math.Pow(Math.Pow(cx, n) + Math.Pow(cy, n), 1.0 / n);
                        if (r < 1e-9) continue;
                        s = 1.0 / r - 1.0;
                        break;
                    }
                }

                sum += t.Amp * s * win;
            }

            // This floor on the summed terms is what holds the result at 0.2 or above. There is no
            // upper limit.
            if (sum < -0.8) sum = -0.8;
            return 1.0 + sum;
        }

        private static double Wrap(double turns)
        {
            // The result lies in (-0.5, 0.5]: 1.3 turns gives 0.3, and 0.9 gives -0.1.
            turns -= Math.Floor(turns);
            return turns > 0.5 ? turns - 1.0 : turns;
        }

        /// <summary>1 over [z0, z1], fading smoothly to 0 over `fade` either side.</summary>
        private static double Window(double z, double z0, double z1, double fade)
        {
            // Beyond the fade on either side the weight is 0, which lets Evaluate skip the term
            // entirely.
            if (z < z0 - fade || z > z1 + fade) return 0.0;
            if (z < z0)
            {
                // Smoothstep across the fade. With fade 0.1, a z 0.05 below z0 gives a = 0.5 and a
                // weight of 0.5.
                double a = (z - (z0 - fade)) / fade;
                return a * a * (3.0 - 2.0 * a);
            }
            if (z > z1)
            {
                double a = (z1 + fade - z) / fade;
                return a * a * (3.0 - 2.0 * a);
            }
            return 1.0;
        }
    }
}
