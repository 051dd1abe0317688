using System;
using Autodesk.Revit.DB;

namespace DalviRo.Avatar.Core
{
    /// <summary>
    /// Units and small maths shared by the engines. The internal unit is Revit's foot, so sizes
    /// written in metres go through <see cref="M"/>. Yaw is measured from +Y toward +X, the same
    /// convention as the Atan2(x, y) calls that turn a direction into a heading.
    /// </summary>
    internal static class AvatarUnits
    {
        private const double MetresPerFoot = 0.3048;

        /// <summary>Metres to feet.</summary>
        public static double M(double metres) { return metres / MetresPerFoot; }

        /// <summary>Feet to metres.</summary>
        public static double ToMeters(double feet) { return feet * MetresPerFoot; }

        public static double Clamp(double value, double min, double max)
        {
            return value < min ? min : (value > max ? max : value);
        }

        /// <summary>
        /// Frame-rate independent smoothing: moves <paramref name="current"/> toward
        /// <paramref name="target"/> by 1 - e^(-rate·dt) of the gap, so the same rate settles in
        /// the same time at any frame rate.
        /// </summary>
        public static double Damp(double current, double target, double rate, double dt)
        {
            return current + (target - current) * (1.0 - Math.Exp(-rate * dt));
        }

        /// <summary>The same smoothing applied to a point or vector.</summary>
        public static XYZ Damp(XYZ current, XYZ target, double rate, double dt)
        {
            return current + (target - current) * (1.0 - Math.Exp(-rate * dt));
        }

        /// <summary>Like <see cref="Damp(double, double, double, double)"/> for an angle: it
        /// closes the gap the short way round. The result is not wrapped.</summary>
        public static double DampAngle(double current, double target, double rate, double dt)
        {
            return current + WrapPi(target - current) * (1.0 - Math.Exp(-rate * dt));
        }

        /// <summary>Steps toward <paramref name="target"/> by at most <paramref name="maxDelta"/>,
        /// without overshooting it.</summary>
        public static double MoveToward(double current, double target, double maxDelta)
        {
            double gap = target - current;
            if (Math.Abs(gap) <= maxDelta) return target;
            return current + Math.Sign(gap) * maxDelta;
        }

        /// <summary>The same angle in [-π, π).</summary>
        public static double WrapPi(double angle)
        {
            const double TwoPi = 2.0 * Math.PI;
            return angle - TwoPi * Math.Floor((angle + Math.PI) / TwoPi);
        }

        /// <summary>Horizontal unit vector of a heading: (sin yaw, cos yaw, 0); yaw 0 faces +Y.</summary>
        public static XYZ ForwardFromYaw(double yaw)
        {
            return new XYZ(Math.Sin(yaw), Math.Cos(yaw), 0.0);
        }

        /// <summary>Horizontal unit vector to the right of that heading: yaw 0 gives +X.</summary>
        public static XYZ RightFromYaw(double yaw)
        {
            return new XYZ(Math.Cos(yaw), -Math.Sin(yaw), 0.0);
        }

        /// <summary>False for null or for a point with a NaN or infinite coordinate.</summary>
        public static bool IsFinite(XYZ p)
        {
            return p != null && double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z);
        }
    }
}
