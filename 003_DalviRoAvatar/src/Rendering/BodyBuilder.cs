using System;
using System.Collections.Generic;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.Rendering;

/// <summary>
/// Builds the character mesh out of smooth bodies of revolution around the skeleton as it is posed.
///
/// Every body is a chain of cross-sections swept along an axis - torso, upper arm, forearm,
/// hand, fingers, each leg segment and each foot. When a rigged character mesh is available it is
/// emitted instead, and only the hand-built parts it lacks are appended.
/// </summary>
internal sealed partial class BodyBuilder
{
    // Scale applied to a joint's mean section radius to get the half-width of its weighting band.
    private const double BandRadii = 1.15;

    // Keep every UV bilinear cell away from its neighbour, including at the base-atlas border.
    private const double Inset = 0.75;

    private readonly Skeleton _sk;
    /// <summary>
    /// Multiplies every section size and measurement; Ms applies it to positions, and Measure and
    /// Declare apply it to the region sizes.
    /// </summary>
    private readonly double _scale;

    // True once BuildBody has used the rigged character mesh for the body.
    private bool _meshBody;

    // ---------------------------------------------------------------------------------------
    // Hair-card geometry
    // ---------------------------------------------------------------------------------------

    // Curve steps along each card, root to tip.
    private const int HairRings = 9;
    private const double HairCurl = 0.55; // Sideways lean of the edge normals, as a fraction of the width direction.

    // Clearance added to the skull radii where a card is seated.
    private const double HairSkullMargin = 0.004;

    // The sculpted head mesh. Null until EmitSculptedHead builds it; ApertureY reads it.
    private HeadMesh? _head;

    // Set when the body comes from an imported character mesh. Finish then offsets the materials of
    // the hand-built primitives appended after that stream.
    private bool _importedSubmeshes;
    /// <summary>
    /// Set when the imported mesh has a submesh of Kind 3; BuildBody then adds no hand-built head
    /// or hair.
    /// </summary>
    private bool _importedHair;
    /// <summary>
    /// Number of vertices emitted from the imported mesh. They always come first in the streams, so
    /// Finish starts its UV remap and material shift at this index.
    /// </summary>
    private int _importedVertices;
    /// <summary>
    /// Material offset for the hand-built vertices appended after an imported mesh.
    /// </summary>
    private int _importedSubmeshCount;

    // ---------------------------------------------------------------------------------------
    // Accumulated mesh
    // ---------------------------------------------------------------------------------------

    private readonly List<double> _pos = new(6000);
    /// <summary>
    /// Parallel per-vertex streams: _pos and _nor hold three values per vertex, _tex two, _mat,
    /// _reg and _inf one, and _bone and _weight four. Every emitter appends to all of them at once,
    /// so _inf.Count is always the vertex count and the index of the next vertex.
    /// </summary>
    private readonly List<double> _nor = new(6000);
    private readonly List<double> _tex = new(4000);
    private readonly List<int> _mat = new(2000);
    private readonly List<int> _reg = new(2000);
    /// <summary>
    /// Triangle list, three indices per triangle.
    /// </summary>
    private readonly List<int> _idx = new(8000);
    private readonly List<int> _bone = new(8000);
    private readonly List<double> _weight = new(8000);
    private readonly List<byte> _inf = new(2000);

    /// <summary>
    /// Per-region sizes in metres times _scale, indexed 0..13: the largest ring perimeter and the
    /// longest run seen across every part. Entries only ever grow, and AtlasLayout sizes the cells
    /// from them.
    /// </summary>
    private readonly double[] _circ = new double[14];
    private readonly double[] _run = new double[14];

    public BodyBuilder(Skeleton skeleton, double scale)
    {
        _sk = skeleton;
        _scale = scale;
    }

    /// <summary>
    /// Converts metres, scaled by the figure scale, into AvatarUnits; e.g. 0.5 m at scale 1.1
    /// becomes AvatarUnits.M(0.55).
    /// </summary>
    private double Ms(double metres) => AvatarUnits.M(metres * _scale);

    // ------------------------------------------------------------------
    // Packing
    // ------------------------------------------------------------------

