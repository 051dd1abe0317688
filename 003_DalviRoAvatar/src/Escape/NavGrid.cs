using System;
using System.Collections.Generic;

namespace DalviRo.Avatar.Escape
{
    /// <summary>A* over a walking grid.
    ///
    /// The raw grid path is afterwards centred away from walls, straightened
    /// where the straight line is wide enough, and centred once more; points
    /// that stay too narrow are slid sideways where that helps and are
    /// reported where it does not.</summary>
    internal static class NavGrid
    {
        private const double ZKey = 1.0;

        /// <summary>How many passes Recenter makes over the path.</summary>
        private const int CenterPasses = 3;

        /// <summary>How many rings of points around an end are tried when the
        /// end itself is not on a floor.</summary>
        private const int SettleRings = 3;

        /// <summary>
        /// Always returns a result. Problem is set whenever no full route was found, and Points
        /// then holds the route to the closest approach if any node was expanded.
        /// </summary>
        public static NavResult Find(INavProbe probe, NavOptions o, NavPoint from, NavPoint to)
        {
            var result = new NavResult();
            if (probe == null || o == null)
            {
                result.Problem = "no probe";
                return result;
            }
            // A zero cell would divide by zero in Key and put every neighbour on the current node.
            if (o.Cell <= 0) { result.Problem = "bad cell size"; return result; }

            long startedTicks = DateTime.UtcNow.Ticks;

            // Both ends need snapping onto a floor. The goal is moved to where
            // it settled, so the search and the finished path agree on it.
            double startX = from.X, startY = from.Y;
            if (!Settle(probe, o, from.Z, ref startX, ref startY,
                        out double startZ, out bool startStair))
            {
                result.Problem = "start not on a floor";
                return result;
            }
            double goalX = to.X, goalY = to.Y;
            if (!Settle(probe, o, to.Z, ref goalX, ref goalY,
                        out double goalZ, out bool goalStair))
            {
                result.Problem = "goal not on a floor";
                return result;
            }
            // The goal height becomes the settled floor height, so the vertical goal test compares
            // floors.
            to.X = goalX; to.Y = goalY; to.Z = goalZ;

            var nodes = new List<Node>(4096);
            var index = new Dictionary<long, int>(4096);
            var open = new Heap(4096);

            nodes.Add(new Node
            {
                X = startX, Y = startY, Z = startZ, Parent = -1, G = 0.0, Stair = startStair,
                From = -1, Tolled = probe.Toll(startX, startY, startZ) > 0.0
            });
            index[Key(startX, startY, startZ, o.Cell)] = 0;
            // A weight above 1 makes the search greedier and can return a longer route than the
            // shortest.
            open.Push(0, Heuristic(startX, startY, startZ, to, o) * o.HeuristicWeight);

            var done = new HashSet<long>();
            // Cells already found too tight. They are not tested again unless
            // blocked walking is allowed or the memo is switched off.
            var rejected = new HashSet<long>();

            // Which of the four straight headings were open from the current
            // node; a diagonal is only tried when both straights beside it are.
            var sideways = new bool[4];

            // The best node reached so far by estimated distance left, and that
            // distance, so that when the search runs out a route to the closest
            // approach can still be returned.
            int best = -1;
            double bestLeft = double.MaxValue;

            // The extent of what the search expanded, kept so that a failure can
            // say how wide an area was searched along each axis.
            double spanXLo = 0, spanXHi = 0, spanYLo = 0, spanYHi = 0, spanZLo = 0, spanZHi = 0;

            while (open.Count > 0)
            {
                // NodesExpanded counts only cells actually closed, not stale entries skipped off
                // the heap.
                if (result.NodesExpanded >= o.MaxNodes)
                {
                    result.HitLimit = true;
                    break;
                }
                // Clock test on a mask, so the time is not read on every
                // expansion.
                if ((result.NodesExpanded & 127) == 0 && Elapsed(startedTicks) > o.MaxSeconds)
                {
                    result.HitLimit = true;
                    break;
                }

                int id = open.Pop();
                Node cur = nodes[id];
                long curKey = Key(cur.X, cur.Y, cur.Z, o.Cell);

                // Reopened lazily: the second time a closed cell comes off the
                // heap its cost is worse and it is skipped.
                if (!done.Add(curKey))
                    continue;

                result.NodesExpanded++;
                if (result.NodesExpanded == 1)
                {
                    spanXLo = spanXHi = cur.X; spanYLo = spanYHi = cur.Y; spanZLo = spanZHi = cur.Z;
                }
                else
                {
                    if (cur.X < spanXLo) spanXLo = cur.X; else if (cur.X > spanXHi) spanXHi = cur.X;
                    if (cur.Y < spanYLo) spanYLo = cur.Y; else if (cur.Y > spanYHi) spanYHi = cur.Y;
                    if (cur.Z < spanZLo) spanZLo = cur.Z; else if (cur.Z > spanZHi) spanZHi = cur.Z;
                }
                double dx = to.X - cur.X, dy = to.Y - cur.Y, dz = to.Z - cur.Z;
                // Reaching the goal also needs a clear line from this node, not just nearness.
                double hDist = Math.Sqrt(dx * dx + dy * dy);
                if (hDist <= o.GoalTolerance
                    && Math.Abs(dz) <= o.GoalVertical
                    && probe.Clear(cur.X, cur.Y, cur.Z, to.X, to.Y, to.Z))
                {
                    best = id;
                    bestLeft = 0.0;
                    break;
                }

                // Height counts double here, so of two points equally near across, the one on the
                // wrong floor ranks worse: 3 across and 1 up gives 5. This only picks the fallback
                // end; the search order uses Heuristic.
                double left = hDist + Math.Abs(dz) * 2.0;
                if (left < bestLeft)
                {
                    bestLeft = left;
                    best = id;
                }

                sideways[0] = sideways[1] = sideways[2] = sideways[3] = false;

                // The straights come first in Offsets, so all four sideways flags are settled
                // before any diagonal is looked at; reordering Offsets would break the corner
                // test.
                for (int i = 0; i < 8; i++)
                {
                    double cellX = Offsets[i * 2];
                    double cellY = Offsets[i * 2 + 1];

                    // A diagonal needs both straights beside it open, so it never
                    // cuts a corner. With blocked walking allowed the whole set
                    // is expanded.
                    if (i >= 4 && !o.AllowBlocked)
                    {
                        // Straight 0 is +x, 1 is -x, 2 is +y and 3 is -y, matching the first four
                        // pairs of Offsets.
                        int a = cellX > 0 ? 0 : 1;
                        int b = cellY > 0 ? 2 : 3;
                        if (!sideways[a] || !sideways[b])
                            continue;
                    }

                    double nx = cur.X + cellX * o.Cell, ny = cur.Y + cellY * o.Cell;

                    if (!probe.Ground(nx, ny, cur.Z, o.StepUpStair, o.StepDown,
                                      out double nz, out bool stair))
                    {
                        result.NoGround++;
                        continue;
                    }

                    double rise = nz - cur.Z;
                    // The limit follows whether the current node is on a stair, not the cell
                    // stepped onto. Ground is asked with the looser stair limit, and the tighter
                    // one is applied here.
                    double allowed = cur.Stair ? o.StepUpStair : o.StepUpNormal;
                    if (rise > allowed || rise < -o.StepDown)
                    {
                        result.TooSteep++;
                        continue;
                    }

                    long k = Key(nx, ny, nz, o.Cell);
                    if (done.Contains(k))
                    {
                        // A closed straight neighbour counts as open for the diagonal test without
                        // being probed again.
                        if (i < 4)
                            sideways[i] = true;
                        continue;
                    }

                    // A cell skipped by the memo leaves its sideways flag unset, so the diagonals
                    // beside it stay closed too.
                    if (!rejected.Contains(k) || o.AllowBlocked || o.SkipTightMemo)
                    {
                        bool known = index.TryGetValue(k, out int foundIndex);
                        bool reject = false;
                        if (known)
                        {
                            // A known cell may have been slid; step toward where its node stands.
                            Node kn = nodes[foundIndex];
                            nx = kn.X; ny = kn.Y; nz = kn.Z; stair = kn.Stair; rise = nz - cur.Z;
                            if (rise > allowed || rise < -o.StepDown) { result.TooSteep++; continue; }
                        }
                        // Fit is tested only for a cell met for the first time; a known cell
                        // already passed it or was slid.
                        if (!known && !probe.Fits(nx, ny, nz))
                        {
                            // A cell the avatar does not fit in is slid a quarter
                            // or half cell sideways, looking for a spot close by
                            // that it does fit in and can still step onto.
                            bool slid = false;
                            double tol = o.Cell * 0.5;
                            // No slide is tried with blocked walking allowed; a tight cell then
                            // goes on as a blocked node.
                            for (int e = 0; !o.AllowBlocked && e < Slides.Length / 2 && !slid; e++)
                            {
                                double sx = nx + Slides[e * 2] * o.Cell;
                                double sy = ny + Slides[e * 2 + 1] * o.Cell;
                                if (!probe.Ground(sx, sy, nz, tol, tol, out double sz, out bool sStair)
                                    || Math.Abs(sz - nz) > tol)
                                    continue;
                                double sRise = sz - cur.Z;
                                if (sRise > allowed || sRise < -o.StepDown || !probe.Fits(sx, sy, sz))
                                    continue;
                                // The slid node keeps k, the key of the cell it stands in for, not
                                // a key taken from its new position.
                                nx = sx; ny = sy; nz = sz; stair = sStair; rise = sRise;
                                slid = true;
                            }
                            if (slid)
                                result.Slid++;
                            else
                                reject = true;
                        }
                        if (reject)
                        {
                            result.TooTight++;
                            rejected.Add(k);
                        }

                        bool childBlocked = reject;
                        if (!childBlocked)
                        {
                            childBlocked = !probe.Clear(cur.X, cur.Y, cur.Z, nx, ny, nz);
                            if (childBlocked)
                                result.Obstructed++;
                        }

                        if (!childBlocked || o.AllowBlocked)
                        {
                            if (i < 4)
                                sideways[i] = true;

                            double dist = Math.Sqrt(cellX * cellX + cellY * cellY) * o.Cell;
                            double climb = Math.Abs(rise);
                            // A straight step costs one cell and a diagonal about 1.414 cells,
                            // plus the height change, all scaled by StairCost when either end is
                            // on a stair. With cell 0.5, a diagonal rising 0.5 at StairCost 2
                            // costs (0.707 + 0.5) × 2 ≈ 2.41.
                            double cost = (dist + climb) * (stair || cur.Stair ? o.StairCost : 1.0);

                            // A turn costs something on its own, so that of two
                            // otherwise equal routes the straighter one wins.
                            if (cur.From >= 0 && cur.From != i)
                                cost += o.TurnCost * o.Cell;

                            double toll = probe.Toll(nx, ny, nz);
                            bool tolled = toll > 0.0;
                            // The toll is paid only when stepping from an untolled node into a
                            // tolled one, so a run of tolled cells pays it once: three in a row
                            // with toll 20 add 20, not 60.
                            if (tolled && !cur.Tolled)
                                cost += toll;

                            // Blocked steps are scaled and then charged a fixed penalty, so any
                            // open detour cheaper than that is preferred.
                            if (childBlocked)
                                cost = cost * o.BlockedCost + o.BlockedPenalty;

                            double tentative = cur.G + cost;

                            if (!known)
                            {
                                nodes.Add(new Node
                                {
                                    X = nx, Y = ny, Z = nz, Parent = id, G = tentative, Stair = stair,
                                    Blocked = childBlocked, From = i, Tolled = tolled
                                });
                                int newIndex = nodes.Count - 1;
                                index[k] = newIndex;
                                open.Push(newIndex, tentative
                                    + Heuristic(nx, ny, nz, to, o) * o.HeuristicWeight);
                            }
                            else if (tentative < nodes[foundIndex].G)
                            {
                                // Node is a struct, so the list hands back a copy that is changed
                                // and written back. The heap then holds two entries for this id;
                                // the cheaper pops first and closes the cell, and the stale one is
                                // skipped.
                                Node n = nodes[foundIndex];
                                n.G = tentative; n.Parent = id; n.Stair = stair;
                                n.Blocked = childBlocked; n.From = i; n.Tolled = tolled;
                                nodes[foundIndex] = n;
                                open.Push(foundIndex, tentative
                                    + Heuristic(nx, ny, nz, to, o) * o.HeuristicWeight);
                            }
                        }
                    }
                }
            }

            result.Seconds = Elapsed(startedTicks);
            result.SpanX = spanXHi - spanXLo;
            result.SpanY = spanYHi - spanYLo;
            result.SpanZ = spanZHi - spanZLo;

            // The start is always expanded unless a limit stops the search first, so best stays -1
            // only then.
            if (best < 0)
            {
                result.Problem = result.HitLimit ? "search limit reached" : "no route";
                return result;
            }

            // Walk the parent links back to the start.
            var raw = new List<NavPoint>(256);
            var stairs = new List<bool>(256);
            // The guard caps the walk at a million links should the parent links ever form a
            // cycle.
            for (int at = best, guard = 0; at >= 0 && guard++ < 1000000; at = nodes[at].Parent)
            {
                Node n = nodes[at];
                raw.Add(new NavPoint(n.X, n.Y, n.Z, n.Blocked));
                stairs.Add(n.Stair);
            }
            raw.Reverse();
            stairs.Reverse();

            // Every raw node on a stair is counted, the start included.
            for (int i = 0; i < stairs.Count; i++)
                if (stairs[i]) result.StairSteps++;

            // The search is on a grid, so its last node is only within the
            // tolerance of the goal; the goal itself is added as the end.
            if (bestLeft <= 0.0)
            {
                // Only when the goal was reached; a route to the closest approach ends at that
                // node.
                raw.Add(new NavPoint(to.X, to.Y, to.Z));
                // Keeps stairs the same length as raw, since Recenter and Smooth index both in
                // step.
                stairs.Add(false);
            }

            // Centre before straightening, so the straight runs are measured
            // where the avatar will actually walk rather than hugging a corner,
            // and centre once more afterwards.
            Recenter(probe, o, raw, stairs);

            var path = Smooth(probe, o, raw, stairs);
            // Smooth returns no stair flags, so this pass holds every next point to the normal
            // step limit.
            Recenter(probe, o, path, null);

            // What the centred path still squeezes through is slid sideways
            // where that makes it wide enough, and reported where it does not.
            result.Narrow = Widen(probe, o, path, out result.Widened, result.NarrowAt);

            result.Points = path;
            // Found is false for a route that only reaches the closest approach; that path is
            // still returned, with Problem set.
            result.Found = bestLeft <= 0.0;
            result.LengthFeet = Length(result.Points);
            for (int i = 1; i < result.Points.Count; i++)
            {
                // A point's Blocked flag marks the step into it, so the length counted runs from
                // the point before.
                if (result.Points[i].Blocked)
                {
                    result.BlockedSteps++;
                    double ddx = result.Points[i].X - result.Points[i - 1].X;
                    double ddy = result.Points[i].Y - result.Points[i - 1].Y;
                    double ddz = result.Points[i].Z - result.Points[i - 1].Z;
                    result.BlockedFeet += Math.Sqrt(ddx * ddx + ddy * ddy + ddz * ddz);
                }
            }
            if (!result.Found)
                result.Problem = result.HitLimit ? "search limit reached" : "B cannot be reached on foot";
            return result;
        }

