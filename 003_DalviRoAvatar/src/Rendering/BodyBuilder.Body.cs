/*
 * Builds the whole avatar mesh for a preset. Build makes a builder over the skeleton, BuildBody
 * fills its shared vertex, index and region-size buffers, and Finish packs them into a
 * SkinnedMesh. When a character mesh loads for the preset, it supplies the body and only hair it
 * lacks is added. Otherwise every part is swept from cross-section tables along the skeleton's
 * bones through Chain and Rigid. Each Section row gives a height along its bone, two radii, a
 * sideways Y offset and an atlas region, with radii scaled by the preset's body dimensions. The
 * character mesh must be emitted first, since Finish treats the vertices before _importedVertices
 * as the imported stream.
 */
using DalviRo.Avatar.Core;

namespace DalviRo.Avatar.Rendering;

internal sealed partial class BodyBuilder
{
    /// <summary>
    /// Each call uses a fresh builder because its buffers and region measurements only accumulate,
    /// and Finish lays out the atlas from everything emitted before it.
    /// </summary>
    public static SkinnedMesh Build(CharacterPreset preset, Skeleton skeleton, double scale)
    {
        var builder = new BodyBuilder(skeleton, scale);
        builder.BuildBody(preset);
        return builder.Finish();
    }

    private void BuildBody(CharacterPreset p)
    {
        // Tried first so that any imported vertices occupy the start of the buffers; Finish leaves
        // exactly that leading stretch out of UV remapping.
        _meshBody = EmitCharacterMesh(p);
        if (_meshBody)
        {
            // The imported mesh brings its own body; only hair is added when it has none.
            if (!_importedHair)
                BuildHead(p);
            return;
        }

        // Hand-built path. The torso chain ends by ramping into bone 5, the same bone every head
        // vertex is bound to, so the neck blends into the head.
        BuildTorso(p);
        BuildHead(p);
        // The side sign of -1 or 1 mirrors the finger offsets and selects the matching shape
        // field. The integers name the bones: clavicle, upper arm, forearm, hand, finger and thumb
        // for arms, and thigh, shin, foot and toe for legs.
        BuildArm(p, -1, 9, 10, 11, 12, 13, 15);
        BuildArm(p, 1, 16, 17, 18, 19, 20, 22);
        BuildLeg(p, -1, 23, 24, 25, 26);
        BuildLeg(p, 1, 27, 28, 29, 30);
    }

    // ---------------------------------------------------------------------------------------
    // Torso: one body of revolution from the pelvis through the spine to the neck.
    // ---------------------------------------------------------------------------------------

