/*
 * Builds the hair layer over the skull. HairShell gives the rigid shell's cross-sections per
 * style, and the card functions lay ribbon cards over it. HairLayout, or SideSweptLayout for the
 * side-swept style, returns one HairCard per strand: a root azimuth and height plus drift, drop,
 * width and lift. EmitOneCard samples each card at HairRings steps. HairPoint places each point on
 * HairSurface, which picks whichever lies further out: the skull plus a margin, or the shell
 * reshaped by the Hair shape field. Cards are bound wholly to bone 6, and the widest and longest
 * card size region 13's atlas cell.
 */
using System;
using System.Collections.Generic;
using DalviRo.Avatar.Core;

namespace DalviRo.Avatar.Rendering;

internal sealed partial class BodyBuilder
{
    // Hair is a rigid shell over the skull plus cards: ribbons swept across the scalp from a root
    // azimuth and height, drooping and drifting towards their tips.

    /// <summary>The hair shell's sections for the preset's style, scaled by head size.</summary>
    internal static Section[] HairShell(CharacterPreset p)
    {
        // In each table the top row keeps fixed radii while the others scale by head size.
        double h = p.HeadSize;
        // Close to the bald-crown shell, but with rows two to six widened by 5% and the ends at
        // 0.018 and 0.204 instead of 0.03 and 0.202.
        if (p.Hair == HairStyle.SideSwept)
        {
            return new[]
            {
                new Section(0.018, 0.055 * h, 0.066 * h, 0.013, 2),
                new Section(0.05, 0.076 * h * 1.05, 0.096 * h * 1.05, 0.006, 2),
                new Section(0.08, 0.082 * h * 1.05, 0.106 * h * 1.05, -0.007, 2),
                new Section(0.11, 0.088 * h * 1.05, 0.109 * h * 1.05, -0.008, 2),
                new Section(0.145, 0.086 * h * 1.05, 0.101 * h * 1.05, -0.008, 2),
                new Section(0.175, 0.072 * h * 1.05, 0.084 * h * 1.05, -0.003, 2),
                new Section(0.204, 0.038, 0.046, -0.006, 2),
            };
        }

        if (p.Hair == HairStyle.BaldCrown)
        {
            return new[]
            {
                new Section(0.03, 0.055 * h, 0.066 * h, 0.013, 2),
                new Section(0.055, 0.074 * h, 0.094 * h, 0.006, 2),
                new Section(0.08, 0.082 * h, 0.106 * h, -0.007, 2),
                new Section(0.11, 0.088 * h, 0.109 * h, -0.008, 2),
                new Section(0.145, 0.086 * h, 0.101 * h, -0.008, 2),
                new Section(0.175, 0.072 * h, 0.084 * h, -0.003, 2),
                new Section(0.202, 0.038, 0.046, -0.006, 2),
            };
        }

        // The bob shell has nine rows and starts below zero at -0.014, reaching lower than the
        // other shells.
        if (p.Hair == HairStyle.Bob)
        {
            return new[]
            {
                new Section(-0.014, 0.068 * h, 0.097 * h, 0.004, 2),
                new Section(0.01, 0.077 * h, 0.104 * h, 0.002, 2),
                new Section(0.04, 0.087 * h, 0.110 * h, -0.002, 2),
                new Section(0.07, 0.086 * h, 0.110 * h, -0.006, 2),
                new Section(0.1, 0.090 * h, 0.111 * h, -0.008, 2),
                new Section(0.13, 0.091 * h, 0.110 * h, -0.008, 2),
                new Section(0.16, 0.079 * h, 0.090 * h, -0.004, 2),
                new Section(0.185, 0.066 * h, 0.078 * h, -0.008, 2),
                new Section(0.205, 0.034, 0.042, -0.006, 2),
            };
        }

        // Any other style, including ponytail and swept fringe, gets this default shell.
        return new[]
        {
            new Section(0.035, 0.078 * h, 0.104 * h, 0, 2),
            new Section(0.065, 0.085 * h, 0.110 * h, -0.004, 2),
            new Section(0.095, 0.089 * h, 0.111 * h, -0.007, 2),
            new Section(0.125, 0.090 * h, 0.110 * h, -0.007, 2),
            new Section(0.155, 0.083 * h, 0.095 * h, -0.005, 2),
            new Section(0.18, 0.069 * h, 0.081 * h, -0.007, 2),
            new Section(0.204, 0.036, 0.044, -0.006, 2),
        };
    }

