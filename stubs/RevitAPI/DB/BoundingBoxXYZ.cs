// Stand-in for Revit's API (BoundingBoxXYZ, Outline): only the members the add-ins call, computed from their points.
namespace Autodesk.Revit.DB;

/// <summary>A box given by Min and Max in its own frame; Transform carries that frame to model coordinates.</summary>
public class BoundingBoxXYZ
{
    public XYZ Min { get; set; } = XYZ.Zero;
    public XYZ Max { get; set; } = XYZ.Zero;
    public Transform Transform { get; set; } = Transform.Identity;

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

    /// <summary>True when the two boxes overlap or touch.</summary>
    internal bool Intersects(Outline outline) =>
        MinimumPoint.X <= outline.MaximumPoint.X && outline.MinimumPoint.X <= MaximumPoint.X
        && MinimumPoint.Y <= outline.MaximumPoint.Y && outline.MinimumPoint.Y <= MaximumPoint.Y
        && MinimumPoint.Z <= outline.MaximumPoint.Z && outline.MinimumPoint.Z <= MaximumPoint.Z;
}