        /// <summary>Whether the step from one height to another can be taken:
        /// up by at most StepUpStair on a stair and StepUpNormal elsewhere,
        /// down by at most StepDown.</summary>
        private static bool Climbable(NavOptions o, double fromZ, double toZ, bool stair)
        {
            double climb = toZ - fromZ;
            double allowed = stair ? o.StepUpStair : o.StepUpNormal;
            return climb <= allowed && climb >= -o.StepDown;
        }

        /// <summary>
        /// stairs, when given, is kept in step with the path.
        /// </summary>
        private static void Recenter(INavProbe probe, NavOptions o, List<NavPoint> path, List<bool> stairs)
        {
            // Only interior points; the endpoints stay where they were asked to be.
            if (path.Count < 3)
                return;

            // A point is moved at most five cells, and the floor found there may differ by at most
            // half a cell.
            double move = o.Cell * 5.0;
            double tol = o.Cell * 0.5;

            for (int pass = 0; pass < CenterPasses; pass++)
            {
                for (int i = 1; i < path.Count - 1; i++)
                {
                    // A blocked step is left where it is.
                    NavPoint cur = path[i];
                    if (cur.Blocked || path[i + 1].Blocked)
                        continue;

                    // Push perpendicular to the local heading. Where the path
                    // doubles back, the heading from the previous point is used.
                    double hx = path[i + 1].X - path[i - 1].X;
                    double hy = path[i + 1].Y - path[i - 1].Y;
                    double hLen = Math.Sqrt(hx * hx + hy * hy);
                    // Points earlier in the same pass have already moved, so each point is centred
                    // against its moved predecessor.
                    double px = cur.X - path[i - 1].X;
                    double py = cur.Y - path[i - 1].Y;
                    double pLen = Math.Sqrt(px * px + py * py);
                    // With previous (0,0), current (1,0) and next (0.2,0), the span is 0.2, under
                    // half of 1, so the heading is taken from previous to current.
                    if (pLen > 1e-9 && hLen < pLen * 0.5) { hx = px; hy = py; hLen = pLen; }
                    if (hLen < 1e-9)
                        continue;
                    hx /= hLen; hy /= hLen;

                    if (!probe.Center(cur.X, cur.Y, cur.Z, hx, hy, move,
                                      out double mx, out double my))
                        continue;

                    if (!probe.Ground(mx, my, cur.Z, tol, tol, out double mz, out bool mStair))
                        continue;

                    if (Math.Abs(mz - cur.Z) > tol)
                        continue;

                    // The moved point must still be reachable from the point
                    // before it and still reach the point after it.
                    if (!Climbable(o, path[i - 1].Z, mz, mStair)) continue;
                    // Without stair flags the next step is held to the normal step limit.
                    if (!Climbable(o, mz, path[i + 1].Z, stairs != null && stairs[i + 1])) continue;

                    if (!probe.Fits(mx, my, mz)) continue;
                    if (!probe.Wide(path[i - 1].X, path[i - 1].Y, path[i - 1].Z, mx, my, mz, o.SmoothMargin)) continue;
                    if (!probe.Wide(mx, my, mz, path[i + 1].X, path[i + 1].Y, path[i + 1].Z, o.SmoothMargin)) continue;

                    path[i] = new NavPoint(mx, my, mz, cur.Blocked);
                    if (stairs != null)
                        stairs[i] = mStair;
                }
            }
        }

