/*
 * Builds six movement clips as fixed keyframe tables. Each public method creates an AnimationClip,
 * keys bones through chained Bone(...).Key(time, x, y, z) calls and the root through Root.Key,
 * then returns it. Bone angles are written in degrees and pass through D, while root offsets pass
 * through the caller's ms function. The methods share no state and can be called in any order.
 * Every method calls Fingers once, and within each chain the key times rise from 0 and stay below
 * 1.
 */
using System;

namespace DalviRo.Avatar.Rendering;

/// <summary>
/// The avatar's movement clips: walk, slow walk, run, strafe, back and
/// idle. Each clip is a cycle keyed over normalized time; bone rotations
/// are given in degrees and root offsets are converted through the
/// supplied scale function.
/// </summary>
internal static class AvatarClips
{
    public const double IdlePeriod = 4.2;

    /// <summary>
    /// Converts degrees to radians by multiplying by π/180. D(180) is π and D(27) is about 0.471,
    /// so every angle below is keyed in radians.
    /// </summary>
    private static double D(double degrees) => degrees * Math.PI / 180;

    /// <summary>
    /// Keys the right leg chain at ten uneven times up to 0.95 and the left thigh at eighths. The
    /// right thigh's second angle is held at -1.7 degrees on every key, so only its first angle
    /// swings: 27 degrees at 0, down to -26 at 0.55, and back to 28 at 0.95.
    /// </summary>
    public static AnimationClip Walk(Func<double, double> ms)
    {
        var c = new AnimationClip("Walk");
        c.Bone(AvBone.RightUpperLeg).Key(0, D(27), D(-1.7), 0).Key(0.10, D(22), D(-1.7), 0)
            .Key(0.30, D(1), D(-1.7), 0).Key(0.45, D(-17), D(-1.7), 0).Key(0.55, D(-26), D(-1.7), 0).Key(0.62, D(-18), D(-1.7), 0)
            .Key(0.72, D(3), D(-1.7), 0).Key(0.80, D(13), D(-1.7), 0).Key(0.88, D(22), D(-1.7), 0).Key(0.95, D(28), D(-1.7), 0);
        // The knee bends furthest at 0.72 (-63 degrees), just after the thigh's -26 extreme at
        // 0.55.
        c.Bone(AvBone.RightLowerLeg).Key(0, D(-5), 0, 0).Key(0.10, D(-18), 0, 0).Key(0.30, D(-6), 0, 0).Key(0.45, D(-8), 0, 0)
            .Key(0.55, D(-22), 0, 0).Key(0.62, D(-42), 0, 0).Key(0.72, D(-63), 0, 0).Key(0.80, D(-50), 0, 0).Key(0.88, D(-24), 0, 0).Key(0.95, D(-6), 0, 0);
        c.Bone(AvBone.RightFoot).Key(0, D(-3), 0, 0).Key(0.10, D(-3), 0, 0).Key(0.30, D(5), 0, 0).Key(0.45, D(10), 0, 0)
            .Key(0.55, D(0), 0, 0).Key(0.62, D(-14), 0, 0).Key(0.72, D(0), 0, 0).Key(0.80, D(8), 0, 0).Key(0.88, D(4), 0, 0).Key(0.95, D(0), 0, 0);
        // The toes stay at zero except from 0.45 to 0.72, peaking at 45 degrees at 0.62.
        c.Bone(AvBone.RightToes).Key(0, 0, 0, 0).Key(0.10, 0, 0, 0).Key(0.30, 0, 0, 0).Key(0.45, D(12), 0, 0)
            .Key(0.55, D(32), 0, 0).Key(0.62, D(45), 0, 0).Key(0.72, D(5), 0, 0).Key(0.80, 0, 0, 0).Key(0.88, 0, 0, 0).Key(0.95, 0, 0, 0);
        c.Bone(AvBone.LeftUpperLeg).Key(0, D(-22), D(-5), 0).Key(0.12, D(-16), D(-5), 0).Key(0.25, D(-2), D(-5.2), 0)
            .Key(0.38, D(8), D(-5.4), 0).Key(0.50, D(14), D(-5.6), 0).Key(0.62, D(9), D(-5.4), 0).Key(0.75, D(-3), D(-5.2), 0).Key(0.88, D(-14), D(-5), 0);
        // The third angle is a constant -4.6 degrees on every key, the same value SlowWalk and
        // Idle use for this bone.
        c.Bone(AvBone.LeftLowerLeg).Key(0, D(12), 0, D(-4.6)).Key(0.12, D(16), 0, D(-4.6)).Key(0.25, D(22), 0, D(-4.6))
            .Key(0.38, D(30), 0, D(-4.6)).Key(0.50, D(36), 0, D(-4.6)).Key(0.62, D(30), 0, D(-4.6)).Key(0.75, D(20), 0, D(-4.6)).Key(0.88, D(14), 0, D(-4.6));
        c.Bone(AvBone.LeftFoot).Key(0, D(2), 0, 0).Key(0.25, D(6), 0, 0).Key(0.50, D(9), 0, 0).Key(0.75, D(5), 0, 0);
        // The third angle flips sign between 0 and 0.50 (1.8 to -1.8 degrees), with zero keys at
        // 0.25 and 0.75. The left arm, neck and head below repeat this half-cycle mirroring.
        c.Bone(AvBone.RightUpperArm).Key(0, D(-2.5), 0, D(1.8)).Key(0.25, 0, 0, 0).Key(0.50, D(2.5), 0, D(-1.8)).Key(0.75, 0, 0, 0);
        Fingers(c, 20, 23, 13);
        // The first angle is held at -1.2 degrees. The other two trace a loop in which the keys at
        // 0.50, 0.64 and 0.85 are the negatives of those at 0, 0.14 and 0.35; for example, (-1.5,
        // 5) becomes (1.5, -5).
        c.Bone(AvBone.RightForearm).Key(0, D(-1.2), D(-1.5), D(5)).Key(0.14, D(-1.2), D(-4.5), D(3.2))
            .Key(0.35, D(-1.2), D(-1.0), D(-2.9)).Key(0.50, D(-1.2), D(1.5), D(-5)).Key(0.64, D(-1.2), D(4.5), D(-3.2))
            .Key(0.85, D(-1.2), D(1.0), D(2.9));
        c.Bone(AvBone.LeftUpperArm).Key(0, D(-1.2), 0, D(-1.8)).Key(0.25, D(-1.56), 0, 0).Key(0.50, D(-1.2), 0, D(1.8)).Key(0.75, D(-1.56), 0, 0);
        c.Bone(AvBone.LeftForearm).Key(0, D(-1.8), 0, D(-5)).Key(0.25, D(-2.16), 0, 0).Key(0.50, D(-1.8), 0, D(5)).Key(0.75, D(-2.16), 0, 0);
        c.Bone(AvBone.Neck).Key(0, D(1.2), 0, D(2.5)).Key(0.25, D(1.44), 0, 0).Key(0.50, D(1.2), 0, D(-2.5)).Key(0.75, D(1.44), 0, 0);
        c.Bone(AvBone.Head).Key(0, D(1.2), 0, D(1.5)).Key(0.25, D(1.32), 0, 0).Key(0.50, D(1.2), 0, D(-1.5)).Key(0.75, D(1.32), 0, 0);
        // Root keys pass only the first and third values through ms and leave the second at 0.
        // With ms as the identity, the first key is (0.006, 0, -0.010). The first value changes
        // sign between the halves: 0.018 at 0.30 against -0.018 at 0.80.
        c.Root.Key(0, ms(0.006), 0, ms(-0.010)).Key(0.10, ms(0.016), 0, ms(-0.016)).Key(0.30, ms(0.018), 0, ms(0.016))
            .Key(0.45, ms(0.008), 0, ms(0.008)).Key(0.50, ms(-0.006), 0, ms(-0.010)).Key(0.60, ms(-0.016), 0, ms(-0.016))
            .Key(0.80, ms(-0.018), 0, ms(0.016)).Key(0.95, ms(-0.008), 0, ms(0.008));
        return c;
    }

