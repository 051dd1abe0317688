// Stand-in for Revit's API (BoundingBoxXYZ, Outline): only the members the add-ins call, computed from their points.
namespace Autodesk.Revit.DB;

/// <summary>A box given by Min and Max in its own frame; Transform carries that frame to model coordinates.</summary>
public class BoundingBoxXYZ
{
    public XYZ Min { get; set; } = XYZ.Zero;
    public XYZ Max { get; set; } = XYZ.Zero;
    public Transform Transform { get; set; } = Transform.Identity;

    /// <summary>The eight corners in model coordinates.</summary>
    internal IEnumerable<XYZ> WorldCorners()
    {
        for (int i = 0; i < 8; i++)
            yield return Transform.OfPoint(new XYZ((i & 1) == 0 ? Min.X : Max.X, (i & 2) == 0 ? Min.Y : Max.Y, (i & 4) == 0 ? Min.Z : Max.Z));
    }

    /// <summary>The axis-aligned model-space box around <paramref name="points"/>, or null when there are none.</summary>
    internal static BoundingBoxXYZ Around(IEnumerable<XYZ> points)
    {
        double x0 = double.MaxValue, y0 = double.MaxValue, z0 = double.MaxValue;
        double x1 = double.MinValue, y1 = double.MinValue, z1 = double.MinValue;
        bool any = false;
        foreach (XYZ p in points)
        {
            any = true;
            x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y); z0 = Math.Min(z0, p.Z);
            x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y); z1 = Math.Max(z1, p.Z);
        }
        return any ? new BoundingBoxXYZ { Min = new XYZ(x0, y0, z0), Max = new XYZ(x1, y1, z1) } : null;
    }
}

/// <summary>An axis-aligned box in model coordinates, for bounding-box filters.</summary>
public class Outline
{
    public Outline(XYZ minimumPoint, XYZ maximumPoint)
    {
        MinimumPoint = minimumPoint;
        MaximumPoint = maximumPoint;
    }

    public XYZ MinimumPoint { get; }
    public XYZ MaximumPoint { get; }

    /// <summary>True when the two boxes overlap or touch within <paramref name="tolerance"/>.</summary>
    public bool Intersects(Outline outline, double tolerance) =>
        MinimumPoint.X - tolerance <= outline.MaximumPoint.X && outline.MinimumPoint.X - tolerance <= MaximumPoint.X
        && MinimumPoint.Y - tolerance <= outline.MaximumPoint.Y && outline.MinimumPoint.Y - tolerance <= MaximumPoint.Y
        && MinimumPoint.Z - tolerance <= outline.MaximumPoint.Z && outline.MinimumPoint.Z - tolerance <= MaximumPoint.Z;
}
