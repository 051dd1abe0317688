using System;

namespace DalviRo.Avatar.Rendering;

/// Paints the avatar's UV atlas region by region: skin, hair, clothing and face features.
internal static class AvatarTexture
{
    // Diagnostic only: when enabled, `Build` paints every atlas region a solid distinct colour (plus
    // a faint UV grid) instead of the themed look. Used to validate where head/ear/body UVs map
    // before investing in the themed paint.
    public static bool RegionDiagnostic = false;

    // One solid colour per atlas region.
    static readonly byte[][] DiagnosticColour =
    {
        new byte[] { 220,  60,  60 }, // 0  red
        new byte[] {  60, 200,  90 }, // 1  green
        new byte[] {  60, 110, 230 }, // 2  blue
        new byte[] { 230, 190,  50 }, // 3  yellow
        new byte[] { 190,  70, 210 }, // 4  magenta
        new byte[] {  60, 210, 210 }, // 5  cyan
        new byte[] { 240, 130,  40 }, // 6  orange
        new byte[] { 140, 140, 140 }, // 7  grey
        new byte[] { 250, 120, 180 }, // 8  pink
        new byte[] { 120,  80,  40 }, // 9  brown
        new byte[] { 180, 240,  80 }, // 10 lime
        new byte[] {  40,  70, 140 }, // 11 navy
        new byte[] { 255, 255, 255 }, // 12 white
        new byte[] {  20,  20,  20 }, // 13 near-black
    };

    /// <summary>
    /// These numbers index both the palette and the region array passed to Build, so they must stay
    /// in step with Palette and DiagnosticColour.
    /// </summary>
    const int RSkin = 0, RFace = 1, RHair = 2, RTop = 3, RTopDark = 4, RTrouser = 5, RKnee = 6, RShoe = 7, RBelt = 8, RAccent = 9, RHand = 10, RFinger = 11, REye = 12, RHairTip = 13;

    /// <summary>
    /// RegionBase returns this before any Build has run, or for an index outside the palette.
    /// </summary>
    static byte[] _fallback = { 225, 183, 152 };
    /// <summary>The iris colour of a preset that sets none.</summary>
    static readonly byte[] IrisFallback = { 96, 126, 140 };

    // Colours the atlas was last painted with, indexed by region.
    static byte[][] _lastPalette;

    /// <summary>
    /// Entry order must follow the region constants. The knee is the trouser colour 6% lighter, and
    /// the eye region uses a fixed off-white.
    /// </summary>
    static byte[][] Palette(CharacterPreset p) => new[]
    {
        p.Skin, p.Skin, p.HairColor, p.Top, p.TopDark, p.Trouser, Lighten(p.Trouser, 1.06), p.Shoe,
        p.Belt, p.Accent, p.Skin, p.Skin, new byte[] { 236, 234, 230 }, p.HairColor,
    };

    /// <summary>
    /// This scales each channel and rounds, capped at 255. For example, 200 × 1.06 = 212.
    /// </summary>
    static byte[] Lighten(byte[] c, double k) => new[] { Clamp8(c[0] * k), Clamp8(c[1] * k), Clamp8(c[2] * k) };

    /// Garment colour a region was last painted with, for blending decals under their garment.
    public static byte[] RegionBase(int region) => _lastPalette is { } p && region >= 0 && region < p.Length
        ? p[region]
        : _fallback;

    /// <summary>
    /// size is the atlas side in texels, and the result holds size × size texels of four bytes
    /// each. Each region is x, y, width, height in texels and must lie inside the atlas, because
    /// Put does no clipping.
    /// </summary>
    public static byte[] Build(int size, int[][] regions, CharacterPreset preset)
    {
        CharacterPreset p = preset ?? CharacterPreset.Leon();
        byte[][] palette = Palette(p);
        // This is stored before painting so RegionBase reports this build's colours.
        _lastPalette = palette;
        var px = new byte[size * size * 4];
        // Texels that no region covers stay opaque mid-grey.
        for (int i = 0; i < px.Length; i += 4) { px[i] = 120; px[i + 1] = 120; px[i + 2] = 120; px[i + 3] = 255; }
        // Regions past the 14 palette entries are ignored, and a shorter region array leaves the
        // rest grey.
        for (int r = 0; r < regions.Length && r < palette.Length; r++)
            PaintRegion(px, size, regions[r], r, palette, p);
        return px;
    }