    private void BuildTorso(CharacterPreset p)
    {
        double hip = p.Hips;
        double chest = p.Chest;
        double shoulder = p.Shoulders;
        // A jacket also adds a collar band after the chain: 14 sides on bone 3, no caps, in the
        // same bone-3 frame as the ribcage rows.
        bool jacket = p.Jacket;
        // A jacket moves the pelvis's upper band to region 4 and widens that band and the waist
        // rows by 5%. Without a jacket the band stays in region 3 at its plain size.
        int garmentAttachment = jacket ? 4 : 3;
        double jacketFlare = jacket ? 1.05 : 1;

        // radiusX, radiusY, yOff, region - see Section.
        Section[] pelvis =
        {
            new Section(-0.15, 0.132 * hip, 0.096 * hip, 0.004, 5),
            new Section(-0.08, 0.162 * hip, 0.112 * hip, 0.002, 5),
            new Section(-0.02, 0.166 * hip, 0.113 * hip, 0.000, 5),
            new Section(0.036, 0.157 * hip, 0.106 * hip, 0.000, 8),
            new Section(0.068, 0.151 * hip * jacketFlare, 0.102 * hip * jacketFlare, 0.000, garmentAttachment),
            new Section(0.1, 0.146 * chest * jacketFlare, 0.099 * chest * jacketFlare, 0.000, 3),
        };
        // The abdomen's first row repeats the pelvis's last row, so the surface carries on across
        // the joint between bones 1 and 2. If both rows land at the same height, Chain merges them
        // by averaging.
        Section[] abdomen =
        {
            new Section(0, 0.146 * chest * jacketFlare, 0.099 * chest * jacketFlare, 0.000, 3),
            new Section(0.09, 0.128 * chest, 0.090 * chest, 0.002, 3),
            new Section(0.19, 0.152 * chest, 0.102 * chest, 0.004, 3),
        };
        // The radius factor switches from chest to shoulders near the top. The last two rows use
        // fixed radii, so the neck base does not scale with the shoulders, and the final row
        // repeats the neck's first.
        Section[] ribcage =
        {
            new Section(0, 0.154 * chest, 0.103 * chest, 0.004, 3),
            new Section(0.09, 0.182 * chest, 0.113 * chest, 0.006, 3),
            new Section(0.17, 0.215 * shoulder, 0.120 * shoulder, 0.004, 3),
            new Section(0.215, 0.222 * shoulder, 0.118 * shoulder, 0, 3),
            new Section(0.245, 0.198 * shoulder, 0.108 * shoulder, -0.002, 3),
            new Section(0.272, 0.132 * shoulder, 0.094 * shoulder, -0.004, 4),
            new Section(0.29, 0.086, 0.073, -0.004, 4),
        };
        // With a jacket the second row is region 9 instead of 0. Each region change makes Chain
        // insert a duplicated ring, so neighbouring regions meet along coincident vertices without
        // sharing any.
        Section[] neck =
        {
            new Section(0, 0.086, 0.073, -0.004, 4),
            new Section(0.012, 0.058, 0.055, 0, jacket ? 9 : 0),
            new Section(0.04, 0.05, 0.048, 0.002, 0),
            new Section(0.07, 0.048, 0.047, 0.004, 0),
        };

        // Bones 1 to 4 carry the four profiles in order. Bone 5 is attached after them, so the top
        // rings ramp into it, and nothing is attached before. The pelvis end is capped and the
        // neck end left open, and the Torso shape field scales the radii around each 14-sided
        // ring.
        Chain(14, new[] { 1, 2, 3, 4 }, new[] { pelvis, abdomen, ribcage, neck },
            -1, 5, true, false, AvatarShapes.Torso(p), 0);

        // The jacket collar rides the upper spine as a separate open band.
        if (jacket)
            Rigid(3, 14, new[]
            {
                new Section(0.252, 0.128 * shoulder, 0.094 * shoulder, -0.004, 4),
                new Section(0.274, 0.1, 0.085, -0.01, 4),
                new Section(0.295, 0.097, 0.083, -0.019, 4),
            }, false, false);
    }

    private void BuildHead(CharacterPreset p)
    {
        // The sculpted head has no eyes of its own; the asset head does.
        if (!_meshBody && !EmitHead(p)) EmitEyes(p);

        // Both branches emit the same shell: rigid on bone 6, 18 sides, the Hair shape field and
        // one extra ring between each sampled pair. Only the else branch can add a ponytail.
        if (p.Hair == HairStyle.BaldCrown || p.Hair == HairStyle.SideSwept)
            Rigid(6, 18, HairShell(p),
                true, true, AvatarShapes.Hair(p), 1);
        else
        {
            Rigid(6, 18, HairShell(p),
                true, true, AvatarShapes.Hair(p), 1);
            // The ponytail is its own chain on bones 32 and 33 with 8 sides and both ends capped.
            // Its first row sits 0.014 above bone 32's joint and the rest hang below. The second
            // bone's rows start at its own joint, so that part bends separately.
            if (p.Hair == HairStyle.Ponytail)
            {
                // Two chained bones so the tip swings free of the rooting point.
                Chain(8, new[] { 32, 33 },
                    new[]
                    {
                        new[] { new Section(0.014, 0.024, 0.024, 0, 2),
                                new Section(-0.012, 0.032, 0.030, 0, 2),
                                new Section(-0.070, 0.030, 0.028, 0, 2),
                                new Section(-0.120, 0.027, 0.025, 0, 2) },
                        new[] { new Section(0, 0.027, 0.025, 0, 2),
                                new Section(-0.055, 0.023, 0.021, 0, 2),
                                new Section(-0.105, 0.016, 0.015, 0, 2),
                                new Section(-0.140, 0.008, 0.008, 0, 2) },
                    }, -1, -1, true, true);
            }
        }

        // Geometric hair cards over the shell.
        EmitHairCards(p);
    }

    // ---------------------------------------------------------------------------------------
    // Arms and generated hands
    // ---------------------------------------------------------------------------------------

