using DalviRo.Avatar.Core;

namespace DalviRo.Avatar.Rendering;

/// <summary>
/// A ground frame that follows an avatar: an origin on the world ground and a
/// heading.  Points are converted between world ground and local coordinates.
/// </summary>
internal struct GroundFrame
{
    public double X, Y;          // world position of local (0,0)
    public double Cos, Sin;      // how local +x and +y lie on the world ground

    /// <summary>
    /// Heading is in radians. At heading π/2, Cos is 0 and Sin is 1, so local (1,0) lands at world
    /// (X, Y − 1).
    /// </summary>
    public static GroundFrame FromHeading(double x, double y, double heading) => new GroundFrame
    {
        X = x, Y = y, Cos = System.Math.Cos(heading), Sin = System.Math.Sin(heading),
    };

    public void ToGround(double lx, double ly, out double gx, out double gy)
    { gx = X + lx * Cos + ly * Sin; gy = Y - lx * Sin + ly * Cos; }

    /// <summary>
    /// Exact inverse of ToGround (the transposed rotation), so a point round-trips between the two.
    /// </summary>
    public void ToLocal(double gx, double gy, out double lx, out double ly)
    { double dx = gx - X, dy = gy - Y; lx = dx * Cos - dy * Sin; ly = dx * Sin + dy * Cos; }
}

/// <summary>
/// Sole/ground contact for one leg.
/// <para/>
/// The sole points are carried through the foot's and toe's WORLD TRANSFORMS,
/// so pitching the foot changes which sole point is lowest and where it is.
/// </summary>
internal sealed class LegIk
{
    // Foot sole points.
    private static readonly double[] FootSoleZ = { -0.062, -0.020, 0.040, 0.116 };
    /// <summary>
    /// Each Z entry pairs with the Y entry at the same index, so the two arrays must stay the same
    /// length. Foot points are indices 0–3 and toe points 4–6.
    /// </summary>
    private static readonly double[] FootSoleY = { 0.058, 0.067, 0.066, 0.059 };
    // Toe sole points.
    private static readonly double[] ToeSoleZ = { 0.0, 0.042, 0.075 };
    private static readonly double[] ToeSoleY = { 0.006, 0.006, 0.006 };

    private readonly int _thigh, _shin, _foot, _toe;
    private readonly double _l1, _l2;
    private readonly double _scale;

    private bool _locked;
    private double _lockGX, _lockGY;
    private double _weight;

    // Rest geometry, captured while tracking.
    private double _contactX, _contactY, _contactZ;   // pivot point
    private double _ankleX, _ankleY, _ankleZ;
    private double _theta;                            // foot's rotation in ground

    public int Thigh => _thigh;

    /// <summary>Construct a leg IK solver bound to a rig geometry.</summary>
    public LegIk(int thigh, int shin, int foot, int toe, double l1, double l2,
                 double scale)
    {
        _thigh = thigh; _shin = shin; _foot = foot; _toe = toe;
        _l1 = l1; _l2 = l2; _scale = scale;
    }

    /// <summary>Metres → model units, scaled for this avatar.</summary>
    private double Ms(double metres) => AvatarUnits.M(metres * _scale);

    private int SoleCount => FootSoleZ.Length + ToeSoleZ.Length;

    private void SolePoint(Skeleton sk, int index, out double x, out double y, out double z)
    {
        // Index values at or past FootSoleZ.Length address the toe arrays.
        bool toe = index >= FootSoleZ.Length;
        int i = toe ? index - FootSoleZ.Length : index;
        Transform3 frame = toe ? sk.World[_toe] : sk.World[_foot];
        double sy = Ms(toe ? ToeSoleY[i] : FootSoleY[i]);
        double sz = Ms(toe ? ToeSoleZ[i] : FootSoleZ[i]);
        // Sole points have no local x, so only the bone's y and z axes (columns 1 and 2)
        // contribute.
        x = frame.A01 * sy + frame.A02 * sz + frame.Tx;
        y = frame.A11 * sy + frame.A12 * sz + frame.Ty;
        z = frame.A21 * sy + frame.A22 * sz + frame.Tz;
    }

    /// <summary>The lowest sole point in world space, and its index.</summary>
    public int Lowest(Skeleton sk, out double x, out double y, out double z)
    {
        // The strict < keeps the earliest index on a tie, so a foot point wins over a toe point at
        // equal height.
        int argmin = 0;
        x = y = 0;
        z = double.MaxValue;
        for (int i = 0; i < SoleCount; i++)
        {
            SolePoint(sk, i, out double px, out double py, out double pz);
            if (pz < z) { z = pz; y = py; x = px; argmin = i; }
        }
        return argmin;
    }

