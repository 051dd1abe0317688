
/*
 * Builds one ShapeField per avatar body part by creating a new field, calling Bump, Pair, Box and
 * Harmonic on it with fixed numeric arguments, and returning it. Preset proportions come in only
 * by multiplying the last argument of chosen calls by values such as Hips, Shoulders, Chest,
 * JawWidth, BrowWeight or LipWeight. Jacket and Hair from the preset choose between alternative
 * values or call sequences. Arm and Leg take a side sign that swaps two position arguments between
 * 0.25 and 0.75, so one method serves both limbs. Fingers and Thumb take no preset and build the
 * same field on every call.
 */
namespace DalviRo.Avatar.Rendering;

/// <summary>
/// Campi di forma per le parti dell'avatar, costruiti dai parametri del
/// preset: rilievi, coppie simmetriche, fasce e armoniche lungo la parte.
/// </summary>
internal static class AvatarShapes
{
    /// <summary>Busto: bacino, vita, petto, spalle e collo, scalati dalle
    /// proporzioni del preset.</summary>
    public static ShapeField Torso(CharacterPreset p)
    {
        var f = new ShapeField();
        // hip scales with p.Hips, so Hips = 1.0 gives 0.30. The same amount goes to both calls
        // below, whose first arguments 0.94 and 0.06 lie equally far from the ends.
        double hip = 0.30 * p.Hips;
        f.Bump(0.94, 0.17, -0.135, -0.025, 0.05, +hip);
        f.Bump(0.06, 0.17, -0.135, -0.025, 0.05, +hip);
        f.Bump(0.0, 0.085, -0.115, -0.035, 0.04, -0.130);
        f.Bump(0.5, 0.130, -0.150, -0.112, 0.03, -0.110);
        f.Pair(0.300, 0.100, -0.045, -0.010, 0.030, +0.070 * p.Hips);
        f.Box(2.5, -0.010, 0.090, 0.050, 0.32);
        f.Bump(0.5, 0.240, 0.110, 0.250, 0.070, 0.045);
        f.Bump(0.0, 0.260, 0.100, 0.195, 0.055, -0.055);
        f.Bump(0.0, 0.300, 0.250, 0.335, 0.060, +0.060);
        f.Box(2.7, 0.330, 0.500, 0.060, 0.42);
        // Chest: female chest volume belongs to the base/avatar shape, not
        // the outfit mesh.
        double chest = p.Jacket ? 0.055 : 0.075;
        // With a jacket the base amount drops from 0.075 to 0.055 before it is multiplied by
        // p.Chest, so Chest = 1.0 passes 0.055 or 0.075.
        f.Pair(0.090, 0.085, 0.370, 0.455, 0.045, chest * p.Chest);
        f.Bump(0.5, 0.085, 0.380, 0.450, 0.040, -0.045);
        // Dropped shoulders and high clavicles.
        f.Pair(0.380, 0.115, 0.395, 0.480, 0.045, +0.075 * p.Shoulders);
        f.Bump(0.0, 0.080, 0.120, 0.470, 0.060, -0.060);
        // These two calls differ only in their first argument, 0.420 and 0.580, which mirror each
        // other about 0.5. Both scale with p.Shoulders.
        f.Pair(0.420, 0.150, 0.492, 0.562, 0.035, +0.100 * p.Shoulders);
        f.Pair(0.580, 0.150, 0.492, 0.562, 0.035, +0.100 * p.Shoulders);
        f.Bump(0.5, 0.095, 0.565, 0.588, 0.020, -0.080);
        f.Pair(0.130, 0.105, 0.580, 0.640, 0.030, +0.055);
        f.Box(2.4, 0.585, 0.650, 0.030, 0.22);
        return f;
    }

    /// Head: skull, jaw, brows, nose, cheeks and lips, scaled by the preset.
    public static ShapeField Head(CharacterPreset p)
    {
        var f = new ShapeField();
        // This first call has the same arguments as the first call in Hair, so the head and hair
        // fields start from the same box.
        f.Box(2.8, 0.055, 0.150, 0.045, 0.30);
        // JawWidth scales both this box and the pair at the end of the method.
        f.Box(3.0, -0.030, 0.020, 0.030, 0.75 * p.JawWidth);
        f.Bump(0.0, 0.300, 0.085, 0.150, 0.045, +0.045);
        f.Pair(0.220, 0.100, 0.100, 0.136, 0.026, -0.028);
        f.Bump(0.5, 0.280, 0.115, 0.165, 0.030, +0.022);
        f.Pair(0.085, 0.110, 0.098, 0.118, 0.014, +0.045 * p.BrowWeight);
        f.Pair(0.090, 0.110, 0.074, 0.095, 0.018, -0.024);
        f.Bump(0.5, 0.095, 0.055, 0.098, 0.016, +0.055);
        f.Bump(0.5, 0.105, 0.038, 0.056, 0.012, +0.105);
        f.Pair(0.145, 0.100, 0.058, 0.080, 0.018, +0.045);
        f.Pair(0.160, 0.125, 0.018, 0.046, 0.022, -0.020);
        f.Bump(0.5, 0.100, 0.010, 0.032, 0.010, +0.030 * p.LipWeight);
        f.Bump(0.5, 0.110, -0.030, -0.008, 0.014, +0.055);
        f.Pair(0.215, 0.120, -0.016, 0.014, 0.016, +0.045 * p.JawWidth);
        return f;
    }

