namespace DalviRo.Avatar.Rendering;

/// <summary>The hair a preset is cut in; each style picks its shell, cards and shape.</summary>
internal enum HairStyle
{
    Short = 0,
    SideSwept,
    SweptFringe,
    Bob,
    Ponytail,
    BaldCrown
}

/// <summary>
/// One ribbon of hair laid over the scalp, in metres on the hair bone: it roots at an azimuth and
/// height, drifts round and drops towards its tip, and stands off the skull by a lift that grows
/// from root to tip and flares at the end.
/// </summary>
internal struct HairCard
{
    public double Azimuth;      // radians, at the root
    public double Drift;        // radians turned from root to tip
    public double ZRoot;        // root height
    public double ZDrop;        // fall from root to tip
    public double HalfWidth;
    public double LiftRoot;     // stand-off from the surface at the root
    public double LiftTip;      // and at the tip
    public double Flare;        // extra stand-off towards the tip
}