    public SkinnedMesh Finish()
    {
        // Packs the streams into a SkinnedMesh. Call it once, after every part is emitted: the
        // atlas is laid out from the final measurements, and the texture coordinates are remapped
        // in place.
        int n = _inf.Count;
        var mesh = new SkinnedMesh();
        mesh.Allocate(n);

        // 1024 is the atlas side in pixels. The same constant divides the cell coordinates below
        // and must change with it.
        mesh.Atlas = AtlasLayout.Build(1024, _circ, _run, AvatarAtlas.Visibility);

        // Each region's UV is 0..1 across itself and must be mapped into its cell.
        for (int i = _importedVertices; i < n; i++)
        {
            // r is the region's cell: r[0] and r[1] are its origin and r[2] and r[3] its size in
            // pixels. Each side is pulled in by Inset, so a cell at x 256 with width 128 maps u
            // 0..1 to 256.75/1024..383.25/1024. Imported vertices are skipped and keep their UVs
            // as they come.
            int[] r = mesh.Atlas.Regions[_reg[i]];
            double u = _tex[i * 2];
            double v = _tex[i * 2 + 1];
            _tex[i * 2] = (r[0] + Inset + u * (r[2] - 2 * Inset)) / 1024d;
            _tex[i * 2 + 1] = (r[1] + Inset + v * (r[3] - 2 * Inset)) / 1024d;
        }

        // Imported meshes keep their own submeshes. The hand-built primitives are appended after
        // that stream, so their materials are shifted past the imported ones.
        if (_importedSubmeshes)
            for (int i = _importedVertices; i < n; i++)
                _mat[i] += _importedSubmeshCount;

        // Copied only after the remap and the material shift above, so the mesh gets the final
        // values.
        _pos.CopyTo(mesh.RestPosition);
        _nor.CopyTo(mesh.RestNormal);
        _tex.CopyTo(mesh.TexCoords);
        _mat.CopyTo(mesh.VertexMaterial);
        _reg.CopyTo(mesh.VertexRegion);
        _bone.CopyTo(mesh.BoneIndex);
        _weight.CopyTo(mesh.BoneWeight);
        _inf.CopyTo(mesh.Influences);
        mesh.Indices = _idx.ToArray();
        // The measurements travel with the mesh so Renderer can hand each region its true size
        // without repeating the walk.
        mesh.RegionCircumference = (double[])_circ.Clone();
        mesh.RegionRunLength = (double[])_run.Clone();
        mesh.NormaliseWeights();
        DumpRegions(mesh);
        return mesh;
    }

    /// <summary>
    /// Logs what each region's vertices actually span, so the atlas measurements can be compared
    /// with the emitted geometry.
    /// </summary>
    private void DumpRegions(SkinnedMesh mesh)
    {
        // For each region, a vertex count and an axis-aligned box with three axes.
        int[] count = new int[14];
        double[] lo = new double[14 * 3];
        double[] hi = new double[14 * 3];
        for (int i = 0; i < lo.Length; i++)
        {
            // Seeded with the extremes so the first vertex sets both bounds.
            lo[i] = double.MaxValue;
            hi[i] = double.MinValue;
        }

        for (int v = 0; v < mesh.VertexCount; v++)
        {
            int region = mesh.VertexRegion[v];
            // Regions outside 0..13 are left out of the log.
            if (region < 0 || region >= 14)
                continue;
            count[region]++;
            for (int a = 0; a < 3; a++)
            {
                double c = mesh.RestPosition[v * 3 + a];
                if (c < lo[region * 3 + a]) lo[region * 3 + a] = c;
                if (c > hi[region * 3 + a]) hi[region * 3 + a] = c;
            }
        }

        for (int r = 0; r < 14; r++)
        {
            if (count[r] == 0)
            {
                Log.Info($"region {AvatarAtlas.Name(r)}: vuota");
                continue;
            }

            // Positions are converted from AvatarUnits to centimetres for the log.
            Log.Info(
                string.Format(
                    "region {0,-9} {1,5} v   x [{2,6:0.00} {3,6:0.00}]  y [{4,6:0.00} {5,6:0.00}]  z [{6,6:0.00} {7,6:0.00}]  cm",
                    AvatarAtlas.Name(r),
                    count[r],
                    AvatarUnits.ToMeters(lo[r * 3]) * 100,
                    AvatarUnits.ToMeters(hi[r * 3]) * 100,
                    AvatarUnits.ToMeters(lo[r * 3 + 1]) * 100,
                    AvatarUnits.ToMeters(hi[r * 3 + 1]) * 100,
                    AvatarUnits.ToMeters(lo[r * 3 + 2]) * 100,
                    AvatarUnits.ToMeters(hi[r * 3 + 2]) * 100
                )
            );
        }
    }

