/*
 * Builds the head shape for a CharacterPreset from fixed landmark heights in metres. Skull gives a
 * stack of cross-section levels. Front reads the front-surface value at any height from those
 * levels, and Brushes uses it so each centreline feature sits on the skull at its own height.
 * Preset scalars widen the jaw and upper-head levels and scale one argument of the brow, nose,
 * lip, jaw and cheek brushes. FaceV maps a height onto a 0-to-1 range running from the base down
 * to the top.
 */
using System.Collections.Generic;
using DalviRo.Avatar.Core;

namespace DalviRo.Avatar.Rendering;

internal static class HeadSculpt
{
    // ─── landmark heights (metres) ───────────────────────────────────────────
    public const double ZBase    = -0.029;
    /// <summary>
    /// ZTop minus ZBase is 0.229, the divisor in FaceV, so changing either height without that
    /// constant moves FaceV off its 0-to-1 range.
    /// </summary>
    public const double ZTop     =  0.200;
    /// <summary>
    /// The landmark heights rise in order from ZBase through ZChin, lips, mouth, nose and eye to
    /// ZBrow and ZTop. Brushes samples Front at these heights.
    /// </summary>
    public const double ZChin    = -0.026;
    public const double ZLipLow  =  0.000;
    public const double ZMouth   =  0.012;
    public const double ZLipUp   =  0.023;
    public const double ZNoseBase = 0.040;
    public const double ZNoseTip  = 0.049;
    public const double ZEye     =  0.086;
    public const double ZBrow    =  0.104;

    /// <summary>
    /// EyeX is the sideways offset shared by the brow centre and all four nose-side brushes, so
    /// moving it shifts that whole group together.
    /// </summary>
    public const double EyeX = 0.032;     // eye set width
    public const double EyeY = 0.0665;    // eye set forward position
    public const double EyeRadius = 0.0125;

    // ─── base skull surface ──────────────────────────────────────────────────
    public const int Sides        = 60;
    public const int Rows         = 56;

    /// <summary>
    /// ZBase gives 1 and ZTop gives 0. For example, at ZEye (0.086) the result is 1 - 0.115 /
    /// 0.229, about 0.498. Heights outside that span fall outside 0 to 1, because nothing clamps
    /// them.
    /// </summary>
    public static double FaceV(double z) => 1.0 - (z - ZBase) / 0.229;

    /// <summary>The fixed cross-sectional skeleton every face starts from.</summary>
    public static HeadMesh.Level[] Skull(CharacterPreset p)
    {
        // Skull has 13 levels. The five levels from ZBase to 0.044 scale their second argument by
        // JawWidth. The levels from 0.062 to 0.184 scale their second and third arguments by
        // HeadSize. The ZTop level ignores the preset.
        double w = p.HeadSize, jaw = p.JawWidth;
        return
        [
            new(ZBase,   0.048 * jaw, 0.087, 0.022),
            new(-0.010,  0.058 * jaw, 0.090, 0.019),
            new( 0.008,  0.063 * jaw, 0.094, 0.016),
            new( 0.026,  0.072 * jaw, 0.099, 0.013),
            new( 0.044,  0.075 * jaw, 0.100, 0.010),
            new( 0.062,  0.069 * w,   0.100 * w, 0.004),
            new( 0.080,  0.072 * w,   0.099 * w, -0.004),
            new( 0.098,  0.078 * w,   0.101 * w, -0.006),
            new( 0.120,  0.079 * w,   0.100 * w, -0.005),
            new( 0.142,  0.074 * w,   0.092 * w, -0.005),
            new( 0.164,  0.067 * w,   0.077 * w, -0.001),
            new( 0.184,  0.056 * w,   0.067 * w, -0.009),
            new( ZTop,   0.028,       0.035,     -0.006),
        ];
    }

    /// <summary>
    /// Front linearly interpolates Ry + YOff between the two levels that bracket z. It depends on
    /// the levels being in ascending Z order, as Skull returns them.
    /// </summary>
    private static double Front(HeadMesh.Level[] l, double z)
    {
        // Heights below the first level or above the last level clamp to that end level's value
        // rather than extrapolating.
        if (z <= l[0].Z) return l[0].Ry + l[0].YOff;
        int n = l.Length;
        if (z >= l[n - 1].Z) return l[n - 1].Ry + l[n - 1].YOff;
        // The loop stops at the first level whose Z is at or above z, so i and i + 1 bracket the
        // height.
        for (int i = 0; i + 1 < n; i++)
            if (z <= l[i + 1].Z)
            {
                // k is the fraction of the way between the two levels. For example, z = ZEye
                // (0.086) lies between 0.080 and 0.098, giving k = 0.006 / 0.018 = 1/3.
                double k = (z - l[i].Z) / (l[i + 1].Z - l[i].Z);
                return l[i].Ry + (l[i + 1].Ry - l[i].Ry) * k
                     + l[i].YOff + (l[i + 1].YOff - l[i].YOff) * k;
            }
        // This line is reached only when none of the comparisons above succeed, for example when z
        // is NaN.
        return l[n - 1].Ry + l[n - 1].YOff;
    }

