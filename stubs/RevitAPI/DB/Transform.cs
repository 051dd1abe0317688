// Stand-in for Revit's API (Autodesk.Revit.DB.Transform): only the members the add-ins call, with real affine maths.
namespace Autodesk.Revit.DB;

/// <summary>An affine transform: Origin plus three basis vectors (the columns of the matrix).</summary>
public class Transform
{
    public Transform(Transform source)
    {
        Origin = source.Origin; BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ;
    }

    private Transform(XYZ origin, XYZ bx, XYZ by, XYZ bz) { Origin = origin; BasisX = bx; BasisY = by; BasisZ = bz; }

    public XYZ Origin { get; set; }
    public XYZ BasisX { get; set; }
    public XYZ BasisY { get; set; }
    public XYZ BasisZ { get; set; }

    /// <summary>A new identity transform on every read, as the bases are settable.</summary>
    public static Transform Identity => new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

    public static Transform CreateTranslation(XYZ vector) => new Transform(vector, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

    /// <summary>Rotation by <paramref name="angle"/> radians about <paramref name="axis"/> through the origin (Rodrigues).</summary>
    public static Transform CreateRotation(XYZ axis, double angle)
    {
        XYZ k = axis.Normalize();
        double c = Math.Cos(angle), s = Math.Sin(angle);
        XYZ Rot(XYZ v) => v * c + k.CrossProduct(v) * s + k * (k.DotProduct(v) * (1 - c));
        return new Transform(XYZ.Zero, Rot(XYZ.BasisX), Rot(XYZ.BasisY), Rot(XYZ.BasisZ));
    }

    public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
    public XYZ OfPoint(XYZ p) => Origin + OfVector(p);

    /// <summary>this ∘ right: applies <paramref name="right"/> first.</summary>
    public Transform Multiply(Transform right) =>
        new Transform(OfPoint(right.Origin), OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ));

    public double Determinant => BasisX.DotProduct(BasisY.CrossProduct(BasisZ));

    public bool IsIdentity =>
        Origin.IsAlmostEqualTo(XYZ.Zero, 1e-9) && BasisX.IsAlmostEqualTo(XYZ.BasisX, 1e-9)
        && BasisY.IsAlmostEqualTo(XYZ.BasisY, 1e-9) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ, 1e-9);

    /// <summary>Orthogonal bases of one common length: no skew, no non-uniform scale.</summary>
    public bool IsConformal
    {
        get
        {
            double lx = BasisX.GetLength(), ly = BasisY.GetLength(), lz = BasisZ.GetLength();
            double tol = 1e-9 * Math.Max(1.0, lx);
            return lx > 1e-12
                && Math.Abs(lx - ly) <= tol && Math.Abs(lx - lz) <= tol
                && Math.Abs(BasisX.DotProduct(BasisY)) <= tol * lx && Math.Abs(BasisY.DotProduct(BasisZ)) <= tol * lx
                && Math.Abs(BasisZ.DotProduct(BasisX)) <= tol * lx;
        }
    }

    /// <summary>The inverse matrix (adjugate over determinant); a singular transform throws as Revit does.</summary>
    public Transform Inverse
    {
        get
        {
            double det = Determinant;
            if (Math.Abs(det) < 1e-15)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transform is not invertible.");
            // Rows of the inverse are the cross products of the columns, divided by the determinant.
            XYZ r0 = BasisY.CrossProduct(BasisZ) / det;
            XYZ r1 = BasisZ.CrossProduct(BasisX) / det;
            XYZ r2 = BasisX.CrossProduct(BasisY) / det;
            var inv = new Transform(XYZ.Zero,
                new XYZ(r0.X, r1.X, r2.X), new XYZ(r0.Y, r1.Y, r2.Y), new XYZ(r0.Z, r1.Z, r2.Z));
            inv.Origin = -inv.OfVector(Origin);
            return inv;
        }
    }
}