    /// Hair shape for the preset's hair style.
    public static ShapeField Hair(CharacterPreset p)
    {
        var f = new ShapeField();
        f.Box(2.8, 0.055, 0.150, 0.045, 0.30);
        // Bob has its own call sequence and returns early, so the shared calls and the harmonic
        // further down run only for the other styles.
        if (p.Hair == HairStyle.Bob)
        {
            f.Bump(0.5, 0.170, -0.030, 0.092, 0.022, -0.620);
            f.Pair(0.240, 0.100, 0.060, 0.100, 0.026, -0.100);
            f.Bump(0.0, 0.320, 0.060, 0.160, 0.045, +0.045);
            f.Bump(0.5, 0.120, 0.160, 0.198, 0.022, -0.040);
            f.Harmonic(4, 0.06, 0.020, 0.180, 0.040, 0.014);
            return f;
        }
        f.Bump(0.5, 0.320, 0.020, 0.118, 0.030, -0.620);
        f.Pair(0.260, 0.170, 0.020, 0.096, 0.028, -0.220);
        f.Bump(0.0, 0.320, 0.095, 0.160, 0.045, +0.060);
        // Short and SideSwept share three bumps; SideSwept only raises two amplitudes, 0.14 to
        // 0.18 and 0.26 to 0.32. Any style other than these two and Bob falls into the else
        // branch.
        if (p.Hair == HairStyle.Short || p.Hair == HairStyle.SideSwept)
        {
            bool swept = p.Hair == HairStyle.SideSwept;
            f.Bump(0.63, 0.230, 0.100, 0.190, 0.030, swept ? +0.18 : +0.14);
            f.Bump(0.63, 0.210, 0.035, 0.100, 0.030, swept ? +0.32 : +0.26);
            f.Bump(0.37, 0.160, 0.095, 0.155, 0.030, -0.05);
        }
        else
        {
            // These two calls repeat the arguments of the bump and pair at the top of the non-Bob
            // path, with the sign of the last argument flipped.
            f.Bump(0.5, 0.320, 0.020, 0.118, 0.030, +0.62);
            f.Pair(0.260, 0.170, 0.020, 0.096, 0.028, +0.22);
            f.Bump(0.5, 0.180, -0.030, 0.140, 0.026, -0.62);
            f.Pair(0.100, 0.060, 0.060, 0.118, 0.026, -0.140);
            f.Bump(0.5, 0.120, 0.155, 0.198, 0.022, -0.045);
        }
        // This harmonic matches the one in the Bob branch except for 0.095 in place of 0.020 and
        // 0.018 in place of 0.014.
        f.Harmonic(4, 0.06, 0.095, 0.180, 0.040, 0.018);
        return f;
    }

    /// Maniche come volumi arrotondati: spalla → bicipite → gomito (sporge
    /// sul laterale) → avambraccio → polso.
    public static ShapeField Arm(CharacterPreset p, int side)
    {
        var f = new ShapeField();
        // A positive side gives ax = 0.25 and ox = 0.75. Zero or a negative side gives the
        // mirrored values, so a side of 0 behaves like a negative one.
        double ax = side > 0 ? 0.25 : 0.75;     // ascella
        double ox = side > 0 ? 0.75 : 0.25;     // laterale
        f.Bump(ax, 0.30, -0.095, -0.015, 0.045, 0.085 * p.Shoulders);
        f.Bump(0.0, 0.22, -0.090, -0.020, 0.038, 0.045);
        f.Bump(0.5, 0.200, -0.085, -0.020, 0.036, +0.040);
        f.Bump(0.5, 0.220, -0.185, -0.090, 0.055, 0.095);   // bicipite
        f.Bump(0.0, 0.240, -0.215, -0.105, 0.060, 0.080);
        f.Bump(ox,  0.160, -0.200, -0.140, 0.045, -0.045);  // deltoide laterale
        f.Bump(0.0, 0.190, -0.268, -0.244, 0.018, +0.135);  // gomito
        f.Bump(0.5, 0.170, -0.266, -0.246, 0.016, -0.060);
        f.Box(2.6, -0.275, -0.240, 0.030, 0.22);
        f.Bump(ax,  0.240, -0.375, -0.290, 0.050, 0.095);   // avambraccio
        f.Bump(0.0, 0.220, -0.365, -0.295, 0.045, 0.060);
        f.Harmonic(2, 0.25, -0.400, -0.300, 0.050, 0.045);
        // Polso.
        f.Harmonic(2, 0.25, -0.492, -0.455, 0.025, 0.085);
        f.Bump(ax,  0.170, -0.495, -0.478, 0.012, 0.055);
        f.Box(3.0, -0.510, -0.572, 0.020, 0.5);
        f.Bump(ox,  0.170, -0.545, -0.505, 0.022, 0.150);
        f.Bump(ax,  0.150, -0.550, -0.512, 0.022, 0.085);
        f.Bump(0.5, 0.200, -0.540, -0.512, 0.020, -0.070);
        f.Bump(0.0, 0.260, -0.572, -0.552, 0.014, 0.090);
        return f;
    }

