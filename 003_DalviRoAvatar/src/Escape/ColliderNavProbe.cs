using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Scene;

namespace DalviRo.Avatar.Escape
{
    /// <summary>Navigate AROUND the physical walls, derived from the mesh collider.</summary>
    internal sealed class ColliderNavProbe : INavProbe
    {
        private readonly MeshCollider _collider;
        private readonly double _radius;

        /// <summary>
        /// Without a door controller the door index stays empty, so Toll always returns 0.
        /// </summary>
        public ColliderNavProbe(MeshCollider collider) : this(collider, null) { }

        // Everything that blocked the body in Fits calls, with multiplicity: how many probes
        // each element (and the linked model that owns it) struck. Read by the probe coverage
        // notice, so a miss points at real elements instead of at a guess.
        private readonly Dictionary<long, int> _blame = new Dictionary<long, int>();
        /// <summary>
        /// Link id of the first Fits hit for each element. Later hits only raise the count in
        /// _blame.
        /// </summary>
        private readonly Dictionary<long, long> _blameLink = new Dictionary<long, long>();

        public ColliderNavProbe(MeshCollider collider, DoorController doors)
        {
            if (collider == null) throw new ArgumentNullException(nameof(collider));
            _collider = collider;
            IndexDoors(doors);
            // The body radius is read once here, and every Fits, Wide and Center call uses this
            // captured value.
            _radius = AvatarController.Radius;
        }

        // Resolved in LENGTH feet - these agree with the mesh facets length conversion built.
        private static readonly double[] StepHeights = { AvatarUnits.M(0.45), AvatarUnits.M(1.35) };   // knee, head

        // A RAILING is an open horizontal guard (~0.8-1.1 m up, gaps visible through it), NOT a
        // wall. Counting it at full modelled radius at knee height is exactly why the corridors
        // behind the stair cores measured one-way. Rail-height partitions are inflated to 0.72 r
        // - still a body margin, just no longer covering the whole guard band - so a structural
        // wall that reaches that height is still caught by the full-radius head partition above.
        private static readonly double RailLow = AvatarUnits.M(0.8);
        private static readonly double RailHigh = AvatarUnits.M(1.1);

        // Resolved in LENGTH feet - length conversion factor per unit (mm/inch/ft).
        private static readonly double[] Heights = { AvatarUnits.M(0.45), AvatarUnits.M(0.9), AvatarUnits.M(1.35) };   // knee, chest, head

        private static readonly XYZ Down = new XYZ(0, 0, -1);

        /// <summary>
        /// Eight horizontal unit directions as (x, y) pairs: the four axes, then the four
        /// diagonals. The loops step by pairs, so the length must stay even.
        /// </summary>
        private static readonly double[] Around = {
            1, 0, -1, 0, 0, 1, 0, -1,
            0.70710678, 0.70710678, 0.70710678, -0.70710678, -0.70710678, 0.70710678, -0.70710678, -0.70710678
        };

        private static readonly XYZ Up = new XYZ(0, 0, 1);
        private static readonly double HeadLow = AvatarUnits.M(1.35), HeadHigh = AvatarUnits.M(1.85);   // vertical body span to head top - length

        // Only a deliberate centring: a body shifted at all CANCELS the clearance measured above it,
        // so the dead zone must stay below that and the step must stay small.
        private static readonly double MinShift = AvatarUnits.M(0.03);
        private static readonly double MaxShift = AvatarUnits.M(0.4);

        // 0.45 m includes the stair-core shaft-strip height, where a stair is most often seen end
        // on: looking up one run crosses the next flight, whose "sides" are exactly what the offset
        // must not chase.
        private static readonly double[] CenterHeights = { AvatarUnits.M(0.2), AvatarUnits.M(0.45), AvatarUnits.M(0.9), AvatarUnits.M(1.35) };
        // Straight plus +-20 deg. Fewer rays and the mouth of a corridor aligned between lines is
        // read wide open, which no amount of distance error can fix.
        private static readonly double[] CenterFan = { 0, 20.0 * Math.PI / 180.0, -20.0 * Math.PI / 180.0 };

        // Doors - a point that stands in a door leaf's zone pays a toll. The zone is per door,
        // not per point: it spans the door's width, a band either side of its plane and most of
        // a body height. In LENGTH feet - the length conversion factor of the active display unit (mm/inch/ft).
        private static readonly double DoorTollFeet = AvatarUnits.M(4.0);
        private static readonly double DoorPlane = AvatarUnits.M(0.35);
        private static readonly double DoorLow = AvatarUnits.M(0.2);
        private static readonly double DoorHigh = AvatarUnits.M(1.8);
        private static readonly double DoorCell = AvatarUnits.M(2.0);

