using System;

namespace DalviRo.Avatar.Rendering;

/// <summary>
/// Atlas region sizing. Each region's width follows its rest
/// circumference and its height its rest length, both scaled by a single
/// density and an optional per-region weight, then rounded up to a power
/// of two between 16 and 512 px. The density is found by bisection as the
/// largest one at which every region still packs into the atlas on
/// wrapping shelves.
/// </summary>
internal sealed class AtlasLayout
{
    /// <summary>Whole-layout pixel size (power of two).</summary>
    public readonly int Size;

    /// <summary>
    /// Pixel rectangle per region: {x, y, width, height}.
    /// </summary>
    public readonly int[][] Regions;

    /// <summary>
    /// The density the search settled on: texels per unit of rest
    /// circumference and length at weight 1.
    /// </summary>
    public readonly double Density;

    // Smallest and longest side a region can come out at.
    private const int MinSide = 16;
    private const int MaxSide = 512;

    private AtlasLayout(int size, int[][] regions, double density)
    {
        Size = size;
        Regions = regions;
        Density = density;
    }

    /// <summary>
    /// Packs every region at the largest uniform density that still fits
    /// a size×size atlas. <paramref name="circ"/> is each region's rest
    /// circumference and <paramref name="run"/> its rest length;
    /// <paramref name="weight"/> is each region's weight (null for all 1).
    /// </summary>
    public static AtlasLayout Build(int size, double[] circ, double[] run, double[] weight)
    {
        int n = circ.Length;
        int[][] best = null;
        double bestDensity = 0;

        // Bisection on the base density: a density whose regions pack
        // becomes the new lower bound, one that overflows the new upper
        // bound. If no density in the range packs, the layout falls back
        // to packing at the 16 floor.
        double lo = MinSide, hi = 4096;
        // Twenty-six halvings shrink the 16 to 4096 range (4080 wide) to about 0.00006, so the
        // result is the highest packing density the search reached.
        for (int iter = 0; iter < 26; iter++)
        {
            double mid = 0.5 * (lo + hi);
            var packed = TryPack(size, circ, run, weight, mid, n);
            // Only a successful pack updates best, so bestDensity is always the density that
            // produced the stored layout.
            if (packed != null) { best = packed; bestDensity = mid; lo = mid; }
            else { hi = mid; }
        }

        if (best == null) { best = TryPack(size, circ, run, weight, MinSide, n); bestDensity = MinSide; }
        return new AtlasLayout(size, best, bestDensity);
    }

    /// <summary>
    /// Tries to pack every region's rectangle at <paramref name="density"/>,
    /// where region i's width is circ[i] × density × weight[i] and its
    /// height run[i] × density × weight[i], each rounded up to a power of
    /// two (weight null for a uniform 1). Returns the packed layout, or
    /// null when the shelves overflow the atlas.
    /// </summary>
    private static int[][] TryPack(int size, double[] circ, double[] run, double[] weight, double density, int n)
    {
        var w = new int[n];
        var h = new int[n];
        var index = new int[n];
        for (int i = 0; i < n; i++)
        {
            // A null or short weight array leaves every region past its end at weight 1.
            double k = weight != null && i < weight.Length ? weight[i] : 1.0;
            w[i] = Pow2(circ[i] * density * k);
            h[i] = Pow2(run[i] * density * k);
            // The floor: each region's minimum width from the atlas.
            if (i < AvatarAtlas.MinWidth.Length && w[i] < AvatarAtlas.MinWidth[i])
                w[i] = AvatarAtlas.MinWidth[i];
            index[i] = i;
        }

        // Tallest first (then widest): wrapping shelves left to right,
        // top to bottom, advancing a row by that row's tallest region.
        Array.Sort(index, (a, b) =>
        {
            int t = h[b].CompareTo(h[a]);
            return t != 0 ? t : w[b].CompareTo(w[a]);
        });

        var packed = new int[n][];
        int x = 0, y = 0, band = 0;
        for (int k = 0; k < n; k++)
        {
            int i = index[k];
            if (x + w[i] > size)
            {
                // New shelf.
                x = 0;
                y += band;
                band = 0;
            }
            if (y + h[i] > size) return null; // overflow: density too high
            // The rectangle is stored at the region's own index, not its sort position, so
            // Regions[i] matches circ[i] and run[i].
            packed[i] = new[] { x, y, w[i], h[i] };
            x += w[i];
            // Because of the sort, the first region on each shelf is the tallest there, so that
            // region fixes band.
            if (h[i] > band) band = h[i];
        }
        return packed;
    }

    /// <summary>
    /// Rounds up to the next power of two within 16 to 512: 10 gives 16, 100 gives 128, 128 stays
    /// 128, and 700 is capped at 512.
    /// </summary>
    private static int Pow2(double v)
    {
        if (v < MinSide) return MinSide;
        int p = MinSide;
        while (p < v && p < MaxSide) p <<= 1;
        return p <= MaxSide ? p : MaxSide;
    }

    /// <summary>
    /// Millimetres per texel in <paramref name="region"/> for a quad of
    /// the given rest circumference and run: the quad's u axis spans circ
    /// and its v axis spans run, so the result is the larger of the two
    /// ratios.
    /// </summary>
    public double MillimetresPerTexel(int region, double circ, double run)
    {
        var r = Regions[region];
        // A missing or zero-sized region gives 0 rather than dividing by zero.
        if (r == null || r[2] <= 0 || r[3] <= 0) return 0;
        double u = circ / r[2];
        double v = run / r[3];
        // The factor 1000 reads circ and run as metres. For example, circ 0.3 over 128 px is 2.34
        // mm and run 0.5 over 256 px is 1.95 mm, so the result is 2.34.
        return 1000.0 * Math.Max(u, v);
    }
}