    // ------------------------------------------------------------------
    // Limb chain
    // ------------------------------------------------------------------

    private struct Ring
    {
        /// <summary>
        /// One cross-section. T is the sort parameter, dir × Z, which rises along the chain. Z is
        /// the position along the first bone's local axis in metres, Rx and Ry are the semi-axes,
        /// and XOff and YOff are the centre offset. V is the texture row, and B0..B2 with W0..W2
        /// are up to three bone influences.
        /// </summary>
        public double T;
        public double Z;
        public double Rx;
        public double Ry;
        public double YOff;
        public double XOff;
        public int Region;
        public double V;
        public int B0;
        public int B1;
        public int B2;
        public double W0;
        public double W1;
        public double W2;
    }

    /// <summary>
    /// Sweeps cross-sections along the first bone's rest frame. Each bone's sections are placed
    /// relative to its joint, the rings are resampled around every joint so the weighting bands
    /// have geometry to bend, and every ring is weighted across the joints it lies between.
    ///
    /// <paramref name="shape"/> scales the section radii around the ring, and
    /// <paramref name="subdivide"/> inserts extra rings between the sampled ones.
    /// </summary>
    private void Chain(
        int sides,
        int[] bones,
        Section[][] profiles,
        int attachBefore,
        int attachAfter,
        bool capStart,
        bool capEnd,
        ShapeField? shape = null,
        int subdivide = 0
    )
    {
        // Everything is built in the first bone's rest frame and moved into the world by
        // RestWorld[local] at emission.
        int local = bones[0];
        Transform3 toLocal = _sk.InverseBind[local];

        // Every joint that influences this body, in weighting priority order.
        int total = bones.Length + (attachBefore >= 0 ? 1 : 0) + (attachAfter >= 0 ? 1 : 0);
        // Order matters. Weights hands each stretch from one entry to the next, so the joints must
        // be listed in the order they follow each other along the limb.
        int[] order = new int[total];

        int n = 0;
        if (attachBefore >= 0)
            order[n++] = attachBefore;
        foreach (int b in bones)
            order[n++] = b;
        if (attachAfter >= 0)
            order[n++] = attachAfter;

        // Avatar units per metre. Joint positions are divided by it to get metres, like the
        // sections. A zero scale falls back to 1 so the division stays finite.
        double metre = Ms(1);
        if (metre < 1e-12)
            metre = 1;

        // Joint height and offset along the limb's own axis, in local units.
        var jointT = new double[total];
        var jointY = new double[total];
        for (int i = 0; i < total; i++)
        {
            Transform3 w = _sk.RestWorld[order[i]];
            // Rows 1 and 2 of the inverse bind give the joint's Y and Z in the local frame. Z is
            // the limb axis the sections are placed along.
            jointY[i] = (toLocal.A10 * w.Tx + toLocal.A11 * w.Ty + toLocal.A12 * w.Tz + toLocal.Ty) / metre;
            jointT[i] = (toLocal.A20 * w.Tx + toLocal.A21 * w.Ty + toLocal.A22 * w.Tz + toLocal.Tz) / metre;
        }

        // Index of bones[0] in order and in jointT, past the attachBefore entry.
        int first = attachBefore >= 0 ? 1 : 0;

        // The sections for the joints this body owns, each positioned along its own axis.
        var stations = new List<Ring>(64);
        // profiles[j] belongs to bones[j]. Each section's Z is an offset from that joint along the
        // axis, and the joint's own Y offset is added to YOff.
        for (int j = 0; j < bones.Length; j++)
        {
            double z = jointT[j + first];
            double yAxis = jointY[j + first];
            foreach (Section p in profiles[j])
            {
                stations.Add(
                    new Ring
                    {
                        Z = z + p.Z,
                        Rx = p.Rx,
                        Ry = p.Ry,
                        YOff = p.YOff + yAxis,
                        XOff = p.XOff,
                        Region = p.Region,
                    }
                );
            }
        }

        // Measure positions against a monotonic parameter running from the first section to the last.
        int dir = stations[stations.Count - 1].Z >= stations[0].Z ? 1 : -1;
        // dir is -1 for a limb whose sections run towards -Z, such as an arm running from 0.042
        // down to -0.256. T = -Z then rises along it, so one sort order serves every chain.
        for (int i = 0; i < stations.Count; i++)
        {
            Ring s = stations[i];
            s.T = dir * s.Z;
            stations[i] = s;
        }

        // Profiles of neighbouring bones can overlap in T, so all sections are merged into one
        // sorted list.
        stations.Sort((a, b) => a.T.CompareTo(b.T));

        // Sections closer than 1e-7 in T merge into one with averaged radii and offsets, keeping
        // the first one's region, so no zero-length segment reaches Sample.
        var dedup = new List<Ring>(stations.Count);
        for (int i = 0; i < stations.Count; i++)
        {
            if (
                dedup.Count > 0
                && Math.Abs(stations[i].T - dedup[dedup.Count - 1].T) < 1e-7
            )
            {
                Ring k = dedup[dedup.Count - 1];
                k.Rx = (k.Rx + stations[i].Rx) * 0.5;
                k.Ry = (k.Ry + stations[i].Ry) * 0.5;
                k.YOff = (k.YOff + stations[i].YOff) * 0.5;
                k.XOff = (k.XOff + stations[i].XOff) * 0.5;
                dedup[dedup.Count - 1] = k;
            }
            else
            {
                dedup.Add(stations[i]);
            }
        }

        // The width each joint takes over with.
        var jointTSorted = new double[total];
        // The band half-width is the mean radius at the joint times BandRadii; e.g. radii 0.050
        // and 0.048 give 0.049 × 1.15 ≈ 0.056. The 0.0001 floor keeps Ramp from dividing by zero.
        var band = new double[total];
        for (int i = 0; i < total; i++)
        {
            jointTSorted[i] = dir * jointT[i];
            Sample(
                dedup,
                jointTSorted[i],
                out double a,
                out double b,
                out _,
                out _,
                out _
            );
            band[i] = Math.Max(0.5 * (a + b) * BandRadii, 0.0001);
        }

        // Sample at every section, plus rings inside each joint's band so the bend has geometry.
        var parameters = new List<double>(dedup.Count + total * 3);
        // The section stations themselves always become rings.
        for (int i = 0; i < dedup.Count; i++)
            parameters.Add(dedup[i].T);

        double first_t = dedup[0].T;
        double last_t = dedup[dedup.Count - 1].T;
        // Starts at j = 1 because the first joint has no ramp of its own (Weights gives it a fixed
        // 1), so it needs no extra rings. Every other joint gets rings at its centre and 0.55
        // band widths either side, e.g. ±0.031 for a band of 0.056. Only rings strictly inside the
        // chain's span are kept.
        for (int j = 1; j < total; j++)
        for (int ks = -1; ks <= 1; ks++)
        {
            double t = jointTSorted[j] + ks * 0.55 * band[j];
            if (t > first_t + 1e-6 && t < last_t - 1e-6)
                parameters.Add(t);
        }

        parameters.Sort();

        // With subdivide 1 and rings at 0.00 and 0.10, a ring at 0.05 is inserted. Gaps of 1e-5 or
        // less get nothing.
        if (subdivide > 0)
        {
            // Evenly spaced extra rings between each pair of sampled ones.
            var expanded = new List<double>(parameters.Count * (subdivide + 1));
            for (int i = 0; i < parameters.Count; i++)
            {
                expanded.Add(parameters[i]);
                if (i + 1 >= parameters.Count)
                    continue;
                double a = parameters[i];
                double b = parameters[i + 1];
                if (b - a <= 1e-5)
                    continue;
                for (int k = 1; k <= subdivide; k++)
                    expanded.Add(a + (b - a) * k / (subdivide + 1.0));
            }
            expanded.Sort();
            parameters = expanded;
        }

        var levels = new List<Ring>(parameters.Count);
        for (int i = 0; i < parameters.Count; i++)
        {
            // Parameters are sorted, so this drops any value within 1e-6 of the last kept ring.
            if (levels.Count > 0 && parameters[i] - levels[levels.Count - 1].T < 1e-6)
                continue;

            // Starts zeroed. Z is derived back from T, and the shape comes from the merged
            // stations.
            Ring l = default;
            l.T = parameters[i];
            l.Z = dir * l.T;
            Sample(dedup, l.T, out l.Rx, out l.Ry, out l.YOff, out l.XOff, out l.Region);
            levels.Add(l);
        }

        // The order of these steps matters. The seam copies must exist before AssignV and Measure,
        // which both walk runs of one region. They must also exist before Weights runs, so a seam
        // copy gets the same bones as the ring it duplicates and the seam cannot open when posed.
        SplitRegionSeams(levels);
        AssignV(levels);
        Measure(levels);

        for (int i = 0; i < levels.Count; i++)
        {
            Ring l = levels[i];
            Weights(order, jointTSorted, band, total, l.T, out l.B0, out l.W0, out l.B1, out l.W1, out l.B2, out l.W2);
            levels[i] = l;
        }

        Transform3 world = _sk.RestWorld[local];

        // Normals come from central differences of the emitted surface, around the ring and along it.
        var sample = new int[levels.Count];
        // sample[i] is the index of ring i's first vertex.
        for (int i = 0; i < levels.Count; i++)
        {
            Ring l = levels[i];
            // Neighbour spacing along the axis; at either end it becomes one-sided.
            double t0 = i > 0 ? levels[i - 1].T : l.T;
            double t2 = i + 1 < levels.Count ? levels[i + 1].T : l.T;
            // The along-axis step for the normal is half the neighbour spacing, held between 1e-5
            // and 0.004.
            double halfSpan = 0.5 * (t2 - t0);
            if (halfSpan < 1e-5)
                halfSpan = 1e-5;
            if (halfSpan > 0.004)
                halfSpan = 0.004;
            // Around-ring step as a fraction of the ring, e.g. 0.04 for 10 sides.
            double rr = 0.4 / sides;

            sample[i] = _inf.Count;
            // Each ring has sides + 1 vertices. The last repeats the first position with u = 1, so
            // the texture does not wrap back across the seam.
            for (int j = 0; j <= sides; j++)
            {
                double u = (double)j / sides;
                Point(dedup, shape, dir, l.T, u, out double x, out double y, out double z);
                Point(dedup, shape, dir, l.T, u + rr, out double outX, out double outY, out double outZ);
                Point(dedup, shape, dir, l.T, u - rr, out double inX, out double inY, out double inZ);
                double suU = outX - inX;
                double svU = outY - inY;
                double swU = outZ - inZ;

                Point(dedup, shape, dir, l.T + halfSpan, u, out outX, out outY, out outZ);
                Point(dedup, shape, dir, l.T - halfSpan, u, out inX, out inY, out inZ);
                double suT = outX - inX;
                double svT = outY - inY;
                double swT = outZ - inZ;

                // The normal is the cross product of the around-ring and along-axis differences.
                // Multiplying by dir keeps it pointing outward when the axis runs towards -Z.
                double o = (svU * swT - swU * svT) * dir;
                double p = (swU * suT - suU * swT) * dir;
                double q = (suU * svT - svU * suT) * dir;
                double rr3 = Math.Sqrt(o * o + p * p + q * q);
                // A zero-size ring has no tangent, so the radial direction at the angle Point uses
                // stands in.
                if (rr3 < 1e-14)
                {
                    // Degenerate ring: fall back to the radial direction.
                    double fallback = -Math.PI / 2 + 2 * Math.PI * u;
                    o = Math.Cos(fallback);
                    p = Math.Sin(fallback);
                    q = 0;
                    rr3 = 1;
                }
                o /= rr3;
                p /= rr3;
                q /= rr3;

                // Positions go from metres to avatar units; normals stay unit length.
                Vertex(
                    world,
                    Ms(x),
                    Ms(y),
                    Ms(z),
                    o,
                    p,
                    q,
                    l.Region,
                    u,
                    l.V,
                    l.B0,
                    l.W0,
                    l.B1,
                    l.W1,
                    l.B2,
                    l.W2
                );
            }
        }

        for (int i = 0; i + 1 < levels.Count; i++)
        {
            // This skips only the zero-length step between a seam copy and the next region's ring,
            // so no triangle spans two regions.
            if (levels[i].Region != levels[i + 1].Region)
                continue;

            int ring = sample[i];
            int next = sample[i + 1];
            for (int j = 0; j < sides; j++)
            {
                int a = ring + j;
                int b = ring + j + 1;
                int c = next + j + 1;
                int d = next + j;
                _idx.Add(a);
                _idx.Add(b);
                _idx.Add(c);
                _idx.Add(a);
                _idx.Add(c);
                _idx.Add(d);
            }
        }

        // Cap normals are -Z at the start and +Z at the end of the local frame.
        if (capStart)
            Cap(world, levels[0], sample[0], sides, -1);

        if (capEnd)
            Cap(world, levels[levels.Count - 1], sample[levels.Count - 1], sides, 1);
    }