    // An eye: the white of the eye, a ringed iris and a soft dark pupil with a small highlight.
    // Without a detail mesh the eye is clipped to a lid shape drawn in skin colour.
    static void PaintEye(byte[] px, int size, int[] rect, CharacterPreset p)
    {
        int rx = rect[0], ry = rect[1], w = rect[2], h = rect[3];
        byte[] iris = p.Iris ?? IrisFallback;
        // This is decided once per eye. With a detail mesh, the lid clipping below is skipped.
        bool mayaFeatures = CharacterMesh.Load(p.Id) != null;
        for (int yy = 0; yy < h; yy++)
        {
            // u and v run from -0.5 to 0.5 centred on the eye, and negative v is the upper lid
            // side.
            double v = (yy + 0.5) / h - 0.5;
            for (int xx = 0; xx < w; xx++)
            {
                double u = (xx + 0.5) / w - 0.5;
                double r = Math.Sqrt(u * u + v * v);
                double er, g, b;
                // Radii are in rect units: the white lies beyond 0.28, the limbal ring from 0.245
                // to 0.28, the iris from 0.095 to 0.245, and the pupil inside that.
                if (r > 0.28)
                {
                    // s ramps from 0 at |u| = 0.28 to 1 at |u| = 0.48, which shades the white
                    // toward the corners.
                    double s = Math.Min(1.0, Math.Max(0.0, (Math.Abs(u) - 0.28) / 0.2));
                    er = 236 - 2 * s * 0 + 14 * s; g = 234 - 16 * s; b = 230 - 18 * s;
                }
                else if (r > 0.245)
                {
                    // Iris limbal ring, kept crisp.
                    double f = (r - 0.245) / 0.035;
                    // f runs from 0 to 1 across the ring, so the iris share t goes from 0.32 on
                    // the inside to 1.0 on the outside.
                    double t = 0.32 + 0.68 * f * f;
                    er = iris[0] * t * 0.55 + 236 * (1 - t) * 0.45;
                    g = iris[1] * t * 0.55 + 234 * (1 - t) * 0.45;
                    b = iris[2] * t * 0.55 + 230 * (1 - t) * 0.45;
                }
                else if (r > 0.095)
                {
                    // Iris pattern: angular flecks, darkening toward the pupil.
                    double a = Math.Atan2(v, u);
                    // fl ranges from about 0.56 to 1.16, and the 22 lobes per turn give the fine
                    // flecks.
                    double fl = 0.86 + 0.2 * Math.Cos(a * 22) + 0.1 * Math.Cos(a * 9 + 1.1);
                    // darken is 0.62 at the pupil edge and reaches 1.0 at the ring.
                    double darken = 0.62 + 0.38 * ((r - 0.095) / 0.15);
                    double mul = fl * darken;
                    er = iris[0] * mul; g = iris[1] * mul; b = iris[2] * mul;
                }
                else // Soft dark pupil.
                { er = 14; g = 13; b = 15; }
                // A small round highlight a shade up and to the outer side.
                double hu = u + 0.09, hv = v + 0.1, hr = Math.Sqrt(hu * hu + hv * hv);
                // The highlight is centred at u = -0.09, v = -0.1 with radius 0.045. Its strength
                // k falls linearly from 1 at the centre to 0 at the edge.
                if (hr < 0.045) { double k = 1 - hr / 0.045; er += (250 - er) * k; g += (250 - g) * k; b += (252 - b) * k; }
                // Fallback icon eye: lid outline. The detail mesh supplies its own lids and skips this.
                double t0 = 1 - (u / 0.62) * (u / 0.62);
                // Lid half-heights are 0.19 above and 0.225 below at the centre and shrink to zero
                // at |u| = 0.62. Past that, every texel is lid.
                double upper = t0 <= 0 ? 0 : 0.19 * System.Math.Sqrt(t0);
                double lower = t0 <= 0 ? 0 : 0.225 * System.Math.Sqrt(t0);
                if (!mayaFeatures && System.Math.Abs(v) > (v < 0 ? upper : lower))
                {
                    // Outside the lid shape: skin colour, darkened, and darker still along the crease.
                    byte[] sk = p.Skin ?? new byte[] { 225, 183, 152 };
                    double sh = v < 0 ? 0.80 : 0.94;
                    double a = System.Math.Abs(v) - (v < 0 ? upper : lower);
                    // Within 0.03 of the lid line, the upper side drops to 0.80 × 0.42 ≈ 0.34 of
                    // the skin colour and the lower side to 0.94 × 0.72 ≈ 0.68.
                    if ((v < 0 ? upper : lower) > 0 && a < 0.03) sh *= v < 0 ? 0.42 : 0.72;
                    er = sk[0] * sh; g = sk[1] * sh; b = sk[2] * sh;
                }
                Put(px, size, rx + xx, ry + yy, er, g, b);
            }
        }
    }

    static void PaintRegion(byte[] px, int size, int[] rect, int region, byte[][] palette, CharacterPreset p)
    {
        int rx = rect[0], ry = rect[1], w = rect[2], h = rect[3];
        byte[] c = palette[region];
        if (RegionDiagnostic)
        {
            byte[] d = region < DiagnosticColour.Length ? DiagnosticColour[region] : new byte[] { 255, 0, 255 };
            for (int yy = 0; yy < h; yy++)
                for (int xx = 0; xx < w; xx++)
                {
                    // Every 16th row and column is brightened by 45% to draw the UV grid. Put
                    // clamps any overshoot at 255.
                    double k = (xx % 16 == 0 || yy % 16 == 0) ? 1.45 : 1.0;
                    Put(px, size, rx + xx, ry + yy, d[0] * k, d[1] * k, d[2] * k);
                }
            // Alpha cut-outs still apply here so the hair silhouette matches the themed build.
            if (region == RHairTip) CutStrands(px, size, rect); // hair shell edits its own alpha
            return;
        }
        // The eye ignores the palette colour and the surface detail.
        if (region == REye) { PaintEye(px, size, rect, p); return; }
        for (int yy = 0; yy < h; yy++)
        {
            double v = (yy + 0.5) / h;
            for (int xx = 0; xx < w; xx++)
            {
                double u = (xx + 0.5) / w;
                double k = Detail(region, u, v, xx, yy, p);
                switch (region)
                {
                    case RSkin: break; // skin: no panel edge shading
                    case RFace: break;
                    case RHand: break;
                    case RFinger: break;
                    // This darkens a band 10% of the height at the top and bottom: by 13% at the
                    // edge, by 6.5% halfway in, and not at all at v = 0.1 or 0.9.
                    default:
                        if (region != RFinger && region != RSkin)
                        {
                            double g = Math.Min(v, 1 - v);
                            if (g < 0.1) k *= 1 - 0.13 * (1 - g / 0.1);
                        }
                        break;
                }
                Put(px, size, rx + xx, ry + yy, c[0] * k, c[1] * k, c[2] * k);
            }
        }
        // This runs after the base fill because Put has already made every texel opaque. Cutting
        // earlier would be overwritten.
        if (region == RHairTip) CutStrands(px, size, rect); // hair shell edits its own alpha
        // These passes modify the texels just painted, so they must follow the base fill.
        if (region == RFace) PaintFace(px, size, rect, p);
        if (region == RHand) PaintPalm(px, size, rect);
        if (region == RFinger) PaintFingers(px, size, rect);
        if (region == RShoe) PaintShoe(px, size, rect);
        if (region == RBelt) PaintBuckle(px, size, rect);
        if (region == RTop && p.Jacket) PaintZip(px, size, rect);
        if (region == RAccent && p.ShoulderStrap) PaintWebbing(px, size, rect);
    }