        /// <summary>
        /// Returns how many interior points stayed too narrow; moved counts those slid. The
        /// endpoints are never touched.
        /// </summary>
        private static int Widen(INavProbe probe, NavOptions o, List<NavPoint> path,
                                 out int moved, List<NavPoint> narrowAt)
        {
            moved = 0;
            int narrow = 0;
            if (path.Count < 3)
                return 0;
            double tol = o.Cell * 0.5;
            for (int i = 1; i < path.Count - 1; i++)
            {
                NavPoint cur = path[i];
                if (cur.Blocked || path[i + 1].Blocked || NavGrid.PairWide(probe, o, path, i, cur.X, cur.Y, cur.Z))
                    continue;
                bool done = false;
                // Quarter-cell slides are tried before half-cell ones, and the first that works is
                // kept.
                for (int e = 0; !done && e < Slides.Length / 2; e++)
                {
                    double mx = cur.X + Slides[e * 2] * o.Cell;
                    double my = cur.Y + Slides[e * 2 + 1] * o.Cell;
                    if (!probe.Ground(mx, my, cur.Z, tol, tol, out double mz, out bool mStair)) continue;
                    if (Math.Abs(mz - cur.Z) > tol) continue;
                    if (!Climbable(o, path[i - 1].Z, mz, mStair)) continue;
                    // Both steps are judged with the moved point's stair flag.
                    if (!Climbable(o, mz, path[i + 1].Z, mStair)) continue;
                    if (!probe.Fits(mx, my, mz)) continue;
                    if (!NavGrid.PairWide(probe, o, path, i, mx, my, mz)) continue;
                    path[i] = new NavPoint(mx, my, mz, cur.Blocked);
                    done = true;
                    moved++;
                }
                if (!done)
                {
                    narrow++;
                    // Only the first four narrow points are recorded, at their unmoved positions;
                    // the return value counts them all.
                    if (narrowAt.Count < 4)
                        narrowAt.Add(cur);
                }
            }
            return narrow;
        }

