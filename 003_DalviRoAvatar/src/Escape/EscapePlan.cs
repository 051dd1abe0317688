using DalviRo.Avatar.Review;

namespace DalviRo.Avatar.Escape;

/// <summary>A corrected route, and the parts of it that were stepped over rather than walked round.</summary>
internal sealed class EscapePlan
{
    /// <summary>How many steps could not be walked round.</summary>
    public int BlockedSteps;
    public double BlockedFeet;

    public bool Clean => BlockedSteps == 0;
    public List<Vec3> Points = new();
    public List<bool> Blocked = new();
}