    private void EmitHairCards(CharacterPreset p)
    {
        // With no cards there is no hair geometry and no change to region 13's measurements.
        HairCard[] cards = HairLayout(p);
        if (cards == null || cards.Length == 0)
            return;

        // The skull levels come from the sculpt profile even when the head came from the asset.
        // HairShell is rebuilt so the cards follow the same shell the body emits.
        HeadMesh.Level[] skull = HeadSculpt.Skull(p);
        Section[] shell = HairShell(p);
        ShapeField? field = AvatarShapes.Hair(p);
        // Card points are computed in bone 6's frame and moved to world space with its rest
        // transform.
        Transform3 toWorld = _sk.RestWorld[6];
        double widest = 0;
        double longest = 0;
        for (int i = 0; i < cards.Length; i++)
        {
            EmitOneCard(cards[i], skull, shell, field, toWorld, out double w, out double l);
            if (w > widest)
                widest = w;
            if (l > longest)
                longest = l;
        }

        // Region 13's cell must fit the widest root width and the longest strand, scaled like
        // every other measurement.
        int region = 13;
        if (widest * _scale > _circ[region])
            _circ[region] = widest * _scale;
        if (longest * _scale > _run[region])
            _run[region] = longest * _scale;
    }

    /// <summary>Fringe droop, clamped so the tip never falls below a fixed height.</summary>
    private static double FringeDrop(bool swept, double f, int i, double hd)
    {
        // The drop per fringe index gets a wave from two sine terms and is then cut so the tip
        // height root - drop stays at or above 0.149 before head scaling. Example: swept, f = 0, i
        // = 0 gives drop 0.056 and root 0.182. The tip would sit at 0.126, so drop becomes 0.182 -
        // 0.149 = 0.033.
        double drop = (swept ? 0.056 + 0.016 * f : 0.034) + 0.01 * Math.Sin(i * 2.4) + 0.006 * Math.Sin(i * 5.1);
        double root = 0.182 - 0.006 * f;
        double floor = 0.149;
        if (root - drop < floor)
            drop = root - floor;
        return drop * hd;
    }