    /// <summary>
    /// Keys the same bones as Walk with smaller swings. The right thigh runs from 17 down to -16
    /// degrees instead of 27 to -26, and the left thigh is keyed only at quarters.
    /// </summary>
    public static AnimationClip SlowWalk(Func<double, double> ms)
    {
        var c = new AnimationClip("SlowWalk");
        c.Bone(AvBone.RightUpperLeg).Key(0, D(17), D(-2), 0).Key(0.12, D(13), D(-2), 0).Key(0.34, D(0), D(-2), 0)
            .Key(0.50, D(-10), D(-2), 0).Key(0.60, D(-16), D(-2), 0).Key(0.68, D(-11), D(-2), 0).Key(0.78, D(2), D(-2), 0).Key(0.88, D(12), D(-2), 0).Key(0.96, D(17), D(-2), 0);
        c.Bone(AvBone.RightLowerLeg).Key(0, D(-3), 0, 0).Key(0.12, D(-13), 0, 0).Key(0.34, D(-6), 0, 0).Key(0.50, D(-6), 0, 0)
            .Key(0.60, D(-14), 0, 0).Key(0.68, D(-30), 0, 0).Key(0.78, D(-50), 0, 0).Key(0.88, D(-36), 0, 0).Key(0.96, D(-8), 0, 0);
        c.Bone(AvBone.RightFoot).Key(0, D(-2), 0, 0).Key(0.12, D(-3), 0, 0).Key(0.34, D(5), 0, 0).Key(0.50, D(8), 0, 0)
            .Key(0.60, D(2), 0, 0).Key(0.68, D(-10), 0, 0).Key(0.78, D(6), 0, 0).Key(0.88, D(12), 0, 0).Key(0.96, D(2), 0, 0);
        c.Bone(AvBone.RightToes).Key(0, 0, 0, 0).Key(0.34, 0, 0, 0).Key(0.50, D(8), 0, 0).Key(0.60, D(22), 0, 0)
            .Key(0.68, D(30), 0, 0).Key(0.78, D(4), 0, 0).Key(0.96, 0, 0, 0);
        // The left thigh's second angle drifts from -5.4 degrees at 0 to -5.8 at 0.50 and back,
        // while its first angle swings only between -9 and 9.
        c.Bone(AvBone.LeftUpperLeg).Key(0, D(-9), D(-5.4), 0).Key(0.25, 0, D(-5.6), 0).Key(0.50, D(9), D(-5.8), 0).Key(0.75, 0, D(-5.6), 0);
        c.Bone(AvBone.LeftLowerLeg).Key(0, D(10), 0, D(-4.6)).Key(0.25, D(15), 0, D(-4.6)).Key(0.50, D(21), 0, D(-4.6)).Key(0.75, D(14), 0, D(-4.6));
        c.Bone(AvBone.LeftFoot).Key(0, D(2), 0, 0).Key(0.50, D(6), 0, 0);
        c.Bone(AvBone.RightUpperArm).Key(0, D(-1.2), 0, D(0.9)).Key(0.25, 0, 0, 0).Key(0.50, D(1.2), 0, D(-0.9)).Key(0.75, 0, 0, 0);
        Fingers(c, 22, 25, 13);
        c.Bone(AvBone.RightForearm).Key(0, D(-0.96), D(-0.8), D(3)).Key(0.15, D(-0.96), D(-2.6), D(1.8))
            .Key(0.38, D(-0.96), D(-0.6), D(-2.1)).Key(0.50, D(-0.96), D(0.8), D(-3)).Key(0.65, D(-0.96), D(2.6), D(-1.8))
            .Key(0.88, D(-0.96), D(0.6), D(2.1));
        c.Bone(AvBone.LeftUpperArm).Key(0, D(-0.9), 0, D(-1.1)).Key(0.25, D(-1.2), 0, 0).Key(0.50, D(-0.9), 0, D(1.1)).Key(0.75, D(-1.2), 0, 0);
        c.Bone(AvBone.LeftForearm).Key(0, D(-1.2), 0, D(-3)).Key(0.25, D(-1.56), 0, 0).Key(0.50, D(-1.2), 0, D(3)).Key(0.75, D(-1.56), 0, 0);
        c.Bone(AvBone.Neck).Key(0, D(0.96), 0, D(1.5)).Key(0.25, D(1.14), 0, 0).Key(0.50, D(0.96), 0, D(-1.5)).Key(0.75, D(1.14), 0, 0);
        c.Bone(AvBone.Head).Key(0, D(0.84), 0, D(0.9)).Key(0.25, D(0.96), 0, 0).Key(0.50, D(0.84), 0, D(-0.9)).Key(0.75, D(0.96), 0, 0);
        // The root has six keys, with first-value extremes of 0.013 at 0.34 and -0.013 at 0.84
        // before ms is applied.
        c.Root.Key(0, ms(0.004), 0, ms(-0.005)).Key(0.12, ms(0.011), 0, ms(-0.009)).Key(0.34, ms(0.013), 0, ms(0.009))
            .Key(0.50, ms(-0.004), 0, ms(-0.005)).Key(0.62, ms(-0.011), 0, ms(-0.009)).Key(0.84, ms(-0.013), 0, ms(0.009));
        return c;
    }