    /// <summary>All surface brushes for a face — one entry per feature.  A new
    /// feature is added here; nothing else changes.</summary>
    public static List<SculptBrush> Brushes(CharacterPreset p)
    {
        // The brushes take their front positions from the same preset-scaled skull that the mesh
        // uses, so a wider jaw or head carries these features with it.
        HeadMesh.Level[] skull = Skull(p);
        // Each preset scalar multiplies one argument of the brushes it drives, so a scalar of zero
        // zeroes that argument.
        double brow = p.BrowWeight, lip = p.LipWeight, jaw = p.JawWidth,
               nose = p.NoseProjection, cheek = p.CheekFullness;
        // The capacity of 32 is only an initial size. The list ends with more entries than that
        // and grows past it.
        var b = new List<SculptBrush>(32);

        // ── centreline profile: brow, nasion, bridge, tip, nostrils, lips, chin
        //
        // brow ridge — across the whole brow above the eyes
        b.Add(SculptBrush.At(0, Front(skull, ZEye),  ZEye,
            0.075, 0, -1, 0.0, 5.0, 1.4, false, 1.0, 1.0, 1.0));
        // nasion — where the brow meets the bridge
        b.Add(SculptBrush.At(0, Front(skull, 0.112), 0.112,
            0.040, 0, 1, 0, 17 * brow, 1.4, false, 1.5, 1.0, 0.9));
        // brow centre — raises the boss above the nasion
        b.Add(SculptBrush.At(EyeX, Front(skull, ZBrow) - 0.004, 0.106,
            0.034, 0, 1, -0.35, 20 * brow, 1.5, true));
        // bridge hollow
        b.Add(SculptBrush.At(0, Front(skull, 0.092), 0.092,
            0.018, 0, -1, 0.0, 6.0, 1.8, false, 0.75, 1.0, 1.0));
        // philtrum ridge — just above the upper lip
        b.Add(SculptBrush.At(0, Front(skull, ZLipUp), ZLipUp,
            0.030, 0, 1, 0, 3.0, 1.4, false, 1.3, 1.0, 1.0));
        // mouth plane / corner fold
        b.Add(SculptBrush.At(0, Front(skull, ZLipLow), ZLipLow,
            0.030, 0, 1, 0, 1.0, 1.4, false, 1.3, 1.0, 1.0));
        // chin — projects at the bottom of the face
        b.Add(SculptBrush.At(0, Front(skull, ZChin) + 0.002, -0.022,
            0.032, 0, 1, .10, 5.0, 1.3, false, 1.4, 1.0, 0.75));

        // ── nose-side (centred near each eye) ─────────────────────────────────
        // root hollow between brow bone and bridge
        b.Add(SculptBrush.At(EyeX, 0.0765, ZEye, 0.026,
            0, -1, 0, 6.0, 1.5, true));
        // bridge flanks
        b.Add(SculptBrush.At(EyeX, 0.0745, 0.0945, 0.014,
            0, 1, -.40, 6.5, 1.45, true, 1.7, 1.0, 0.85));
        // This brush differs from the bridge flank above only in its lower height, its slightly
        // smaller fourth argument, its fifth-from-end strength and the sign of its seventh
        // argument.
        b.Add(SculptBrush.At(EyeX, 0.0745, 0.0765, 0.013,
            0, 1, +.35, 5.5, 1.45, true, 1.7, 1.0, 0.85));
        // upper face angling inward past the corner of the eye
        b.Add(SculptBrush.At(EyeX, 0.0725, 0.0855, 0.011,
            0, -1, 0, 5.6, 1.35, true, 1.55, 1.0, 0.55));

        // ── nose ──────────────────────────────────────────────────────────────
        // tip projection
        b.Add(SculptBrush.At(0, Front(skull, 0.070), 0.070,
            0.028, 0, 1, 0, 16 * nose, 1.2, false, 0.85, 1.0, 1.2));
        // The second tip brush sits at ZNoseTip with a larger nose multiplier (22 against 16), so
        // NoseProjection acts on both tip brushes at once.
        b.Add(SculptBrush.At(0, Front(skull, ZNoseTip), ZNoseTip,
            0.022, 0, 1, 0, 22 * nose, 1.25, false, 0.88, 1.0, 1.0));
        // columella — a narrow column from the tip to the philtrum
        b.Add(SculptBrush.At(0, Front(skull, ZNoseTip) + 0.008, 0.044,
            0.018, 0, 1, -.55, 4.0, 1.35, false, 0.9, 1.0, 0.9));
        // nostril walls
        b.Add(SculptBrush.At(0.008, Front(skull, ZNoseBase) + 0.014, 0.035,
            0.013, 0, -.5, 1.0, 6.0, 1.55, true));
        // The second nostril brush sits further out and higher than the first. In this list, the
        // boolean argument is true for every brush with a nonzero first coordinate and false for
        // every centreline brush.
        b.Add(SculptBrush.At(0.017, Front(skull, ZNoseBase) + 0.003, 0.042,
            0.015, 1.0, .25, 0, 10.0, 1.35, true));
        // cheeks
        b.Add(SculptBrush.At(0.055, Front(skull, ZNoseTip) - 0.014, 0.057,
            0.032, 0.75, 0.7, .15, 9.0 * cheek, 1.5, true));

        // ── lips ──────────────────────────────────────────────────────────────
        b.Add(SculptBrush.At(0.046, Front(skull, ZLipUp) - 0.010, 0.019,
            0.028, -0.3, -1, 0, 4.0, 1.5, true));
        // The upper lip brush is scaled by LipWeight. The lower lip brush on the next entry uses
        // the same scalar and the opposite sign in its seventh argument.
        b.Add(SculptBrush.At(0, Front(skull, ZLipUp) + 0.002, 0.021,
            0.019, 0, 1, -0.3, 9 * lip, 1.6, false, 1.9, 1.0, 0.55));
        b.Add(SculptBrush.At(0, Front(skull, ZLipLow) + 0.002, 0.003,
            0.018, 0, 1, 0.3, 8 * lip, 1.6, false, 1.8, 1.0, 0.55));
        // The mouth corner brush sits off the centreline at ZMouth, just behind the front surface.
        b.Add(SculptBrush.At(0.025, Front(skull, ZMouth) - 0.002, ZMouth,
            0.012, 0, -1, 0, 4, 2.0, true, 0.9, 1.0, 0.7));   // corner
        b.Add(SculptBrush.At(0, Front(skull, ZMouth) + 0.004, ZMouth,
            0.017, 0, -1, 0, 7.0, 1.6, false, 1.6, 1.0, 0.6));
        b.Add(SculptBrush.At(0, Front(skull, ZLipUp) + 0.004, 0.018,
            0.012, 0, 0.3, -1, 3.0, 1.5, false, 1.6, 1.0, 0.8));
        b.Add(SculptBrush.At(0.020, Front(skull, ZMouth) - 0.004, ZMouth,
            0.014, 0, -1, 0, 3.0, 1.5, true));
        b.Add(SculptBrush.At(0, Front(skull, ZLipUp) + 0.002, 0.031,
            0.011, 0, -1, 0, 2.0, 1.5, false, 1.5, 1.0, 1.0));
        // This brush samples Front directly at -0.012, a height between ZChin and ZLipLow that has
        // no named landmark.
        b.Add(SculptBrush.At(0, Front(skull, -0.012) + 0.004, -0.012,
            0.019, 0, -1, 0, 12.0, 1.9, false, 1.2, 1.0, 0.45));
        // Like the earlier chin brush, this one samples Front at ZChin but sits at height -0.022.
        // Unlike that brush, its strength is fixed at 14.0 rather than taken from the preset.
        b.Add(SculptBrush.At(0, Front(skull, ZChin) + 0.004, -0.022,
            0.026, 0, 1, 0.06, 14.0, 1.4, false, 1.15, 1.0, 0.55));

        // ── jaw ───────────────────────────────────────────────────────────────
        b.Add(SculptBrush.At(0.055, 0.020, 0.004, 0.032,
            0.9, 0.3, 0, 8 * jaw, 1.5, true));
        // Only the first jaw brush follows JawWidth. This one has fixed values.
        b.Add(SculptBrush.At(0.040, 0.040, -0.016, 0.026,
            0.200, 0.5, -0.6, 4.0, 1.6, true));

        // ── back and sides of the head ────────────────────────────────────────
        b.Add(SculptBrush.At(0, -0.088, 0.120, 0.050,
            0, -1, 0, 6.0, 1.5, false));
        // The side brush at x 0.070 has a first direction-like argument of -1, opposite in sign to
        // the first ear brush.
        b.Add(SculptBrush.At(0.070, 0.010, 0.120, 0.034,
            -1, 0, 0, 4.0, 1.5, true));

        // ── ears ──────────────────────────────────────────────────────────────
        b.Add(SculptBrush.At(0.063, -0.017, 0.070, 0.024,
            1, 0.1, 0, 21.0, 1.6, true, 0.7, 0.7, 1.35));
        // The four ear brushes cluster around x 0.06 to 0.07 and height 0.055 to 0.070, with
        // alternating signs in their fifth argument.
        b.Add(SculptBrush.At(0.071, -0.012, 0.068, 0.014,
            -1, 0.25, 0, 7.0, 1.9, true, 0.85, 0.8, 1.05));
        b.Add(SculptBrush.At(0.068, -0.020, 0.055, 0.012,
            1, 0, -0.2, 9.0, 1.7, true, 0.8, 0.8, 0.85));
        b.Add(SculptBrush.At(0.061, -0.031, 0.068, 0.016,
            -1, -0.35, 0, 6.0, 2.0, true, 0.75, 0.9, 1.25));

        // Entries stay in the order they were added.
        return b;
    }
}