    /// <summary>
    /// The surface point the generator emits, in metres, at parameter <paramref name="t"/> and
    /// ring fraction <paramref name="u"/>.
    /// </summary>
    private static void Point(
        List<Ring> stations,
        ShapeField? shape,
        int dir,
        double t,
        double u,
        out double x,
        out double y,
        out double z
    )
    {
        Sample(stations, t, out double rx, out double ry, out double yOff, out double xOff, out int region);
        z = dir * t;
        if (shape != null)
        {
            // The shape field sees u wrapped to [0, 1) and the local Z, and scales both radii by
            // the same factor.
            double s = shape.Evaluate(u - Math.Floor(u), z);
            rx *= s;
            ry *= s;
        }
        // u = 0 lies on -Y and u = 0.25 on +X. Az in the hair code uses the same convention.
        double phi = -Math.PI / 2 + 2 * Math.PI * u;
        x = rx * Math.Cos(phi) + xOff;
        y = ry * Math.Sin(phi) + yOff;
    }

    /// <summary>
    /// Per-region measurements for a chain, walked per maximal run of one region: the run length
    /// and the largest ring perimeter.
    /// </summary>
    private void Measure(List<Ring> rings)
    {
        // Each run is one stretch of a single region. SplitRegionSeams has already given each run
        // its own end ring.
        for (int i = 0; i < rings.Count;)
        {
            int j = i;
            while (j + 1 < rings.Count && rings[j + 1].Region == rings[i].Region)
            {
                j++;
            }

            int last = j;
            int region = rings[i].Region;
            if (region < 0 || region >= 14)
            {
                i = j + 1;
                continue;
            }

            // The run length is the Z distance between the run's end rings. Like the perimeter, it
            // is scaled and only replaces a smaller value.
            double run = Math.Abs(rings[last].Z - rings[i].Z) * _scale;
            if (run > _run[region])
                _run[region] = run;

            for (int k = i; k <= last; k++)
            {
                double circ = Perimeter(rings[k].Rx, rings[k].Ry) * _scale;
                if (circ > _circ[region])
                    _circ[region] = circ;
            }

            i = j + 1;
        }
    }

