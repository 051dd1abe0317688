/*
 * Builds ten keyframe clips that rotate numbered avatar bones, one factory method per clip, each
 * making a fresh AnimationClip and chaining Key calls per bone. In every Key call the first
 * argument is a time that rises along its chain, and the other three are angles written in degrees
 * and converted to radians by D. Most clips start and end every chain at zero rotation, but Jump,
 * StairUp, StairDown and LookAround do not. The public timing constants are not read by any clip
 * builder here, so editing key times leaves them unchanged.
 */
using System;

namespace DalviRo.Avatar.Rendering
{
    internal static class TransitionClips
    {
        /// <summary>
        /// Public timing values for callers; no method in this class reads them.
        /// </summary>
        public const double StartWalkTime = 0.42;
        public const double StopWalkTime = 0.38;
        public const double StartRunTime = 0.36;
        public const double StopRunTime = 0.52;
        public const double TurnStepTime = 0.30;
        public const double JumpTime = 0.34;
        public const double LandTime = 0.40;
        public const double LookAroundPeriod = 16.0;

        /// <summary>
        /// Converts degrees to radians so keys can be written in degrees, e.g. D(4.5) = 4.5 × π /
        /// 180 ≈ 0.0785 and D(-38.0) ≈ -0.663.
        /// </summary>
        static double D(double degrees)
        {
            return degrees * Math.PI / 180.0;
        }