    /// <summary>Height of the lowest sole point, for ground tests.</summary>
    public void ContactPoint(Skeleton sk, out double y, out double z)
        => Lowest(sk, out _, out y, out z);

    /// <summary>
    /// Remember how the foot's whole chain sits at rest.  The solved foot
    /// angle is this angle minus the solved thigh and shin angles.
    /// </summary>
    public void Capture(Pose pose)
        => _theta = pose.Rx[_thigh] + pose.Rx[_shin] + pose.Rx[_foot];

    /// <summary>Drive the lock from this frame's pose.</summary>
    public void Track(Skeleton sk, double stance, GroundFrame g)
    {
        _weight = stance;
        // A stance at or near zero releases the lock. The next stance picks a new pivot from
        // whichever point is lowest then.
        if (stance <= 0.001) { _locked = false; _pivot = -1; return; }

        // The lock is stored in world ground coordinates, so it stays put while the avatar's frame
        // moves underneath it.
        if (!_locked)
        {
            _pivot = Lowest(sk, out double x, out double y, out _);
            g.ToGround(x, y, out _lockGX, out _lockGY);
            _locked = true;
        }

        // Contact and ankle are re-read from the animated pose every frame. AnkleTarget shifts the
        // ankle by the gap between this contact point and the fixed lock.
        SolePoint(sk, _pivot, out _contactX, out _contactY, out _contactZ);

        _ankleX = sk.World[_foot].Tx;
        _ankleY = sk.World[_foot].Ty;
        _ankleZ = sk.World[_foot].Tz;
    }

    /// <summary>
    /// −1 means no pivot. It is only read while _locked, which Track and Replant set together with
    /// a valid index.
    /// </summary>
    private int _pivot = -1;

    /// <summary>Re-lock to the sole point actually touching.</summary>
    public void Relatch(Skeleton sk, GroundFrame g)
    {
        if (!_locked) return;
        int wanted = Lowest(sk, out double x, out double y, out double depth);
        if (wanted == _pivot) return;
        // Reacquire only if the point being pulled up has genuinely cleared
        // the ground — otherwise the pivot flips every frame and the foot
        // stutters.
        SolePoint(sk, _pivot, out _, out _, out double pivotZ);
        // The old pivot must sit at least 4 mm (scaled) above the new lowest point before the lock
        // moves.
        if (pivotZ - depth < Ms(0.004)) return;
        _pivot = wanted;
        g.ToGround(x, y, out _lockGX, out _lockGY);
    }

    /// <summary>Re-latch to the LOWEST sole point now.</summary>
    public void Replant(Skeleton sk, GroundFrame g)
    {
        _pivot = Lowest(sk, out double x, out double y, out _);
        g.ToGround(x, y, out _lockGX, out _lockGY);
        _locked = true;
    }

    public bool Locked => _locked;
    public double Weight => _weight;

    /// <summary>The planted point in this frame's local coordinates.</summary>
    public void LocalLock(GroundFrame g, out double x, out double y)
    {
        // Callers get the local origin when nothing is planted.
        if (!_locked) { x = y = 0; return; }
        g.ToLocal(_lockGX, _lockGY, out x, out y);
    }

