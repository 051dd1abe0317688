using System.Collections.Generic;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Review;

namespace DalviRo.Avatar.Escape
{
    /// <summary>
    /// One escape route saved in the model: the polyline from start to exit, in feet, and where
    /// it came from. An auto route holds only A and B; the way between them is worked out when the
    /// simulation runs.
    /// </summary>
    internal sealed class EscapeRoute
    {
        /// <summary>
        /// Shorter than this there is nothing to walk: the pilot would arrive where it starts.
        /// </summary>
        private static readonly double MinLength = AvatarUnits.M(0.5);

        public string Id = "";
        public string Name = "";
        public string LevelName = "";
        public long LevelId;
        public string StartLabel = "";
        public string ExitLabel = "";
        public string CreatedAt = "";
        public string CreatedBy = "";
        /// <summary>True for a route from A to B that the planner finds, false for a drawn one.</summary>
        public bool Auto;
        public List<Vec3> Points = new List<Vec3>();

        /// <summary>Length along the points, in feet; a straight line from A to B for an auto route.</summary>
        public double LengthFeet
        {
            get
            {
                double length = 0;
                for (int i = 1; i < Points.Count; i++) length += Points[i - 1].Distance(Points[i]);
                return length;
            }
        }

        public double LengthMeters => AvatarUnits.ToMeters(LengthFeet);

        /// <summary>The first point, or the origin for a route with none.</summary>
        public Vec3 Start => Points.Count > 0 ? Points[0] : new Vec3();

        /// <summary>The last point, or the origin for a route with none.</summary>
        public Vec3 Exit => Points.Count > 0 ? Points[Points.Count - 1] : new Vec3();

        /// <summary>The id and the name, as lists and the run panel show the route.</summary>
        public string Display
        {
            get
            {
                if (string.IsNullOrEmpty(Name)) return Id ?? "";
                if (string.IsNullOrEmpty(Id)) return Name;
                return Id + " - " + Name;
            }
        }

        public bool IsValid => Problem == null;

        /// <summary>
        /// Why the route cannot be run, or null when it can. The checks run in the order the
        /// texts in Strings are listed: no points, fewer than two, too short, invalid
        /// coordinates.
        /// </summary>
        public string Problem
        {
            get
            {
                if (Points.Count == 0) return Strings.EscapeRouteEmpty;
                if (Points.Count < 2) return Strings.EscapeRouteTooFewPoints;
                if (LengthFeet < MinLength) return Strings.EscapeRouteTooShort;
                foreach (Vec3 p in Points)
                    if (!double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z))
                        return Strings.EscapeRouteBadCoordinates;
                return null;
            }
        }
    }
}
