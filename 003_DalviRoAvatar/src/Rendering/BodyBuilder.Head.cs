/*
 * Builds the head, plus its eyes when the head is sculpted, and records their region sizes.
 * EmitHead prefers a loaded head asset, morphed to the preset and given welded smooth normals.
 * Without one, EmitSculptedHead builds a ring-grid mesh from the sculpt profile, stores it in
 * _head and emits it with fan caps. Every head vertex is bound wholly to bone 5 and placed with
 * that bone's rest transform. EmitEyes reads _head through ApertureY, so it must run after
 * EmitSculptedHead for the eyeballs to sit against the sculpted surface. Measurements raise the
 * stored sizes of regions 1 and 12.
 */
using System;
using System.Collections.Generic;
using DalviRo.Avatar.Core;

namespace DalviRo.Avatar.Rendering;

internal sealed partial class BodyBuilder
{
    /// <summary>
    /// Emits the head from the head asset when it loads; otherwise sculpts one. Returns true only
    /// for the asset head, which carries its own eyes.
    /// </summary>
    private bool EmitHead(CharacterPreset p)
    {
        HeadAsset a = HeadAsset.Load();
        if (a == null)
        {
            EmitSculptedHead(p);
            return false;
        }

        EmitAssetHead(p, a);
        return true;
    }

    private void EmitAssetHead(CharacterPreset p, HeadAsset a)
    {
        int n = a.VertexCount;
        double[] x = new double[n], y = new double[n], z = new double[n];
        // Morph fills the three position arrays for this preset, and the normals below are
        // computed from those morphed positions.
        a.Morph(p, x, y, z);
        ComputeAssetNormals(a, x, y, z, out double[] nx, out double[] ny, out double[] nz);

        Transform3 to = _sk.RestWorld[5];
        int start = _inf.Count;
        for (int i = 0; i < n; i++)
        {
            // Eye-material vertices go to region 12 and all others to region 1, each with weight 1
            // on bone 5.
            const int headRegion = 1, eyeRegion = 12;
            Vertex(to, Ms(x[i]), Ms(y[i]), Ms(z[i]), nx[i], ny[i], nz[i],
                a.Material[i] == HeadAsset.MatEye ? eyeRegion : headRegion,
                a.U[i], a.V[i], 5, 1, 5, 0, 5, 0);
        }

        int[] idx = a.Index;
        // Asset indices are local to the asset, so they are offset by the first vertex it
        // appended.
        for (int i = 0; i < idx.Length; i++) _idx.Add(start + idx[i]);
        MeasureAsset(a, x, y, z);
    }

    private void MeasureAsset(HeadAsset a, double[] x, double[] y, double[] z)
    {
        double lo = double.MaxValue, hi = double.MinValue;
        // Only skin vertices set the height range. With none, hi stays below lo and nothing is
        // declared.
        for (int i = 0; i < a.VertexCount; i++) if (a.Material[i] == HeadAsset.MatSkin) { lo = Math.Min(lo, z[i]); hi = Math.Max(hi, z[i]); }
        if (hi <= lo) return;

        const int slabs = 24;
        double[] minX = new double[slabs], maxX = new double[slabs];
        double[] minY = new double[slabs], maxY = new double[slabs];
        for (int s = 0; s < slabs; s++)
        { minX[s] = minY[s] = double.MaxValue; maxX[s] = maxY[s] = double.MinValue; }
        double height = hi - lo;
        for (int i = 0; i < a.VertexCount; i++)
        {
            if (a.Material[i] != HeadAsset.MatSkin) continue;
            // Rounds to the nearest of 24 slabs, so z = lo lands in slab 0 and z = hi in slab 23.
            int slab = (int)((z[i] - lo) / height * (slabs - 1) + 0.5);
            if (slab < 0) slab = 0; else if (slab >= slabs) slab = slabs - 1;
            minX[slab] = Math.Min(minX[slab], x[i]); maxX[slab] = Math.Max(maxX[slab], x[i]);
            minY[slab] = Math.Min(minY[slab], y[i]); maxY[slab] = Math.Max(maxY[slab], y[i]);
        }

        double circ = 0;
        for (int s = 0; s < slabs; s++)
        {
            if (maxX[s] <= minX[s] || maxY[s] <= minY[s]) continue;
            double rx = (maxX[s] - minX[s]) * 0.5, ry = (maxY[s] - minY[s]) * 0.5;
            // Ramanujan's ellipse perimeter from the slab's half-extents; rx = 0.08 and ry = 0.1
            // give about 0.567. The largest slab sets the head's circumference.
            double p = Math.PI * (3 * (rx + ry) - Math.Sqrt((3 * rx + ry) * (rx + 3 * ry)));
            if (p > circ) circ = p;
        }
        Declare(1, circ, height);

        double aLo = double.MaxValue, aHi = double.MinValue;
        for (int i = 0; i < a.VertexCount; i++)
            if (a.Material[i] == HeadAsset.MatEye)
            { aLo = Math.Min(aLo, z[i]); aHi = Math.Max(aHi, z[i]); }
        // Eyes get a square cell of π times their z span on one side, so a 0.03 span gives about
        // 0.094.
        if (aHi > aLo) Declare(12, Math.PI * (aHi - aLo), aHi - aLo);
    }