    // Continuous surface tone: two octaves of value noise, then a per material pattern.
    static double Detail(int region, double u, double v, int x, int y, CharacterPreset p)
    {
        // Smooth returns 0 to 1, so tone stays within 1 ± 0.0425.
        double tone = 1 + 0.055 * (Smooth(x / 26.0, y / 26.0) - 0.5) + 0.03 * (Smooth(x / 9.0, y / 9.0) - 0.5);
        switch (region)
        {
            case RTop: case RTopDark: case RAccent:
                // Jacket cloth: weave, two panel seams, hem and shoulder stitching and drape wrinkles.
                double weave = 1 + 0.03 * (((x + y) % 3 == 0) ? 1 : -1) + 0.022 * (((x - y) % 4 == 0) ? 1 : -1);
                double seam = SeamAt(u, 0.25, 0.005) + SeamAt(u, 0.75, 0.005);
                double ct = Stitch(v, 0.955, 0.016) + Stitch(v, 0.045, 0.014);
                double drape = Wrinkle(v, 0.22, 0.055, 0.07) + Wrinkle(v, 0.33, 0.045, 0.045) + Wrinkle(v, 0.8, 0.05, 0.04);
                return (weave + drape) * tone * (1 - 0.26 * seam) * (1 + 0.22 * ct);
            case RTrouser: case RKnee:
                // Integer division pairs up texels, giving a diagonal twill of ±0.085.
                double twill = 1 + 0.085 * ((((x * 2 + y) / 2) % 3 == 0) ? 1 : -1) + 0.03 * (Smooth(x * 0.35, y * 0.35) - 0.5);
                double trSeam = SeamAt(u, 0.25, 0.007) + SeamAt(u, 0.75, 0.007);
                double trStitch = Stitch(v, 0.97, 0.012) + Stitch(v, 0.945, 0.01);
                double trWrinkle = Wrinkle(v, 0.56, 0.038, 0.06) * (u < 0.25 || u > 0.75 ? 1 : 0.3) + Wrinkle(v, 0.62, 0.03, 0.04) + Wrinkle(v, 0.9, 0.034, 0.045) + Wrinkle(v, 0.86, 0.045, 0.035);
                // Lighter sheen down the leg front, plus a ribbed band near the waist.
                double front = Math.Max(0, 1 - Math.Abs(u - 0.5) * 3);
                double sheen = 1 + 0.16 * Math.Max(0, 1 - Math.Abs(v - 0.5) * 6) * front
                    + 0.08 * Math.Max(0, 1 - Math.Abs(v - 0.25) * 4) * front
                    + 0.06 * Math.Max(0, 1 - Math.Abs(v - 0.06) * 9) * Math.Max(0, 1 - Math.Abs(u - 0.5) * 4) * (0.5 + 0.5 * Math.Cos((v - 0.06) * 90 + (u - 0.5) * 40));
                // Curved pocket openings either side of the waist.
                double pocket = 0;
                double pv = v / 0.075;
                // The pockets are quarter-ellipse rings centred on the top edge at u = 0.42 and
                // 0.58, with radii 0.11 across and 0.075 down. The ring is 2/9 of the radius
                // thick.
                double lu = (u - 0.42) / 0.11, pr = Math.Sqrt(lu * lu + pv * pv);
                if (u < 0.44 && v < 0.075) pocket += Math.Max(0, 1 - Math.Abs(pr - 1) * 9);
                double ru = (u - 0.58) / 0.11;
                pr = Math.Sqrt(ru * ru + pv * pv);
                if (u > 0.56 && v < 0.075) pocket += Math.Max(0, 1 - Math.Abs(pr - 1) * 9);
                // Fly seams either side of the centre at the waist.
                double fly = v < 0.12 ? SeamAt(u, 0.485, 0.005) + SeamAt(u, 0.515, 0.005) : 0;
                // Belt loops: stitched pairs within the waistband.
                double loops = 0;
                if (v > 0.02 && v < 0.11)
                {
                    // Vertical stitch pairs sit at u 0.08, 0.2, 0.8 and 0.92. Horizontal pairs at
                    // v 0.02 and 0.11 join them.
                    loops += Stitch(u, 0.08, 0.006) + Stitch(u, 0.2, 0.006)
                        + Stitch(u, 0.8, 0.006) + Stitch(u, 0.92, 0.006);
                    loops += u > 0.08 && u < 0.2 || u > 0.8 && u < 0.92
                        ? Stitch(v, 0.02, 0.006) + Stitch(v, 0.11, 0.006) : 0;
                }
                double detail = trSeam + pocket + fly + loops;
                return (twill + trWrinkle) * tone * (1 + 0.34 * detail) * (1 + 0.18 * trStitch) * sheen;
            case RHair: // hair: fine strands along the rows
            case RHairTip:
                // The noise varies every 1.6 texels in x but every 16 texels in y, so the streaks
                // run along y.
                double hair = 1 + 0.3 * (Smooth(x / 1.6, y / 16.0) - 0.5) + 0.16 * (Smooth(x / 3.5, y / 40.0) - 0.5);
                // Two lighter bands across the hair and a darker crown.
                double plume = 0.34 * Math.Exp(-Sq((v - 0.30) / 0.11)) + 0.14 * Math.Exp(-Sq((v - 0.52) / 0.09));
                // The crown darkens up to 16% at the top edge and fades out by v ≈ 0.385.
                double crown = 1 - 0.16 * Math.Max(0, 1 - v * 2.6);
                return hair * (1 + plume) * crown;
            case RShoe:
                double leather = 1 + 0.1 * (Smooth(x / 1.4, y / 1.4) - 0.5);
                // A lighter band toward the sole.
                double sole = 1 + 0.2 * Math.Exp(-Sq((v - 0.92) / 0.1));
                double bend = Wrinkle(v, 0.66, 0.04, 0.085) + Wrinkle(v, 0.72, 0.03, 0.05);
                return (leather + bend) * tone * sole;
            case RBelt:
                return (1 + 0.09 * (Smooth(x / 1.5, y / 1.5) - 0.5)) * tone;
            case RHand: case RFinger:
                // Knuckle run and palm crease along the hand's long axis.
                double knuckle = Math.Exp(-Sq(Wrap(u) / 0.30));
                double crease = Math.Exp(-Sq((u - 0.5) / 0.30));
                return (1 - 0.055 * knuckle + 0.045 * crease) * tone * (1 + 0.03 * (Smooth(x / 1.3, y / 1.3) - 0.5));
            default:
                // Skin is flat by construction: low contrast, tiny scale, no stripe hash.
                return (1 + 0.035 * (Smooth(x / 1.3, y / 1.3) - 0.5) + 0.022 * (Smooth(x / 4.0, y / 4.0) - 0.5)) * tone;
        }
    }