    /// <summary>
    /// Uses larger angles than Walk throughout. The right knee reaches -86 degrees at 0.62, the
    /// left knee is keyed between 72 and 94 degrees at quarters, and the left thigh's second angle
    /// is fixed at -9 degrees.
    /// </summary>
    public static AnimationClip Run(Func<double, double> ms)
    {
        var c = new AnimationClip("Run");
        c.Bone(AvBone.RightUpperLeg).Key(0, D(30), D(-2.2), 0).Key(0.10, D(18), D(-2.2), 0).Key(0.22, D(-8), D(-2.2), 0)
            .Key(0.36, D(-24), D(-2.2), 0).Key(0.48, D(-2), D(-2.2), 0).Key(0.62, D(20), D(-2.2), 0).Key(0.78, D(33), D(-2.2), 0).Key(0.90, D(36), D(-2.2), 0);
        c.Bone(AvBone.RightLowerLeg).Key(0, D(-18), 0, 0).Key(0.10, D(-40), 0, 0).Key(0.22, D(-30), 0, 0).Key(0.36, D(-32), 0, 0)
            .Key(0.48, D(-72), 0, 0).Key(0.62, D(-86), 0, 0).Key(0.78, D(-58), 0, 0).Key(0.90, D(-28), 0, 0);
        c.Bone(AvBone.RightFoot).Key(0, D(4), 0, 0).Key(0.10, D(16), 0, 0).Key(0.22, D(14), 0, 0).Key(0.36, D(-16), 0, 0)
            .Key(0.48, D(-4), 0, 0).Key(0.62, D(2), 0, 0).Key(0.78, D(4), 0, 0).Key(0.90, D(5), 0, 0);
        c.Bone(AvBone.RightToes).Key(0, 0, 0, 0).Key(0.10, 0, 0, 0).Key(0.22, D(12), 0, 0).Key(0.36, D(45), 0, 0)
            .Key(0.48, D(10), 0, 0).Key(0.62, 0, 0, 0).Key(0.78, 0, 0, 0).Key(0.90, 0, 0, 0);
        c.Bone(AvBone.LeftUpperLeg).Key(0, D(-34), D(-9), 0).Key(0.12, D(-22), D(-9), 0).Key(0.25, 0, D(-9), 0)
            .Key(0.38, D(20), D(-9), 0).Key(0.50, D(28), D(-9), 0).Key(0.62, D(17), D(-9), 0).Key(0.75, D(-4), D(-9), 0).Key(0.88, D(-24), D(-9), 0);
        c.Bone(AvBone.LeftLowerLeg).Key(0, D(72), 0, D(-6)).Key(0.25, D(84), 0, D(-6)).Key(0.50, D(94), 0, D(-6)).Key(0.75, D(80), 0, D(-6));
        c.Bone(AvBone.LeftFoot).Key(0, D(6), 0, 0).Key(0.50, D(12), 0, 0);
        c.Bone(AvBone.RightUpperArm).Key(0, D(-5), 0, D(3.4)).Key(0.25, 0, 0, 0).Key(0.50, D(5), 0, D(-3.4)).Key(0.75, 0, 0, 0);
        Fingers(c, 34, 38, 20);
        c.Bone(AvBone.RightForearm).Key(0, D(-4), D(-2), D(8)).Key(0.12, D(-4), D(-5), D(5.8)).Key(0.35, D(-4), D(-1), D(-4.7))
            .Key(0.50, D(-4), D(2), D(-8)).Key(0.62, D(-4), D(5), D(-5.8)).Key(0.85, D(-4), D(1), D(4.7));
        c.Bone(AvBone.LeftUpperArm).Key(0, D(-5), 0, D(-3)).Key(0.25, D(-5.6), 0, 0).Key(0.50, D(-5), 0, D(3)).Key(0.75, D(-5.6), 0, 0);
        c.Bone(AvBone.LeftForearm).Key(0, D(-8), 0, D(-8.5)).Key(0.25, D(-8.8), 0, 0).Key(0.50, D(-8), 0, D(8.5)).Key(0.75, D(-8.8), 0, 0);
        c.Bone(AvBone.Neck).Key(0, D(6), 0, D(4)).Key(0.25, D(6.4), 0, 0).Key(0.50, D(6), 0, D(-4)).Key(0.75, D(6.4), 0, 0);
        c.Bone(AvBone.Head).Key(0, D(7), 0, D(2.5)).Key(0.25, D(7.2), 0, 0).Key(0.50, D(7), 0, D(-2.5)).Key(0.75, D(7.2), 0, 0);
        // The root's third value swings far wider than in Walk, from -0.040 at 0.10 to 0.044 at
        // 0.40. That pattern repeats at 0.60 and 0.90, while the first value flips sign in the
        // second half (0.012 against -0.012).
        c.Root.Key(0, ms(0.004), 0, ms(-0.012)).Key(0.10, ms(0.012), 0, ms(-0.040)).Key(0.25, ms(0.010), 0, ms(0.010))
            .Key(0.40, ms(0.004), 0, ms(0.044)).Key(0.50, ms(-0.004), 0, ms(-0.012)).Key(0.60, ms(-0.012), 0, ms(-0.040))
            .Key(0.75, ms(-0.010), 0, ms(0.010)).Key(0.90, ms(-0.004), 0, ms(0.044));
        return c;
    }