    private void EmitOneCard(HairCard card, HeadMesh.Level[] skull, Section[]? shell, ShapeField? field,
        Transform3 toWorld, out double widest, out double length)
    {
        const int region = 13;
        // Ring k's two edge vertices sit at start + 2k and start + 2k + 1, which the index loop
        // below relies on.
        int start = _inf.Count;
        // The half-width only narrows toward the tip, so the root width is the card's widest.
        widest = 2 * card.HalfWidth;
        length = 0;
        double prevX = 0, prevY = 0, prevZ = 0;
        bool hasPrev = false;
        for (int k = 0; k < HairRings; k++)
        {
            // With nine rings, s runs 0, 0.125, and so on up to 1; it also serves as the card's v
            // coordinate.
            double s = k / (HairRings - 1.0);
            HairPoint(card, skull, shell, field, s, out double x, out double y, out double z,
                out double nx, out double ny, out double nz);
            if (hasPrev)
            {
                double dx = x - prevX, dy = y - prevY, dz = z - prevZ;
                // Length is the sum of chord lengths between consecutive ring centres,
                // approximating the strand's arc.
                length += Math.Sqrt(dx * dx + dy * dy + dz * dz);
            }
            prevX = x;
            prevY = y;
            prevZ = z;
            hasPrev = true;

            HairTangent(card, skull, shell, field, s, out double tx, out double ty, out double tz);
            // Tapers to 12% of the root half-width at the tip. At s = 0.5 the factor is 1 - 0.88 ×
            // 0.5^1.7 ≈ 0.73.
            double half = card.HalfWidth * (1 - 0.88 * Math.Pow(s, 1.7));

            // Width direction: across the strand, in the scalp's tangent plane.
            double wx = ty * nz - tz * ny;
            double wy = tz * nx - tx * nz;
            double wz = tx * ny - ty * nx;
            double wl = Math.Sqrt(wx * wx + wy * wy + wz * wz);
            // Tangent and normal are both unit vectors, so wl is the sine of the angle between
            // them. Below 0.25 their cross product is too short to give a stable direction.
            if (wl < 0.25)
            {
                // The strand runs nearly along the normal; use the ring direction instead.
                double ang = card.Azimuth + card.Drift * s;
                double zc = card.ZRoot - card.ZDrop * s;
                // The fallback is a flat chord across the scalp ring at the same height, spanning
                // 0.04 rad around the current angle.
                HairSurface(skull, shell, field, ang - 0.02, zc, out double ax, out double ay);
                HairSurface(skull, shell, field, ang + 0.02, zc, out double bx, out double by);
                wx = bx - ax;
                wy = by - ay;
                wz = 0;
                wl = Math.Sqrt(wx * wx + wy * wy);
            }
            // If even that chord vanishes, the x axis is used.
            if (wl < 1e-9)
            {
                wx = 1;
                wy = 0;
                wz = 0;
                wl = 1;
            }
            wx /= wl;
            wy /= wl;
            wz /= wl;

            // Edge 0 goes to the negative width side with u = 0, and edge 1 to the positive side
            // with u = 1. Each edge normal leans outward along its own width direction by
            // HairCurl, so the flat card shades as if curved across.
            for (int edge = 0; edge < 2; edge++)
            {
                double sign = edge == 0 ? -1 : 1;
                double vx = x + wx * half * sign;
                double vy = y + wy * half * sign;
                double vz = z + wz * half * sign;
                double mx = nx + wx * HairCurl * sign;
                double my = ny + wy * HairCurl * sign;
                double mz = nz + wz * HairCurl * sign;
                double ml = Math.Sqrt(mx * mx + my * my + mz * mz);
                // If the leaned normal cancels out, the surface normal is kept.
                if (ml < 1e-9)
                {
                    mx = nx;
                    my = ny;
                    mz = nz;
                    ml = 1;
                }
                // Weight 1 on bone 6. The unused slots also name bone 6 with weight 0, so Vertex
                // records a single influence.
                Vertex(toWorld, Ms(vx), Ms(vy), Ms(vz), mx / ml, my / ml, mz / ml,
                    region, edge == 0 ? 0 : 1, s, 6, 1, 6, 0, 6, 0);
            }
        }

        // Each step joins ring k (a, b) to ring k + 1 (d, c) with two triangles, giving 16
        // triangles for nine rings.
        for (int k = 0; k + 1 < HairRings; k++)
        {
            int a = start + k * 2;
            int b = a + 1;
            int c = a + 3;
            int d = a + 2;
            _idx.Add(a);
            _idx.Add(b);
            _idx.Add(c);
            _idx.Add(a);
            _idx.Add(c);
            _idx.Add(d);
        }
    }