        /// <summary>Whether both steps touching a point are wide enough: from
        /// the point before it, and on to the point after it.</summary>
        private static bool PairWide(INavProbe probe, NavOptions o, List<NavPoint> path,
                                     int i, double x, double y, double z)
            => probe.Wide(path[i - 1].X, path[i - 1].Y, path[i - 1].Z, x, y, z, o.WideFloor)
               && probe.Wide(x, y, z, path[i + 1].X, path[i + 1].Y, path[i + 1].Z, o.WideFloor);

        /// <summary>
        /// stairs must be as long as raw. The first point is kept and, from each kept point, the
        /// farthest later one a straight run can reach.
        /// </summary>
        private static List<NavPoint> Smooth(INavProbe probe, NavOptions o, List<NavPoint> raw, List<bool> stairs)
        {
            var result = new List<NavPoint>(raw.Count);
            if (raw.Count == 0)
                return result;

            // Points further apart in height than this are on different floors
            // and are never joined by a straight run.
            double sameFloor = o.StepUpNormal * 0.5;

            int anchor = 0;
            result.Add(raw[0]);

            while (anchor < raw.Count - 1)
            {
                int farthest = anchor + 1;

                // The run grows greedily and stops at the first point that fails, even if a later
                // one would pass.
                for (int j = anchor + 2; j < raw.Count; j++)
                {
                    if (Math.Abs(raw[j].Z - raw[anchor].Z) > sameFloor)
                        break;

                    // Stairs and blocked steps are kept as they are.
                    bool crossing = false;
                    // The range includes the anchor, so no shortcut leaves a stair or blocked
                    // point; the next point is always kept, so the walk still advances.
                    for (int k = anchor; k <= j; k++)
                    {
                        if (stairs[k] || raw[k].Blocked) { crossing = true; break; }
                    }
                    if (crossing || !probe.Wide(raw[anchor].X, raw[anchor].Y, raw[anchor].Z,
                                                raw[j].X, raw[j].Y, raw[j].Z, o.SmoothMargin))
                        break;

                    farthest = j;
                }

                result.Add(raw[farthest]);
                anchor = farthest;
            }

            return result;
        }

