/*
 * Builds a uniform grid over a triangle soup in the XY plane and answers collision queries against
 * it: ray casts, ground probes, camera sphere sweeps, and collection of nearby or per-element
 * triangles. The constructor picks a cell size from the soup extent and lists each triangle under
 * every cell its XY bounding box covers, using a prefix-sum layout. Triangles that cover too many
 * cells go in a separate list, which rays, sweeps and CollectNear also scan. Rays walk the grid
 * cell by cell from the origin toward the end point. Sweeps and CollectNear visit the rectangle of
 * cells around the path or the sphere. All queries share one stamp array so a triangle listed in
 * several cells is tested once per query, so one query must finish before another starts on the
 * same instance.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.Scene
{
    /// <summary>
    /// Geometria di collisione dell'ambiente: triangoli indicizzati in una griglia uniforme sul
    /// piano XY, interrogati con raggi e con sfere in movimento per la camera.
    /// </summary>
    internal sealed class MeshCollider : IRayProbe, ITriangleProbe
    {
        /// <summary>
        /// Caps _nx and _ny, so the grid never exceeds 512 × 512 = 262144 cells however large the
        /// model is; the cell grows instead.
        /// </summary>
        private const int MaxCellsPerSide = 512;
        /// <summary>
        /// Starting limit on how many cells a triangle's XY bounding box may cover before it is
        /// kept out of the grid; the constructor quadruples it as needed: 32, 128, 512 and so on.
        /// </summary>
        private const int InitialMaxCellsPerTriangle = 32;
        private const int OversizedBudget = 256;              // tetto ai triangoli fuori griglia
        /// <summary>
        /// The construction loop stops raising the limit once the grid entries reach a quarter of
        /// this value, 2097152.
        /// </summary>
        private const int MaxCellReferences = 8388608;       // tetto ai riferimenti in griglia

        /// <summary>
        /// Triangle t occupies _v[9t] to _v[9t + 8] as vertices A, B, C; every query reads them
        /// through the offset t * 9.
        /// </summary>
        private readonly float[] _v;          // x,y,z per vertice, 9 float per triangolo
        /// <summary>
        /// Parallel to the triangles: index t gives the element and link of triangle t, as returned
        /// by Raycast, ElementOf and LinkOf and matched as a pair by CollectElement.
        /// </summary>
        private readonly long[] _elementIds;
        /// <summary>
        /// Tested against CollisionSoup.FlagStair and FlagSeeThrough; the constructor makes it at
        /// least _triangleCount long so any triangle index can be read.
        /// </summary>
        private readonly byte[] _flags;           // classificazione geometrica dell'elemento
        private readonly long[] _linkIds;
        /// <summary>
        /// Zero for an empty soup, which makes every ray and sweep return false at once.
        /// </summary>
        private readonly int _triangleCount;

        /// <summary>
        /// Grid origin, one cell below the soup minimum in X and Y, so the grid has a margin cell
        /// on each side.
        /// </summary>
        private readonly double _minX, _minY;
        /// <summary>
        /// Edge of a square cell, in the same units as the vertex coordinates; CellSizeMeters
        /// converts it to metres.
        /// </summary>
        private readonly double _cell;
        /// <summary>
        /// Cell (gx, gy) has index gy * _nx + gx; both counts are between 1 and MaxCellsPerSide for
        /// a non-empty soup and 0 for an empty one.
        /// </summary>
        private readonly int _nx, _ny;

        // La griglia: _cellStart è la somma dei prefissi, _cellItems i triangoli di ogni cella in fila.
        private readonly int[] _cellStart;
        /// <summary>
        /// A triangle index appears once for every cell its bounding box covers, so the same
        /// triangle may be found in many cells during one query.
        /// </summary>
        private readonly int[] _cellItems;
        // I triangoli che coprono troppe celle: stanno fuori griglia e si provano sempre.
        private readonly int[] _oversized;

        // Marca per interrogazione: ogni triangolo si prova una volta sola anche se sta in più celle.
        private readonly int[] _stamp;
        /// <summary>
        /// Every query increments this before reading the stamps, so marks left by earlier queries
        /// never match.
        /// </summary>
        private int _currentStamp;
        /// <summary>
        /// Set per triangle by SetRangeEnabled; all false after construction.
        /// </summary>
        private readonly bool[] _disabled;

        // Diagnostico.
        public int RaycastCount { get; private set; }
        /// <summary>
        /// Counts of the soup as built; together with the other diagnostics they feed the
        /// constructor's log line.
        /// </summary>
        public int TriangleCount { get { return _triangleCount; } }
        public int OversizedCount { get { return _oversized.Length; }
        }

        public int CellCount
        {
            get { return _nx * _ny;
            }
        }
        public double CellSizeMeters
        {
            get { return AvatarUnits.ToMeters(_cell);
            }
        }

        /// <summary>
        /// Returns a new array of exactly count bytes, with source copied into its start and the
        /// rest left at zero; a null source gives all zeros, so missing triangles read as having no
        /// flags.
        /// </summary>
        private static byte[] Grown(byte[] source, int count)
        {
            var r = new byte[count];
            if (source != null)
                Array.Copy(source, r, Math.Min(source.Length, count));
            return r;
        }

        private static double CellFor(CollisionSoup soup)
        {
            double ex = AvatarUnits.ToMeters(soup.MaxX - soup.MinX);
            double ey = AvatarUnits.ToMeters(soup.MaxY - soup.MinY);
            double area = ex * ey;
            // An extent of one square metre or less, or no triangles, falls back to 2.5 m cells.
            if (area <= 1.0 || soup.Count <= 0)
                return 2.5;
            // sqrt(area/(tris/80)): in media 80 triangoli per cella.
            double cells = soup.Count / TargetTrianglesPerCell;
            // Fewer than 80 triangles in total means less than one target cell, so the largest
            // size, 4 m, is used.
            if (cells < 1)
                return MaxCellMeters;
            // Example: 100 m by 50 m with 40000 triangles gives 500 cells and sqrt(5000 / 500) ≈
            // 3.16 m; with 4000000 triangles it would be sqrt(0.1) ≈ 0.32 m, raised to 0.8 m.
            double c = Math.Sqrt(area / cells);
            if (c < MinCellMeters)
                c = MinCellMeters;
            if (c > MaxCellMeters)
                c = MaxCellMeters;
            return c;
        }
        private const double TargetTrianglesPerCell = 80.0;
        private const double MinCellMeters = 0.8;
        private const double MaxCellMeters = 4.0;

        /// <summary>
        /// A cellSizeMeters above zero forces the cell size; zero or less lets CellFor choose it. A
        /// null or empty soup gives a collider whose queries all find nothing.
        /// </summary>
        public MeshCollider(CollisionSoup soup, double cellSizeMeters = 0)
        {
            if (soup == null || soup.IsEmpty)
            {
                _v = new float[0];
                _elementIds = new long[0];
                _linkIds = new long[0];
                _flags = new byte[0];
                _stamp = new int[0];
                _disabled = new bool[0];
                // One entry keeps the rule that _cellStart has one more entry than there are
                // cells, here 0 + 1, so _cellStart[last] is the item count.
                _cellStart = new int[1];
                _cellItems = new int[0];
                _oversized = new int[0];
                _nx = _ny = 0;
                _cell = 1.0;
                return;
            }

            _v         = soup.Vertices;
            _elementIds = soup.ElementIds;
            _linkIds   = soup.LinkIds;
            // The soup flags are used as they are only if they cover every triangle; otherwise
            // Grown builds a zero-padded array of Count entries.
            _flags = soup.Flags != null && soup.Flags.Length >= soup.Count ? soup.Flags : Grown(soup.Flags, soup.Count);
            _triangleCount = soup.Count;

            // One stamp and one disabled mark per triangle, indexed like the vertices.
            _stamp = new int[_triangleCount];
            _disabled  = new bool[_triangleCount];

            // The size in metres goes through AvatarUnits.M, so _cell ends up in the units of the
            // soup bounds it is combined with below.
            _cell = AvatarUnits.M(cellSizeMeters > 0 ? cellSizeMeters : CellFor(soup));
            // The grid starts one cell before the soup minimum, and w and h add one cell at each
            // end.
            _minX = soup.MinX - _cell;
            _minY = soup.MinY - _cell;
            double w = soup.MaxX - soup.MinX + 2 * _cell;
            double h = soup.MaxY - soup.MinY + 2 * _cell;
            // Example: a 20 m by 10 m soup with 2.5 m cells gives w = 25, h = 15, so 10 × 6 cells;
            // a soup 2000 m wide would need 802 columns and is capped at 512, after which the next
            // line widens the cell to w / 512.
            _nx = Math.Max(1, Math.Min(MaxCellsPerSide, (int)Math.Ceiling(w / _cell)));
            _ny = Math.Max(1, Math.Min(MaxCellsPerSide, (int)Math.Ceiling(h / _cell)));
            // Le celle restano quadrate ed entro il tetto di celle per lato.
            _cell = Math.Max(_cell, Math.Max(w / _nx, h / _ny));

            // Si alza la soglia finché i triangoli fuori griglia restano pochi o i riferimenti
            // in griglia diventano troppi.
            var oversized = new List<int>();
            // Each pass restarts the counts from zero, so _cellStart and the oversized list
            // reflect only the final limit.
            int maxCellsPerTri = InitialMaxCellsPerTriangle;
            while (true)
            {
                // Counts go in slot cell + 1 so that the prefix sum below turns slot cell into the
                // start of that cell's items.
                _cellStart = new int[_nx * _ny + 1];
                oversized.Clear();
                long references = 0;

                // Conteggio per cella; i triangoli troppo ampi vanno fuori griglia.
                for (int t = 0; t < _triangleCount; t++)
                {
                    CellRange(t, out int x0, out int y0, out int x1, out int y1);
                    // Example: a box over cells 3 to 6 in X and 2 to 3 in Y spans 4 × 2 = 8 cells
                    // and is gridded under the limit 32; a box over 6 × 6 = 36 cells is put out of
                    // the grid. The long product keeps very wide boxes from overflowing.
                    long span = (long)(x1 - x0 + 1) * (y1 - y0 + 1);
                    if (span > maxCellsPerTri)
                    {
                        oversized.Add(t);
                        continue;
                    }
                    // Total entries that _cellItems would need at the current limit.
                    references += span;
                    for (int gy = y0; gy <= y1; gy++)
                        for (int gx = x0; gx <= x1; gx++)
                            _cellStart[gy * _nx + gx + 1]++;
                }

                // Stops when at most 256 triangles are out of the grid, or when the grid entries
                // have reached 2097152, a quarter of MaxCellReferences.
                if (oversized.Count <= OversizedBudget || references * 4L >= MaxCellReferences)
                    break;
                long next = (long)maxCellsPerTri * 4;
                // The limit runs 32, 128, 512, up to 131072; the next value, 524288, is above 512
                // × 512 and ends the loop with the oversized list as it stands.
                if (next > (long)MaxCellsPerSide * MaxCellsPerSide)   // oltre qualunque modello reale: basta
                    break;
                maxCellsPerTri = (int)next;
            }
            _oversized = oversized.ToArray();
            // Prefix sum: counts 2, 0, 3 in slots 1 to 3 become 0, 2, 2, 5, so cell i owns
            // _cellItems from _cellStart[i] up to _cellStart[i + 1] - 1.
            for (int i = 1; i < _cellStart.Length; i++)
                _cellStart[i] += _cellStart[i - 1];
            _cellItems = new int[_cellStart[_cellStart.Length - 1]];

            // Per-cell write cursor; the fill pass must visit the same cells through the same
            // CellRange as the counting pass, or the writes would not match the counted slots.
            var fill = new int[_nx * _ny];
            // Marks the triangles chosen on the final pass, so the fill pass skips exactly the
            // ones that were not counted.
            var isOversized = new bool[_triangleCount];
            for (int i = 0; i < _oversized.Length; i++)
                isOversized[_oversized[i]] = true;
            for (int t = 0; t < _triangleCount; t++)
            {
                if (isOversized[t])
                    continue;
                CellRange(t, out int x0, out int y0, out int x1, out int y1);
                for (int gy = y0; gy <= y1; gy++)
                    for (int gx = x0; gx <= x1; gx++)
                    {
                        int cell = gy * _nx + gx;
                        _cellItems[_cellStart[cell] + fill[cell]] = t;
                        fill[cell]++;
                    }
            }

            // Average grid entries per cell, used only in the log line.
            double contributions = _nx * _ny > 0 ? (double)_cellItems.Length / (_nx * _ny) : 0;
            Log.Info("MeshCollider: " + _triangleCount.ToString("N0") + " triangoli, griglia "
                     + _nx + "x" + _ny + " da " + CellSizeMeters.ToString("0.0") + " m, "
                     + _cellItems.Length.ToString("N0") + " riferimenti (" + contributions.ToString("0") + " per cella), "
                     + _oversized.Length + " triangoli giganti fuori griglia (soglia " + maxCellsPerTri + " celle)");
        }

        /// <summary>
        /// XY bounding box of triangle t as an inclusive range of cell indices; Z is ignored, so a
        /// triangle is listed under every cell its box covers in plan. The int cast truncates
        /// toward zero and the clamp moves coordinates outside the grid into the border cells.
        /// </summary>
        private void CellRange(int t, out int x0, out int y0, out int x1, out int y1)
        {
            int b = t * 9;
            float ax = _v[b], ay = _v[b + 1], bx = _v[b + 3], by = _v[b + 4], cx = _v[b + 6], cy = _v[b + 7];
            double minx = Math.Min(ax, Math.Min(bx, cx));
            double maxx = Math.Max(ax, Math.Max(bx, cx));
            x0 = ClampX((int)((minx - _minX) / _cell));
            x1 = ClampX((int)((maxx - _minX) / _cell));
            double miny = Math.Min(ay, Math.Min(by, cy));
            double maxy = Math.Max(ay, Math.Max(by, cy));
            y0 = ClampY((int)((miny - _minY) / _cell));
            y1 = ClampY((int)((maxy - _minY) / _cell));
        }

        private int ClampX(int i) { return i < 0 ? 0 : (i >= _nx ? _nx - 1 : i); }
        private int ClampY(int i) { return i < 0 ? 0 : (i >= _ny ? _ny - 1 : i); }

        public void ResetCounters() { RaycastCount = 0; }

        public void SetRangeEnabled(int start, int count, bool enabled)
        {
            if (start < 0 || count <= 0 || _disabled.Length == 0)
                return;
            // Ranges past the end are cut at the triangle count; a start beyond it changes
            // nothing. Disabled triangles are skipped by rays, sweeps and CollectNear but still
            // returned by CollectElement.
            int end = Math.Min(_triangleCount, start + count);
            for (int i = start; i < end; i++)
                _disabled[i] = !enabled;
        }

        /// <summary>
        /// Il triangolo appartiene a una SCALA?
        /// </summary>
        public bool IsStair(int t)
        {
            // Indices out of range give false instead of an exception.
            return _flags != null && t >= 0 && t < _triangleCount && (_flags[t] & CollisionSoup.FlagStair) != 0;
        }

        /// <summary>
        /// Quota del SUOLO in X,Y e il triangolo sotto a quella quota.
        /// </summary>
        public bool GroundTriangle(double x, double y, double refZ, double upProbe, double downProbe, out double groundZ, out int triangle)
        {
            // On a miss groundZ stays refZ and triangle stays -1.
            groundZ = refZ;
            triangle = -1;
            var from = new XYZ(x, y, refZ + upProbe);
            // Casts straight down from upProbe above refZ over upProbe + downProbe with no flags
            // ignored, so stairs and see-through triangles both count as ground; disabled
            // triangles do not.
            if (!Raycast(from, DownVector, upProbe + downProbe, out double dist, out _, out _, out triangle))
                return false;
            // Example: refZ 10, upProbe 2, downProbe 5 casts from 12 over 7 units; a hit at
            // distance 3 gives ground 9, and nothing below 5 is found.
            groundZ = from.Z - dist;
            return true;
        }

        /// <summary>
        /// Sfera di raggio <paramref name="radius"/> che si sposta lungo <paramref name="direction"/>
        /// per al più <paramref name="maxDistance"/>. <c>distance</c> è il primo contatto.
        /// </summary>
        public bool SweepSphereForCamera(XYZ origin, XYZ direction, double radius, double maxDistance, out double distance)
        {
            distance = double.MaxValue;
            // A null argument, a direction shorter than 1e-12, a non-positive distance or a
            // non-positive radius returns false with distance left at double.MaxValue.
            if (_triangleCount == 0 || origin == null || direction == null)
                return false;
            double length = direction.GetLength();
            if (length < 1e-12 || maxDistance <= 0 || radius <= 0)
                return false;
            // Counted even if nothing is hit.
            RaycastCount++;

            double ox = origin.X, oy = origin.Y, oz = origin.Z;
            // Normalised so travel distances share the units of maxDistance and radius.
            double dx = direction.X / length, dy = direction.Y / length, dz = direction.Z / length;
            _currentStamp++;
            // Same wrap as in Raycast: cleared stamps hold 0, so counting restarts at 1.
            if (_currentStamp == int.MaxValue)
            {
                Array.Clear(_stamp, 0, _stamp.Length);
                _currentStamp = 1;
            }

            // Passed to each SweepTriangle as its limit, so only contacts closer than the best so
            // far are accepted.
            double best = maxDistance;
            bool hit = false;

            // Prima i triangoli fuori griglia.
            for (int i = 0; i < _oversized.Length; i++)
            {
                int t = _oversized[i];
                _stamp[t] = _currentStamp;
                // Disabled and see-through triangles are stamped but never swept, so the camera
                // sphere passes through them.
                if (_disabled[t] || (_flags[t] & CollisionSoup.FlagSeeThrough) != 0)
                    continue;
                if (SweepTriangle(t, ox, oy, oz, dx, dy, dz, radius, best, out double d))
                {
                    best = d;
                    hit = true;
                }
            }

            // Le celle coperte dalla traiettoria con i margini della sfera.
            double ex = ox + dx * maxDistance, ey = oy + dy * maxDistance;
            // The cell rectangle covers the XY bounding box of the whole path, from the origin to
            // maxDistance along the direction, widened by the radius; Floor keeps negative offsets
            // in the lower cell before clamping.
            double minX = (ox < ex ? ox : ex) - radius, maxX = (ox > ex ? ox : ex) + radius;
            double minY = (oy < ey ? oy : ey) - radius, maxY = (oy > ey ? oy : ey) + radius;
            int gx0 = ClampX((int)Math.Floor((minX - _minX) / _cell));
            int gx1 = ClampX((int)Math.Floor((maxX - _minX) / _cell));
            int gy0 = ClampY((int)Math.Floor((minY - _minY) / _cell));
            int gy1 = ClampY((int)Math.Floor((maxY - _minY) / _cell));
            for (int gy = gy0; gy <= gy1; gy++)
            {
                for (int gx = gx0; gx <= gx1; gx++)
                {
                    int ci = gy * _nx + gx;
                    int start = _cellStart[ci], end = _cellStart[ci + 1];
                    for (int i = start; i < end; i++)
                    {
                        int t = _cellItems[i];
                        // Skips triangles already seen in another cell or among the oversized ones
                        // during this sweep.
                        if (_stamp[t] == _currentStamp)
                            continue;
                        _stamp[t] = _currentStamp;
                        if (_disabled[t] || (_flags[t] & CollisionSoup.FlagSeeThrough) != 0)
                            continue;
                        if (SweepTriangle(t, ox, oy, oz, dx, dy, dz, radius, best, out double d))
                        {
                            best = d;
                            hit = true;
                        }
                    }
                }
            }

            // On a miss distance stays double.MaxValue.
            if (!hit)
                return false;
            distance = best;
            return true;
        }

        /// <summary>
        /// Primo contatto della sfera in moto con il triangolo t: faccia, poi spigoli e vertici,
        /// entro <c>limit</c>.
        /// </summary>
        private bool SweepTriangle(int t, double ox, double oy, double oz, double dx, double dy, double dz, double r, double limit, out double hit)
        {
            // Returns the travel at which the sphere first touches the triangle: the face is tried
            // first, then each edge with its end vertices through SweepCapsule, each with the best
            // value so far as limit.
            hit = 0;
            int b = t * 9;
            double ax = _v[b], ay = _v[b + 1], az = _v[b + 2];
            double bx = _v[b + 3], by = _v[b + 4], bz = _v[b + 5];
            double cx = _v[b + 6], cy = _v[b + 7], cz = _v[b + 8];

            // Sfera che tocca già il triangolo alla partenza: nessun contatto.
            ClosestOnTriangle(ox, oy, oz, ax, ay, az, bx, by, bz, cx, cy, cz, out double sx, out double sy, out double sz);
            double ddx = ox - sx, ddy = oy - sy, ddz = oz - sz;
            // A sphere that already overlaps the triangle at its start ignores that triangle
            // entirely, so it never blocks the sweep.
            if (ddx * ddx + ddy * ddy + ddz * ddz <= r * r)
                return false;

            // Normale della faccia.
            double e1x = bx - ax, e1y = by - ay, e1z = bz - az;
            double e2x = cx - ax, e2y = cy - ay, e2z = cz - az;
            double nx = e1y * e2z - e1z * e2y;
            double ny = e1z * e2x - e1x * e2z;
            double nz = e1x * e2y - e1y * e2x;
            double nLen = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            // Triangles with almost no area have no usable normal and are skipped.
            if (nLen < 1e-18)
                return false;
            nx /= nLen; ny /= nLen; nz /= nLen;

            bool found = false;
            double best = limit;

            // s0 è la distanza segnata del centro dal piano della faccia.
            double s0 = nx * (ox - ax) + ny * (oy - ay) + nz * (oz - az);
            // Change of the signed distance to the plane per unit of travel; its sign tells
            // whether the sphere moves toward the front or the back of the face.
            double vDot = nx * dx + ny * dy + nz * dz;
            double planeT = -1;
            bool planeOk = false;
            // The centre starts within r of the plane, so the plane band is entered at travel 0.
            if (s0 <= r && s0 >= -r)
            {
                // Parte gia dentro la banda.
                planeT = 0;
                planeOk = true;
            }
            else if (vDot > 1e-12 || vDot < -1e-12)
            {
                // Example: s0 = 3, r = 1, vDot = -0.5 gives (1 - 3) / -0.5 = 4; s0 = -3, vDot =
                // 0.5 gives (-1 + 3) / 0.5 = 4.
                double tHit = s0 > 0 ? (r - s0) / vDot : (-r - s0) / vDot;
                // A negative value means the sphere moves away from the plane, so the face cannot
                // be hit.
                if (tHit >= 0)
                {
                    planeT = tHit;
                    planeOk = true;
                }
            }
            if (planeOk && planeT <= best)
            {
                // Se nel punto di contatto col piano la proiezione cade dentro, il contatto
                // avviene sulla faccia stessa e basta.
                double qx = ox + dx * planeT, qy = oy + dy * planeT, qz = oz + dz * planeT;
                ClosestOnTriangle(qx, qy, qz, ax, ay, az, bx, by, bz, cx, cy, cz, out double cpx, out double cpy, out double cpz);
                double dxs = qx - cpx, dys = qy - cpy, dzs = qz - cpz;
                // The 1e-9 allowance keeps a contact exactly on the band edge from being lost to
                // rounding.
                if (dxs * dxs + dys * dys + dzs * dzs <= r * r + 1e-9)
                {
                    best = planeT;
                    found = true;
                }
            }

            // Le capsule degli spigoli, che arrotondano gli angoli.
            if (SweepCapsule(ox, oy, oz, dx, dy, dz, r, ax, ay, az, bx, by, bz, best, out double ct))
            {
                best = ct;
                found = true;
            }
            // Edges BC and CA follow with the shrinking best as limit, so only an earlier contact
            // replaces the face or AB result.
            if (SweepCapsule(ox, oy, oz, dx, dy, dz, r, bx, by, bz, cx, cy, cz, best, out ct))
            {
                best = ct;
                found = true;
            }
            if (SweepCapsule(ox, oy, oz, dx, dy, dz, r, cx, cy, cz, ax, ay, az, best, out ct))
            {
                best = ct;
                found = true;
            }

            if (!found)
                return false;
            hit = best;
            return true;
        }

        /// <summary>
        /// Sfera in moto contro la capsula di raggio r attorno al segmento a–b, estremi compresi.
        /// </summary>
        private static bool SweepCapsule(double ox, double oy, double oz, double dx, double dy, double dz, double r,
            double ax, double ay, double az, double bx, double by, double bz, double limit, out double hit)
        {
            // Tries the infinite line through a and b first, keeping the contact only if it lies
            // between the ends, then lets SweepPoint try both end vertices; the smallest travel
            // within limit wins.
            hit = 0;
            bool found = false;
            double best = limit;

            double ux = bx - ax, uy = by - ay, uz = bz - az;
            double uu = ux * ux + uy * uy + uz * uz;
            // A segment of almost no length skips the tube and is handled by the end-vertex tests
            // alone.
            if (uu >= 1e-18)
            {
                double wx = ox - ax, wy = oy - ay, wz = oz - az;
                double du = ux * dx + uy * dy + uz * dz;
                double wu = ux * wx + uy * wy + uz * wz;
                // The squared distance of the centre from the line at travel t is a·t² + 2b·t + c
                // + r², so contact solves a·t² + 2b·t + c = 0; a is the squared part of the unit
                // direction across the segment, and c is negative when the centre starts inside
                // the tube.
                double a = 1.0 - du * du / uu;
                double b = dx * wx + dy * wy + dz * wz - du * wu / uu;
                double c = wx * wx + wy * wy + wz * wz - wu * wu / uu - r * r;
                if (a > 1e-12)
                {
                    double disc = b * b - a * c;
                    if (disc >= 0)
                    {
                        // Smaller root: the moment the centre enters the tube.
                        double t = (-b - Math.Sqrt(disc)) / a;
                        // Partito gia dentro il tubo: contatto all'istante zero.
                        bool ok = true;
                        // A negative root with c ≤ 0 means the centre starts inside, so contact is
                        // at 0; with c > 0 both crossings lie behind the start and there is no
                        // contact.
                        if (t < 0 && c <= 0)
                            t = 0;
                        else if (t < 0)
                            ok = false;
                        if (ok && t <= best)
                        {
                            // Fraction along a to b of the nearest point on the line at contact;
                            // outside 0 to 1 the contact is past an end and is left to SweepPoint.
                            double s = (wu + t * du) / uu;
                            if (s >= 0 && s <= 1)
                            {
                                best = t;
                                found = true;
                            }
                        }
                    }
                }
                else if (c <= 0)
                {
                    // Moto parallelo all'asse: conta solo se parte gia dentro.
                    double s = wu / uu;
                    // Motion along the axis never changes the distance to the line, so only a
                    // start inside the tube, beside the segment, counts.
                    if (s >= 0 && s <= 1 && 0 <= best)
                    {
                        best = 0;
                        found = true;
                    }
                }
            }

            // Both ends, each a sphere of radius r, catch contacts the tube test rejected.
            if (SweepPoint(ox, oy, oz, dx, dy, dz, r, ax, ay, az, best, out double pt))
            {
                best = pt;
                found = true;
            }
            if (SweepPoint(ox, oy, oz, dx, dy, dz, r, bx, by, bz, best, out pt))
            {
                best = pt;
                found = true;
            }

            if (!found)
                return false;
            hit = best;
            return true;
        }

        /// <summary>
        /// Sfera in moto contro un vertice.
        /// </summary>
        private static bool SweepPoint(double ox, double oy, double oz, double dx, double dy, double dz, double r,
            double px, double py, double pz, double limit, out double hit)
        {
            hit = 0;
            // Solves |w + t·d|² = r² for the unit direction d. Example: w = (5, 0, 0), d = (-1, 0,
            // 0), r = 1 gives c = 24, b = -5, disc = 1, t = 5 - 1 = 4.
            double wx = ox - px, wy = oy - py, wz = oz - pz;
            double c = wx * wx + wy * wy + wz * wz - r * r;
            // Starting inside the vertex sphere is contact at 0, accepted whenever limit is not
            // negative.
            if (c <= 0)
            {
                // Centro gia dentro: contatto a zero.
                hit = 0;
                return 0 <= limit;
            }
            double b = wx * dx + wy * dy + wz * dz;
            if (b > 0)
                return false;                          // in allontanamento
            double disc = b * b - c;
            // The path passes the vertex farther away than r.
            if (disc < 0)
                return false;
            double t = -b - Math.Sqrt(disc);
            if (t < 0 || t > limit)
                return false;
            hit = t;
            return true;
        }

        /// <summary>
        /// Il punto del triangolo più vicino a p.
        /// </summary>
        internal static void ClosestOnTriangle(double px, double py, double pz,
            double ax, double ay, double az, double bx, double by, double bz, double cx, double cy, double cz,
            out double qx, out double qy, out double qz)
        {
            // Finds which part of triangle ABC is nearest to p by testing, in order, the regions
            // of vertex A, vertex B, edge AB, vertex C, edge AC and edge BC, and falls back to the
            // interior. d1 to d6 are dot products of AB and AC with p measured from A, B and C.
            double e1x = bx - ax, e1y = by - ay, e1z = bz - az;
            double e2x = cx - ax, e2y = cy - ay, e2z = cz - az;
            double w0x = px - ax, w0y = py - ay, w0z = pz - az;
            double d1 = e1x * w0x + e1y * w0y + e1z * w0z;
            double d2 = e2x * w0x + e2y * w0y + e2z * w0z;
            // Example: A(0,0,0), B(1,0,0), C(0,1,0) and p = (-1, -1, 5) give d1 = d2 = -1, so A is
            // the nearest point.
            if (d1 <= 0 && d2 <= 0) { qx = ax; qy = ay; qz = az; return; }

            double w1x = px - bx, w1y = py - by, w1z = pz - bz;
            double d3 = e1x * w1x + e1y * w1y + e1z * w1z;
            double d4 = e2x * w1x + e2y * w1y + e2z * w1z;
            if (d3 >= 0 && d4 <= d3) { qx = bx; qy = by; qz = bz; return; }

            double vc = d1 * d4 - d3 * d2;
            // p projects onto edge AB between its ends, and t is the fraction from A toward B.
            if (vc <= 0 && d1 >= 0 && d3 <= 0)
            {
                double t = d1 / (d1 - d3);
                qx = ax + e1x * t; qy = ay + e1y * t; qz = az + e1z * t;
                return;
            }

            double w2x = px - cx, w2y = py - cy, w2z = pz - cz;
            double d5 = e1x * w2x + e1y * w2y + e1z * w2z;
            double d6 = e2x * w2x + e2y * w2y + e2z * w2z;
            if (d6 >= 0 && d5 <= d6) { qx = cx; qy = cy; qz = cz; return; }

            double vb = d5 * d2 - d1 * d6;
            // Same test for edge AC, with t the fraction from A toward C.
            if (vb <= 0 && d2 >= 0 && d6 <= 0)
            {
                double t = d2 / (d2 - d6);
                qx = ax + e2x * t; qy = ay + e2y * t; qz = az + e2z * t;
                return;
            }

            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0)
            {
                // Edge BC region; t is the fraction from B toward C.
                double t = (d4 - d3) / ((d4 - d3) + (d5 - d6));
                qx = bx + (cx - bx) * t; qy = by + (cy - by) * t; qz = bz + (cz - bz) * t;
                return;
            }

            // p projects inside the face; v and w are the barycentric weights of B and C.
            double denom = 1.0 / (va + vb + vc);
            double v = vb * denom, w = vc * denom;
            qx = ax + e1x * v + e2x * w;
            qy = ay + e1y * v + e2y * w;
            qz = az + e1z * v + e2z * w;
        }

        /// <summary>
        /// Raggio per la camera: ignora i triangoli con il flag 2.
        /// </summary>
        public bool RaycastForCamera(XYZ origin, XYZ direction, double maxDistance, out double distance)
        {
            // Only this overload and SweepSphereForCamera pass through see-through triangles;
            // every other Raycast overload ignores no flags.
            return Raycast(origin, direction, maxDistance, CollisionSoup.FlagSeeThrough, out distance, out _, out _, out _);
        }

        public bool Raycast(XYZ origin, XYZ direction, double maxDistance, out double distance)
        {
            // The shorter overloads all end in the full Raycast with ignore 0.
            return Raycast(origin, direction, maxDistance, out distance, out _, out _);
        }

        /// <summary>
        /// Quota del SUOLO in X,Y o <c>false</c> se sotto non c'è niente.
        /// </summary>
        public bool GroundHeight(double x, double y, double refZ, double upProbe, double downProbe, out double groundZ)
        {
            groundZ = refZ;
            var from = new XYZ(x, y, refZ + upProbe);
            // Same downward probe as GroundTriangle, without the triangle index.
            if (!Raycast(from, DownVector, upProbe + downProbe, out double dist))
                return false;
            groundZ = from.Z - dist;
            return true;
        }

        /// <summary>
        /// Come sopra, più l'elemento colpito.
        /// </summary>
        public bool Raycast(XYZ origin, XYZ direction, double maxDistance, out double distance, out long elementId, out long linkId)
        {
            return Raycast(origin, direction, maxDistance, out distance, out elementId, out linkId, out _);
        }

        public bool Raycast(XYZ origin, XYZ direction, double maxDistance, out double distance, out long elementId, out long linkId, out int triangle)
        {
            return Raycast(origin, direction, maxDistance, 0, out distance, out elementId, out linkId, out triangle);
        }

        /// <summary>
        /// Raggio attraverso la griglia, cella per cella. <c>ignore</c> esclude i triangoli
        /// che hanno uno di quei flag.
        /// </summary>
        public bool Raycast(XYZ origin, XYZ direction, double maxDistance, byte ignore, out double distance,
            out long elementId, out long linkId, out int triangle)
        {
            // On a miss distance stays double.MaxValue, ids stay 0 and triangle stays -1.
            distance = double.MaxValue;
            elementId = 0;
            linkId = 0;
            triangle = -1;
            if (_triangleCount == 0 || origin == null || direction == null)
                return false;

            double length = direction.GetLength();
            // A null argument, a direction shorter than 1e-12 or a non-positive maxDistance
            // returns false without counting the ray.
            if (length < 1e-12 || maxDistance <= 0)
                return false;
            RaycastCount++;

            double ox = origin.X, oy = origin.Y, oz = origin.Z;
            // After normalising, the distances from IntersectTriangle are true distances along the
            // ray and compare directly with maxDistance.
            double dx = direction.X / length, dy = direction.Y / length, dz = direction.Z / length;

            _currentStamp++;
            // Cleared stamps hold 0, so counting restarts at 1 to stay distinct from them.
            if (_currentStamp == int.MaxValue)        // riavvolgimento ed azzeramento
            {
                Array.Clear(_stamp, 0, _stamp.Length);
                _currentStamp = 1;
            }

            double best = maxDistance;
            int bestTri = -1;

            // Prima i triangoli fuori griglia.
            for (int i = 0; i < _oversized.Length; i++)
            {
                int t = _oversized[i];
                _stamp[t] = _currentStamp;
                if (_disabled[t])
                    continue;
                if (ignore != 0 && (_flags[t] & ignore) != 0)
                    continue;
                // Hits closer than 1e-7 are dropped, so a ray starting on a surface does not stop
                // on it at distance zero.
                if (IntersectTriangle(t, ox, oy, oz, dx, dy, dz, out double hit) && hit < best && hit > 1e-7)
                {
                    best = hit;
                    bestTri = t;
                }
            }

            // Cella di partenza.
            int cx = ClampX((int)((ox - _minX) / _cell));
            // Start and end cells are clamped, so an origin or end point outside the grid starts
            // or stops the walk in a border cell.
            int cy = ClampY((int)((oy - _minY) / _cell));

            // Cella d'arrivo.
            double tex = ox + dx * maxDistance, tey = oy + dy * maxDistance;
            int gx1 = ClampX((int)((tex - _minX) / _cell));
            int gy1 = ClampY((int)((tey - _minY) / _cell));

            int stepX = dx > 0 ? 1 : (dx < 0 ? -1 : 0);
            int stepY = dy > 0 ? 1 : (dy < 0 ? -1 : 0);
            // Travel along the ray to the first cell border in the step direction. Example: with
            // 2.5 cells, an origin 1.0 past _minX in cell 0 and dx = 0.5, the next border at 2.5
            // is reached after (2.5 - 1.0) / 0.5 = 3.
            double tMaxX = stepX == 0 ? double.MaxValue : (((stepX > 0 ? cx + 1 : cx) * _cell) + _minX - ox) / dx;
            double tMaxY = stepY == 0 ? double.MaxValue : (((stepY > 0 ? cy + 1 : cy) * _cell) + _minY - oy) / dy;
            // Travel needed to cross one whole cell in that axis.
            double tDeltaX = stepX == 0 ? double.MaxValue : _cell / Math.Abs(dx);
            double tDeltaY = stepY == 0 ? double.MaxValue : _cell / Math.Abs(dy);

            // A straight walk crosses at most _nx + _ny cells, so the guard stops it even if the
            // end cell is never matched.
            int guard = _nx + _ny + 4;
            while (guard-- > 0)
            {
                // The current cell is tested before stepping, so the start cell is always tested.
                TestCell(cx, cy, ox, oy, oz, dx, dy, dz, ref best, ref bestTri, ignore);

                // A vertical ray has stepX = stepY = 0 and the same start and end cell, so ground
                // probes test one cell plus the oversized triangles.
                if (cx == gx1 && cy == gy1)
                    break;

                // Avanza nella cella che interseca prima il raggio.
                if (tMaxX < tMaxY)
                {
                    // A hit inside a cell lies within that cell's span of the ray, so cells
                    // starting beyond best cannot give a closer hit.
                    if (tMaxX > best)          // oltre il colpo migliore
                        break;
                    cx += stepX;
                    if (cx < 0 || cx >= _nx)
                        break;
                    tMaxX += tDeltaX;
                }
                else
                {
                    if (tMaxY > best)          // oltre il colpo migliore
                        break;
                    cy += stepY;
                    if (cy < 0 || cy >= _ny)
                        break;
                    tMaxY += tDeltaY;
                }
            }

            // No triangle was closer than maxDistance.
            if (bestTri < 0)
                return false;
            distance = best;
            elementId = _elementIds[bestTri];
            linkId = _linkIds[bestTri];
            triangle = bestTri;
            return true;
        }

        /// <summary>
        /// I vertici del triangolo t.
        /// </summary>
        public bool GetTriangle(int t, out XYZ a, out XYZ b, out XYZ c)
        {
            // Out-of-range indices leave all three null and return false.
            a = b = c = null;
            if (t < 0 || t >= _triangleCount)
                return false;
            int i = t * 9;
            a = new XYZ(_v[i], _v[i + 1], _v[i + 2]);
            b = new XYZ(_v[i + 3], _v[i + 4], _v[i + 5]);
            c = new XYZ(_v[i + 6], _v[i + 7], _v[i + 8]);
            return true;
        }

        public long ElementOf(int t)
        {
            // Indices out of range give 0, as does LinkOf.
            return t >= 0 && t < _triangleCount ? _elementIds[t] : 0;
        }

        public long LinkOf(int t)
        {
            return t >= 0 && t < _triangleCount ? _linkIds[t] : 0;
        }

        /// <summary>
        /// I triangoli delle celle toccate dal quadrato attorno alla sfera, più quelli fuori griglia.
        /// </summary>
        public void CollectNear(XYZ centre, double radius, List<int> into)
        {
            // Returns candidates, not contacts: no distance or Z test is made, so triangles far
            // above or below the centre are included. Disabled triangles are left out, each index
            // appears once, and the list is cleared first.
            if (into == null)
                return;
            into.Clear();
            if (_triangleCount == 0 || centre == null || _nx == 0)
                return;

            int x0 = ClampX((int)((centre.X - radius - _minX) / _cell));
            int x1 = ClampX((int)((centre.X + radius - _minX) / _cell));
            int y0 = ClampY((int)((centre.Y - radius - _minY) / _cell));
            int y1 = ClampY((int)((centre.Y + radius - _minY) / _cell));
            // Stamps prevent duplicates when a triangle is listed in several of the visited cells.
            _currentStamp++;
            if (_currentStamp == int.MaxValue)
            {
                Array.Clear(_stamp, 0, _stamp.Length);
                _currentStamp = 1;
            }
            for (int gy = y0; gy <= y1; gy++)
            {
                for (int gx = x0; gx <= x1; gx++)
                {
                    int cell = gy * _nx + gx;
                    for (int i = _cellStart[cell]; i < _cellStart[cell + 1]; i++)
                    {
                        int t = _cellItems[i];
                        if (_stamp[t] != _currentStamp)
                        {
                    _stamp[t] = _currentStamp;
                            if (!_disabled[t]) into.Add(t);
                        }
                    }
                }
            }
            // Oversized triangles are added whatever the centre and radius.
            for (int i = 0; i < _oversized.Length; i++)
            {
                int t = _oversized[i];
                if (_stamp[t] != _currentStamp)
                {
                    _stamp[t] = _currentStamp;
                    if (!_disabled[t]) into.Add(t);
                }
            }
        }

        /// <summary>
        /// Tutti i triangoli di un elemento, al più <c>cap</c>.
        /// </summary>
        public void CollectElement(long elementId, long linkId, List<int> into, int cap = 20000)
        {
            if (into == null)
                return;
            into.Clear();
            // Scans every triangle in index order, disabled ones included, and stops as soon as
            // cap indices are collected.
            for (int t = 0; t < _triangleCount && into.Count < cap; t++)
            {
                if (_elementIds[t] == elementId && _linkIds[t] == linkId)
                    into.Add(t);
            }
        }

        /// <summary>
        /// Tests one cell's triangles against the ray, skipping those already stamped, disabled or
        /// carrying a flag in ignore, and lowers best and bestTri in place.
        /// </summary>
        private void TestCell(int cx, int cy, double ox, double oy, double oz, double dx, double dy, double dz, ref double best, ref int bestTri, byte ignore)
        {
            // Cells outside the grid are ignored, so the walk may reach the grid edge safely.
            if (cx < 0 || cy < 0 || cx >= _nx || cy >= _ny)
                return;
            int cell = cy * _nx + cx;
            int start = _cellStart[cell], end = _cellStart[cell + 1];
            for (int i = start; i < end; i++)
            {
                int t = _cellItems[i];
                if (_stamp[t] == _currentStamp)
                    continue;
                _stamp[t] = _currentStamp;
                if (_disabled[t])
                    continue;
                if (ignore != 0 && (_flags[t] & ignore) != 0)
                    continue;
                if (IntersectTriangle(t, ox, oy, oz, dx, dy, dz, out double hit) && hit < best && hit > 1e-7)
                {
                    best = hit;
                    bestTri = t;
                }
            }
        }

        /// <summary>
        /// Möller–Trumbore.
        /// </summary>
        private bool IntersectTriangle(int t, double ox, double oy, double oz, double dx, double dy, double dz, out double hit)
        {
            // Returns the distance along the unit direction; u and v are the barycentric
            // coordinates of the hit relative to edges AB and AC.
            hit = 0;
            int b = t * 9;
            double ax = _v[b], ay = _v[b + 1], az = _v[b + 2];
            double e1x = _v[b + 3] - ax, e1y = _v[b + 4] - ay, e1z = _v[b + 5] - az;
            double e2x = _v[b + 6] - ax, e2y = _v[b + 7] - ay, e2z = _v[b + 8] - az;

            // Prodotto vettoriale della direzione col lato 2.
            double px = dy * e2z - dz * e2y;
            double py = dz * e2x - dx * e2z;
            double pz = dx * e2y - dy * e2x;

            double det = e1x * px + e1y * py + e1z * pz;
            // The sign of det is not checked, so triangles are hit from either side.
            if (det > -1e-12 && det < 1e-12)
                return false;                   // raggio parallelo al piano del triangolo
            double inv = 1.0 / det;

            double tx = ox - ax, ty = oy - ay, tz = oz - az;
            double u = (tx * px + ty * py + tz * pz) * inv;
            // The small allowances keep a ray that grazes an edge or vertex from slipping between
            // neighbouring triangles through rounding.
            if (u < -1e-9 || u > 1.000000001)
                return false;

            double qx = ty * e1z - tz * e1y;
            double qy = tz * e1x - tx * e1z;
            double qz = tx * e1y - ty * e1x;
            double v = (dx * qx + dy * qy + dz * qz) * inv;
            if (v < -1e-9 || u + v > 1.000000001)
                return false;

            double h = (e2x * qx + e2y * qy + e2z * qz) * inv;
            // Hits at or behind the origin are rejected.
            if (h <= 0)
                return false;
            hit = h;
            return true;
        }

        /// <summary>
        /// Shared downward direction for GroundHeight and GroundTriangle.
        /// </summary>
        private static readonly XYZ DownVector = new XYZ(0, 0, -1);
    }
}