        /// <summary>
        /// Every chain starts and ends at zero on all three angles; bones 10 and 17 take opposite
        /// signs on the first angle (11° and -8° at 0.28), as do bones 11 and 18.
        /// </summary>
        public static AnimationClip StartWalk()
        {
            var c = new AnimationClip("StartWalk");

            c.Bone(1).Key(0.00, 0, 0, 0).Key(0.22, D(-1.5), D(4.5), D(-2.0)).Key(0.55, D(-2.5), D(1.5), D(-0.8)).Key(1.00, 0, 0, 0);
            c.Bone(2).Key(0.00, 0, 0, 0).Key(0.30, D(4.0), D(1.0), 0).Key(0.62, D(5.5), 0, 0).Key(1.00, 0, 0, 0);
            c.Bone(3).Key(0.00, 0, 0, 0).Key(0.30, D(3.0), 0, D(1.5)).Key(0.62, D(4.0), 0, D(0.6)).Key(1.00, 0, 0, 0);
            c.Bone(4).Key(0.00, 0, 0, 0).Key(0.40, D(-2.5), 0, 0).Key(1.00, 0, 0, 0);
            c.Bone(5).Key(0.00, 0, 0, 0).Key(0.40, D(-2.0), 0, 0).Key(1.00, 0, 0, 0);
            c.Bone(10).Key(0.00, 0, 0, 0).Key(0.28, D(11.0), 0, 0).Key(0.70, D(4.0), 0, 0).Key(1.00, 0, 0, 0);
            c.Bone(17).Key(0.00, 0, 0, 0).Key(0.28, D(-8.0), 0, 0).Key(0.70, D(-3.0), 0, 0).Key(1.00, 0, 0, 0);
            c.Bone(11).Key(0.00, 0, 0, 0).Key(0.32, D(-9.0), 0, 0).Key(1.00, 0, 0, 0);
            c.Bone(18).Key(0.00, 0, 0, 0).Key(0.32, D(-5.0), 0, 0).Key(1.00, 0, 0, 0);

            return c;
        }
        /// <summary>
        /// Same bones as StartWalk, but with only one middle key per bone and larger angles, e.g.
        /// bone 10 peaks at 20° at 0.25 against 11° in StartWalk; every chain again starts and ends
        /// at zero.
        /// </summary>
        public static AnimationClip StartRun()
        {
            var r = new AnimationClip("StartRun");

            r.Bone(1).Key(0.00, 0, 0, 0).Key(0.20, D(-2.5), D(3.5), D(-1.5)).Key(1.00, 0, 0, 0);
            r.Bone(2).Key(0.00, 0, 0, 0).Key(0.35, D(8.0), 0, 0).Key(1.00, 0, 0, 0);
            r.Bone(3).Key(0.00, 0, 0, 0).Key(0.35, D(6.0), 0, 0).Key(1.00, 0, 0, 0);
            r.Bone(4).Key(0.00, 0, 0, 0).Key(0.35, D(-5.0), 0, 0).Key(1.00, 0, 0, 0);
            r.Bone(5).Key(0.00, 0, 0, 0).Key(0.35, D(-3.5), 0, 0).Key(1.00, 0, 0, 0);
            r.Bone(10).Key(0.00, 0, 0, 0).Key(0.25, D(20.0), 0, 0).Key(1.00, 0, 0, 0);
            r.Bone(17).Key(0.00, 0, 0, 0).Key(0.25, D(-14.0), 0, 0).Key(1.00, 0, 0, 0);
            r.Bone(11).Key(0.00, 0, 0, 0).Key(0.28, D(-22.0), 0, 0).Key(1.00, 0, 0, 0);
            r.Bone(18).Key(0.00, 0, 0, 0).Key(0.28, D(-16.0), 0, 0).Key(1.00, 0, 0, 0);

            return r;
        }
        /// <summary>
        /// Signs are mostly reversed from StartWalk, with bone 2 going to -3.5° and bone 10 to -6°
        /// before returning to zero at 1.00; bones 5, 11 and 18 get no keys here.
        /// </summary>
        public static AnimationClip StopWalk()
        {
            var c = new AnimationClip("StopWalk");

            c.Bone(1).Key(0.00, 0, 0, 0).Key(0.40, D(1.5), D(-2.0), D(1.0)).Key(0.75, D(0.8), D(-0.6), 0).Key(1.00, 0, 0, 0);
            c.Bone(2).Key(0.00, 0, 0, 0).Key(0.45, D(-3.5), 0, 0).Key(1.00, 0, 0, 0);
            c.Bone(3).Key(0.00, 0, 0, 0).Key(0.45, D(-2.5), 0, D(-1.0)).Key(1.00, 0, 0, 0);
            c.Bone(4).Key(0.00, 0, 0, 0).Key(0.45, D(2.0), 0, 0).Key(1.00, 0, 0, 0);
            c.Bone(10).Key(0.00, 0, 0, 0).Key(0.30, D(-6.0), 0, 0).Key(1.00, 0, 0, 0);
            c.Bone(17).Key(0.00, 0, 0, 0).Key(0.30, D(5.0), 0, 0).Key(1.00, 0, 0, 0);

            return c;
        }
        /// <summary>
        /// Adds bones 9 and 16 with opposite second angles (9° and -9°); bones 10 and 17 share the
        /// first angle (-14°) but take opposite second angles. All chains start and end at zero.
        /// </summary>
        public static AnimationClip StopRun()
        {
            var r = new AnimationClip("StopRun");

            r.Bone(1).Key(0.00, 0, 0, 0).Key(0.28, D(4.0), D(-2.5), D(1.5)).Key(0.60, D(2.0), D(-1.0), D(0.5)).Key(1.00, 0, 0, 0);
            r.Bone(2).Key(0.00, 0, 0, 0).Key(0.25, D(-9.0), 0, 0).Key(0.55, D(-6.0), 0, 0).Key(1.00, 0, 0, 0);
            r.Bone(3).Key(0.00, 0, 0, 0).Key(0.25, D(-7.0), 0, D(-2.0)).Key(0.55, D(-4.0), 0, 0).Key(1.00, 0, 0, 0);
            r.Bone(4).Key(0.00, 0, 0, 0).Key(0.25, D(6.0), 0, 0).Key(1.00, 0, 0, 0);
            r.Bone(5).Key(0.00, 0, 0, 0).Key(0.25, D(4.0), 0, 0).Key(1.00, 0, 0, 0);
            r.Bone(9).Key(0.00, 0, 0, 0).Key(0.30, 0, D(9.0), 0).Key(1.00, 0, 0, 0);
            r.Bone(16).Key(0.00, 0, 0, 0).Key(0.30, 0, D(-9.0), 0).Key(1.00, 0, 0, 0);
            r.Bone(10).Key(0.00, 0, 0, 0).Key(0.32, D(-14.0), D(16.0), 0).Key(1.00, 0, 0, 0);
            r.Bone(17).Key(0.00, 0, 0, 0).Key(0.32, D(-14.0), D(-16.0), 0).Key(1.00, 0, 0, 0);
            r.Bone(11).Key(0.00, 0, 0, 0).Key(0.32, D(-18.0), 0, 0).Key(1.00, 0, 0, 0);
            r.Bone(18).Key(0.00, 0, 0, 0).Key(0.32, D(-18.0), 0, 0).Key(1.00, 0, 0, 0);

            return r;
        }
        /// <summary>
        /// Only the second and third angles move; the first stays zero on every key. Bone 5 peaks
        /// earliest (0.22) and bone 3 latest (0.50).
        /// </summary>
        public static AnimationClip TurnStep()
        {
            var c = new AnimationClip("TurnStep");

            c.Bone(1).Key(0.00, 0, 0, 0).Key(0.35, 0, D(5.0), D(-4.0)).Key(0.70, 0, D(2.0), D(-1.5)).Key(1.00, 0, 0, 0);
            c.Bone(2).Key(0.00, 0, 0, 0).Key(0.45, 0, D(3.0), D(3.0)).Key(1.00, 0, 0, 0);
            c.Bone(3).Key(0.00, 0, 0, 0).Key(0.50, 0, D(2.0), D(5.0)).Key(1.00, 0, 0, 0);
            c.Bone(4).Key(0.00, 0, 0, 0).Key(0.30, 0, 0, D(4.0)).Key(1.00, 0, 0, 0);
            c.Bone(5).Key(0.00, 0, 0, 0).Key(0.22, 0, 0, D(6.0)).Key(1.00, 0, 0, 0);
            c.Bone(10).Key(0.00, 0, 0, 0).Key(0.40, 0, D(6.0), 0).Key(1.00, 0, 0, 0);
            c.Bone(17).Key(0.00, 0, 0, 0).Key(0.40, 0, D(-4.0), 0).Key(1.00, 0, 0, 0);

            return c;
        }
        /// <summary>
        /// Every chain ends on a non-zero angle at 1.00, so the clip finishes away from zero
        /// rotation; Land's first keys sit close to these end values (bone 27 at 8°, bone 2 at 2°,
        /// bones 10 and 17 at -10° with ±6°).
        /// </summary>
        public static AnimationClip Jump()
        {
            var j = new AnimationClip("Jump");

            j.Bone(27).Key(0.00, 0, 0, 0).Key(0.35, D(26.0), 0, 0).Key(1.00, D(8.0), 0, 0);
            j.Bone(28).Key(0.00, 0, 0, 0).Key(0.35, D(-38.0), 0, 0).Key(1.00, D(-12.0), 0, 0);
            j.Bone(23).Key(0.00, 0, 0, 0).Key(0.35, D(20.0), 0, 0).Key(1.00, D(5.0), 0, 0);
            j.Bone(24).Key(0.00, 0, 0, 0).Key(0.35, D(-30.0), 0, 0).Key(1.00, D(-9.0), 0, 0);
            j.Bone(2).Key(0.00, 0, 0, 0).Key(0.40, D(6.0), 0, 0).Key(1.00, D(2.0), 0, 0);
            j.Bone(10).Key(0.00, 0, 0, 0).Key(0.40, D(-26.0), D(12.0), 0).Key(1.00, D(-10.0), D(6.0), 0);
            j.Bone(17).Key(0.00, 0, 0, 0).Key(0.40, D(-26.0), D(-12.0), 0).Key(1.00, D(-10.0), D(-6.0), 0);

            return j;
        }
        /// <summary>
        /// Starts near Jump's end angles, bends further by 0.22 (bones 24 and 28 to -34°) and
        /// returns every chain to zero at 1.00; bones 23 and 27, and 24 and 28, carry identical
        /// keys here, unlike in Jump.
        /// </summary>
        public static AnimationClip Land()
        {
            var l = new AnimationClip("Land");

            l.Bone(27).Key(0.00, D(8.0), 0, 0).Key(0.22, D(22.0), 0, 0).Key(1.00, 0, 0, 0);
            l.Bone(28).Key(0.00, D(-10.0), 0, 0).Key(0.22, D(-34.0), 0, 0).Key(1.00, 0, 0, 0);
            l.Bone(23).Key(0.00, D(8.0), 0, 0).Key(0.22, D(22.0), 0, 0).Key(1.00, 0, 0, 0);
            l.Bone(24).Key(0.00, D(-10.0), 0, 0).Key(0.22, D(-34.0), 0, 0).Key(1.00, 0, 0, 0);
            l.Bone(2).Key(0.00, D(2.0), 0, 0).Key(0.22, D(11.0), 0, 0).Key(1.00, 0, 0, 0);
            l.Bone(3).Key(0.00, 0, 0, 0).Key(0.22, D(7.0), 0, 0).Key(1.00, 0, 0, 0);
            l.Bone(4).Key(0.00, 0, 0, 0).Key(0.22, D(-6.0), 0, 0).Key(1.00, 0, 0, 0);
            l.Bone(10).Key(0.00, D(-10.0), D(6.0), 0).Key(0.25, D(6.0), D(10.0), 0).Key(1.00, 0, 0, 0);
            l.Bone(17).Key(0.00, D(-10.0), D(-6.0), 0).Key(0.25, D(6.0), D(-10.0), 0).Key(1.00, 0, 0, 0);

            return l;
        }
        /// <summary>
        /// Keys stop at 0.80 and the last values differ from the first (bone 27 goes from 6° to
        /// 26°), so the clip does not end where it began; bones 1 to 4 get only one key each, at
        /// 0.00.
        /// </summary>
        public static AnimationClip StairUp()
        {
            var s = new AnimationClip("StairUp");

            s.Bone(27).Key(0.00, D(6.0), 0, 0).Key(0.30, D(2.0), 0, 0).Key(0.62, D(20.0), 0, 0).Key(0.80, D(26.0), 0, 0);
            s.Bone(28).Key(0.00, D(-4.0), 0, 0).Key(0.30, 0, 0, 0).Key(0.62, D(-26.0), 0, 0).Key(0.80, D(-18.0), 0, 0);
            s.Bone(29).Key(0.00, D(-6.0), 0, 0).Key(0.30, D(-2.0), 0, 0).Key(0.62, D(8.0), 0, 0).Key(0.80, D(4.0), 0, 0);
            s.Bone(2).Key(0.00, D(6.0), 0, 0);
            s.Bone(3).Key(0.00, D(3.0), 0, 0);
            s.Bone(4).Key(0.00, D(-4.0), 0, 0);
            s.Bone(1).Key(0.00, D(-2.0), 0, 0);
            s.Bone(10).Key(0.00, D(6.0), 0, 0).Key(0.50, D(-6.0), 0, 0);
            s.Bone(17).Key(0.00, D(-6.0), 0, 0).Key(0.50, D(6.0), 0, 0);

            return s;
        }
        /// <summary>
        /// Keys stop at 0.85 with values that differ from the start; bones 2, 3, 4, 9, 16, 10 and
        /// 17 get one key each at 0.00, and the pairs 9/16 and 10/17 take opposite signs on the
        /// second angle.
        /// </summary>
        public static AnimationClip StairDown()
        {
            var s = new AnimationClip("StairDown");

            s.Bone(27).Key(0.00, D(2.0), 0, 0).Key(0.22, D(-4.0), 0, 0).Key(0.62, D(9.0), 0, 0).Key(0.85, D(6.0), 0, 0);
            s.Bone(28).Key(0.00, D(-8.0), 0, 0).Key(0.22, D(-16.0), 0, 0).Key(0.62, D(-12.0), 0, 0).Key(0.85, D(-6.0), 0, 0);
            s.Bone(29).Key(0.00, D(10.0), 0, 0).Key(0.22, D(4.0), 0, 0).Key(0.62, D(-4.0), 0, 0).Key(0.85, D(8.0), 0, 0);
            s.Bone(2).Key(0.00, D(-2.5), 0, 0);
            s.Bone(3).Key(0.00, D(-1.5), 0, 0);
            s.Bone(4).Key(0.00, D(5.0), 0, 0);
            s.Bone(9).Key(0.00, 0, D(5.0), 0);
            s.Bone(16).Key(0.00, 0, D(-5.0), 0);
            s.Bone(10).Key(0.00, D(-4.0), D(9.0), 0);
            s.Bone(17).Key(0.00, D(-4.0), D(-9.0), 0);

            return s;
        }
        /// <summary>
        /// Bone 5 carries the widest swing on the third angle, from +14° at 0.14 to -16° at 0.62,
        /// while bones 4, 3 and 1 swing less; the last keys fall between 0.90 and 0.95, and bone 5
        /// ends at 2° rather than zero.
        /// </summary>
        public static AnimationClip LookAround()
        {
            var l = new AnimationClip("LookAround");

            l.Bone(5).Key(0.00, 0, 0, 0).Key(0.14, D(-2.0), 0, D(14.0)).Key(0.30, D(1.0), 0, D(10.0)).Key(0.46, 0, 0, D(-3.0)).Key(0.62, D(-3.0), 0, D(-16.0)).Key(0.80, D(2.0), 0, D(-8.0)).Key(0.92, 0, 0, D(2.0));
            l.Bone(4).Key(0.00, 0, 0, 0).Key(0.14, 0, 0, D(6.0)).Key(0.46, 0, 0, 0).Key(0.62, 0, 0, D(-7.0)).Key(0.92, 0, 0, 0);
            l.Bone(3).Key(0.00, 0, 0, 0).Key(0.20, 0, 0, D(2.5)).Key(0.60, 0, 0, D(-3.0)).Key(0.90, 0, 0, 0);
            l.Bone(1).Key(0.00, 0, 0, 0).Key(0.36, 0, D(2.0), D(-1.2)).Key(0.55, 0, D(2.2), D(-1.4)).Key(0.78, 0, D(-1.6), D(1.0)).Key(0.95, 0, 0, 0);

            return l;
        }
    }
}