    /// <summary>
    /// Takes no preset, so every finger gets the same field.
    /// </summary>
    public static ShapeField Fingers()
    {
        var f = new ShapeField();
        f.Box(3.6, -0.092, 0.006, 0.012, 0.8);
        f.Bump(0.0, 0.300, -0.016, 0.006, 0.012, +0.085);
        f.Bump(0.5, 0.300, -0.016, 0.006, 0.012, -0.045);
        f.Harmonic(2, 0.0, -0.092, -0.072, 0.012, -0.060);
        return f;
    }

    public static ShapeField Thumb()
    {
        var f = new ShapeField();
        f.Box(3.0, -0.052, 0.000, 0.012, 0.45);
        f.Bump(0.0, 0.280, -0.030, -0.004, 0.012, +0.090);
        return f;
    }

    /// Gambe: coscia → ginocchio → polpaccio → caviglia.
    public static ShapeField Leg(CharacterPreset p, int side)
    {
        var f = new ShapeField();
        // Same side rule as Arm: a positive side puts ax at 0.25 and ox at 0.75, and any other
        // value mirrors them.
        double ax = side > 0 ? 0.25 : 0.75;
        double ox = side > 0 ? 0.75 : 0.25;
        f.Bump(ax,  0.200, -0.060, +0.030, 0.045, 0.080 * p.Hips);
        f.Bump(0.5, 0.260, -0.300, -0.090, 0.080, 0.070);
        f.Bump(0.0, 0.280, -0.320, -0.120, 0.080, 0.060);
        f.Bump(ox,  0.200, -0.300, -0.140, 0.070, 0.045);
        f.Box(2.4, -0.380, -0.120, 0.070, 0.22);
        f.Bump(0.0, 0.240, -0.075, -0.035, 0.028, -0.070);
        f.Bump(0.5, 0.200, -0.462, -0.424, 0.026, +0.150);
        f.Bump(0.0, 0.200, -0.460, -0.428, 0.024, -0.095);
        f.Pair(0.300, 0.155, -0.455, -0.425, 0.022, +0.075);
        f.Box(2.7, -0.475, -0.415, 0.035, 0.30);
        // Polpaccio.
        f.Bump(0.05, 0.170, -0.610, -0.498, 0.055, +0.225);
        // These two calf bumps are separate calls rather than a Pair, at 0.05 and 0.95. Their
        // ranges and amplitudes (0.225 versus 0.255) differ, so the two sides are not equal.
        f.Bump(0.95, 0.170, -0.640, -0.510, 0.055, +0.255);
        f.Bump(0.5, 0.165, -0.760, -0.520, 0.060, -0.060);
        f.Box(2.5, -0.780, -0.520, 0.070, 0.25);
        f.Harmonic(2, 0.25, -0.848, -0.780, 0.045, 0.070);
        f.Bump(ox,  0.165, -0.822, -0.800, 0.014, 0.080);    // malleolo
        f.Bump(ax,  0.165, -0.834, -0.812, 0.014, 0.070);
        f.Bump(0.0, 0.200, -0.845, -0.800, 0.025, 0.060);
        return f;
    }

    /// Piede.
    public static ShapeField Foot(CharacterPreset p)
    {
        var f = new ShapeField();
        f.Box(3.2, -0.070, 0.190, 0.030, 0.70);
        f.Bump(0.0, 0.300, -0.030, 0.030, 0.030, 0.075);
        f.Bump(0.0, 0.340, 0.120, 0.180, 0.030, -0.055);
        f.Bump(0.0, 0.360, -0.070, -0.040, 0.022, 0.070);
        return f;
    }
}