    /// <summary>
    /// Keeps every angle within a few degrees, mostly keyed at quarters or halves. Neck and Head
    /// are keyed at 0, 0.33 and 0.66 instead, so their keys never coincide with the quarter keys of
    /// the other bones.
    /// </summary>
    public static AnimationClip Idle(Func<double, double> ms)
    {
        var c = new AnimationClip("Idle");
        c.Bone(AvBone.RightUpperLeg).Key(0, D(1.5), D(-2.6), 0).Key(0.50, D(1.2), D(-2.6), 0);
        c.Bone(AvBone.RightLowerLeg).Key(0, D(-4), 0, 0).Key(0.25, D(-3), 0, 0).Key(0.50, D(-5), 0, 0).Key(0.75, D(-3.4), 0, 0);
        c.Bone(AvBone.RightFoot).Key(0, D(2.5), 0, 0).Key(0.50, D(3.8), 0, 0);
        c.Bone(AvBone.RightToes).Key(0, 0, 0, 0);
        c.Bone(AvBone.LeftUpperLeg).Key(0, D(1), D(-6), 0).Key(0.25, D(2.2), D(-6.4), 0).Key(0.50, D(1.4), D(-6.8), 0).Key(0.75, D(2.4), D(-6.4), 0);
        c.Bone(AvBone.LeftLowerLeg).Key(0, D(8), 0, D(-4.6)).Key(0.50, D(11), 0, D(-4.6));
        c.Bone(AvBone.LeftFoot).Key(0, D(2), 0, 0).Key(0.50, D(4), 0, 0);
        c.Bone(AvBone.RightUpperArm).Key(0, D(0.4), 0, 0).Key(0.25, D(1), 0, 0).Key(0.50, D(0.4), 0, 0).Key(0.75, D(1), 0, 0);
        Fingers(c, 25, 28, 14);
        c.Bone(AvBone.RightForearm).Key(0, D(-0.6), D(1.2), D(0.6)).Key(0.25, D(-0.6), 0, 0).Key(0.50, D(-0.6), D(-1.2), D(-0.6)).Key(0.75, D(-0.6), 0, 0);
        c.Bone(AvBone.LeftUpperArm).Key(0, D(-0.5), 0, 0).Key(0.25, D(-1), 0, 0).Key(0.50, D(-0.5), 0, 0).Key(0.75, D(-1), 0, 0);
        c.Bone(AvBone.LeftForearm).Key(0, D(-0.6), 0, D(0.4)).Key(0.25, D(-1.3), 0, 0).Key(0.50, D(-0.6), 0, D(-0.4)).Key(0.75, D(-1.3), 0, 0);
        c.Bone(AvBone.Neck).Key(0, D(0.8), 0, D(-0.8)).Key(0.33, D(1.1), 0, D(1.4)).Key(0.66, D(0.7), 0, D(0.2));
        c.Bone(AvBone.Head).Key(0, D(0.6), D(0.8), D(1.8)).Key(0.33, D(0.9), D(-0.6), D(-1.2)).Key(0.66, D(0.45), D(0.4), D(0.6));
        // The first value swings ±0.007 at 0 and 0.50, while the third rises to 0.0035 at both
        // 0.25 and 0.75, so the third value peaks twice per cycle.
        c.Root.Key(0, ms(0.007), 0, ms(0)).Key(0.25, ms(0), 0, ms(0.0035)).Key(0.50, ms(-0.007), 0, ms(0)).Key(0.75, ms(0), 0, ms(0.0035));
        return c;
    }