        // Door index: a grid of cells, each listing the doors whose span reaches it, plus each
        // door's centre, facing and half width.
        private Dictionary<long, List<int>> _doorCells;
        private double[] _doorX, _doorY, _doorZ, _doorFx, _doorFy, _doorHalf;

        public static NavOptions Options()
        {
            return new NavOptions
            {
                Cell = AvatarUnits.M(0.30),
                StepUpStair = AvatarController.StepUpStair,
                StepUpNormal = AvatarController.StepUpNormal,
                StepUpPlatform = AvatarController.StepUpPlatform,
                StepDown = AvatarController.MaxStepDown,
                GoalTolerance = AvatarUnits.M(0.8),
                GoalVertical = AvatarUnits.M(1.2),
                MaxNodes = 250_000,
                MaxSeconds = 32.0,
                StairCost = 1.35,
            };
        }

        /// <summary>
        /// Casts one ray straight down from up above refZ, for a length of up + down, so it finds
        /// floors between refZ + up and refZ - down. On a miss it returns false with groundZ left
        /// at refZ and stair false.
        /// </summary>
        public bool Ground(double x, double y, double refZ, double up, double down,
            out double groundZ, out bool stair)
        {
            groundZ = refZ;
            stair = false;
            var from = new XYZ(x, y, refZ + up);
            if (!_collider.Raycast(from, Down, up + down, 2,
                    out double t, out _, out _, out int face))
                return false;
            groundZ = from.Z - t;
            stair = _collider.IsStair(face);
            return true;
        }

        /// <summary>
        /// Gathers every element within reach at knee, chest and head height in the eight
        /// directions. Each ray sees only the first element it strikes, and ids of zero or below
        /// are dropped. An element already in the map keeps the link recorded first. A null map
        /// does nothing.
        /// </summary>
        public void Around3(double x, double y, double z, double reach,
            Dictionary<long, long> into)
        {
            if (into == null) return;
            for (int h = 0; h < Heights.Length; h++)
            {
                var o = new XYZ(x, y, z + Heights[h]);
                for (int a = 0; a < Around.Length / 2; a++)
                {
                    var dir = new XYZ(Around[a * 2], Around[a * 2 + 1], 0);
                    if (_collider.Raycast(o, dir, reach, out _, out long element, out long link))
                        if (element > 0L && !into.ContainsKey(element))
                            into[element] = link;
                }
            }
        }

