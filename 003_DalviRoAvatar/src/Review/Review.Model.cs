using System.Collections.Generic;

namespace DalviRo.Avatar.Review
{
    /// <summary>
    /// A point in Revit internal units.
    /// </summary>
    internal struct Vec3
    {
        /// <summary>
        /// Coordinates are in feet, Revit's internal length unit; Distance is in feet too.
        /// </summary>
        public double X, Y, Z;
        public Vec3(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double Distance(Vec3 o) { double dx = X - o.X, dy = Y - o.Y, dz = Z - o.Z; return System.Math.Sqrt(dx * dx + dy * dy + dz * dz); }
    }

    /// <summary>
    /// Reference to an element of the project (or of a linked model).
    /// </summary>
    internal sealed class ElementRef
    {
        public long ElementId;                  // elementIdValue
        public string UniqueId;                 // stable across sessions
        public long LinkId;
        public string LinkName;
        public string Category;
        public string Name;
        public bool Missing;                    // resolved but gone (or not found on this machine)

        /// <summary>
        /// LinkId is not considered; only id 0 with no UniqueId counts as empty.
        /// </summary>
        public bool IsEmpty { get { return ElementId == 0 && string.IsNullOrEmpty(UniqueId); } }
    }

    /// <summary>
    /// The camera a viewpoint points to, plus the avatar rig that produced it.
    /// </summary>
    internal sealed class CameraState
    {
        public Vec3 Eye, Target, Up;
        public bool HasRig;
        public Vec3 AvatarPosition;
        public double Yaw, Pitch, Distance;
        /// <summary>
        /// New camera states start at 55 degrees.
        /// </summary>
        public double FovDegrees = 55;
    }

    internal enum MarkupKind { Issue, Viewpoint, RedLine, Question, Approved, Comment, Warning, Note }

    internal enum MarkupStatus { Open, Assigned, Resolved, Closed, InProgress }

    internal enum MarkupPriority { Low, Medium, High, Critical }

    /// <summary>
    /// One review entry.
    /// </summary>
    internal sealed class Markup
    {
        public string Id;
        public MarkupKind Kind;
        public MarkupStatus Status;
        /// <summary>
        /// Kind and Status default to their first members, Issue and Open; Priority starts at
        /// Medium.
        /// </summary>
        public MarkupPriority Priority = MarkupPriority.Medium;

        public string Title = "";
        public string Comment = "";
        public string Author = "";
        public string CreatedAt = "";

        public Vec3 Position;
        /// <summary>
        /// Element and Camera are never null on a new markup.
        /// </summary>
        public ElementRef Element = new ElementRef();
        public CameraState Camera = new CameraState();

        public List<string> MeasurementIds = new List<string>();
        public string Snapshot = "";

        // BCF round trip
        public string BcfTopicGuid = "";
    }

    /// <summary>
    /// One measurement with its picked points.
    /// </summary>
    internal sealed class Measurement
    {
        public string Id;
        public MeasureKind Kind;
        public double Value;                    // feet, or radians for angles
        /// <summary>
        /// Two points for distances, or three for angles with the vertex in the middle.
        /// </summary>
        public List<Vec3> Points = new List<Vec3>();
        public string Label = "";
        public string CreatedAt = "";

        public ElementRef ElementA = new ElementRef();
        public ElementRef ElementB = new ElementRef();
    }

    /// <summary>The whole review document.</summary>
    internal sealed class ReviewDocument
    {
        public const string CurrentFormatVersion = "1.0";
        public string FormatVersion = CurrentFormatVersion;
        public string Generator = "RaldaLia Avatar";
        public string Project = "";
        public string Model = "";
        public string CreatedBy = "";
        public string CreatedAt = "";
        public List<Markup> Markups = new List<Markup>();
        public List<Measurement> Measurements = new List<Measurement>();

        public static string UtcNow()
        {
            // Second precision with a trailing Z; invariant culture keeps the digits and
            // separators locale-independent.
            return System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
