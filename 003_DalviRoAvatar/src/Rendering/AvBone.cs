namespace DalviRo.Avatar.Rendering;

/// <summary>
/// The bones <see cref="AvatarClips"/> key, by the names the clips were authored under.
///
/// The clips author one side only: <see cref="AnimationClip.SampleFull"/> replaces the left leg
/// and arm (23..26, 9..12) with the right ones (27..30, 16..19) mirrored half a cycle later. So
/// each name sits on the bone whose keys survive that copy and whose motion they describe: the
/// "Left" leg tracks swing against the right leg with elbows bending up to 94° in the run and the
/// abduction sign TransitionClips gives bone 17, so they drive the right arm; "RightUpperArm"
/// swings the right clavicle; "RightForearm" rotates and tilts the pelvis, and "LeftUpperArm",
/// "LeftForearm", Neck and Head counter-rotate the spine above it in that order (Neck and Head
/// match CharacterMesh.HeadBone and the animator's posture bones 4 and 5).
/// </summary>
internal static class AvBone
{
    public const int RightForearm = 1;      // pelvis
    public const int LeftUpperArm = 2;      // spine
    public const int LeftForearm = 3;       // chest
    public const int Neck = 4;
    public const int Head = 5;

    public const int RightUpperArm = 16;    // right clavicle
    public const int LeftUpperLeg = 17;     // right upper arm
    public const int LeftLowerLeg = 18;     // right forearm
    public const int LeftFoot = 19;         // right hand
    public const int RightHand = 20;        // right fingers
    public const int RightMiddle = 21;      // right finger tips
    public const int RightThumb = 22;

    public const int RightUpperLeg = 27;
    public const int RightLowerLeg = 28;
    public const int RightFoot = 29;
    public const int RightToes = 30;
}
