/*
 * Turns picked points into Measurement records and formats lengths and angles as display text.
 * Units chooses metric or imperial text from one static switch shared by every caller. MeasureTool
 * collects snapped points one call at a time: AddPoint stores each hit and, once the kind's point
 * count is reached, builds the measurement and clears itself, so Kind should be set before the
 * first pick. For element distance the two picks are moved to the nearest pair of mesh vertices
 * read from the collider. PreviewLabel and PreviewSegment use the first stored point to show a
 * live result while the next point is chosen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;
using DalviRo.Avatar.Scene;

namespace DalviRo.Avatar.Review
{
    /// <summary>
    /// Length and angle formatting: millimetres or metres in metric mode, feet and inches otherwise.
    /// </summary>
    internal static class Units
    {
        /// <summary>
        /// Process-wide switch read when a label is built; labels already made keep the units they
        /// were made with.
        /// </summary>
        public static bool Metric = true;

        public static string Length(double feet)
        {
            if (Metric)
            {
                // 304.8 mm per foot; below 10 m whole millimetres are shown, above it metres with
                // three decimals: 1.5 ft gives "457 mm", 40 ft gives "12.192 m".
                double mm = feet * 304.8;
                return System.Math.Abs(mm) < 10000
                    ? mm.ToString("0", CultureInfo.InvariantCulture) + " mm"
                    : (mm / 1000.0).ToString("0.000", CultureInfo.InvariantCulture) + " m";
            }

            // Feet and decimal inches: 5.75 ft is 69 in, printed 5' 9.0"; -1.5 ft prints -1' 6.0"
            // with the sign kept apart from the magnitude.
            double inches = feet * 12.0;
            int ft = (int)System.Math.Floor(System.Math.Abs(inches) / 12.0);
            double rest = System.Math.Abs(inches) - ft * 12.0;
            string sign = inches < 0 ? "-" : "";
            return sign + ft.ToString(CultureInfo.InvariantCulture) + "' " + rest.ToString("0.0", CultureInfo.InvariantCulture) + "\"";
        }

        public static string Delta(double feet)
        {
            // The magnitude is formatted and the sign put in front, so the sign appears once in
            // either unit mode.
            string s = Length(System.Math.Abs(feet));
            return (feet < 0 ? "-" : "") + s;
        }
    }

    /// <summary>
    /// Measurement state machine: pick two or three points, get the distance / angle back. Points are in
    /// internal units.
    /// </summary>
    internal sealed class MeasureTool
    {
        /// <summary>
        /// Points and element refs are kept in parallel, one entry per pick at the same index.
        /// </summary>
        private readonly List<XYZ> _points = new List<XYZ>(3);
        private readonly List<ElementRef> _elements = new List<ElementRef>(3);
        /// <summary>
        /// Triangle index buffers filled by the collider, reused across element-distance
        /// measurements instead of allocated per measurement.
        /// </summary>
        private readonly List<int> _bufferA = new List<int>(4096), _bufferB = new List<int>(4096);
        private readonly MeshCollider _collider;

        public MeasureTool(MeshCollider collider) { _collider = collider; }

        public MeasureKind Kind;
        public int PendingCount { get { return _points.Count; } }

        public XYZ FirstPoint { get { return _points.Count > 0 ? _points[0] : null; } }

        /// <summary>
        /// Angle needs three picks and every other kind two; ElementDistance is handled in AddPoint
        /// before this is consulted.
        /// </summary>
        public static int PointsNeeded(MeasureKind k)
        {
            switch (k)
            {
                case MeasureKind.Angle: return 3;
                default: return 2;
            }
        }

        public void Reset() { _points.Clear(); _elements.Clear(); }

        /// <summary>Adds a picked point. Returns the evaluated measurement once enough points are there.</summary>
        public Measurement AddPoint(SnapHit hit)
        {
            // Null or invalid hits are ignored and leave the pending picks unchanged.
            if (hit == null || !hit.Valid) return null;
            _points.Add(hit.Point);
            // Only the element and link ids of the hit are recorded; the other ElementRef fields
            // stay unset here.
            _elements.Add(new ElementRef { ElementId = hit.ElementId, LinkId = hit.LinkId });

            if (Kind == MeasureKind.ElementDistance)
            {
                if (_points.Count < 2) return null;
                var ed = BuildElementDistance();
                // Clearing after each result makes the next pick start a new measurement.
                Reset();
                return ed;
            }
            if (_points.Count < PointsNeeded(Kind)) return null;

            var m = Build();
            Reset();
            return m;
        }

        /// <summary>
        /// p1 may be replaced by a projected point so that the stored segment matches the value
        /// measured.
        /// </summary>
        private Measurement Build()
        {
            XYZ p0 = _points[0];
            XYZ p1 = _points[1];
            var m = new Measurement
            {
                Kind = Kind,
                ElementA = _elements.Count > 0 ? _elements[0] : null,
                ElementB = _elements.Count > 1 ? _elements[1] : null
            };

            switch (Kind)
            {
                case MeasureKind.Horizontal:
                {
                    // Horizontal keeps only the XY distance and moves the end to the first pick's
                    // height: (0,0,0) to (3,4,10) gives 5 with stored end (3,4,0).
                    var proj = new XYZ(p1.X, p1.Y, p0.Z);
                    m.Value = System.Math.Sqrt((proj.X - p0.X) * (proj.X - p0.X) + (proj.Y - p0.Y) * (proj.Y - p0.Y));
                    m.Label = Units.Length(m.Value);
                    p1 = proj;
                    break;
                }
                case MeasureKind.Vertical:
                {
                    // Vertical keeps only the height difference and places the end straight above
                    // or below the first pick.
                    var proj = new XYZ(p0.X, p0.Y, _points[1].Z);
                    m.Value = System.Math.Abs(_points[1].Z - p0.Z);
                    m.Label = Units.Length(m.Value);
                    p1 = proj;
                    break;
                }
                case MeasureKind.Xyz:
                {
                    double dx = p1.X - p0.X, dy = p1.Y - p0.Y, dz = p1.Z - p0.Z;
                    m.Value = p0.DistanceTo(p1);
                    // Xyz stores the straight distance as the value and shows the signed per-axis
                    // deltas in the label.
                    m.Label = "dX " + Units.Delta(dx) + "   dY " + Units.Delta(dy) + "   dZ " + Units.Delta(dz)
                              + "   |d| " + Units.Length(m.Value);
                    break;
                }
                case MeasureKind.Angle:
                {
                    // The second pick is the vertex; the angle is between the directions to the
                    // first and third picks.
                    XYZ c = _points.Count > 2 ? _points[2] : p1;
                    XYZ a = p0 - p1, b = c - p1;
                    double la = a.GetLength(), lb = b.GetLength();
                    // If either pick coincides with the vertex, cos is taken as 1 and the angle is
                    // 0; clamping keeps Acos from returning NaN on rounding. Directions (1,0,0)
                    // and (0,1,0) give cos 0, shown as 90.0 deg.
                    double cos = (la > 1e-9 && lb > 1e-9) ? a.DotProduct(b) / (la * lb) : 1;
                    if (cos > 1) cos = 1; else if (cos < -1) cos = -1;
                    m.Value = System.Math.Acos(cos);
                    m.Label = (m.Value * 180.0 / System.Math.PI).ToString("0.0", CultureInfo.InvariantCulture) + " deg";
                    m.Points.Add(ToVec(p0));
                    m.Points.Add(ToVec(p1));
                    m.Points.Add(ToVec(c));
                    // Returns early because angles store three points, not two.
                    return m;
                }
                default:
                {
                    // Any other kind is measured as the straight distance between the two picks.
                    m.Value = p0.DistanceTo(p1);
                    m.Label = Units.Length(m.Value);
                    break;
                }
            }

            m.Points.Add(ToVec(p0));
            m.Points.Add(ToVec(p1));
            return m;
        }

        // ---------------------------------------------------- element distance

        private Measurement BuildElementDistance()
        {
            var m = new Measurement { Kind = MeasureKind.ElementDistance, ElementA = _elements[0], ElementB = _elements[1] };
            // These raw picks are kept unless a collider exists and both picks hit two different,
            // non-zero element ids.
            XYZ pa = _points[0], pb = _points[1];

            // refine both endpoints to the closest points of the two elements' meshes (vertex to vertex, coarse)
            if (_collider != null
                && _elements[0] != null && _elements[1] != null
                && _elements[0].ElementId != 0 && _elements[1].ElementId != 0
                && _elements[0].ElementId != _elements[1].ElementId)
            {
                // Each call fills its buffer with triangle indices that Gather later resolves to
                // corner points through GetTriangle.
                _collider.CollectElement(_elements[0].ElementId, _elements[0].LinkId, _bufferA, 20000);
                _collider.CollectElement(_elements[1].ElementId, _elements[1].LinkId, _bufferB, 20000);

                // Squared distances are compared to avoid a square root per pair; only the winning
                // pair is measured with DistanceTo.
                double best = double.MaxValue;
                XYZ bestA = pa, bestB = pb;
                // sample every n-th triangle to keep the cost bounded on very large elements
                var listA = new List<XYZ>(_bufferA.Count * 3);
                var listB = new List<XYZ>(_bufferB.Count * 3);
                Gather(_bufferA, listA);
                Gather(_bufferB, listB);

                // Brute-force search over every pair of sampled corners; with 1200 triangles on
                // each side that is 3600 × 3600, about 13 million comparisons.
                for (int i = 0; i < listA.Count; i++)
                {
                    XYZ va = listA[i];
                    for (int j = 0; j < listB.Count; j++)
                    {
                        XYZ vb = listB[j];
                        double dx = va.X - vb.X, dy = va.Y - vb.Y, dz = va.Z - vb.Z;
                        double d = dx * dx + dy * dy + dz * dz;
                        if (d < best) { best = d; bestA = va; bestB = vb; }
                    }
                }
                // If either element yielded no corners, best stays at MaxValue and the raw picks
                // are used.
                if (best < double.MaxValue) { pa = bestA; pb = bestB; }
            }

            m.Value = pa.DistanceTo(pb);
            m.Label = Units.Length(m.Value);
            m.Points.Add(ToVec(pa));
            m.Points.Add(ToVec(pb));
            return m;
        }

        /// <summary>
        /// Sampling stride is the integer count / 1200: 5000 triangles gives stride 4 and 1250
        /// sampled, while up to 2399 are all kept at stride 1. Each triangle adds its three
        /// corners, so shared vertices appear more than once.
        /// </summary>
        private void Gather(List<int> triangles, List<XYZ> into)
        {
            // bounded sampling: take at most ~1200 triangles per element so the O(n*m) pairing stays interactive.
            int stride = triangles.Count > 1200 ? triangles.Count / 1200 : 1;
            for (int i = 0; i < triangles.Count; i += stride)
            {
                // Triangles the collider cannot resolve are skipped.
                if (_collider.GetTriangle(triangles[i], out var a, out var b, out var c))
                { into.Add(a); into.Add(b); into.Add(c); }
            }
        }

        // ---------------------------------------------------------- conversion

        private static Vec3 ToVec(XYZ p) { return new Vec3(p.X, p.Y, p.Z); }

        /// <summary>
        /// Turns stored Vec3 points back into Revit points, for example to draw a saved
        /// measurement.
        /// </summary>
        public static XYZ ToXyz(Vec3 v) { return new XYZ(v.X, v.Y, v.Z); }

        /// <summary>Live label while the second point is being moved to.</summary>
        public string PreviewLabel(XYZ current)
        {
            // Returns null until a first point exists, so callers can show nothing.
            if (_points.Count == 0 || current == null) return null;
            XYZ a = _points[0];
            switch (Kind)
            {
                case MeasureKind.Horizontal:
                    return Units.Length(System.Math.Sqrt((current.X - a.X) * (current.X - a.X) + (current.Y - a.Y) * (current.Y - a.Y)));
                case MeasureKind.Vertical:
                    return Units.Length(System.Math.Abs(current.Z - a.Z));
                case MeasureKind.Xyz:
                    // The Xyz preview shows the deltas only, without the total distance.
                    return "dX " + Units.Delta(current.X - a.X) + "  dY " + Units.Delta(current.Y - a.Y) + "  dZ " + Units.Delta(current.Z - a.Z);
                default:
                    // Angle and every other kind preview the straight distance from the first
                    // pick.
                    return Units.Length(a.DistanceTo(current));
            }
        }

        /// <summary>Endpoints of the preview segment (projected for horizontal / vertical).</summary>
        public void PreviewSegment(XYZ current, out XYZ a, out XYZ b)
        {
            // Before any pick both ends are the current point, giving a zero-length segment.
            a = _points.Count > 0 ? _points[0] : current;
            b = current;
            if (a == null || b == null) return;
            // Same projections as Build, so the preview line matches the final stored segment.
            if (Kind == MeasureKind.Horizontal) b = new XYZ(b.X, b.Y, a.Z);
            else if (Kind == MeasureKind.Vertical) b = new XYZ(a.X, a.Y, b.Z);
        }
    }
}