    private void Declare(int region, double circumference, double height)
    {
        // Regions outside 0 to 13 are ignored. Each call can only raise a region's stored size,
        // scaled like all other measurements.
        if (region < 0 || region >= 14) return;
        if (circumference * _scale > _circ[region]) _circ[region] = circumference * _scale;
        if (height * _scale > _run[region]) _run[region] = height * _scale;
    }

    private static void ComputeAssetNormals(HeadAsset a, double[] x, double[] y, double[] z,
        out double[] nx, out double[] ny, out double[] nz)
    {
        // Coincident vertices are welded so that seams share one smooth normal. The stored normal
        // only decides which side the result faces, and stands in where the area sum vanishes.
        int n = a.VertexCount;
        int[] weld = new int[n];
        var keys = new Dictionary<long, int>(n);
        for (int i = 0; i < n; i++)
        {
            // Positions are rounded to 1e-4 and combined into one key, so vertices whose rounded
            // coordinates match share a weld id.
            long key = Quantise(x[i]) * 73856093L ^ Quantise(y[i]) * 19349663L ^ Quantise(z[i]) * 83492791L;
            if (!keys.TryGetValue(key, out int id))
            {
                id = keys.Count;
                keys[key] = id;
            }
            weld[i] = id;
        }

        int count = keys.Count;
        double[] sx = new double[count], sy = new double[count], sz = new double[count];
        int[] idx = a.Index;
        for (int t = 0; t + 2 < idx.Length; t += 3)
        {
            int i0 = idx[t], i1 = idx[t + 1], i2 = idx[t + 2];
            double ex = x[i1] - x[i0], ey = y[i1] - y[i0], ez = z[i1] - z[i0];
            double fx = x[i2] - x[i0], fy = y[i2] - y[i0], fz = z[i2] - z[i0];
            // The unnormalised cross product has length twice the triangle's area, so larger faces
            // weigh more in each welded sum.
            double cx = ey * fz - ez * fy, cy = ez * fx - ex * fz, cz = ex * fy - ey * fx;
            int w0 = weld[i0], w1 = weld[i1], w2 = weld[i2];
            sx[w0] += cx; sy[w0] += cy; sz[w0] += cz;
            sx[w1] += cx; sy[w1] += cy; sz[w1] += cz;
            sx[w2] += cx; sy[w2] += cy; sz[w2] += cz;
        }

        nx = new double[n];
        ny = new double[n];
        nz = new double[n];
        for (int i = 0; i < n; i++)
        {
            int w = weld[i];
            double ox = sx[w], oy = sy[w], oz = sz[w];
            double len = Math.Sqrt(ox * ox + oy * oy + oz * oz);
            if (len < 1e-12)
            {
                nx[i] = a.Nx[i];
                ny[i] = a.Ny[i];
                nz[i] = a.Nz[i];
                continue;
            }

            ox /= len; oy /= len; oz /= len;
            // The stored normal only chooses the side, so the smooth direction is flipped when it
            // disagrees.
            if (ox * a.Nx[i] + oy * a.Ny[i] + oz * a.Nz[i] < 0)
            {
                ox = -ox; oy = -oy; oz = -oz;
            }
            nx[i] = ox;
            ny[i] = oy;
            nz[i] = oz;
        }
    }

    /// <summary>
    /// Scales by 10000 and rounds, so 0.01234 becomes 123.
    /// </summary>
    private static long Quantise(double v) => (long)Math.Round(v * 10000d);