    /// <summary>
    /// Here the second angles carry much of the leg motion. The right thigh's moves from -13
    /// degrees at 0 to -3 at 0.55, where Walk held it fixed. Fingers is called last, after the root
    /// keys.
    /// </summary>
    public static AnimationClip Strafe(Func<double, double> ms)
    {
        var c = new AnimationClip("Strafe");
        c.Bone(AvBone.RightUpperLeg).Key(0, D(2), D(-13), 0).Key(0.15, D(1), D(-12), 0).Key(0.35, 0, D(-8), 0)
            .Key(0.55, D(-2), D(-3), 0).Key(0.70, D(6), D(-6), 0).Key(0.85, D(5), D(-12), 0);
        c.Bone(AvBone.RightLowerLeg).Key(0, D(-4), 0, 0).Key(0.15, D(-14), 0, 0).Key(0.35, D(-8), 0, 0)
            .Key(0.55, D(-6), 0, 0).Key(0.70, D(-34), 0, 0).Key(0.85, D(-16), 0, 0);
        c.Bone(AvBone.RightFoot).Key(0, D(3), D(-4), 0).Key(0.15, D(-2), D(-4), 0).Key(0.35, D(-4), D(-3), 0)
            .Key(0.55, D(-8), D(-2), 0).Key(0.70, D(4), D(-3), 0).Key(0.85, D(5), D(-4), 0);
        // With three keys ending at 0.80, the toes have the fewest keys of the right leg chain in
        // this clip.
        c.Bone(AvBone.RightToes).Key(0, D(2), 0, 0).Key(0.60, D(10), 0, 0).Key(0.80, 0, 0, 0);
        c.Bone(AvBone.RightForearm).Key(0, 0, D(-3.5), D(2)).Key(0.25, 0, D(-1), D(0.8)).Key(0.50, 0, D(3.5), D(-2)).Key(0.75, 0, D(1), D(-0.8));
        c.Bone(AvBone.LeftUpperArm).Key(0, D(-1.2), D(1.6), 0).Key(0.50, D(-1.2), D(-1.6), 0);
        c.Bone(AvBone.LeftForearm).Key(0, D(-0.6), D(1), D(1.5)).Key(0.50, D(-0.6), D(-1), D(-1.5));
        c.Bone(AvBone.RightUpperArm).Key(0, 0, D(-2), 0).Key(0.50, 0, D(-4), 0);
        c.Bone(AvBone.LeftUpperLeg).Key(0, D(3), D(-9), 0).Key(0.50, D(-2), D(-14), 0);
        c.Bone(AvBone.LeftLowerLeg).Key(0, D(-16), 0, D(6)).Key(0.50, D(-22), 0, D(8));
        c.Bone(AvBone.LeftFoot).Key(0, D(-3), 0, 0);
        c.Bone(AvBone.Neck).Key(0, D(1.2), 0, D(2)).Key(0.50, D(1.2), 0, D(-2));
        c.Bone(AvBone.Head).Key(0, D(0.6), 0, D(-1)).Key(0.50, D(0.6), 0, D(1));
        // The first value of 0.021 is the largest first value of any root key in this class,
        // against 0.018 at most in Walk.
        c.Root.Key(0, ms(0.021), 0, ms(0)).Key(0.25, ms(0.006), 0, ms(0.006)).Key(0.50, ms(-0.021), 0, ms(0)).Key(0.75, ms(-0.006), 0, ms(0.006));
        Fingers(c, 16, 20, 12);
        return c;
    }