    // Pull wrinkle: a dark fold in the middle with faint lighter lobes either side.
    static double Wrinkle(double t, double centre, double width, double depth)
    {
        double v = (t - centre) / width;
        if (v < -2.5 || v > 2.5) return 0;
        double s = Math.Abs(v);
        // The result is zero beyond 2.5 widths. At the centre it is about -0.96 × depth (the
        // fold), and at 1.05 widths out about +0.33 × depth (the lobes).
        return depth * (0.5 * Math.Exp(-Sq(s - 1.05) * 2.2) - Math.Exp(-Sq(v) * 1.6));
    }

    // A pair of sewn parallel threads either side of a panel seam.
    static double Stitch(double t, double centre, double gap)
        => SeamAt(t, centre - gap * 0.5, gap * 0.22) + SeamAt(t, centre + gap * 0.5, gap * 0.22);

    static double Sq(double v) => v * v;

    static double Wrap(double u)
    {
        u -= Math.Floor(u);
        // The result lies in [-0.5, 0.5), the signed offset to the nearest whole number.
        return u > 0.5 ? u - 1.0 : u;
    }

    static double Smooth(double x, double y)
    {
        int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
        double fx = x - x0, fy = y - y0;
        // Smoothstep 3f² - 2f³ has zero slope at lattice points, so the noise shows no creases
        // there.
        fx = fx * fx * (3 - 2 * fx);
        fy = fy * fy * (3 - 2 * fy);
        double a = Noise(x0, y0), b = Noise(x0 + 1, y0), cc = Noise(x0, y0 + 1), d = Noise(x0 + 1, y0 + 1);
        return (a + (b - a) * fx) * (1 - fy) + (cc + (d - cc) * fx) * fy;
    }

    // Panel pinstripe: full colour only right at the seam, gone within the panel.
    static double SeamAt(double u, double centre, double width)
    {
        double d = Math.Abs(u - centre);
        // This is a triangle falloff: 1 on the centre line and 0 at width away.
        return d > width ? 0 : 1 - d / width;
    }

    // The face: features baked into the detail mesh are burnt into the face rect; without a
    // detail mesh the legacy painted face is used.
    static void PaintFace(byte[] px, int size, int[] rect, CharacterPreset p)
    {
        CharacterMesh mesh = CharacterMesh.Load(p.Id);
        if (mesh == null) { PaintFaceLegacy(px, size, rect, p); return; }

        int w = rect[2], h = rect[3];
        var lips = new float[w * h]; var brow = new float[w * h];
        var lash = new float[w * h]; var nost = new float[w * h];
        // The buffers are face-rect sized and row-major, with one value per texel.
        RasteriseFeatures(mesh, w, h, lips, brow, lash, nost);

        // A faint brow shadow when the preset carries full brows.
        double theta = 0.229;
        if (p.BrowWeight >= 1.0)
            Tint(px, size, rect, 0.5, HeadSculpt.FaceV(HeadSculpt.ZBase + 0.09 * theta), 0.22, 0.07, 96, 84, 84, 0.12);

        int hr = p.HairColor[0], hg = p.HairColor[1], hb = p.HairColor[2];
        for (int yy = 0; yy < h; yy++)
        {
            int row = yy * w;
            for (int xx = 0; xx < w; xx++)
            {
                int k = row + xx;
                float lip = lips[k], br = brow[k], sl = lash[k], ns = nost[k];
                // 0.004 sits just above 1/255 (about 0.0039), so a baked weight of 1 counts as no
                // feature and the texel is left untouched.
                if (lip <= 0.004f && br <= 0.004f && sl <= 0.004f && ns <= 0.004f) continue;
                int i = ((rect[1] + yy) * size + rect[0] + xx) * 4;
                double b = px[i], g = px[i + 1], r = px[i + 2];
                // Later mixes paint over earlier ones, so brows (mixed last) win over lashes, lips
                // and nostrils where they overlap.
                if (ns > 0.004f) Mix(ref r, ref g, ref b, 118, 84, 72, ns * 0.28);
                if (lip > 0.004f) Mix(ref r, ref g, ref b, 172, 98, 92, lip * 0.58);
                if (sl > 0.004f) Mix(ref r, ref g, ref b, 54, 40, 36, sl * 0.55);
                // Brows take a darkened hair colour, scaled by the preset's brow weight.
                if (br > 0.004f) Mix(ref r, ref g, ref b, hr / 2, hg / 2, hb / 2, br * 0.92 * p.BrowWeight);
                px[i] = Clamp(b); px[i + 1] = Clamp(g); px[i + 2] = Clamp(r);
            }
        }
    }

    // Blends toward a colour, with the weight capped at opaque.
    static void Mix(ref double r, ref double g, ref double b, int cr, int cg, int cb, double a)
    {
        // A weight of zero or less leaves the colour unchanged.
        if (a <= 0) return;
        if (a > 1) a = 1;
        r = r + (cr - r) * a; g = g + (cg - g) * a; b = b + (cb - b) * a;
    }

    static byte Clamp(double v) => (byte)(v < 0 ? 0 : v > 255 ? 255 : v);