    private void BuildArm(CharacterPreset p, int side, int clav, int arm, int fore, int hand, int finger, int thumb)
    {
        double limb = p.Limbs;
        double hands = p.Hands;
        double shoulder = p.Shoulders;
        bool jacket = p.Jacket;
        // With a jacket the sleeve rows become region 3 and the cuff region 4. Bare arms use
        // region 0 there. The shoulder rows are region 3 and the row at -0.11 region 4 either way,
        // and the last forearm row is always region 0.
        int sleeve = jacket ? 3 : 0;
        int lowerSleeve = jacket ? 3 : 0;
        int cuff = jacket ? 4 : 0;

        // Rows start 0.042 above the shoulder joint with a small radius and widen downward, so the
        // start cap closes a narrow top.
        Section[] upper =
        {
            new Section(0.042, 0.020 * limb, 0.020 * limb, 0, 3),
            new Section(0.026, 0.036 * limb, 0.036 * limb, 0, 3),
            new Section(0.008, 0.048 * limb, 0.048 * limb, 0, 3),
            new Section(-0.014, 0.054 * limb, 0.054 * limb, 0, 3),
            new Section(-0.05, 0.056 * limb, 0.055 * limb, 0, 3),
            new Section(-0.11, 0.050 * limb, 0.049 * limb, 0, 4),
            new Section(-0.14, 0.048 * limb, 0.047 * limb, 0, sleeve),
            new Section(-0.228, 0.041 * limb, 0.040 * limb, 0, sleeve),
            new Section(-0.256, 0.039 * limb, 0.038 * limb, 0, lowerSleeve),
        };
        Section[] forearm =
        {
            new Section(0, 0.040 * limb, 0.039 * limb, 0, lowerSleeve),
            new Section(-0.032, 0.040 * limb, 0.039 * limb, 0, lowerSleeve),
            new Section(-0.115, 0.035 * limb, 0.033 * limb, 0, lowerSleeve),
            new Section(-0.196, 0.028 * limb, 0.026 * limb, 0, cuff),
            new Section(-0.23, 0.025 * limb, 0.023 * limb, 0, 0),
        };
        // Palm rows are region 10 and scale only by the hands factor, so hand size is independent
        // of arm thickness.
        Section[] palm =
        {
            new Section(0, 0.026 * hands, 0.021 * hands, 0, 10),
            new Section(-0.021, 0.034 * hands, 0.023 * hands, 0.001, 10),
            new Section(-0.046, 0.041 * hands, 0.024 * hands, 0.002, 10),
            new Section(-0.075, 0.041 * hands, 0.023 * hands, 0.002, 10),
            new Section(-0.098, 0.039 * hands, 0.021 * hands, 0.002, 10),
        };

        // The clavicle is attached before the arm bones, so shoulder rings blend from it into the
        // upper arm. Nothing is attached after, so the palm rings end on the hand bone. Both ends
        // are capped, the side's Arm shape field reshapes the rings, and one extra ring goes
        // between each sampled pair.
        Chain(10, new[] { arm, fore, hand }, new[] { upper, forearm, palm },
            clav, -1, true, true, AvatarShapes.Arm(p, side), 1);

        // Clavicle: the shoulder mass the arm hangs from.
        Rigid(clav, 10,
            new[] { new Section(-0.008, 0.048 * shoulder, 0.052 * shoulder, 0, 3),
                    new Section(-0.06, 0.052 * shoulder, 0.054 * shoulder, 0, 3),
                    new Section(-0.11, 0.054 * shoulder, 0.055 * shoulder, 0, 3) },
            true, false);

        // -------------------------------------------------------------------
        // Fingers as separate rigid bodies on the finger bone.
        // -------------------------------------------------------------------
        double[] offset = { -0.0285, -0.0095, 0.0095, 0.027 };
        // Per-finger tables, one entry per finger in the order of offset: sideways offset from the
        // hand axis, length, root radius and root height, all scaled by the hands factor.
        double[] lenOff = { 0.0765, 0.0835, 0.0775, 0.061 };
        double[] radius = { 0.0093, 0.0097, 0.0091, 0.0079 };
        double[] rootZ = { 0.004, 0.006, 0.003, -0.006 };
        // Each finger is a separate 6-sided rigid body on the single finger bone, so all four bend
        // together. The root is open and the tip capped. Example for i = 1, hands = 1, side = -1:
        // dx = 0.0095 and r = 0.0097, and the rows run from 0.018 down to a tip at 0.006 - 0.0835
        // = -0.0775, where the radius falls to about 0.0045.
        for (int i = 0; i < 4; i++)
        {
            double dx = side * offset[i] * hands;
            double z0 = rootZ[i] * hands;
            double flat = lenOff[i] * hands;
            double r = radius[i] * hands;

            Rigid(finger, 6,
                new[]
                {
                    new Section(z0 + 0.012 * hands, r * 1.02, r * 0.92, 0, 11, dx),
                    new Section(z0, r * 1.06, r * 0.94, 0, 11, dx),
                    new Section(z0 - flat * 0.34, r * 0.98, r * 0.88, 0, 11, dx),
                    new Section(z0 - flat * 0.62, r * 0.90, r * 0.81, 0, 11, dx),
                    new Section(z0 - flat * 0.85, r * 0.80, r * 0.72, 0, 11, dx),
                    new Section(z0 - flat, r * 0.46, r * 0.44, 0, 11, dx),
                }, false, true);
        }

        // Knuckle band joining the palm to the fingers.
        Rigid(finger, 10,
            new[]
            {
                new Section(0.016, 0.035 * hands, 0.021 * hands, 0, 10),
                new Section(0.006, 0.039 * hands, 0.020 * hands, 0, 11),
                new Section(-0.004, 0.039 * hands, 0.018 * hands, 0, 11),
                new Section(-0.014, 0.036 * hands, 0.015 * hands, 0, 11),
            }, true, false);

        // Thumb
        Rigid(thumb, 8,
            new[]
            {
                new Section(0.008, 0.0105 * hands, 0.0098 * hands, 0, 10),
                new Section(-0.014, 0.0112 * hands, 0.0102 * hands, 0, 10),
                new Section(-0.034, 0.0102 * hands, 0.0094 * hands, 0, 10),
                new Section(-0.05, 0.0088 * hands, 0.0080 * hands, 0, 10),
                new Section(-0.062, 0.0048 * hands, 0.0044 * hands, 0, 10),
            }, false, true, AvatarShapes.Thumb());
    }

