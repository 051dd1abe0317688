using System;
using DalviRo.Avatar.Core;

namespace DalviRo.Avatar.Rendering
{
    /// <summary>
    /// The avatar's rig: fifty bones in model units, Z up, the figure facing +Y with its right side
    /// at +X and its feet on Z = 0 under the root.
    ///
    /// Numbering, as the animator, the IK, the clips and the body builder address it:
    /// <code>
    ///   0 root (ground)   1 pelvis   2 spine   3 chest   4 neck   5 head   6 hair
    ///   9..15  left  clavicle, upper arm, forearm, hand, fingers, finger tips, thumb
    ///   16..22 right clavicle, upper arm, forearm, hand, fingers, finger tips, thumb
    ///   23..26 left  thigh, shin, foot, toes       27..30 right thigh, shin, foot, toes
    ///   32, 33 ponytail root and tip               7, 8, 31, 34..49 spare, on the root
    /// </code>
    /// Every rest frame keeps the model axes, so the limbs hang along −Z, except the feet and toes,
    /// whose frames are pitched so that local +Z runs forward along the sole and local +Y points
    /// down to it (LegIk's sole points and the shoe sections are given that way).
    /// </summary>
    internal sealed class Skeleton
    {
        public const int BoneCount = 50;

        /// <summary>Stature in metres at scale 1: the top of the head, as the sections lay it out.</summary>
        public const double DesignHeight = 1.78;

        public readonly int[] Parent = new int[BoneCount];
        public readonly Transform3[] RestWorld = new Transform3[BoneCount];
        public readonly Transform3[] InverseBind = new Transform3[BoneCount];

        /// <summary>Posed world transform of each bone, set by <see cref="Apply"/>.</summary>
        public readonly Transform3[] World = new Transform3[BoneCount];

        /// <summary>World · InverseBind: takes a rest-pose vertex to its posed place.</summary>
        public readonly Transform3[] Skin = new Transform3[BoneCount];

        // Each bone's rest transform relative to its parent.
        private readonly Transform3[] _restLocal = new Transform3[BoneCount];

