// Stand-in for Revit's API (geometry): only the members the add-ins call. A Solid is a box — Min/Max in a local
// frame carried to the model by a Transform, so also any parallelepiped — whose volume, faces, triangulation and
// bounding box are computed from it. Meshes hold their vertices and triangles; a GeometryInstance places a
// symbol's geometry by its transform.
using System.Collections;

namespace Autodesk.Revit.DB;

public enum Visibility { Visible, Invisible }

public enum ViewDetailLevel { Coarse, Medium, Fine }

public class Options
{
    public bool ComputeReferences { get; set; }
    public bool IncludeNonVisibleObjects { get; set; }
    public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
}

public abstract class GeometryObject
{
    /// <summary>Fill: Invisible objects are handed out only when Options.IncludeNonVisibleObjects is set.</summary>
    public Visibility Visibility { get; set; } = Visibility.Visible;

    /// <summary>Fill: the graphics style (subcategory) the object is drawn with.</summary>
    public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;

    /// <summary>Points whose box is the object's box, in the object's coordinates.</summary>
    internal abstract IEnumerable<XYZ> Points();

    /// <summary>A copy carried by <paramref name="transform"/>.</summary>
    internal abstract GeometryObject Transformed(Transform transform);

    internal T CopyStyle<T>(T copy) where T : GeometryObject
    {
        copy.Visibility = Visibility;
        copy.GraphicsStyleId = GraphicsStyleId;
        return copy;
    }
}

public class GeometryElement : IEnumerable<GeometryObject>
{
    private readonly List<GeometryObject> _objects;
    internal GeometryElement(List<GeometryObject> objects) { _objects = objects; }
    public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A family symbol's geometry placed by an instance's transform.</summary>
public class GeometryInstance : GeometryObject
{
    private readonly List<GeometryObject> _symbolGeometry;

    internal GeometryInstance(List<GeometryObject> symbolGeometry, Transform transform)
    {
        _symbolGeometry = symbolGeometry;
        Transform = transform;
    }

    private Transform Transform { get; }

    public GeometryElement GetInstanceGeometry() => new GeometryElement(_symbolGeometry.Select(g => g.Transformed(Transform)).ToList());

    internal override IEnumerable<XYZ> Points() => _symbolGeometry.SelectMany(g => g.Points()).Select(Transform.OfPoint);

    internal override GeometryObject Transformed(Transform transform) => CopyStyle(new GeometryInstance(_symbolGeometry, transform.Multiply(Transform)));
}

/// <summary>A box solid: the points Min..Max of its own frame, placed in the model by Frame.</summary>
public class Solid : GeometryObject
{
    private readonly XYZ _min, _max;
    private readonly Transform _frame;

    /// <summary>Fill: the box from <paramref name="min"/> to <paramref name="max"/> in the frame <paramref name="transform"/> (identity when null).</summary>
    public Solid(XYZ min, XYZ max, Transform transform = null)
    {
        _min = new XYZ(Math.Min(min.X, max.X), Math.Min(min.Y, max.Y), Math.Min(min.Z, max.Z));
        _max = new XYZ(Math.Max(min.X, max.X), Math.Max(min.Y, max.Y), Math.Max(min.Z, max.Z));
        _frame = transform == null ? Transform.Identity : new Transform(transform);
    }

    /// <summary>Fill: the material of every face.</summary>
    public ElementId MaterialElementId { get; set; } = ElementId.InvalidElementId;

    public double Volume
    {
        get
        {
            XYZ d = _max - _min;
            return Math.Abs(_frame.Determinant) * d.X * d.Y * d.Z;
        }
    }

    /// <summary>The six faces, or none for an empty (zero-volume) solid.</summary>
    public FaceArray Faces
    {
        get
        {
            var faces = new FaceArray();
            if (Volume <= 0) return faces;
            XYZ[] c = Corners();
            XYZ centre = (c[0] + c[7]) * 0.5;
            // Each face by its four corner indices (bit 0 = x, bit 1 = y, bit 2 = z), walked around the face.
            int[][] quads = { new[] { 0, 2, 6, 4 }, new[] { 1, 5, 7, 3 }, new[] { 0, 4, 5, 1 }, new[] { 2, 3, 7, 6 }, new[] { 0, 1, 3, 2 }, new[] { 4, 6, 7, 5 } };
            foreach (int[] q in quads)
            {
                XYZ[] p = { c[q[0]], c[q[1]], c[q[2]], c[q[3]] };
                XYZ faceCentre = (p[0] + p[2]) * 0.5;
                // Keep the walk counter-clockwise seen from outside, whatever the frame's handedness.
                if ((p[1] - p[0]).CrossProduct(p[3] - p[0]).DotProduct(faceCentre - centre) < 0)
                    p = new[] { p[0], p[3], p[2], p[1] };
                faces.Add(new PlanarFace(p, MaterialElementId));
            }
            return faces;
        }
    }

    public BoundingBoxXYZ GetBoundingBox() => new BoundingBoxXYZ { Min = _min, Max = _max, Transform = new Transform(_frame) };

    internal XYZ[] Corners()
    {
        var c = new XYZ[8];
        for (int i = 0; i < 8; i++)
            c[i] = _frame.OfPoint(new XYZ((i & 1) == 0 ? _min.X : _max.X, (i & 2) == 0 ? _min.Y : _max.Y, (i & 4) == 0 ? _min.Z : _max.Z));
        return c;
    }

    internal override IEnumerable<XYZ> Points() => Corners();

    internal override GeometryObject Transformed(Transform transform) =>
        CopyStyle(new Solid(_min, _max, transform.Multiply(_frame)) { MaterialElementId = MaterialElementId });