    /// <summary>
    /// The right thigh's first angle runs opposite to Walk's, starting at -19 degrees and peaking
    /// at 15 at 0.60. Neck and Head take negative first angles, whereas every other clip keeps them
    /// positive.
    /// </summary>
    public static AnimationClip Back(Func<double, double> ms)
    {
        var c = new AnimationClip("Back");
        c.Bone(AvBone.RightUpperLeg).Key(0, D(-19), D(-1.7), 0).Key(0.12, D(-14), D(-1.7), 0).Key(0.32, D(-2), D(-1.7), 0)
            .Key(0.48, D(9), D(-1.7), 0).Key(0.60, D(15), D(-1.7), 0).Key(0.74, D(4), D(-1.7), 0).Key(0.88, D(-12), D(-1.7), 0);
        c.Bone(AvBone.RightLowerLeg).Key(0, D(-16), 0, 0).Key(0.12, D(-9), 0, 0).Key(0.32, D(-5), 0, 0).Key(0.48, D(-4), 0, 0)
            .Key(0.60, D(-14), 0, 0).Key(0.74, D(-44), 0, 0).Key(0.88, D(-28), 0, 0);
        c.Bone(AvBone.RightFoot).Key(0, D(14), 0, 0).Key(0.12, D(6), 0, 0).Key(0.32, D(-2), 0, 0).Key(0.48, D(-6), 0, 0)
            .Key(0.60, D(2), 0, 0).Key(0.74, D(12), 0, 0).Key(0.88, D(16), 0, 0);
        c.Bone(AvBone.RightToes).Key(0, D(-4), 0, 0).Key(0.50, D(2), 0, 0).Key(0.75, D(-6), 0, 0);
        c.Bone(AvBone.RightForearm).Key(0, D(0.9), D(-1.8), D(2.2)).Key(0.25, D(0.9), 0, 0).Key(0.50, D(0.9), D(1.8), D(-2.2)).Key(0.75, D(0.9), 0, 0);
        c.Bone(AvBone.LeftUpperArm).Key(0, D(2.1), 0, D(1.4)).Key(0.50, D(2.1), 0, D(-1.4));
        c.Bone(AvBone.LeftForearm).Key(0, D(1.5), 0, D(2.6)).Key(0.50, D(1.5), 0, D(-2.6));
        c.Bone(AvBone.RightUpperArm).Key(0, D(1), 0, D(-1.5)).Key(0.50, D(1), 0, D(1.5));
        c.Bone(AvBone.LeftUpperLeg).Key(0, D(-10), D(-6), 0).Key(0.50, D(7), D(-6), 0);
        c.Bone(AvBone.LeftLowerLeg).Key(0, D(-20), 0, D(5)).Key(0.50, D(-26), 0, D(5));
        c.Bone(AvBone.LeftFoot).Key(0, D(-2), 0, 0);
        c.Bone(AvBone.Neck).Key(0, D(-1.8), 0, D(-1)).Key(0.50, D(-1.8), 0, D(1));
        c.Bone(AvBone.Head).Key(0, D(-1.2), 0, D(1)).Key(0.50, D(-1.2), 0, D(-1));
        c.Root.Key(0, ms(0.010), 0, ms(0)).Key(0.25, ms(0), 0, ms(0.004)).Key(0.50, ms(-0.010), 0, ms(0)).Key(0.75, ms(0), 0, ms(0.004));
        Fingers(c, 14, 18, 10);
        return c;
    }

    /// <summary>
    /// Gives RightHand, RightMiddle and RightThumb one key each at time 0, with a, b and thumb in
    /// degrees converted by D. Walk's call (20, 23, 13) keys RightHand at about 0.349 radians. No
    /// left-hand bones are keyed here.
    /// </summary>
    private static void Fingers(AnimationClip c, double a, double b, double thumb)
    {
        c.Bone(AvBone.RightHand).Key(0, D(a), 0, 0);
        c.Bone(AvBone.RightMiddle).Key(0, D(b), 0, 0);
        c.Bone(AvBone.RightThumb).Key(0, D(thumb), 0, 0);
    }
}
