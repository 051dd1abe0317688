using System;
using System.Collections.Generic;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Review;

namespace DalviRo.Avatar.Escape
{
    /// <summary>Where a simulation stands, from the moment it is asked for to its end.</summary>
    internal enum EscapeStatus { Idle, Preparing, Running, Completed, Cancelled, Failed }

    /// <summary>
    /// The saved result of one run: what was run, by whom, how far and how fast, and every clash
    /// on the way. Distances and speeds are kept in feet; the metric figures are derived.
    /// </summary>
    internal sealed class EscapeSimulation
    {
        public string Id = "";
        public string RouteId = "";
        public string RouteName = "";
        public string LevelName = "";
        public string ModelName = "";
        public string RunBy = "";
        /// <summary>UTC, in the form <see cref="UtcNow"/> writes.</summary>
        public string StartedAt = "";
        public double DurationSeconds;
        public double DistanceFeet;
        public double NominalSpeedFeetPerSecond;
        /// <summary>"RUN" or "WALK".</summary>
        public string MovementMode = "RUN";
        public EscapeStatus Status;
        public List<EscapeClashEvent> Clashes = new List<EscapeClashEvent>();

        public static string UtcNow() => ReviewDocument.UtcNow();

        public double DistanceMeters => AvatarUnits.ToMeters(DistanceFeet);
        public double NominalSpeedMetersPerSecond => AvatarUnits.ToMeters(NominalSpeedFeetPerSecond);

        /// <summary>Distance over time; 0 for a run that took no time.</summary>
        public double AverageSpeedMetersPerSecond => DurationSeconds > 0 ? DistanceMeters / DurationSeconds : 0;

        public int ClashEventCount => Clashes.Count;

        /// <summary>
        /// Distinct elements crossed: the same element touched twice counts once, the same id in
        /// two links counts twice.
        /// </summary>
        public int UniqueClashCount
        {
            get
            {
                var keys = new HashSet<long>();
                foreach (EscapeClashEvent c in Clashes)
                    keys.Add(c.Key);
                return keys.Count;
            }
        }

        /// <summary>
        /// The start in local time, written out, such as "12 March 2025, 14:30". Empty without a
        /// start; a start that does not parse is shown as stored.
        /// </summary>
        public string LongDate => ExcelExport.LocalTime(StartedAt, "d MMMM yyyy, HH:mm");
    }

    /// <summary>
    /// One stretch of time the body spent inside one element. Ids and times come from the
    /// detector; names are filled in later from the model.
    /// </summary>
    internal sealed class EscapeClashEvent
    {
        public long ElementId;
        /// <summary>0 for an element of the host model.</summary>
        public long LinkId;
        public string LinkName = "";
        public string Category = "";
        public string FamilyName = "";
        public string TypeName = "";
        public string ElementName = "";
        public string LevelName = "";
        /// <summary>Seconds from the start of the run.</summary>
        public double StartTime;
        public double EndTime;
        /// <summary>1-based, in order of start time.</summary>
        public int EventIndex;
        /// <summary>Where the feet were at the first contact, in feet.</summary>
        public Vec3 Position;

        public double Duration => EndTime - StartTime;

        /// <summary>Element and link in one number, the same key the clash detector uses.</summary>
        public long Key => ElementId * 1000003L + LinkId;
    }
}
