/*
 * Defines the data passed into and out of a grid-based path search. NavPoint is a point that can
 * be marked blocked, and NavOptions is a set of tuning settings with default values. NavResult
 * gathers whether a path was found, its points and length, timing, and a group of counters and
 * diagnostic fields.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace DalviRo.Avatar.Escape
{
    /// <summary>A grid point of a path.</summary>
    internal struct NavPoint
    {
        public double X, Y, Z;
        public bool Blocked;

        /// <summary>
        /// Points built with this constructor are unblocked; the four-argument constructor sets the
        /// flag explicitly.
        /// </summary>
        public NavPoint(double x, double y, double z)
        {
            X = x; Y = y; Z = z; Blocked = false;
        }

        public NavPoint(double x, double y, double z, bool blocked)
        {
            X = x; Y = y; Z = z; Blocked = blocked;
        }
    }

    /// <summary>Settings of a path search.</summary>
    internal sealed class NavOptions
    {
        public double Cell = 1.0;
        public double StepUpStair = 1.9;
        public double StepUpNormal = 1.0;
        public double StepUpPlatform = 1.3;
        public double StepDown = 1.8;
        public double GoalTolerance = 2.5;
        public double GoalVertical = 4.0;
        public int MaxNodes = 250000;
        public double MaxSeconds = 25.0;
        public double HeuristicWeight = 1.1;
        public double VerticalBias = 2.0;
        public double TurnCost = 0.16;
        public double StairCost = 1.35;
        public bool AllowBlocked;
        public double BlockedCost = 40.0;
        public double BlockedPenalty = 164.0;
        public double SmoothMargin = 1.35;
        public double WideFloor = 1.15;
        public bool SkipTightMemo;
    }

    /// <summary>Outcome of one search.</summary>
    internal sealed class NavResult
    {
        public bool Found;
        public int NodesExpanded;
        public int StairSteps;
        public double Seconds;
        public double LengthFeet;

        public int BlockedSteps;
        public double BlockedFeet;

        public int NoGround;
        public int TooSteep;
        public int Obstructed;
        public int TooTight;
        public int Slid;
        public int Narrow;
        public int Widened;

        public bool HitLimit;

        /// <summary>
        /// Problem starts empty and both lists start empty rather than null, so a result can be
        /// read and enumerated without null checks even when no path was added.
        /// </summary>
        public string Problem = "";
        public double SpanX, SpanY, SpanZ;

        public List<NavPoint> NarrowAt = new List<NavPoint>();
        public List<NavPoint> Points = new List<NavPoint>();
    }
}