    // Burn each baked weight into the atlas where its triangle sits. Width,height is the face
    // rect, so every channel is one texel map. max keeps the strongest contribution where two
    // triangles overlap.
    static void RasteriseFeatures(CharacterMesh m, int rw, int rh, float[] lips, float[] brow, float[] lash, float[] nost)
    {
        int[] ix = m.Index;
        for (int t = 0; t + 2 < ix.Length; t += 3)
        {
            int a = ix[t], b = ix[t + 1], c = ix[t + 2];
            // Only the first vertex's region is checked, so a triangle is kept or dropped as a
            // whole.
            if (m.Region[a] != RFace) continue;
            if ((m.WLips[a] | m.WLips[b] | m.WLips[c] | m.WBrow[a] | m.WBrow[b] | m.WBrow[c]
               | m.WLash[a] | m.WLash[b] | m.WLash[c] | m.WNostril[a] | m.WNostril[b] | m.WNostril[c]) == 0) continue;

            // Scaling by (rw - 1) puts U = 0 and U = 1 on the first and last columns. V is not
            // flipped, so V = 0 is the top row of the face rect.
            double ax = m.U[a] * (rw - 1), ay = m.V[a] * (rh - 1);
            double bx = m.U[b] * (rw - 1), by = m.V[b] * (rh - 1);
            double cx = m.U[c] * (rw - 1), cy = m.V[c] * (rh - 1);
            double den = (by - cy) * (ax - cx) + (cx - bx) * (ay - cy);
            // A zero-area triangle would divide by zero below, and it covers no texels anyway.
            if (den > -1e-9 && den < 1e-9) continue;

            int x0 = (int)Math.Floor(Math.Min(ax, Math.Min(bx, cx)));
            int x1 = (int)Math.Ceiling(Math.Max(ax, Math.Max(bx, cx)));
            int y0 = (int)Math.Floor(Math.Min(ay, Math.Min(by, cy)));
            int y1 = (int)Math.Ceiling(Math.Max(ay, Math.Max(by, cy)));
            if (x0 < 0) x0 = 0;
            if (y0 < 0) y0 = 0;
            // The box is clamped to the face rect so the buffer index stays in range.
            if (x1 > rw - 1) x1 = rw - 1;
            if (y1 > rh - 1) y1 = rh - 1;
            for (int ty = y0; ty <= y1; ty++)
                for (int tx = x0; tx <= x1; tx++)
                {
                    double w0 = ((by - cy) * (tx - cx) + (cx - bx) * (ty - cy)) / den;
                    double w1 = ((cy - ay) * (tx - cx) + (ax - cx) * (ty - cy)) / den;
                    double w2 = 1 - w0 - w1;
                    // A small barycentric tolerance closes gaps along shared edges; the maximum
                    // keeps the strongest weight.
                    const double tol = 0.03;
                    // Within tol, a texel just outside the triangle gets an extrapolated weight.
                    // Keep stores it only if it beats the current value.
                    if (w0 < -tol || w1 < -tol || w2 < -tol) continue;
                    int k = ty * rw + tx;
                    Keep(lips, k, w0 * m.WLips[a] + w1 * m.WLips[b] + w2 * m.WLips[c]);
                    Keep(brow, k, w0 * m.WBrow[a] + w1 * m.WBrow[b] + w2 * m.WBrow[c]);
                    Keep(lash, k, w0 * m.WLash[a] + w1 * m.WLash[b] + w2 * m.WLash[c]);
                    Keep(nost, k, w0 * m.WNostril[a] + w1 * m.WNostril[b] + w2 * m.WNostril[c]);
                }
        }
    }

    static void Keep(float[] buffer, int k, double v)
    {
        // Mesh weights are on a 0 to 255 scale and the buffers hold 0 to 1. Only a larger value
        // replaces the stored one.
        float f = (float)(v / 255.0);
        if (f > buffer[k]) buffer[k] = f;
    }