    /// <summary>
    /// Ellipse perimeter approximation; a = b = 0.05 gives π(0.3 − 0.2) ≈ 0.314, which is 2π ×
    /// 0.05.
    /// </summary>
    private static double Perimeter(double a, double b)
    {
        // A ring with no positive radius measures 0.
        if (a <= 0 && b <= 0)
            return 0;
        return Math.PI * (3 * (a + b) - Math.Sqrt((3 * a + b) * (a + 3 * b)));
    }

    /// <summary>
    /// Linearly interpolates the section at t. stations must be non-empty and sorted by T; outside
    /// the span, the end section is held.
    /// </summary>
    private static void Sample(
        List<Ring> stations,
        double t,
        out double rx,
        out double ry,
        out double yOff,
        out double xOff,
        out int region
    )
    {
        if (t <= stations[0].T)
        {
            rx = stations[0].Rx;
            ry = stations[0].Ry;
            yOff = stations[0].YOff;
            xOff = stations[0].XOff;
            region = stations[0].Region;
            return;
        }

        int last = stations.Count;
        if (t >= stations[last - 1].T)
        {
            rx = stations[last - 1].Rx;
            ry = stations[last - 1].Ry;
            yOff = stations[last - 1].YOff;
            xOff = stations[last - 1].XOff;
            region = stations[last - 1].Region;
            return;
        }

        for (int i = 0; i + 1 < last; i++)
        {
            if (t > stations[i + 1].T)
                continue;

            double seg = stations[i + 1].T - stations[i].T;
            double q = seg > 1e-12 ? (t - stations[i].T) / seg : 0;
            rx = stations[i].Rx + (stations[i + 1].Rx - stations[i].Rx) * q;
            ry = stations[i].Ry + (stations[i + 1].Ry - stations[i].Ry) * q;
            yOff = stations[i].YOff + (stations[i + 1].YOff - stations[i].YOff) * q;
            xOff = stations[i].XOff + (stations[i + 1].XOff - stations[i].XOff) * q;
            // A ring lying exactly on a station takes that station's region; anywhere else inside
            // the segment, it takes the left station's region.
            region = q < 0.999999999 ? stations[i].Region : stations[i + 1].Region;
            return;
        }

        rx = stations[last - 1].Rx;
        ry = stations[last - 1].Ry;
        yOff = stations[last - 1].YOff;
        xOff = stations[last - 1].XOff;
        region = stations[last - 1].Region;
    }