    /// <summary>
    /// The scalp point at azimuth <paramref name="ang"/> and height <paramref name="z"/>: the skull
    /// plus its margin, or the hair shell where that stands further out.
    /// </summary>
    private static void HairSurface(HeadMesh.Level[] skull, Section[]? shell, ShapeField? field,
        double ang, double z, out double x, out double y)
    {
        // The skull radii grow by HairSkullMargin on both axes so the cards clear the scalp.
        SkullAt(skull, z, out double rx, out double ry, out double yOff);
        double sx = (rx + HairSkullMargin) * Math.Cos(ang);
        double sy = (ry + HairSkullMargin) * Math.Sin(ang) + yOff;
        // Above or below the shell's height range only the skull applies.
        if (shell == null || z < shell[0].Z || z > shell[shell.Length - 1].Z)
        {
            x = sx;
            y = sy;
            return;
        }

        ShellAt(shell, z, out double hx, out double hy, out double hOff);
        double scale = 1;
        if (field != null)
        {
            // This is the inverse of Az: angle -π/2 gives u = 0, so the field is read at the same
            // ring fraction Chain used when it shaped the shell.
            double u = (ang + Math.PI / 2) / (2 * Math.PI);
            u -= Math.Floor(u);
            scale = field.Evaluate(u, z);
        }
        double cx = hx * scale * Math.Cos(ang);
        double cy = hy * scale * Math.Sin(ang) + hOff;
        // The choice goes by distance from the head's axis, so whichever surface lies further out
        // at this angle wins.
        if (cx * cx + cy * cy > sx * sx + sy * sy)
        {
            x = cx;
            y = cy;
            return;
        }

        x = sx;
        y = sy;
    }

    private static void HairPoint(HairCard c, HeadMesh.Level[] skull, Section[]? shell, ShapeField? field,
        double s, out double x, out double y, out double z, out double nx, out double ny, out double nz)
    {
        // Angle and height move linearly with s. The card drifts around the head by Drift radians
        // and descends by ZDrop from root to tip.
        double ang = c.Azimuth + c.Drift * s;
        double zc = c.ZRoot - c.ZDrop * s;
        HairSurface(skull, shell, field, ang, zc, out double sx, out double sy);
        HairNormal(skull, shell, field, ang, zc, out nx, out ny, out nz);
        // Lift along the surface normal grows quadratically to LiftTip, plus a cubic flare.
        // Example: LiftRoot 0.0025, LiftTip 0.013 and Flare 0.005 at s = 0.5 give 0.0025 + 0.0105
        // × 0.25 + 0.005 × 0.125 = 0.00575.
        double lift = c.LiftRoot + (c.LiftTip - c.LiftRoot) * s * s;
        lift += c.Flare * s * s * s;
        x = sx + nx * lift;
        y = sy + ny * lift;
        z = zc + nz * lift;
    }

    private static void HairNormal(HeadMesh.Level[] skull, Section[]? shell, ShapeField? field,
        double ang, double z, out double nx, out double ny, out double nz)
    {
        // Central differences around the ring (±0.012 rad) and up the height (±0.003). The upward
        // difference carries its z step of 0.006 explicitly.
        HairSurface(skull, shell, field, ang - 0.012, z, out double x0, out double y0);
        HairSurface(skull, shell, field, ang + 0.012, z, out double x1, out double y1);
        HairSurface(skull, shell, field, ang, z - 0.003, out double x2, out double y2);
        HairSurface(skull, shell, field, ang, z + 0.003, out double x3, out double y3);
        double ux = x1 - x0;
        double uy = y1 - y0;
        double uz = 0;
        double vx = x3 - x2;
        double vy = y3 - y2;
        double vz = 0.006;
        // The around-ring difference crossed with the upward one points outward for increasing
        // angle; at angle 0 the normal's x component is positive.
        nx = uy * vz - uz * vy;
        ny = uz * vx - ux * vz;
        nz = ux * vy - uy * vx;
        double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
        // Degenerate differences fall back to +Y.
        if (len < 1e-9)
        {
            nx = 0;
            ny = 1;
            nz = 0;
            return;
        }
        nx /= len;
        ny /= len;
        nz /= len;
    }