    static void PaintFaceLegacy(byte[] px, int size, int[] rect, CharacterPreset p)
    {
        // Feature heights on the face cylinder, placed through HeadSculpt.FaceV.
        double ev = HeadSculpt.FaceV(HeadSculpt.ZEye),
               browV = HeadSculpt.FaceV(HeadSculpt.ZBrow),
               noseV = HeadSculpt.FaceV(HeadSculpt.ZNoseBase),
               mouthV = HeadSculpt.FaceV(HeadSculpt.ZMouth);

        // Lower features sit at ZBase + k × theta, so cheeks with k = 0.65 get an argument of
        // about 0.120.
        double theta = 0.229;
        double cheekV = HeadSculpt.FaceV(HeadSculpt.ZBase + 0.65 * theta);
        double earV = HeadSculpt.FaceV(HeadSculpt.ZBase + 0.44 * theta);
        double templeV = HeadSculpt.FaceV(HeadSculpt.ZBase + 0.34 * theta);
        double noseSideV = HeadSculpt.FaceV(HeadSculpt.ZBase + 0.55 * theta);
        double crownV = HeadSculpt.FaceV(HeadSculpt.ZBase + 0.05 * theta);
        double chinV = HeadSculpt.FaceV(HeadSculpt.ZBase - 0.01 * theta);
        Wash(px, size, rect, 0.50, cheekV, 0.150, 0.08, 1.055); // under-eye cheeks
        Wash(px, size, rect, 0.50, HeadSculpt.FaceV(0.062), 0.05, 0.07, 1.045); // nose bridge
        Wash(px, size, rect, 0.392, templeV, 0.070, 0.075, 0.972);
        Wash(px, size, rect, 0.608, templeV, 0.070, 0.075, 0.972);
        Wash(px, size, rect, 0.402, earV, 0.048, 0.045, 1.050);
        Wash(px, size, rect, 0.598, earV, 0.048, 0.045, 1.050);
        Wash(px, size, rect, 0.375, noseSideV, 0.045, 0.060, 0.968);
        Wash(px, size, rect, 0.625, noseSideV, 0.045, 0.060, 0.968);
        Wash(px, size, rect, 0.5, chinV, 0.150, 0.055, 0.915); // chin shadow
        Wash(px, size, rect, 0.5, crownV, 0.070, 0.040, 1.035);

        if (p.BrowWeight >= 1.0)
            Tint(px, size, rect, 0.5, HeadSculpt.FaceV(HeadSculpt.ZBase + 0.09 * theta), 0.17, 0.062, 96, 84, 84, 0.14);
        // Two eyes either side of the nose: socket shading, white, iris, pupil, catchlight and lid lines.
        for (int e = 0; e < 2; e++)
        {
            // The eyes sit 0.063 either side of the centre line. Each Fill blends over the
            // previous one, so this order layers white, iris, pupil and catchlight.
            double eu = 0.5 + (e == 0 ? -0.063 : 0.063);
            Wash(px, size, rect, eu, ev + 0.004, 0.062, 0.055, 0.930); // soft socket shadow
            Wash(px, size, rect, eu, ev - 0.026, 0.055, 0.028, 0.950); // crease shadow above
            Fill(px, size, rect, eu, ev, 0.040, 0.0210, 232, 228, 222, 1.0); // white
            byte[] iris = p.Iris ?? IrisFallback;
            Fill(px, size, rect, eu, ev, 0.019, 0.0190, iris[0], iris[1], iris[2], 1.0); // iris
            Fill(px, size, rect, eu, ev, 0.009, 0.0090, 18, 16, 18, 1.0);   // pupil
            Fill(px, size, rect, eu - 0.007, ev - 0.008, 0.005, 0.005, 255, 255, 255, 0.95); // catchlight
            Fill(px, size, rect, eu, ev - 0.019, 0.039, 0.0045, 72, 54, 46, 0.55); // upper lid line
            Fill(px, size, rect, eu, ev + 0.019, 0.034, 0.0035, 150, 116, 98, 0.35); // lower lid line
        }
        // Brows: dark arcs above the eyes in a darkened hair colour.
        for (int e = 0; e < 2; e++)
        {
            double eu = 0.5 + (e == 0 ? -0.063 : 0.063);
            // Each brow is two patches. The first sits 0.015 further from the centre, and the
            // second 0.014 nearer. Brow weight scales only their height.
            double iyu = eu + (e == 0 ? -0.015 : 0.015);
            double oyu = eu + (e == 0 ? 0.014 : -0.014);
            double wgt = p.BrowWeight;
            Fill(px, size, rect, iyu, browV - 0.007, 0.025, 0.009 * wgt, p.HairColor[0] / 2, p.HairColor[1] / 2, p.HairColor[2] / 2, 0.88);
            Fill(px, size, rect, oyu, browV + 0.005, 0.024, 0.0100 * wgt, p.HairColor[0] / 2, p.HairColor[1] / 2, p.HairColor[2] / 2, 0.92);
        }

        // Nose: two root lines under the bridge plus little nostrils.
        Wash(px, size, rect, 0.4670, noseV - 0.020, 0.020, 0.055, 0.950);
        Wash(px, size, rect, 0.5330, noseV - 0.020, 0.020, 0.055, 0.950);
        Wash(px, size, rect, 0.5, noseV + 0.026, 0.048, 0.016, 0.925); // tip shadow / nose bottom
        Fill(px, size, rect, 0.474, noseV + 0.014, 0.0090, 0.0060, 108, 78, 66, 0.42);
        Fill(px, size, rect, 0.526, noseV + 0.014, 0.0090, 0.0060, 108, 78, 66, 0.42);

        // Mouth: a lip patch with the mouth line in the middle. LipWeight scales the lip height
        // and, above 1, adds a lower-lip highlight.
        double w = p.LipWeight;
        // LipWeight scales only the patch height. For example, 1.5 gives a half-height of 0.036.
        Tint(px, size, rect, 0.5, mouthV, 0.070, 0.024 * w, 182, 100, 92, 0.80); // lips
        Fill(px, size, rect, 0.5, mouthV + 0.002, 0.062, 0.0045, 96, 58, 54, 0.78);
        if (w > 1.0) Tint(px, size, rect, 0.5, mouthV + 0.013, 0.058, 0.013, 196, 112, 104, 0.40); // lower-lip highlight
        Wash(px, size, rect, 0.5, mouthV + 0.022, 0.050, 0.012, 0.930); // chin under the lips
        Wash(px, size, rect, 0.5, mouthV - 0.020, 0.040, 0.010, 1.030); // upper-lip highlight

        // Broad soft shading so the face does not read as flat paint.
        Wash(px, size, rect, 0.5, 0.330, 0.235, 0.045, 0.920);
        Tint(px, size, rect, 0.5, 0.300, 0.240, 0.055, 70, 55, 44, 0.28);
    }

    // Palm: a long faint crease down the middle and a lighter fleshy base at the thumb side.
    static void PaintPalm(byte[] px, int size, int[] rect)
    {
        Wash(px, size, rect, 0.5, 0.46, 0.160, 0.030, 0.900); // palm crease
        Wash(px, size, rect, 0.5, 0.64, 0.130, 0.026, 0.920); // second crease
        Wash(px, size, rect, 0.68, 0.55, 0.100, 0.160, 1.055); // base of thumb
        // Four finger bases across the hand, wrapped around u = 0.
        for (int i = 0; i < 4; i++)
        {
            // The finger bases fall at u = ±0.0275 and ±0.0825. Negative centres move to 0.9725
            // and 0.9175 because Ellipse clips rather than wraps.
            double x = 0.0 + (i - 1.5) * 0.055;
            Wash(px, size, rect, x < 0 ? x + 1 : x, 0.16, 0.024, 0.045, 1.055);
        }
        // One lighter line per finger.
        for (int i = 0; i < 4; i++)
        {
            double x = 0.0 + (i - 1.5) * 0.050;
            Wash(px, size, rect, x < 0 ? x + 1 : x, 0.40, 0.012, 0.200, 1.035);
        }
    }