    /// <summary>
    /// Where two neighbouring rings belong to different regions, a copy of the second ring is
    /// inserted carrying the first ring's region, so each region closes on its own ring and no
    /// triangle straddles two regions.
    /// </summary>
    private static void SplitRegionSeams(List<Ring> rings)
    {
        // Example: regions 3, 3, 4 become 3, 3, 3′, 4, where 3′ has the position of the region-4
        // ring and region 3. The extra i++ steps past the copy.
        for (int i = 0; i + 1 < rings.Count; i++)
        {
            if (rings[i].Region == rings[i + 1].Region)
                continue;

            Ring duplicate = rings[i + 1];
            duplicate.Region = rings[i].Region;
            rings.Insert(i + 1, duplicate);
            i++;
        }
    }

    /// <summary>
    /// Sets V for each run of one region: 1 at the ring with the lowest Z and 0 at the highest,
    /// linear in Z. A run of zero length gets 0.5.
    /// </summary>
    private static void AssignV(List<Ring> rings)
    {
        for (int i = 0; i < rings.Count;)
        {
            int j = i;
            while (j + 1 < rings.Count && rings[j + 1].Region == rings[i].Region)
                j++;

            int last = j;
            double t0 = rings[i].Z;
            double t1 = rings[last].Z;
            if (t0 > t1)
                (t0, t1) = (t1, t0);

            double span = t1 - t0;
            for (int k = i; k <= j; k++)
            {
                Ring l = rings[k];
                l.V = span > 1e-9 ? 1.0 - (l.Z - t0) / span : 0.5;
                if (l.V < 0)
                    l.V = 0;
                else if (l.V > 1)
                    l.V = 1;
                rings[k] = l;
            }

            i = j + 1;
        }
    }