        /// <summary>
        /// Lays the rest pose out for the preset. The joint heights follow the body sections
        /// (thigh 0.44, shin 0.408, upper arm 0.256, forearm 0.23, the spine stations 0.10, 0.19
        /// and 0.29), all multiplied by <paramref name="scale"/>.
        /// </summary>
        public Skeleton(CharacterPreset p, double scale)
        {
            var x = new double[BoneCount];
            var y = new double[BoneCount];
            var z = new double[BoneCount];
            for (int b = 0; b < BoneCount; b++) Parent[b] = b == 0 ? -1 : 0;

            void Joint(int bone, int parent, double jx, double jy, double jz)
            {
                Parent[bone] = parent;
                x[bone] = jx; y[bone] = jy; z[bone] = jz;
            }

            const double hip = 0.915, chest = 1.205;
            Joint(1, 0, 0, 0, hip);
            Joint(2, 1, 0, 0, hip + 0.10);
            Joint(3, 2, 0, 0, chest);
            Joint(4, 3, 0, 0, chest + 0.29);
            Joint(5, 4, 0, 0, chest + 0.375);
            Joint(6, 5, 0, 0, chest + 0.375);
            Joint(32, 6, 0, -0.112 * p.HeadSize, chest + 0.475);
            Joint(33, 32, 0, -0.112 * p.HeadSize, chest + 0.355);

            for (int side = -1; side <= 1; side += 2)
            {
                int a = side < 0 ? 9 : 16;
                double shoulderZ = chest + 0.205 * p.ShoulderJoint;
                double handZ = shoulderZ - 0.256 - 0.23;
                Joint(a, 3, side * 0.17 * p.Shoulders, 0, chest + 0.23);
                Joint(a + 1, a, side * 0.19 * p.Shoulders, 0, shoulderZ);
                Joint(a + 2, a + 1, side * 0.19 * p.Shoulders, 0, shoulderZ - 0.256);
                Joint(a + 3, a + 2, side * 0.19 * p.Shoulders, 0, handZ);
                Joint(a + 4, a + 3, side * 0.19 * p.Shoulders, 0, handZ - 0.098 * p.Hands);
                Joint(a + 5, a + 4, side * 0.19 * p.Shoulders, 0, handZ - 0.138 * p.Hands);
                // The thumb sits on the index side of the palm, toward the body.
                Joint(a + 6, a + 3, side * (0.19 * p.Shoulders - 0.04 * p.Hands), 0.01 * p.Hands, handZ - 0.025 * p.Hands);

                int t = side < 0 ? 23 : 27;
                double hx = side * 0.085 * p.Hips;
                Joint(t, 1, hx, 0, hip);
                Joint(t + 1, t, hx, 0, hip - 0.44);
                Joint(t + 2, t + 1, hx, 0, hip - 0.848);
                Joint(t + 3, t + 2, hx, 0.116, hip - 0.848);
            }

            // An imported body that carries its own joints replaces the laid-out ones.
            CharacterMesh mesh = CharacterMesh.Load(p.Id);
            if (mesh != null && mesh.HasRestPose)
                for (int i = 0; i < mesh.BoneId.Length; i++)
                {
                    int b = mesh.BoneId[i];
                    x[b] = mesh.BoneX[i]; y[b] = mesh.BoneY[i]; z[b] = mesh.BoneZ[i];
                }

            // Feet and toes: local +Z forward, local +Y down.
            Transform3 sole = Rotation(-Math.PI / 2, 0, 0);
            for (int b = 0; b < BoneCount; b++)
            {
                Transform3 w = b >= 25 && b <= 30 && b != 27 && b != 28 ? sole : Transform3.Identity;
                w.Tx = AvatarUnits.M(x[b] * scale);
                w.Ty = AvatarUnits.M(y[b] * scale);
                w.Tz = AvatarUnits.M(z[b] * scale);
                RestWorld[b] = w;
                InverseBind[b] = w.InverseRigid();
                _restLocal[b] = Parent[b] < 0 ? w : Transform3.Mul(InverseBind[Parent[b]], w);
                World[b] = w;
                Skin[b] = Transform3.Identity;
            }
        }

        /// <summary>
        /// Forward kinematics, parents before children: each bone's local transform is its rest
        /// transform turned by the pose's angles (Z first, then X, then Y), the root is moved by the
        /// pose's root offset, and Skin = World · InverseBind.
        /// </summary>
        public void Apply(Pose pose)
        {
            for (int b = 0; b < BoneCount; b++)
            {
                Transform3 local = Transform3.Mul(_restLocal[b], Rotation(pose.Rx[b], pose.Ry[b], pose.Rz[b]));
                int parent = Parent[b];
                if (parent < 0)
                {
                    local.Tx += pose.RootX;
                    local.Ty += pose.RootY;
                    local.Tz += pose.RootZ;
                    World[b] = local;
                }
                else
                {
                    World[b] = Transform3.Mul(World[parent], local);
                }
                Skin[b] = Transform3.Mul(World[b], InverseBind[b]);
            }
        }

        /// <summary>
        /// Ry · Rx · Rz. A limb hanging along −Z is swung by X toward +Y, then by Y toward −X, and
        /// Z twists it about itself without moving it, which is how LegIk and ArmIk split a solve.
        /// </summary>
        private static Transform3 Rotation(double rx, double ry, double rz)
        {
            double ca = Math.Cos(rx), sa = Math.Sin(rx);
            double cb = Math.Cos(ry), sb = Math.Sin(ry);
            double cc = Math.Cos(rz), sc = Math.Sin(rz);
            return new Transform3
            {
                A00 = cb * cc + sb * sa * sc, A01 = -cb * sc + sb * sa * cc, A02 = sb * ca,
                A10 = ca * sc,                A11 = ca * cc,                 A12 = -sa,
                A20 = -sb * cc + cb * sa * sc, A21 = sb * sc + cb * sa * cc, A22 = cb * ca,
            };
        }
    }
}