    private void BuildLeg(CharacterPreset p, int side, int thigh, int shin, int foot, int toe)
    {
        double limb = p.Limbs;
        double hip = p.Hips;
        // The feet factor scales only the shoe widths. The shoe's vertical radii and offsets stay
        // fixed, and its rows run forward from a heel at -0.062.
        double feet = p.Feet;

        // The top two rows follow the hip factor so the thigh matches the pelvis. The lower rows
        // follow the limb factor.
        Section[] upper =
        {
            new Section(0.075, 0.092 * hip, 0.094 * hip, 0, 5),
            new Section(0.02, 0.097 * hip, 0.099 * hip, 0, 5),
            new Section(-0.14, 0.089 * limb, 0.091 * limb, 0.002, 5),
            new Section(-0.3, 0.075 * limb, 0.077 * limb, 0.004, 5),
            new Section(-0.4, 0.065 * limb, 0.067 * limb, 0.002, 6),
            new Section(-0.44, 0.062 * limb, 0.064 * limb, 0, 6),
        };
        Section[] lower =
        {
            new Section(0, 0.061 * limb, 0.063 * limb, 0, 6),
            new Section(-0.045, 0.063 * limb, 0.068 * limb, -0.004, 5),
            new Section(-0.12, 0.060 * limb, 0.066 * limb, -0.006, 5),
            new Section(-0.24, 0.048 * limb, 0.050 * limb, -0.002, 5),
            new Section(-0.35, 0.039 * limb, 0.039 * limb, 0, 5),
            new Section(-0.408, 0.036 * limb, 0.036 * limb, 0, 7),
        };

        // Bone 1 is attached before the thigh and the foot bone after the shin, so the hip rings
        // blend from bone 1 and the ankle rings into the foot. The hip end is capped and the ankle
        // left open under the shoe.
        Chain(12, new[] { thigh, shin }, new[] { upper, lower },
            1, foot, true, false, AvatarShapes.Leg(p, side), 1);

        // Shoe, heel to toe cap.
        Chain(14, new[] { foot, toe },
            new[]
            {
                new[] { new Section(-0.062, 0.032 * feet, 0.028, 0.03, 7),
                        new Section(-0.02, 0.043 * feet, 0.037, 0.03, 7),
                        new Section(0.04, 0.047 * feet, 0.038, 0.028, 7),
                        new Section(0.116, 0.045 * feet, 0.033, 0.026, 7) },
                new[] { new Section(0, 0.045 * feet, 0.033, 0.026, 7),
                        new Section(0.042, 0.041 * feet, 0.028, 0.025, 7),
                        new Section(0.07, 0.031 * feet, 0.021, 0.024, 7) },
            }, -1, -1, true, true, AvatarShapes.Foot(p), 1);
    }
}