    private void EmitSculptedHead(CharacterPreset p)
    {
        // Skull levels, brushes and two relaxation passes at strength 0.22 shape the grid. _head
        // is stored before emission so that ApertureY can read it.
        HeadMesh mesh = new(HeadSculpt.Skull(p), HeadSculpt.Sides, HeadSculpt.Rows);
        mesh.Apply(HeadSculpt.Brushes(p));
        mesh.Relax(2, 0.22);
        _head = mesh;

        mesh.ComputeNormals(out var nx, out var ny, out var nz);

        Transform3 to = _sk.RestWorld[5];
        int meridians = mesh.Sides;
        int rows = mesh.Rows;
        int region = 1;

        // Each row emits Sides + 1 vertices, the last repeating column 0, so the u seam gets both
        // 0 and 1.
        int rowVertices = meridians + 1;

        int[] first = new int[rows];
        for (int i = 0; i < rows; i++)
        {
            first[i] = _inf.Count;

            // v runs from 1 on the first row to 0 on the last, through WarpT; a single row would
            // sit at 0.5.
            double v = rows > 1 ? 1.0 - HeadMesh.WarpT((double)i / (rows - 1)) : 0.5;
            for (int j = 0; j < rowVertices; j++)
            {
                int id = mesh.Index(i, j);
                double u = HeadMesh.WarpU((double)j / meridians);
                Vertex(to,
                    Ms(mesh.X(id)), Ms(mesh.Y(id)), Ms(mesh.Z(id)),
                    nx[id], ny[id], nz[id],
                    region, u, v,
                    5, 1, 5, 0, 5, 0);
            }
        }

        for (int i = 0; i + 1 < rows; i++)
        {
            int row0 = first[i];
            int row1 = first[i + 1];
            for (int j = 0; j < meridians; j++)
            {
                int a = row0 + j, b = row0 + j + 1, c = row1 + j + 1, d = row1 + j;
                _idx.Add(a); _idx.Add(b); _idx.Add(c);
                _idx.Add(a); _idx.Add(c); _idx.Add(d);
            }
        }

        // The first row is closed facing -Z with v = 1 and the last facing +Z with v = 0, matching
        // their rows' v values.
        CapRow(mesh, nx, ny, nz, to, first[0], 0, -1, region, 1);
        CapRow(mesh, nx, ny, nz, to, first[rows - 1], rows - 1, 1, region, 0);

        MeasureGrid(mesh, region);
    }

    /// <summary>
    /// Anterior-most point of the sculpted head at the eye column and row, so the eyeballs sit
    /// against the deformed surface. Falls back to a fixed depth when no sculpted head exists.
    /// </summary>
    private double ApertureY(CharacterPreset p)
    {
        double cx = HeadSculpt.EyeX * p.HeadSize * p.EyeSpacing; // the eye column
        double cz = HeadSculpt.ZEye;                   // the eye row
        double bestY = double.MinValue;
        if (_head != null)
        {
            // Within one mesh spacing of the column, and only on one side.
            double tol = 0.008 * p.HeadSize;
            double zTol = 0.006 * p.HeadSize;
            for (int i = 0; i < _head.Rows; i++)
                for (int j = 0; j < _head.Sides; j++)
                {
                    int id = _head.Index(i, j);
                    if (_head.X(id) < 0) continue;                   // wrong side of the skull
                    if (Math.Abs(_head.X(id) - cx) > tol) continue;  // off the column
                    if (Math.Abs(_head.Z(id) - cz) > zTol) continue; // above or below the row
                    if (_head.Y(id) > bestY) bestY = _head.Y(id);
                }
        }
        return bestY > double.MinValue ? bestY : 0.079 * p.HeadSize;
    }

    private void CapRow(HeadMesh mesh, double[] nx, double[] ny, double[] nz, Transform3 toWorld,
        int rowStart, int row, int direction, int region, double v)
    {
        int s = mesh.Sides;
        double cx = 0, cy = 0, cz = 0;
        // The centroid is taken over the Sides distinct columns, leaving out the duplicate.
        for (int j = 0; j < s; j++)
        {
            int id = mesh.Index(row, j);
            cx += mesh.X(id);
            cy += mesh.Y(id);
            cz += mesh.Z(id);
        }
        cx /= s; cy /= s; cz /= s;

        int cap = _inf.Count;
        Vertex(toWorld, Ms(cx), Ms(cy), Ms(cz), 0, 0, direction, region, 0.5, v,
            5, 1, 5, 0, 5, 0);

        for (int j = 0; j < s; j++)
        {
            int a = rowStart + j;
            int b = rowStart + j + 1; // the wrap column is the stored duplicate of column 0
            // The bottom fan winds opposite to the top fan, matching the sign of its cap normal.
            if (direction < 0) { _idx.Add(cap); _idx.Add(b); _idx.Add(a); }
            else { _idx.Add(cap); _idx.Add(a); _idx.Add(b); }
        }
    }