        private static double Length(List<NavPoint> points)
        {
            double total = 0;
            for (int i = 1; i < points.Count; i++)
            {
                double dx = points[i].X - points[i - 1].X;
                double dy = points[i].Y - points[i - 1].Y;
                double dz = points[i].Z - points[i - 1].Z;
                total += Math.Sqrt(dx * dx + dy * dy + dz * dz);
            }
            return total;
        }

        private static double Heuristic(double x, double y, double z, NavPoint to, NavOptions o)
        {
            double dx = to.X - x, dy = to.Y - y, dz = to.Z - z;
            return Math.Sqrt(dx * dx + dy * dy) + Math.Abs(dz) * o.VerticalBias;
        }

        private static bool Settle(INavProbe probe, NavOptions o, double z, ref double x, ref double y,
                                    out double groundZ, out bool stair)
        {
            double up = o.StepUpStair;
            // Ends are looked for at least 10 units below, so a point given well above its floor
            // still lands on it.
            double down = Math.Max(o.StepDown, 10.0);

            if (probe.Ground(x, y, z, up, down, out groundZ, out stair))
                return true;

            for (int ring = 1; ring <= SettleRings; ring++)
            {
                // Rings lie 2, 4 and 6 cells out; with cell 0.5 that is 1, 2 and 3 units. The
                // first hit in ring order, then heading order, wins.
                double d = o.Cell * ring * 2.0;
                for (int i = 0; i < 8; i++)
                {
                    double tx = x + Offsets[i * 2] * d;
                    double ty = y + Offsets[i * 2 + 1] * d;
                    if (probe.Ground(tx, ty, z, up, down, out groundZ, out stair))
                    {
                        x = tx;
                        y = ty;
                        return true;
                    }
                }
            }

            // The outs must be set even on failure; the caller does not use them then.
            groundZ = z;
            stair = false;
            return false;
        }