        /// <summary>
        /// A point fits when none of the 24 horizontal rays (three heights by eight directions)
        /// meets a facet within the radial distance, and nothing lies in the half metre above head
        /// height.
        /// </summary>
        public bool Fits(double x, double y, double z)
        {
            for (int h = 0; h < Heights.Length; h++)
            {
                var o = new XYZ(x, y, z + Heights[h]);
                // Only the 0.9 m chest partition falls strictly between RailLow and RailHigh, so
                // it alone probes at 0.72 r. Knee and head keep the full radius.
                double radial = Heights[h] > RailLow && Heights[h] < RailHigh
                    ? _radius * 0.72 : _radius;
                for (int a = 0; a < Around.Length / 2; a++)
                {
                    var dir = new XYZ(Around[a * 2], Around[a * 2 + 1], 0);
                    if (_collider.Raycast(o, dir, radial, out _, out long element, out long link))
                    {
                        // First hit only: the body ray stops there. Blaming later partitions
                        // would count, say, six sightlines all meeting the same wall.
                        Blame(element, link);
                        return false;
                    }
                }
            }

            // Headroom is one vertical ray from 1.35 m to 1.85 m above z, so any ceiling lower
            // than 1.85 m above the floor blocks the point.
            if (_collider.Raycast(new XYZ(x, y, z + HeadLow), Up, HeadHigh - HeadLow,
                    out _, out long e, out long l))
            {
                Blame(e, l);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Non-positive ids are not counted. The link is stored on the first strike only, so an
        /// element keeps the owner seen first.
        /// </summary>
        private void Blame(long element, long link)
        {
            if (element <= 0L) return;
            _blame.TryGetValue(element, out var n);
            _blame[element] = n + 1;
            if (n == 0) _blameLink[element] = link;
        }

        // Most-blamed element ids, each paired with the id of the linked model that owns it.
        // A caller with the document maps those to names; this class stays out of element names.
        public List<long[]> TopBlockerList(int count)
        {
            var result = new List<long[]>();
            if (_blame.Count == 0) return result;
            var ids = new List<long>(_blame.Keys);
            // Sorted by strike count, highest first, so the threshold test below can stop at the
            // first row under it.
            ids.Sort((a, b) => _blame[b].CompareTo(_blame[a]));
            for (int i = 0; i < ids.Count && result.Count < count; i++)
            {
                // A single stray ray is noise. Four is where it has been a real element.
                if (_blame[ids[i]] < 4) break;
                _blameLink.TryGetValue(ids[i], out long link);
                // Each row is { element id, link id, strike count }. A count of zero or less
                // returns no rows.
                result.Add(new[] { ids[i], link, _blame[ids[i]] });
            }
            return result;
        }

        /// <summary>
        /// Same rows as text, e.g. "id 120 (link 7) x9, id 88 x4". A zero link id is left out, and
        /// with no qualifying rows the result is an empty string.
        /// </summary>
        public string TopBlockers(int count)
        {
            if (_blame.Count == 0) return "";
            var rows = TopBlockerList(count);
            if (rows.Count == 0) return "";
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < rows.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append("id ").Append(rows[i][0]);
                if (rows[i][1] != 0L) sb.Append(" (link ").Append(rows[i][1]).Append(")");
                sb.Append(" x").Append(rows[i][2]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Straight sight line from one foot point to the other at knee and head height, following
        /// any change in z. A move with no horizontal distance counts as clear, even when z0 and z1
        /// differ.
        /// </summary>
        public bool Clear(double x0, double y0, double z0, double x1, double y1, double z1)
        {
            double dx = x1 - x0, dy = y1 - y0;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-9) return true;
            for (int h = 0; h < StepHeights.Length; h++)
            {
                var a = new XYZ(x0, y0, z0 + StepHeights[h]);
                var b = new XYZ(x1, y1, z1 + StepHeights[h]);
                var d = b - a;
                double dl = d.GetLength();
                if (dl < 1e-9) continue;
                if (_collider.Raycast(a, d / dl, dl, out _))
                    return false;
            }
            return true;
        }

        // Body half-plane wide, both ends included: a midpoint test lets a partner drift onto
        // the opposite wall during the long detour around a stair and walk through it. The
        // three rays cover the whole flat footprint deliberately: a wall in every offset
        // position trips the test - at the cost that a passage narrower than a shoulder
        // refuses the carry.
        public bool Wide(double x0, double y0, double z0, double x1, double y1, double z1,
            double inflate)
        {
            double dx = x1 - x0, dy = y1 - y0;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-9) return true;
            // Perpendicular to the carry line, in the floor plane.
            double px = -dy / len, py = dx / len;
            // inflate < 1 admits passages where the body only just fits sideways.
            double halfWidth = _radius * (inflate > 0 ? inflate : 1.0);
            // o = -1, 0, +1 gives the left edge, centre line and right edge of the body, six rays
            // in all.
            for (int o = -1; o <= 1; o++)
            {
                double ox = px * halfWidth * o, oy = py * halfWidth * o;
                for (int h = 0; h < StepHeights.Length; h++)
                {
                    var a = new XYZ(x0 + ox, y0 + oy, z0 + StepHeights[h]);
                    var b = new XYZ(x1 + ox, y1 + oy, z1 + StepHeights[h]);
                    var d = b - a;
                    double dl = d.GetLength();
                    if (dl < 1e-9) continue;
                    if (_collider.Raycast(a, d / dl, dl, out _)) return false;
                }
            }
            return true;
        }

        // Centres the body between the walls on either side of the heading: measures the free
        // distance left and right and shifts half the difference, at most MaxShift.
        public bool Center(double x, double y, double z, double tx, double ty, double reach,
            out double cx, out double cy)
        {
            // tx, ty is taken as a unit heading. px, py is only a unit vector when it is.
            cx = x; cy = y;
            double px = -ty, py = tx;            // sideways unit vector
            double a = reach, b = reach;         // free distance on either side
            for (int h = 0; h < CenterHeights.Length; h++)
            {
                var o = new XYZ(x, y, z + CenterHeights[h]);
                for (int j = 0; j < CenterFan.Length; j++)
                {
                    double ca = Math.Cos(CenterFan[j]), sa = Math.Sin(CenterFan[j]);
                    // The sideways direction turned by the fan angle, probed to both sides.
                    double wx = px * ca - py * sa, wy = py * ca + px * sa;
                    // Each side keeps its nearest hit over every height and fan angle. A side with
                    // no hit stays at reach.
                    if (_collider.Raycast(o, new XYZ(wx, wy, 0), reach, out double h1) && h1 < a) a = h1;
                    if (_collider.Raycast(o, new XYZ(-wx, -wy, 0), reach, out double h2) && h2 < b) b = h2;
                }
            }
            // A positive shift moves toward +p, the side with more room. Example in metres: 1.2
            // free on the +p side and 0.2 on the other gives 0.5, clamped to MaxShift 0.4. 0.24
            // against 0.20 gives 0.02, which is under MinShift, so false is returned and cx, cy
            // stay at x, y.
            double shift = (a - b) * 0.5;
            if (Math.Abs(shift) < MinShift) return false;
            if (shift > MaxShift) shift = MaxShift; else if (shift < -MaxShift) shift = -MaxShift;
            cx = x + px * shift;
            cy = y + py * shift;
            return true;
        }

        private void IndexDoors(DoorController doors)
        {
            // With no doors the index stays null, and Toll returns 0 for every point.
            if (doors == null || doors.DoorCount == 0) return;
            var all = doors.All;
            if (all == null || all.Count == 0) return;
            int n = all.Count;
            _doorX = new double[n]; _doorY = new double[n]; _doorZ = new double[n];
            _doorFx = new double[n]; _doorFy = new double[n]; _doorHalf = new double[n];
            _doorCells = new Dictionary<long, List<int>>(n * 4);
            for (int i = 0; i < n; i++)
            {
                var d = all[i];
                _doorX[i] = d.CenterX; _doorY[i] = d.CenterY; _doorZ[i] = d.CenterZ;
                _doorFx[i] = d.FacingX; _doorFy[i] = d.FacingY;
                _doorHalf[i] = d.Width * 0.5;
                // Index by the door's span, not its centre: a door wider than the cell is
                // otherwise reachable only from the cells holding its middle.
                double reach = _doorHalf[i] + DoorPlane;
                int x0 = CellOf(d.CenterX - reach), x1 = CellOf(d.CenterX + reach);
                int y0 = CellOf(d.CenterY - reach), y1 = CellOf(d.CenterY + reach);
                for (int cx = x0; cx <= x1; cx++)
                    for (int cy = y0; cy <= y1; cy++)
                    {
                        long k = CellKey(cx, cy);
                        if (!_doorCells.TryGetValue(k, out var list))
                        {
                            list = new List<int>(2);
                            _doorCells[k] = list;
                        }
                        list.Add(i);
                    }
            }
        }

        /// <summary>
        /// Floor rather than truncation gives negative coordinates their own cells: a point just
        /// below zero falls in cell -1, not cell 0.
        /// </summary>
        private static int CellOf(double v) { return (int)Math.Floor(v / DoorCell); }

        private static long CellKey(int cx, int cy)
        {
            // Each axis is offset by 2^20 and kept to 21 bits, with x in the low bits and y above
            // it. Cell indices from -2^20 to 2^20 - 1 therefore give distinct keys; cx = -1, cy =
            // 0 becomes 0xFFFFF | (0x100000 << 21).
            return ((long)(cx + 0x100000) & 0x1FFFFF) | (((long)(cy + 0x100000) & 0x1FFFFF) << 21);
        }

        /// <summary>
        /// Only doors listed in the point's own cell are tested. Facing is treated as a unit
        /// vector: fwd is the signed distance through the door plane and side is the offset along
        /// the leaf. The door centre must sit DoorLow to DoorHigh above z.
        /// </summary>
        public double Toll(double x, double y, double z)
        {
            if (_doorCells == null) return 0;
            if (!_doorCells.TryGetValue(CellKey(CellOf(x), CellOf(y)), out var idx)) return 0;
            for (int k = 0; k < idx.Count; k++)
            {
                int i = idx[k];
                double dz = _doorZ[i] - z;
                if (dz < DoorLow || dz > DoorHigh) continue;
                double rx = x - _doorX[i], ry = y - _doorY[i];
                double fwd = rx * _doorFx[i] + ry * _doorFy[i];
                if (fwd < -DoorPlane || fwd > DoorPlane) continue;
                double side = ry * _doorFx[i] - rx * _doorFy[i];
                if (side < -_doorHalf[i] || side > _doorHalf[i]) continue;
                // One flat toll, however many door zones overlap the point.
                return DoorTollFeet;
            }
            return 0;
        }
    }
}