    /// <summary>
    /// The mesh's arc lengths, so the atlas cell tracks the sculpted geometry: the perimeter is
    /// the longest emitted row and the run length the height from the first row to the last.
    /// </summary>
    private void MeasureGrid(HeadMesh mesh, int region)
    {
        if (region < 0 || region >= 14) return;

        double perimeter = 0;
        for (int i = 0; i < mesh.Rows; i++)
        {
            double runs = 0;
            for (int j = 0; j < mesh.Sides; j++)
            {
                int a = mesh.Index(i, j);
                // At j = Sides - 1, index j + 1 reaches the duplicate column, so the sum includes
                // the closing edge back to column 0.
                int b = mesh.Index(i, j + 1);
                double dx = mesh.X(b) - mesh.X(a), dy = mesh.Y(b) - mesh.Y(a), dz = mesh.Z(b) - mesh.Z(a);
                runs += Math.Sqrt(dx * dx + dy * dy + dz * dz);
            }

            if (runs > perimeter) perimeter = runs;
        }

        // The straight height between the first and last rows along column 0, not the arc over the
        // crown.
        double runLength = Math.Abs(mesh.Z(mesh.Index(mesh.Rows - 1, 0)) - mesh.Z(mesh.Index(0, 0)));
        if (perimeter * _scale > _circ[region]) _circ[region] = perimeter * _scale;
        if (runLength * _scale > _run[region]) _run[region] = runLength * _scale;
    }

    // ---------------------------------------------------------------------------------------
    // Eyes
    //
    // Two small spheres set just behind the front of the sculpted head at the eye row.
    // ---------------------------------------------------------------------------------------

    private void EmitEyes(CharacterPreset p)
    {
        double eyeR = HeadSculpt.EyeRadius * p.HeadSize * p.EyeSize;
        Transform3 to = _sk.RestWorld[5];
        const int region = 12;
        // ApertureY gives the front-most surface point, so setting the centre one radius behind it
        // brings the front of each ball to the surface.
        double centreY = ApertureY(p) - eyeR;

        for (int side = -1; side <= 1; side += 2)
        {
            double cx = side * HeadSculpt.EyeX * p.HeadSize * p.EyeSpacing;
            double cy = centreY;
            double cz = HeadSculpt.ZEye;
            int start = _inf.Count;
            // 13 rings of 19 vertices from pole to pole. The extra segment duplicates the seam,
            // which is why the stride is 19.
            for (int ring = 0; ring <= 12; ring++)
            {
                double theta = Math.PI * ring / 12.0;
                for (int seg = 0; seg <= 18; seg++)
                {
                    double phi = 2 * Math.PI * seg / 18.0;
                    double nx = Math.Sin(theta) * Math.Cos(phi);
                    double ny = Math.Sin(theta) * Math.Sin(phi);
                    double nz = Math.Cos(theta);
                    // UV is a planar projection onto x and z, so the forward-facing point maps to
                    // the cell centre (0.5, 0.5).
                    double u = 0.5 + nx * 0.48;
                    double v = 0.5 - nz * 0.48;
                    Vertex(to, Ms(cx + eyeR * nx), Ms(cy + eyeR * ny), Ms(cz + eyeR * nz), nx, ny, nz,
                        region, u, v, 5, 1, 5, 0, 5, 0);
                }
            }

            const int stride = 19;
            for (int ring = 0; ring < 12; ring++)
            {
                for (int seg = 0; seg < 18; seg++)
                {
                    int a = start + ring * stride + seg;
                    int b = a + 1;
                    int c = a + stride + 1;
                    int d = a + stride;
                    _idx.Add(a); _idx.Add(b); _idx.Add(c);
                    _idx.Add(a); _idx.Add(c); _idx.Add(d);
                }
            }
        }

        // The cell is a full ring around by half a ring along. For example, eyeR = 0.012 at scale
        // 1 gives about 0.075 by 0.038.
        double ringLength = 2 * Math.PI * eyeR * _scale;
        if (ringLength > _circ[region])
            _circ[region] = ringLength;
        double halfRing = Math.PI * eyeR * _scale;
        if (halfRing > _run[region])
            _run[region] = halfRing;
    }
}
