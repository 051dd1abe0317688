using Autodesk.Revit.DB;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Rendering;
using Xunit;

namespace DalviRo.Tests.Avatar;

/// <summary>The walker's figure: its rig, its skinned mesh, and the state machine that picks the gait.</summary>
public class CharacterTests
{
    private static double Metres(double feet) => AvatarUnits.ToMeters(feet);

    [Fact]
    public void Rest_pose_leaves_every_bone_where_it_was_bound_and_a_swung_thigh_carries_its_knee()
    {
        var skeleton = new Skeleton(CharacterPreset.Leon(), 1.0);

        skeleton.Apply(new Pose());

        for (int b = 0; b < Skeleton.BoneCount; b++)
        {
            Transform3 s = skeleton.Skin[b];
            double[] got = { s.A00, s.A01, s.A02, s.A10, s.A11, s.A12, s.A20, s.A21, s.A22, s.Tx, s.Ty, s.Tz };
            double[] identity = { 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0 };
            for (int i = 0; i < 12; i++) Assert.Equal(identity[i], got[i], 9);
        }

        var pose = new Pose();
        pose.Rx[23] = 0.5;
        skeleton.Apply(pose);

        // The left knee swings toward +Y, about the hip, by the thigh's length; the right stays.
        Transform3 rest = skeleton.RestWorld[24], knee = skeleton.World[24];
        Assert.Equal(AvatarUnits.M(0.44) * Math.Sin(0.5), knee.Ty - rest.Ty, 9);
        Assert.Equal(AvatarUnits.M(0.44) * (1 - Math.Cos(0.5)), knee.Tz - rest.Tz, 9);
        Assert.Equal(skeleton.RestWorld[28].Ty, skeleton.World[28].Ty, 12);
        // Skin takes the knee's rest place to its posed one.
        Transform3 skin = skeleton.Skin[24];
        Assert.Equal(knee.Ty, skin.A10 * rest.Tx + skin.A11 * rest.Ty + skin.A12 * rest.Tz + skin.Ty, 9);
        Assert.Equal(knee.Tz, skin.A20 * rest.Tx + skin.A21 * rest.Ty + skin.A22 * rest.Tz + skin.Tz, 9);
    }

    [Fact]
    public void Procedural_avatar_is_skinned_with_whole_weights_and_strides_its_legs_when_walking()
    {
        CharacterPreset preset = CharacterPreset.Leon();
        double scale = preset.Height / Skeleton.DesignHeight;
        // The mesh the avatar builds, as it builds it: every vertex's weights sum to one.
        SkinnedMesh mesh = BodyBuilder.Build(preset, new Skeleton(preset, scale), scale);
        for (int v = 0; v < mesh.VertexCount; v++)
        {
            double sum = 0;
            for (int k = 0; k < mesh.Influences[v]; k++) sum += mesh.BoneWeight[v * SkinnedMesh.MaxInfluences + k];
            Assert.Equal(1.0, sum, 6);
        }

        var avatar = new ProceduralAvatar(preset);
        Assert.True(avatar.VertexCount > 1000);
        Assert.Equal(avatar.VertexCount, avatar.LocalPositions.Length);
        Assert.Equal(avatar.VertexCount, avatar.Asset.VertexCount);
        Assert.Null(avatar.Asset.Validate());

        // Vertices bound mostly to each foot; how far apart the two feet stand along the walk.
        var left = Enumerable.Range(0, avatar.VertexCount).Where(v => avatar.Asset.BoneIndex[v * 4] == 25).ToArray();
        var right = Enumerable.Range(0, avatar.VertexCount).Where(v => avatar.Asset.BoneIndex[v * 4] == 29).ToArray();
        Assert.NotEmpty(left);
        Assert.NotEmpty(right);
        double Apart() => Metres(Math.Abs(left.Average(v => avatar.LocalPositions[v].Y) - right.Average(v => avatar.LocalPositions[v].Y)));
        double standing = Apart();

        double widest = 0;
        var walk = new LocomotionSample { Forward = AvatarUnits.M(1.45), Grounded = true };
        for (int i = 0; i < 120; i++)
        {
            walk.Y += walk.Forward / 60.0;
            avatar.Motion = walk;
            avatar.Update(1.0 / 60.0, Locomotion.Walk, walk.Forward);
            widest = Math.Max(widest, Apart());
        }

        Assert.True(standing < 0.05, "feet " + standing + " m apart at rest");
        Assert.True(widest > 0.3, "feet at most " + widest + " m apart while walking");
    }

    [Fact]
    public void Graph_starts_a_walk_as_speed_rises_holds_its_gait_between_the_enter_and_exit_speeds_and_jumps_once_airborne()
    {
        var graph = new LocoGraph();
        const double dt = 1.0 / 60.0;
        for (int i = 0; i < 10; i++) graph.Update(dt, 0.0, 0, 0, false, 0);
        Assert.Equal(LocoState.Idle, graph.State);

        graph.Update(dt, 1.2, 0, 0, false, 0);
        Assert.Equal(LocoState.StartWalk, graph.State);
        graph.Update(dt, 1.2, 0, 0, false, 0);
        Assert.True(graph.PhaseDriven);

        for (int i = 0; i < 29; i++) graph.Update(dt, 1.2, 0, 0, false, 0);
        Assert.Equal(LocoState.Walk, graph.State);
        Assert.Equal(1.0, graph.Move);
        Assert.False(graph.PhaseDriven);

        void Hold(double speed, double seconds) { for (int i = 0; i < seconds / dt; i++) graph.Update(dt, speed, 0, 0.3, false, 0); }
        Hold(0.1, 1.0);                       // under the start speed, over the stop speed
        Assert.Equal(LocoState.Walk, graph.State);
        Hold(2.5, 1.0);
        Assert.Equal(LocoState.Run, graph.State);
        Hold(2.0, 1.0);                       // under the run speed, over the run's exit
        Assert.Equal(LocoState.Run, graph.State);
        Hold(1.5, 0.1);
        Assert.Equal(LocoState.Walk, graph.State);
        Hold(0.05, 1.0);
        Assert.Equal(LocoState.Idle, graph.State);

        // Off the ground for a tenth of a second at 60 frames a second: the jump begins.
        for (int i = 0; i < 6; i++) graph.Update(dt, 0.05, 0, 0.3, true, 0);
        Assert.Equal(LocoState.Jump, graph.State);
    }
}