    /// <summary>How far the plant point has slipped.  Zero is a clean lock.</summary>
    public double AnkleDrift(Skeleton sk, GroundFrame g)
    {
        if (!_locked) return 0;
        AnkleTarget(g, out double x, out double y, out _);
        // Measured against the rest pose, not the animated one.
        Transform3 rest = sk.RestWorld[_foot];
        double dx = x - rest.Tx, dy = y - rest.Ty;
        return System.Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// How far past the thigh-shin-foot chain the locked ankle has fallen, as
    /// the distance the body must yield by, weighted by the stance share.
    /// </summary>
    public double Overreach(Skeleton sk, GroundFrame g)
    {
        if (!_locked || _weight <= 0.001) return 0;
        AnkleTarget(g, out double tx, out double ty, out double tz);
        Transform3 hip = sk.World[_thigh];
        double dx = tx - hip.Tx, dy = ty - hip.Ty, dz = tz - hip.Tz;
        double dist = System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
        double reach = (_l1 + _l2) * ReachMargin;
        double over = dist - reach;
        return over > 0 ? over * _weight : 0;
    }

    /// <summary>The target would otherwise sit a rounding hair past what the
    /// chain can close the gap to, which flips which way it leans.</summary>
    private const double ReachMargin = 0.995;

    private void AnkleTarget(GroundFrame g, out double x, out double y, out double z)
    {
        g.ToLocal(_lockGX, _lockGY, out double tx, out double ty);
        // Horizontal target: the animated ankle moved by the same amount that puts the contact
        // point onto the lock.
        x = _ankleX + (tx - _contactX);
        y = _ankleY + (ty - _contactY);
        // The contact point is pinned to local ground height 0.
        z = _ankleZ + (0 - _contactZ);
    }

    /// <summary>Pull the chain onto the locked ankle target by the stance share.</summary>
    public void Apply(Skeleton sk, Pose pose, GroundFrame g)
    {
        if (!_locked || _weight <= 0.001) return;
        AnkleTarget(g, out double tx, out double ty, out double tz);
        SolveTo(sk, pose, tx, ty, tz, _weight);
    }

    /// <summary>
    /// Lift begins only in the last quarter of the swing (swing &gt; 0.75).
    /// </summary>
    const double ClearFull = 0.75;

    /// <summary>A swinging foot's clearance above the ground.</summary>
    private double Clearance => Ms(0.015);   // 15 mm

    public void Clear(Skeleton sk, Pose pose, double swing)
    {
        // Lift ramps in across the swing
        double w = (swing - ClearFull) / (1.0 - ClearFull);
        if (w <= 0) return; if (w > 1) w = 1;
        w = w * w * (3 - 2 * w);

        Lowest(sk, out _, out _, out double zoff);
        double want = Clearance * w;
        if (zoff >= want) return;

        Transform3 foot = sk.World[_foot];
        // Raises the ankle by exactly the shortfall, blended in by w.
        SolveTo(sk, pose, foot.Tx, foot.Ty, foot.Tz + (want - zoff), w);
    }

    /// <summary>
    /// Solve the chain thigh-shin-foot onto an arbitrary target and split the
    /// answer back into rotations a clip can carry.
    /// </summary>
    private void SolveTo(Skeleton sk, Pose pose, double tx, double ty, double tz, double weight)
    {
        // World[1] is taken as the body frame. The whole solve runs in its axes.
        Transform3 root = sk.World[1].InverseRigid();   // the body frame

        double a1 = root.A00 * sk.World[_thigh].Tx + root.A01 * sk.World[_thigh].Ty
                  + root.A02 * sk.World[_thigh].Tz + root.Tx;
        double a2 = root.A10 * sk.World[_thigh].Tx + root.A11 * sk.World[_thigh].Ty
                  + root.A12 * sk.World[_thigh].Tz + root.Ty;
        double a3 = root.A20 * sk.World[_thigh].Tx + root.A21 * sk.World[_thigh].Ty
                  + root.A22 * sk.World[_thigh].Tz + root.Tz;

        double dx = root.A00 * tx + root.A01 * ty + root.A02 * tz + root.Tx - a1;
        double dy = root.A10 * tx + root.A11 * ty + root.A12 * tz + root.Ty - a2;
        double dz = root.A20 * tx + root.A21 * ty + root.A22 * tz + root.Tz - a3;

        double horiz = System.Math.Sqrt(dx * dx + dz * dz);
        // A target straight above or below the hip leaves yaw undefined, so the pose is left
        // unchanged.
        if (horiz < 1e-9) return;

        double ry = System.Math.Atan2(-dx, -dz);

        double dist = System.Math.Sqrt(dy * dy + horiz * horiz);
        // Clamped into the ring the two segments can reach. The tiny margin keeps the triangle
        // from collapsing.
        double minR = System.Math.Abs(_l1 - _l2) + 1e-6;
        double maxR = (_l1 + _l2) * ReachMargin;
        if (dist < minR) dist = minR;
        if (dist > maxR) dist = maxR;

        // Law of cosines for the knee. Example: l1 = l2 = 1 and dist = √2 give cos 0, an interior
        // angle of π/2, and shin −π/2. A straight leg gives 0.
        double cos = (_l1 * _l1 + _l2 * _l2 - dist * dist) / (2 * _l1 * _l2);
        if (cos < -1) cos = -1; else if (cos > 1) cos = 1;
        double shin = System.Math.Acos(cos) - System.Math.PI;

        // Thigh pitch is the angle to the target minus the angle the bent chain makes with the
        // thigh.
        double tRx = System.Math.Atan2(dy, horiz)
                   - System.Math.Atan2(_l2 * System.Math.Sin(shin), _l1 + _l2 * System.Math.Cos(shin));

        // Weight 1 replaces the clip rotation. Smaller weights blend toward it.
        pose.Rx[_thigh] += (tRx - pose.Rx[_thigh]) * weight;
        pose.Ry[_thigh] += (ry - pose.Ry[_thigh]) * weight;
        pose.Rx[_shin]  += (shin - pose.Rx[_shin]) * weight;

        // Keeps thigh + shin + foot equal to the captured _theta, so the foot's pitch on the
        // ground is preserved. Capture must have run first.
        double fRx = _theta - tRx - shin;
        pose.Rx[_foot]  += (fRx - pose.Rx[_foot]) * weight;
    }
}