        /// <summary>Pack a floor position into a hash key: x and y rounded to
        /// the nearest cell, z floored to whole ZKey steps, 21 bits each.</summary>
        private static long Key(double x, double y, double z, double cell)
        {
            long kx = (long)Math.Floor(x / cell + 0.5);
            long ky = (long)Math.Floor(y / cell + 0.5);
            // Heights are floored, not rounded, so 0.2 and 0.9 share a key while 0.9 and 1.1 do
            // not.
            long kz = (long)Math.Floor(z / ZKey);
            // Each axis is offset by 2^20 and masked to 21 bits, so cell indices from -1048576 to
            // 1048575 map one to one; anything beyond wraps and shares a key with a cell on the
            // other side. With cell 0.5, x = 3.2 gives 3.2 / 0.5 + 0.5 = 6.9, floored to 6.
            return ((kx + 1048576L) & 2097151L)
                 | (((ky + 1048576L) & 2097151L) << 21)
                 | (((kz + 1048576L) & 2097151L) << 42);
        }

        private static double Elapsed(long startedTicks)
        {
            // A tick is 100 ns, so 25,000,000 ticks are 2.5 s.
            return (DateTime.UtcNow.Ticks - startedTicks) / 1e7;
        }

        /// <summary>The sideways steps, in cells, tried for a point that does
        /// not fit or is too narrow: the four straight headings at a quarter
        /// and at half a cell.</summary>
        private static readonly double[] Slides =
        {
            0.25, 0.0, -0.25, 0.0, 0.0, 0.25, 0.0, -0.25,
            0.5,  0.0, -0.5,  0.0, 0.0, 0.5,  0.0, -0.5
        };

