// Stand-in for Revit's API (rooms and spaces): only the members the add-ins call. A room or space is a plan
// outline (boundary loops) extruded from its level by its height; area, bounding box and point tests are computed
// from it.
namespace Autodesk.Revit.DB
{
    public class SpatialElementBoundaryOptions { }

    public class BoundarySegment
    {
        private readonly Curve _curve;
        internal BoundarySegment(Curve curve) { _curve = curve; }
        public Curve GetCurve() => _curve;
    }

    public abstract class SpatialElement : Element
    {
        private readonly List<List<Curve>> _loops;

        /// <summary>
        /// Fill: the region inside <paramref name="boundaryLoops"/> (the first the outer outline, the others holes),
        /// from its level's elevation up <paramref name="height"/> feet. Set LevelId to a level already in the model.
        /// No loops: an unplaced room.
        /// </summary>
        protected SpatialElement(double height, IEnumerable<IList<Curve>> boundaryLoops)
        {
            UnboundedHeight = height;
            _loops = boundaryLoops.Select(l => l.ToList()).ToList();
            AddParameter(BuiltInParameter.ROOM_NAME, string.Empty);
            AddParameter(BuiltInParameter.ROOM_NUMBER, string.Empty);
        }

        public double UnboundedHeight { get; }
        public Level Level => Document?.GetElement(LevelId) as Level;

        /// <summary>Name and number, as Revit shows a room; setting it sets the name.</summary>
        public override string Name
        {
            get => (get_Parameter(BuiltInParameter.ROOM_NAME).AsString() + " " + Number).Trim();
            set => get_Parameter(BuiltInParameter.ROOM_NAME).Set(value ?? string.Empty);
        }

        public string Number
        {
            get => get_Parameter(BuiltInParameter.ROOM_NUMBER).AsString();
            set => get_Parameter(BuiltInParameter.ROOM_NUMBER).Set(value ?? string.Empty);
        }

        /// <summary>Plan area in square feet: the outer loop less the holes; 0 when unplaced.</summary>
        public double Area => _loops.Count == 0 ? 0.0
            : Math.Max(0.0, Math.Abs(SignedArea(_loops[0])) - _loops.Skip(1).Sum(l => Math.Abs(SignedArea(l))));

        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) =>
            _loops.Select(l => (IList<BoundarySegment>)l.Select(c => new BoundarySegment(c)).ToList()).ToList();

        /// <summary>Inside the outline (even-odd over all loops) and between the floor and the height.</summary>
        public bool IsPointInRoom(XYZ point)
        {
            double z0 = Bottom;
            if (_loops.Count == 0 || point.Z < z0 || point.Z > z0 + UnboundedHeight) return false;
            bool inside = false;
            foreach (var loop in _loops)
            {
                List<XYZ> ring = Ring(loop);
                for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
                {
                    XYZ a = ring[i], b = ring[j];
                    if ((a.Y > point.Y) != (b.Y > point.Y)
                        && point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X)
                        inside = !inside;
                }
            }
            return inside;
        }

        private double Bottom => Level?.Elevation ?? 0.0;

        /// <summary>The loop as a closed polygon: each curve's points but its last, which the next curve starts at.</summary>
        private static List<XYZ> Ring(List<Curve> loop) =>
            loop.SelectMany(c => c.Tessellate().SkipLast(1)).ToList();

        private static double SignedArea(List<Curve> loop)
        {
            List<XYZ> r = Ring(loop);
            double a = 0;
            for (int i = 0, j = r.Count - 1; i < r.Count; j = i++) a += (r[j].X * r[i].Y) - (r[i].X * r[j].Y);
            return a / 2.0;
        }

        /// <summary>The box of the outline from the floor to the height.</summary>
        internal override IEnumerable<XYZ> ExtentPoints() =>
            _loops.SelectMany(Ring).SelectMany(p => new[] { new XYZ(p.X, p.Y, Bottom), new XYZ(p.X, p.Y, Bottom + UnboundedHeight) });
    }

    public partial class Document
    {
        /// <summary>The room (in the last phase: here, any) whose volume holds <paramref name="point"/>, or null.</summary>
        public Autodesk.Revit.DB.Architecture.Room GetRoomAtPoint(XYZ point) =>
            Elements.OfType<Autodesk.Revit.DB.Architecture.Room>().FirstOrDefault(r => r.IsPointInRoom(point));

        public Autodesk.Revit.DB.Mechanical.Space GetSpaceAtPoint(XYZ point) =>
            Elements.OfType<Autodesk.Revit.DB.Mechanical.Space>().FirstOrDefault(s => s.IsPointInRoom(point));
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        /// <summary>Fill: see SpatialElement.</summary>
        public Room(double height, params IList<Curve>[] boundaryLoops) : base(height, boundaryLoops) { }
        internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Rooms;
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class Space : SpatialElement
    {
        /// <summary>Fill: see SpatialElement.</summary>
        public Space(double height, params IList<Curve>[] boundaryLoops) : base(height, boundaryLoops) { }
    }
}
