using DalviRo.Avatar.Character;

namespace DalviRo.Avatar.Rendering;

/// <summary>
/// The fourteen regions of the avatar's colour atlas (AvatarTexture paints them in this order):
/// their names, the material each is shaded with, and how much of the atlas each deserves.
/// </summary>
internal static class AvatarAtlas
{
    private static readonly string[] Names =
    {
        "skin", "face", "hair", "top", "top_dark", "trouser", "knee",
        "shoe", "belt", "accent", "hand", "finger", "eye", "hair_tip",
    };

    /// <summary>
    /// Region → index into the avatar's materials, which follow MaterialKind: CharacterLoader's
    /// own region table, so the two never disagree.
    /// </summary>
    public static readonly int[] RegionMaterial = Array.ConvertAll(CharacterLoader.RegionMaterial, k => (int)k);

    /// <summary>
    /// Texel density weight per region. The face carries painted features and is looked at most,
    /// so it gets twice the density of the rest.
    /// </summary>
    public static readonly double[] Visibility =
    {
        1, 2, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1,
    };

    /// <summary>
    /// Narrowest cell per region in texels. The face and the eyes are small surfaces that hold
    /// painted detail (brows, lips, iris and pupil), which would blur at their measured size.
    /// </summary>
    public static readonly int[] MinWidth =
    {
        16, 128, 16, 16, 16, 16, 16, 16, 16, 16, 16, 16, 64, 16,
    };

    /// <summary>The region's name, or its number when it is outside the table.</summary>
    public static string Name(int region) =>
        region >= 0 && region < Names.Length ? Names[region] : region.ToString();
}
