namespace DalviRo.Avatar.Rendering;

/// <summary>
/// One cross-section of a swept body: its place along the bone's local Z in metres, its
/// semi-axes across X and Y, the offset of its centre, and the atlas region it is painted in.
/// </summary>
internal readonly struct Section
{
    public readonly double Z;
    public readonly double Rx;
    public readonly double Ry;
    public readonly double YOff;
    public readonly double XOff;
    public readonly int Region;

    public Section(double z, double rx, double ry, double yOff, int region, double xOff = 0)
    {
        Z = z;
        Rx = rx;
        Ry = ry;
        YOff = yOff;
        XOff = xOff;
        Region = region;
    }
}
