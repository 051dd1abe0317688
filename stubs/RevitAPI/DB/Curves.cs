// Stand-in for Revit's API (Curve, Line, CurveLoop): only the members the add-ins call, with real geometry.
using System.Collections;

namespace Autodesk.Revit.DB;

public abstract class Curve : GeometryObject
{
    public abstract XYZ GetEndPoint(int index);
    public abstract double Length { get; }

    /// <summary>The point at <paramref name="parameter"/>: 0..1 along the curve when normalized, else 0..Length.</summary>
    public abstract XYZ Evaluate(double parameter, bool normalized);

    /// <summary>Points along the curve, ends included.</summary>
    public abstract IList<XYZ> Tessellate();

    internal override IEnumerable<XYZ> Points() => Tessellate();
}

public class Line : Curve
{
    private readonly XYZ _p0, _p1;
    private Line(XYZ p0, XYZ p1) { _p0 = p0; _p1 = p1; }

    /// <summary>A bound line; Revit refuses lines shorter than its short-curve tolerance (1/256 ft).</summary>
    public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
    {
        if (endpoint1.DistanceTo(endpoint2) < 1.0 / 256.0)
            throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance.");
        return new Line(endpoint1, endpoint2);
    }

    public override XYZ GetEndPoint(int index) => index switch { 0 => _p0, 1 => _p1, _ => throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(index)) };
    public override double Length => _p0.DistanceTo(_p1);
    public override XYZ Evaluate(double parameter, bool normalized) => _p0 + (_p1 - _p0) * (normalized ? parameter : parameter / Length);
    public override IList<XYZ> Tessellate() => new List<XYZ> { _p0, _p1 };
    internal override GeometryObject Transformed(Transform transform) => CopyStyle(new Line(transform.OfPoint(_p0), transform.OfPoint(_p1)));
}

/// <summary>A chain of curves, each starting where the last one ended.</summary>
public class CurveLoop : IEnumerable<Curve>
{
    private readonly List<Curve> _curves;
    private CurveLoop(List<Curve> curves) { _curves = curves; }

    public static CurveLoop Create(IList<Curve> curves)
    {
        for (int i = 1; i < curves.Count; i++)
            if (!curves[i - 1].GetEndPoint(1).IsAlmostEqualTo(curves[i].GetEndPoint(0), 1e-6))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The curves are not contiguous.");
        return new CurveLoop(curves.ToList());
    }

    public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