    private static void HairTangent(HairCard c, HeadMesh.Level[] skull, Section[]? shell, ShapeField? field,
        double s, out double tx, out double ty, out double tz)
    {
        // Central difference along the card with step 0.02, clamped to 0..1, so the root and tip
        // use one-sided differences.
        double s0 = s - 0.02;
        double s1 = s + 0.02;
        if (s0 < 0)
            s0 = 0;
        if (s1 > 1)
            s1 = 1;

        HairPoint(c, skull, shell, field, s0, out double x0, out double y0, out double z0, out _, out _, out _);
        HairPoint(c, skull, shell, field, s1, out double x1, out double y1, out double z1, out _, out _, out _);
        tx = x1 - x0;
        ty = y1 - y0;
        tz = z1 - z0;
        double len = Math.Sqrt(tx * tx + ty * ty + tz * tz);
        // A vanished tangent falls back to straight down.
        if (len < 1e-9)
        {
            tx = 0;
            ty = 0;
            tz = -1;
            return;
        }
        tx /= len;
        ty /= len;
        tz /= len;
    }

    private static void SkullAt(HeadMesh.Level[] l, double z, out double rx, out double ry, out double yOff)
    {
        // Piecewise-linear in z through levels taken in rising Z order. Outside the range the end
        // level is held.
        int n = l.Length;
        if (z <= l[0].Z)
        {
            rx = l[0].Rx;
            ry = l[0].Ry;
            yOff = l[0].YOff;
            return;
        }
        if (z >= l[n - 1].Z)
        {
            rx = l[n - 1].Rx;
            ry = l[n - 1].Ry;
            yOff = l[n - 1].YOff;
            return;
        }
        for (int i = 0; i + 1 < n; i++)
        {
            if (z > l[i + 1].Z)
                continue;
            double seg = l[i + 1].Z - l[i].Z;
            // Coincident levels take the lower level's values.
            double q = seg > 1e-12 ? (z - l[i].Z) / seg : 0;
            rx = l[i].Rx + (l[i + 1].Rx - l[i].Rx) * q;
            ry = l[i].Ry + (l[i + 1].Ry - l[i].Ry) * q;
            yOff = l[i].YOff + (l[i + 1].YOff - l[i].YOff) * q;
            return;
        }
        rx = l[n - 1].Rx;
        ry = l[n - 1].Ry;
        yOff = l[n - 1].YOff;
    }

    private static void ShellAt(Section[] l, double z, out double rx, out double ry, out double yOff)
    {
        // Same interpolation as SkullAt, applied to the hair shell's sections.
        int n = l.Length;
        if (z <= l[0].Z)
        {
            rx = l[0].Rx;
            ry = l[0].Ry;
            yOff = l[0].YOff;
            return;
        }
        if (z >= l[n - 1].Z)
        {
            rx = l[n - 1].Rx;
            ry = l[n - 1].Ry;
            yOff = l[n - 1].YOff;
            return;
        }
        for (int i = 0; i + 1 < n; i++)
        {
            if (z > l[i + 1].Z)
                continue;
            double seg = l[i + 1].Z - l[i].Z;
            double q = seg > 1e-12 ? (z - l[i].Z) / seg : 0;
            rx = l[i].Rx + (l[i + 1].Rx - l[i].Rx) * q;
            ry = l[i].Ry + (l[i + 1].Ry - l[i].Ry) * q;
            yOff = l[i].YOff + (l[i + 1].YOff - l[i].YOff) * q;
            return;
        }
        rx = l[n - 1].Rx;
        ry = l[n - 1].Ry;
        yOff = l[n - 1].YOff;
    }

    /// <summary>Signed ring distance from <paramref name="from"/> to <paramref name="to"/>, wrapped into [-0.5, 0.5].</summary>
    private static double ShortestU(double from, double to)
    {
        // Example: from 0.06 to 0.985 the difference is 0.925, which wraps to -0.075, so the step
        // goes back across u = 0 instead of round the long way.
        double d = to - from;
        while (d > 0.5)
            d--;
        while (d < -0.5)
            d++;
        return d;
    }