        /// <summary>The eight headings at unit scale: the four straights, then
        /// the four diagonals.</summary>
        private static readonly double[] Offsets =
        {
            1, 0, -1, 0, 0, 1, 0, -1, 1, 1, 1, -1, -1, 1, -1, -1
        };

        /// <summary>A binary min-heap of node ids keyed by cost.</summary>
        private sealed class Heap
        {
            private int[] _id;
            private double[] _cost;
            private int _count;

            public Heap(int capacity)
            {
                if (capacity < 16)
                    capacity = 16;
                _id = new int[capacity];
                _cost = new double[capacity];
            }

            public int Count => _count;

            public void Push(int id, double cost)
            {
                if (_count == _id.Length)
                {
                    // Capacity is at least 16, so doubling never starts from zero.
                    Array.Resize(ref _id, _count * 2);
                    Array.Resize(ref _cost, _count * 2);
                }
                int at = _count++;
                _id[at] = id;
                _cost[at] = cost;
                while (at > 0)
                {
                    int parent = (at - 1) / 2;
                    // Stopping on an equal cost saves swaps; ties come out in no set order.
                    if (_cost[parent] <= _cost[at])
                        break;
                    Swap(parent, at);
                    at = parent;
                }
            }

            public int Pop()
            {
                // The heap must not be empty; Find pops only while Count is positive.
                int top = _id[0];
                _count--;
                _id[0] = _id[_count];
                _cost[0] = _cost[_count];
                int at = 0;
                while (true)
                {
                    int left = at * 2 + 1;
                    int right = left + 1;
                    int smallest = at;
                    if (left < _count && _cost[left] < _cost[smallest])
                        smallest = left;
                    if (right < _count && _cost[right] < _cost[smallest])
                        smallest = right;
                    if (smallest == at)
                        break;
                    Swap(smallest, at);
                    at = smallest;
                }
                return top;
            }

            private void Swap(int a, int b)
            {
                int id = _id[a];
                _id[a] = _id[b];
                _id[b] = id;
                double cost = _cost[a];
                _cost[a] = _cost[b];
                _cost[b] = cost;
            }
        }

        private struct Node
        {
            public double X;
            public double Y;
            public double Z;
            /// <summary>
            /// Index into the node list; -1 marks the start.
            /// </summary>
            public int Parent;
            public double G;
            public bool Stair;
            public bool Blocked;
            /// <summary>
            /// Index into Offsets of the heading that reached this node; -1 at the start, so the
            /// first step never pays for a turn.
            /// </summary>
            public int From;
            /// <summary>
            /// Whether this node is on a tolled cell, so the toll is charged only on entering a
            /// tolled stretch.
            /// </summary>
            public bool Tolled;
        }
    }
}