    /// <summary>
    /// Computes up to three bone weights at t. Joint j gets Ramp(j) − Ramp(j + 1), with 1 for the
    /// first joint and 0 past the last, so the weights telescope to 1 across all joints. Example:
    /// at a joint's centre, with the next joint out of reach, that joint and its predecessor get
    /// 0.5 each. Weights of 0.0001 or less are dropped, and only the first three are kept.
    /// </summary>
    private static void Weights(int[] order, double[] jointT, double[] band, int total,
        double t, out int b0, out double w0, out int b1, out double w1, out int b2, out double w2)
    {
        // Unused slots point at order[0] with weight 0.
        b0 = order[0];
        w0 = 0;
        b1 = order[0];
        w1 = 0;
        b2 = order[0];
        w2 = 0;

        // Each joint owns the stretch between its own ramp and the next joint's. The first joint
        // owns everything before its successor's ramp.
        int j = 0;
        int n = 0;
        for (; j < total; j++)
        {
            double near = j == 0 ? 1 : Ramp(t, jointT[j], band[j]);
            double far = j + 1 < total ? Ramp(t, jointT[j + 1], band[j + 1]) : 0;
            double w = near - far;
            if (w <= 0.0001)
                continue;

            switch (n)
            {
                case 0: b0 = order[j]; w0 = w; break;
                case 1: b1 = order[j]; w1 = w; break;
                case 2: b2 = order[j]; w2 = w; break;
            }

            n++;
        }

        // If no joint is above the threshold, the first joint takes the whole weight.
        if (n == 0)
            w0 = 1;
    }