    /// <summary>
    /// Converts a ring fraction to an angle: u = 0 gives -π/2, u = 0.25 gives 0 and u = 0.5 gives
    /// π/2. This is the same mapping Point uses for the shell's rings.
    /// </summary>
    private static double Az(double u) => -Math.PI / 2 + 2 * Math.PI * u;

    private static HairCard[] SideSweptLayout(CharacterPreset p)
    {
        // Builds 36 cards: 9 fringe, 4 over-sweep, 10 side, 7 back and 6 crown.
        var cards = new List<HairCard>(40);
        double head = p.HeadSize;
        // The lowest tip height allowed for a fringe card before head scaling. Drop is cut so root
        // - drop stays at or above this value.
        double minLength = 0.055999999999999994;

        // Swept fringe.
        for (int i = 0; i < 9; i++)
        {
            double f = i / 8.0;
            double arch = Math.Sin(f * Math.PI);
            double u = 0.66 - 0.12 * f;
            double drift = -(0.12 + 0.08 * f);
            double root = 0.186 - 0.01 * f;
            // Example: i = 4 gives f = 0.5, arch = 1, root 0.181 and a drop of about 0.133,
            // putting the tip near 0.048. Drop is therefore cut to 0.181 - 0.056 = 0.125.
            double drop = 0.075 + 0.055 * arch + 0.007 * Math.Sin(i * 2.4) + 0.004 * Math.Sin(i * 5.1);
            if (root - drop < minLength)
                drop = root - minLength;
            // Drift is given as a fraction of a turn and converted to radians, and all lengths
            // scale by head size. Half-width peaks on the centre card: 0.011 at f = 0.5 and 0.009
            // at either end.
            cards.Add(new HairCard
            {
                Azimuth = Az(u),
                Drift = drift * 2 * Math.PI,
                ZRoot = root * head,
                ZDrop = drop * head,
                HalfWidth = (0.011 - 0.002 * Math.Abs(2 * f - 1)) * head,
                LiftRoot = 0.008 * head,
                LiftTip = (0.01 + 0.005 * arch) * head,
                Flare = 0.004 * head,
            });
        }

        // Over-sweep across the crown.
        for (int i = 0; i < 4; i++)
        {
            double f = i / 3.0;
            cards.Add(new HairCard
            {
                Azimuth = Az(0.62 - 0.12 * f),
                Drift = -(0.08 + 0.05 * f) * 2 * Math.PI,
                ZRoot = (0.178 - 0.006 * f) * head,
                ZDrop = (0.058 + 0.014 * Math.Sin(f * Math.PI)) * head,
                HalfWidth = 0.0105 * head,
                LiftRoot = 0.006 * head,
                LiftTip = 0.013 * head,
                Flare = 0.003 * head,
            });
        }

        // Sides.
        for (int side = 0; side < 2; side++)
        {
            for (int k = 0; k < 5; k++)
            {
                double t = k / 4.0;
                // Side 0 runs from u = 0.78 to 0.92, and side 1 mirrors it from 0.22 to 0.08 with
                // a longer drop.
                double u = side == 0 ? 0.78 + 0.14 * t : 0.22 - 0.14 * t;
                double drop = side == 0 ? 0.1 + 0.028 * t : 0.122 + 0.024 * t;
                cards.Add(new HairCard
                {
                    Azimuth = Az(u),
                    Drift = (side == 0 ? 0.022 : -0.022) * 2 * Math.PI,
                    ZRoot = (0.174 - 0.018 * t) * head,
                    ZDrop = (drop + 0.009 * Math.Sin(k * 2.4 + side * 1.1)) * head,
                    HalfWidth = 0.0105 * head,
                    LiftRoot = 0.0025 * head,
                    LiftTip = 0.013 * head,
                    Flare = 0.0035 * head,
                });
            }
        }

        // Back.
        for (int k = 0; k < 7; k++)
        {
            double t = k / 6.0;
            // Back cards span u = 0.94 to 1.06, crossing u = 1, which Az treats as a plain angle.
            // Their drift alternates sign with k.
            double u = 0.94 + 0.12 * t;
            double drift = k % 2 == 0 ? 0.01 : -0.006;
            cards.Add(new HairCard
            {
                Azimuth = Az(u),
                Drift = drift * 2 * Math.PI,
                ZRoot = (0.176 - 0.01 * Math.Abs(2 * t - 1)) * head,
                ZDrop = (0.164 + 0.012 * (1 - Math.Abs(2 * t - 1))) * head,
                HalfWidth = 0.0115 * head,
                LiftRoot = 0.0025 * head,
                LiftTip = 0.013 * head,
                Flare = 0.005 * head,
            });
        }

        // Crown cover.
        for (int k = 0; k < 6; k++)
        {
            // Crown cards spread from u = 0.06 to 0.94 at the top of the head, all drifting the
            // same way.
            double t = k / 5.0;
            cards.Add(new HairCard
            {
                Azimuth = Az(0.06 + 0.88 * t),
                Drift = -0.045 * 2 * Math.PI,
                ZRoot = 0.184 * head,
                ZDrop = 0.044 * head,
                HalfWidth = 0.0125 * head,
                LiftRoot = 0.0022 * head,
                LiftTip = 0.006 * head,
                Flare = 0,
            });
        }

        return cards.ToArray();
    }