    /// <summary>
    /// True when the two boxes share a positive volume: no separating axis among the face normals of both and
    /// the cross products of their edges leaves a gap or mere contact.
    /// </summary>
    internal bool Overlaps(Solid other)
    {
        if (Volume <= 0 || other.Volume <= 0) return false;
        XYZ[] a = Corners(), b = other.Corners();
        XYZ[] ea = { a[1] - a[0], a[2] - a[0], a[4] - a[0] };
        XYZ[] eb = { b[1] - b[0], b[2] - b[0], b[4] - b[0] };
        var axes = new List<XYZ>
        {
            ea[0].CrossProduct(ea[1]), ea[1].CrossProduct(ea[2]), ea[2].CrossProduct(ea[0]),
            eb[0].CrossProduct(eb[1]), eb[1].CrossProduct(eb[2]), eb[2].CrossProduct(eb[0]),
        };
        foreach (XYZ u in ea)
            foreach (XYZ v in eb)
                axes.Add(u.CrossProduct(v));
        foreach (XYZ raw in axes)
        {
            if (raw.GetLength() < 1e-12) continue;
            XYZ n = raw.Normalize();
            double aMin = a.Min(p => p.DotProduct(n)), aMax = a.Max(p => p.DotProduct(n));
            double bMin = b.Min(p => p.DotProduct(n)), bMax = b.Max(p => p.DotProduct(n));
            if (Math.Min(aMax, bMax) - Math.Max(aMin, bMin) <= 1e-9) return false;
        }
        return true;
    }
}

public class FaceArray : IEnumerable
{
    private readonly List<Face> _faces = new();
    internal void Add(Face face) => _faces.Add(face);
    public int Size => _faces.Count;
    public IEnumerator GetEnumerator() => _faces.GetEnumerator();
}

public abstract class Face
{
    protected Face(ElementId materialElementId) { MaterialElementId = materialElementId; }
    public ElementId MaterialElementId { get; }
    public abstract Mesh Triangulate();

    /// <summary>Triangulation at a level of detail in 0..1; a planar quad needs two triangles at any level.</summary>
    public Mesh Triangulate(double levelOfDetail) => Triangulate();
}

/// <summary>A planar quadrilateral face, its corners counter-clockwise seen from outside.</summary>
public class PlanarFace : Face
{
    private readonly XYZ[] _corners;
    internal PlanarFace(XYZ[] corners, ElementId materialElementId) : base(materialElementId) { _corners = corners; }
    public override Mesh Triangulate() => new Mesh(_corners, new[] { 0, 1, 2, 0, 2, 3 }) { MaterialElementId = MaterialElementId };
}

/// <summary>A triangle mesh: vertices and, per triangle, three vertex indices.</summary>
public class Mesh : GeometryObject
{
    private readonly List<XYZ> _vertices;
    private readonly int[] _indices;

    /// <summary>Fill: a mesh from its vertices and a flat list of three indices per triangle.</summary>
    public Mesh(IEnumerable<XYZ> vertices, IEnumerable<int> triangleIndices)
    {
        _vertices = vertices.ToList();
        _indices = triangleIndices.ToArray();
    }

    /// <summary>Fill: the material of the whole mesh.</summary>
    public ElementId MaterialElementId { get; set; } = ElementId.InvalidElementId;

    public IList<XYZ> Vertices => _vertices.AsReadOnly();
    public int NumTriangles => _indices.Length / 3;

    public MeshTriangle get_Triangle(int index)
    {
        if (index < 0 || index >= NumTriangles) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(index));
        return new MeshTriangle((uint)_indices[3 * index], (uint)_indices[3 * index + 1], (uint)_indices[3 * index + 2]);
    }

    internal override IEnumerable<XYZ> Points() => _vertices;

    internal override GeometryObject Transformed(Transform transform) =>
        CopyStyle(new Mesh(_vertices.Select(transform.OfPoint), _indices) { MaterialElementId = MaterialElementId });
}

public class MeshTriangle
{
    private readonly uint[] _index;
    internal MeshTriangle(uint a, uint b, uint c) { _index = new[] { a, b, c }; }
    public uint get_Index(int idx) => _index[idx];
}

public static class SolidUtils
{
    public static Solid CreateTransformed(Solid solid, Transform transform) => (Solid)solid.Transformed(transform);
}

public static class GeometryCreationUtilities
{
    /// <summary>
    /// Extrudes a closed loop of four lines (a rectangle or parallelogram — the profiles the add-ins build) along
    /// <paramref name="extrusionDir"/> by <paramref name="extrusionDist"/>. Other profiles are refused.
    /// </summary>
    public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
    {
        if (profileLoops == null || profileLoops.Count != 1)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The stand-in extrudes one profile loop.");
        List<Curve> curves = profileLoops[0].ToList();
        if (curves.Count != 4 || curves.Any(c => c is not Line))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The stand-in extrudes a loop of four lines.");
        if (extrusionDist <= 0)
            throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(extrusionDist));
        XYZ a = curves[0].GetEndPoint(0), b = curves[1].GetEndPoint(0), c = curves[2].GetEndPoint(0), d = curves[3].GetEndPoint(0);
        if (!(a + (c - b)).IsAlmostEqualTo(d, 1e-6))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The stand-in extrudes parallelogram profiles only.");
        XYZ u = b - a, v = d - a, w = extrusionDir.Normalize();
        if (Math.Abs(u.CrossProduct(v).Normalize().DotProduct(w)) < 1e-9)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The extrusion direction lies in the profile's plane.");
        var frame = Transform.Identity;
        frame.Origin = a;
        frame.BasisX = u.Normalize();
        frame.BasisY = v.Normalize();
        frame.BasisZ = w;
        return new Solid(XYZ.Zero, new XYZ(u.GetLength(), v.GetLength(), extrusionDist), frame);
    }
}