    /// <summary>
    /// Smoothstep centred on <paramref name="centre"/> with a half-width of <paramref name="band"/>.
    /// </summary>
    private static double Ramp(double t, double centre, double band)
    {
        // u beyond ±1 saturates. Half a band past the centre gives s = 0.75 and a result of
        // 0.84375.
        double u = (t - centre) / band;
        if (u <= -1)
            return 0;
        if (u >= 1)
            return 1;

        double s = (u + 1) * 0.5;
        return s * s * (3 - 2 * s);
    }

    // ------------------------------------------------------------------
    // Emission
    // ------------------------------------------------------------------

    private void Vertex(Transform3 m, double lx, double ly, double lz, double nx, double ny, double nz, int region, double u, double v, int b0, double w0, int b1, double w1, int b2, double w2)
    {
        // Appends one vertex to every stream. The position takes the full transform and the normal
        // only its linear part. The fourth bone slot is always 0 with weight 0.
        _pos.Add(m.A00 * lx + m.A01 * ly + m.A02 * lz + m.Tx);
        _pos.Add(m.A10 * lx + m.A11 * ly + m.A12 * lz + m.Ty);
        _pos.Add(m.A20 * lx + m.A21 * ly + m.A22 * lz + m.Tz);
        _nor.Add(m.A00 * nx + m.A01 * ny + m.A02 * nz);
        _nor.Add(m.A10 * nx + m.A11 * ny + m.A12 * nz);
        _nor.Add(m.A20 * nx + m.A21 * ny + m.A22 * nz);
        _tex.Add(u);
        _tex.Add(v);
        _mat.Add(AvatarAtlas.RegionMaterial[region]);
        _reg.Add(region);

        _bone.Add(b0);
        _bone.Add(b1);
        _bone.Add(b2);
        _bone.Add(0);
        _weight.Add(w0);
        _weight.Add(w1);
        _weight.Add(w2);
        _weight.Add(0);
        // The influence count is the highest slot in use, so w2 alone above 0.0001 still gives 3.
        byte inf = 1;
        if (w1 > 0.0001) inf = 2;
        if (w2 > 0.0001) inf = 3;
        _inf.Add(inf);
    }

    /// <summary>
    /// Builds a triangle fan from a centre vertex at the ring's offset centre, without the shape
    /// field. The winding flips with direction, so the start and end caps face opposite ways.
    /// ringStart + i + 1 reaches the ring's seam copy, so sides triangles close the disc.
    /// </summary>
    private void Cap(Transform3 m, Ring r, int ringStart, int sides, int direction)
    {
        int c = _inf.Count;
        Vertex(m, Ms(r.XOff), Ms(r.YOff), Ms(r.Z), 0, 0, direction,
            r.Region, 0.5, r.V, r.B0, r.W0, r.B1, r.W1, r.B2, r.W2);
        for (int i = 0; i < sides; i++)
        {
            if (direction > 0)
            {
                _idx.Add(c);
                _idx.Add(ringStart + i);
                _idx.Add(ringStart + i + 1);
            }
            else
            {
                _idx.Add(c);
                _idx.Add(ringStart + i + 1);
                _idx.Add(ringStart + i);
            }
        }
    }

    /// <summary>Fully rigid body (hair, clavicle, fingers, thumb) skinned to one bone.</summary>
    private void Rigid(int bone, int sides, Section[] p, bool capStart, bool capEnd,
        ShapeField? shape = null, int subdivide = 0) =>
        Chain(sides, new[] { bone }, new[] { p }, -1, -1, capStart, capEnd, shape, subdivide);
}