    private static HairCard[] HairLayout(CharacterPreset p)
    {
        // Any style other than side-swept, swept fringe or bob takes the default short-cut
        // branches below.
        if (p.Hair == HairStyle.SideSwept)
            return SideSweptLayout(p);

        var cards = new List<HairCard>(32);
        double head = p.HeadSize;
        bool swept = p.Hair == HairStyle.SweptFringe;
        bool bob = p.Hair == HairStyle.Bob;

        // Fringe.
        int fringe = swept ? 7 : bob ? 5 : 0;
        // Fringe count is 7 for swept, 5 for bob and none otherwise. Card totals are 30 for swept,
        // 28 for bob and 27 for every other style.
        for (int i = 0; i < fringe; i++)
        {
            // f runs from 0 to 1 across the fringe; the guard handles a count of 1.
            double f = fringe > 1 ? (double)i / (fringe - 1) : 0;
            // Swept fringes move from u = 0.7 to 0.6. Bob fringes spread symmetrically from 0.34
            // to 0.66, with drift from -0.05 to 0.05 of a turn.
            double u = swept ? 0.7 - 0.1 * f : 0.5 + 0.16 * (f - 0.5) * 2;
            double drift = swept ? -(0.11 + 0.06 * f) : (f - 0.5) * 0.1;
            cards.Add(new HairCard
            {
                Azimuth = Az(u),
                Drift = drift * 2 * Math.PI,
                ZRoot = (0.182 - 0.006 * f) * head,
                ZDrop = FringeDrop(swept, f, i, head),
                HalfWidth = (0.0085 + 0.0022 * (1 - Math.Abs(2 * f - 1))) * head,
                LiftRoot = (bob ? 0.0035 : 0.009) * head,
                LiftTip = (swept ? 0.016 + 0.006 * f : bob ? 0.007 : 0.013) * head,
                Flare = (bob ? 0.001 : 0.004) * head,
            });
        }

        // Sides.
        for (int side = 0; side < 2; side++)
        {
            for (int k = 0; k < 5; k++)
            {
                double t = k / 4.0;
                double u = side == 0 ? 0.78 + 0.14 * t : 0.22 - 0.14 * t;
                // Bob sides hang to a nearly even drop of 0.166 to 0.172. Other styles get shorter
                // drops with a sine jitter.
                cards.Add(new HairCard
                {
                    Azimuth = Az(u),
                    Drift = (side == 0 ? 0.018 : -0.018) * 2 * Math.PI,
                    ZRoot = (0.172 - 0.02 * t) * head,
                    ZDrop = (bob ? 0.166 + 0.006 * t : 0.095 + 0.02 * t + 0.009 * Math.Sin(k * 2.4 + side * 1.1)) * head,
                    HalfWidth = 0.01 * head,
                    LiftRoot = 0.0025 * head,
                    LiftTip = 0.011 * head,
                    Flare = 0.003 * head,
                });
            }
        }

        // Temples, only for the short default cut.
        if (!swept && !bob)
        {
            for (int side = 0; side < 2; side++)
            {
                for (int k = 0; k < 2; k++)
                {
                    // Two cards per side, at u = 0.64 and 0.68 and mirrored at 0.36 and 0.32.
                    double u = side == 0 ? 0.64 + 0.04 * k : 0.36 - 0.04 * k;
                    cards.Add(new HairCard
                    {
                        Azimuth = Az(u),
                        Drift = (side == 0 ? 0.012 : -0.012) * 2 * Math.PI,
                        ZRoot = (0.15 - 0.008 * k) * head,
                        ZDrop = (0.15 + 0.02 * k) * head,
                        HalfWidth = 0.008 * head,
                        LiftRoot = 0.006 * head,
                        LiftTip = (0.014 + 0.004 * k) * head,
                        Flare = 0.005 * head,
                    });
                }
            }
        }

        // Back.
        for (int k = 0; k < 7; k++)
        {
            double t = k / 6.0;
            double u = 0.94 + 0.12 * t;
            double drift = k % 2 == 0 ? 0.01 : -0.006;
            // The default cut's back cards curl their tips toward u = 0.985. Drift is the
            // short-way difference scaled by HairCurl: u = 0.94 gives 0.045 × 0.55 ≈ 0.025 of a
            // turn.
            if (!swept && !bob)
            {
                cards.Add(new HairCard
                {
                    Azimuth = Az(u),
                    Drift = ShortestU(u, 0.985) * HairCurl * 2 * Math.PI,
                    ZRoot = (0.182 - 0.012 * Math.Abs(2 * t - 1)) * head,
                    ZDrop = (0.082 + 0.01 * (1 - Math.Abs(2 * t - 1))) * head,
                    HalfWidth = 0.0118 * head,
                    LiftRoot = 0.0025 * head,
                    LiftTip = 0.0085 * head,
                    Flare = 0,
                });
            }
            else
            {
                // Swept and bob back cards instead alternate a small drift and hang longer, bob
                // the longest.
                cards.Add(new HairCard
                {
                    Azimuth = Az(u),
                    Drift = drift * 2 * Math.PI,
                    ZRoot = (0.176 - 0.01 * Math.Abs(2 * t - 1)) * head,
                    ZDrop = ((bob ? 0.176 : 0.142) + 0.018 * (1 - Math.Abs(2 * t - 1))) * head,
                    HalfWidth = 0.0112 * head,
                    LiftRoot = 0.0025 * head,
                    LiftTip = 0.013 * head,
                    Flare = 0.005 * head,
                });
            }
        }

        // Crown cover.
        for (int k = 0; k < 6; k++)
        {
            double t = k / 5.0;
            double u = 0.06 + 0.88 * t;
            // Non-swept crown cards drift toward u = 0.985 by 0.35 of the short-way distance.
            // Swept crown cards alternate ±0.035 of a turn.
            cards.Add(new HairCard
            {
                Azimuth = Az(u),
                Drift = swept
                    ? (k % 2 == 0 ? 0.035 : -0.035) * 2 * Math.PI
                    : ShortestU(u, 0.985) * 0.35 * 2 * Math.PI,
                ZRoot = 0.184 * head,
                ZDrop = (swept ? 0.036 : 0.052) * head,
                HalfWidth = 0.0125 * head,
                LiftRoot = 0.0022 * head,
                LiftTip = (swept ? 0.0055 : 0.004) * head,
                Flare = 0,
            });
        }

        return cards.ToArray();
    }
}