    // Fingers: faint dividing lines, soft shading bands and lighter nail plates near the tips.
    static void PaintFingers(byte[] px, int size, int[] rect)
    {
        double[] fx = { 0.0, 0.083, -0.083 }; // finger centres, u, with the wrap duplicate
        for (int i = 0; i < fx.Length; i++)
        {
            double u = fx[i] < 0 ? fx[i] + 1 : fx[i];
            // The mirrored dividers sit at u = 0.5, 0.583 and 0.417. Ellipse clips the divider at
            // u = 0 to its right half.
            double gu = 0.5 + fx[i];
            Fill(px, size, rect, u, 0.62, 0.010, 0.360, 40, 26, 22, 0.50); // finger divider
            Fill(px, size, rect, gu, 0.62, 0.010, 0.360, 40, 26, 22, 0.42); // mirrored divider
        }
        Wash(px, size, rect, 0.5, 0.30, 0.30, 0.022, 0.900);
        Wash(px, size, rect, 0.5, 0.58, 0.28, 0.020, 0.920);
        Wash(px, size, rect, 0.5, 0.80, 0.24, 0.018, 0.930);
        double[] nv = { 0.845, 0.88, 0.86, 0.805 };
        for (int i = 0; i < 4; i++)
        {
            // These are the same wrapped centres as the palm's finger bases.
            double nu = (i - 1.5) * 0.055; if (nu < 0) nu += 1;
            Fill(px, size, rect, nu, nv[i], 0.020, 0.045, 236, 214, 202, 0.40); // nail plate
            Wash(px, size, rect, nu, nv[i] - 0.055, 0.022, 0.018, 0.930);       // base shadow
        }
    }

    // Jacket zipper: a light vertical band with brighter teeth along u near 0.50.
    static void PaintZip(byte[] px, int size, int[] rect)
    {
        int rx = rect[0], ry = rect[1], w = rect[2], h = rect[3];
        for (int yy = 0; yy < h; yy++)
        {
            for (int xx = 0; xx < w; xx++)
            {
                double u = (xx + 0.5) / w;
                double d = Math.Abs(u - 0.5);
                if (d > 0.022) continue;
                // Teeth alternate every two rows inside |u - 0.5| < 0.008, and the band fades to
                // zero at 0.022.
                double teeth = d < 0.008 ? (yy % 4 < 2 ? 0.85 : 0.45) : 0.55;
                Blend(px, size, rx + xx, ry + yy, 176, 172, 162, teeth * (1 - d / 0.022));
            }
        }
        // Soft shadows either side of the zip band.
        for (int e = 0; e < 2; e++)
        {
            double cu = 0.5 + (e == 0 ? -0.048 : 0.048);
            Fill(px, size, rect, cu, 0.5, 0.006, 0.480, 30, 18, 18, 0.35); // band edge shadow
        }
    }

    // Shoulder webbing: stitch lines toward both ends of the strap and a fine grid across it.
    static void PaintWebbing(byte[] px, int size, int[] rect)
    {
        int rx = rect[0], ry = rect[1], w = rect[2], h = rect[3];
        for (int yy = 0; yy < h; yy++)
        {
            for (int xx = 0; xx < w; xx++)
            {
                // This u is measured down the rows, not across the strap.
                double u = (yy + 0.5) / h;            // running down the strap
                double t = Math.Min(u, 1.0 - u);      // distance from either end
                // The range 0.10 < t < 0.16 gives one stitch band near each end.
                if (t > 0.10 && t < 0.16) Blend(px, size, rx + xx, ry + yy, 150, 148, 118, 0.30); // stitch lines toward the ends
                if (xx % 3 == 0) Blend(px, size, rx + xx, ry + yy, 30, 32, 22, 0.18);             // fine grid across the width
            }
        }
    }

    static void PaintShoe(byte[] px, int size, int[] rect)
    {
        int rx = rect[0], ry = rect[1], w = rect[2], h = rect[3];
        // A pale welt and a dark rubber sole at the bottom, laces and eyelets on the upper.
        for (int yy = 0; yy < h; yy++)
        {
            double u = (yy + 0.5) / h;
            // Only the bottom 5.5% changes: the welt runs from v 0.945 to 0.972, and the sole lies
            // below it.
            if (u < 0.945) continue;
            for (int xx = 0; xx < w; xx++)
            {
                if (u < 0.972) Blend(px, size, rx + xx, ry + yy, 214, 208, 196, 0.92); // pale welt
                else Blend(px, size, rx + xx, ry + yy, 40, 38, 36, 0.95);              // dark rubber sole
            }
        }
        for (int i = 0; i < 4; i++)
        {
            // Laces sit at v 0.42, 0.495, 0.57 and 0.645, with eyelets 0.035 further down.
            double v = 0.42 + i * 0.075;
            Fill(px, size, rect, 0.500, v, 0.055, 0.0070, 190, 184, 172, 0.45); // lace
            Fill(px, size, rect, 0.462, v + 0.035, 0.009, 0.009, 60, 56, 52, 0.50); // eyelets
            Fill(px, size, rect, 0.538, v + 0.035, 0.009, 0.009, 60, 56, 52, 0.50);
        }
    }

    // Belt buckle: a pale plate with a dark centre.
    static void PaintBuckle(byte[] px, int size, int[] rect)
    {
        Fill(px, size, rect, 0.500, 0.500, 0.055, 0.34, 168, 158, 128, 1.0); // plate
        // The centre is drawn after the plate so it sits on top.
        Fill(px, size, rect, 0.500, 0.500, 0.030, 0.20, 62, 50, 42, 1.0);    // centre
    }

    static void Wash(byte[] px, int size, int[] rect, double cu, double cv, double ru, double rv, double factor)
    {
        Ellipse(px, size, rect, cu, cv, ru, rv, (i, a) =>
        {
            // The full factor applies at the centre and none at the edge. Values below 1 darken
            // and values above 1 lighten.
            double m = 1 + (factor - 1) * a;
            px[i] = Clamp8(px[i] * m); px[i + 1] = Clamp8(px[i + 1] * m); px[i + 2] = Clamp8(px[i + 2] * m);
        });
    }

    static void Tint(byte[] px, int size, int[] rect, double cu, double cv, double ru, double rv, int r, int g, int b, double strength)
    {
        Ellipse(px, size, rect, cu, cv, ru, rv, (i, a) =>
        {
            double t = a * strength;
            px[i] = Clamp8(px[i] * (1 - t) + b * t); px[i + 1] = Clamp8(px[i + 1] * (1 - t) + g * t); px[i + 2] = Clamp8(px[i + 2] * (1 - t) + r * t);
        });
    }

    static void Fill(byte[] px, int size, int[] rect, double cu, double cv, double ru, double rv, int r, int g, int b, double alpha)
    {
        Ellipse(px, size, rect, cu, cv, ru, rv, (i, a) =>
        {
            // Alpha stays full while d ≤ 0.33 (about 57% of the radius), then fades to 0 at the
            // edge.
            double t = alpha * Math.Min(1, a * 2.2); // a touch of extra opacity at the centre, then edge
            px[i] = Clamp8(px[i] * (1 - t) + b * t); px[i + 1] = Clamp8(px[i + 1] * (1 - t) + g * t); px[i + 2] = Clamp8(px[i + 2] * (1 - t) + r * t);
        });
    }

    static void Ellipse(byte[] px, int size, int[] rect, double cu, double cv, double ru, double rv, System.Action<int, double> paint)
    {
        int rx = rect[0], ry = rect[1], w = rect[2], h = rect[3];
        // Bounds are in rect-local texels and clamped to the rect, so anything past the rect edge
        // is dropped rather than wrapped.
        int x0 = (int)Math.Floor((cu - ru) * w), x1 = (int)Math.Ceiling((cu + ru) * w);
        int y0 = (int)Math.Floor((cv - rv) * h), y1 = (int)Math.Ceiling((cv + rv) * h);
        if (x0 < 0) x0 = 0; if (y0 < 0) y0 = 0; if (x1 > w) x1 = w; if (y1 > h) y1 = h;
        for (int yy = y0; yy < y1; yy++)
        {
            double dv = ((yy + 0.5) / h - cv) / rv;
            for (int xx = x0; xx < x1; xx++)
            {
                double du = ((xx + 0.5) / w - cu) / ru;
                double d = du * du + dv * dv;
                if (d >= 1) continue;
                // d is the squared normalised distance. The weight is 1 at the centre, 0.5625 at d
                // = 0.25, and 0 at the edge.
                double f = 1 - d; f *= f; // feathered edge
                // i points at the texel's blue byte. The callbacks write the three colour bytes
                // from there and leave alpha alone.
                int i = ((ry + yy) * size + (rx + xx)) * 4;
                paint(i, f);
            }
        }
    }

    // Alpha-blends one texel toward a colour.
    static void Blend(byte[] px, int size, int x, int y, int r, int g, int b, double alpha)
    {
        // There is no clipping, so x and y must lie inside the atlas.
        int i = (y * size + x) * 4;
        px[i] = Clamp8(px[i] * (1 - alpha) + b * alpha);
        px[i + 1] = Clamp8(px[i + 1] * (1 - alpha) + g * alpha);
        px[i + 2] = Clamp8(px[i + 2] * (1 - alpha) + r * alpha);
    }

    static void CutStrands(byte[] px, int size, int[] rect)
    {
        int rx = rect[0], ry = rect[1], w = rect[2], h = rect[3];
        double[] tips = { 0.79, 1.00, 0.86, 0.93 }; // perimeter tip depth per strand
        for (int yy = 0; yy < h; yy++)
        {
            double v = (yy + 0.5) / h;
            for (int xx = 0; xx < w; xx++)
            {
                double u = (xx + 0.5) / w;
                bool keep;
                // The side margins are transparent, and everything down to v = 0.62 is kept.
                if (u < 0.055 || u > 0.945) keep = false;
                else if (v <= 0.62) keep = true;
                else
                {
                    double s = (u - 0.055) / 0.89;
                    // Four strands share the inner 0.89 of the width. s = 1 would give n = 4, so
                    // it is clamped to the last strand.
                    int n = (int)(s * 4); if (n >= 4) n = 3;
                    double depth = 0.62 + (tips[n] - 0.62);
                    double fall = (v - 0.62) / Math.Max(1e-6, depth - 0.62);
                    double centre = (n + 0.5) / 4.0;
                    // Each strand tapers from a half-width of 0.125 to 0.019 at its tip. For
                    // example, strand 0 at v = 0.705 has fall 0.5 and a half-width of about 0.098.
                    double width = 0.125 * (1 - 0.85 * fall * fall);
                    keep = v <= depth && Math.Abs(s - centre) < width;
                }
                // Alpha is all or nothing, and the colour bytes keep their paint.
                px[((ry + yy) * size + rx + xx) * 4 + 3] = (byte)(keep ? 255 : 0);
            }
        }
    }

    static void Put(byte[] px, int size, int x, int y, double r, double g, double b)
    {
        int i = (y * size + x) * 4;
        // Texels are stored blue, green, red, alpha, so red goes to byte 2. Alpha is always reset
        // to 255 here, which is why alpha cut-outs must run after a region's base fill.
        px[i] = Clamp8(b); px[i + 1] = Clamp8(g); px[i + 2] = Clamp8(r); px[i + 3] = 255;
    }

    /// <summary>
    /// This rounds to the nearest value, where Clamp truncates.
    /// </summary>
    static byte Clamp8(double v) => v <= 0 ? (byte)0 : v >= 255 ? (byte)255 : (byte)(v + 0.5);
    /// <summary>
    /// This hashes a lattice point to a value in [0, 1). The same point always gives the same
    /// value, so the texture is repeatable.
    /// </summary>
    static double Noise(int x, int y) { double v = Math.Sin(x * 12.9898 + y * 78.233) * 43758.5453; return v - Math.Floor(v); }
}
