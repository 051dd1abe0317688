using Autodesk.Revit.DB;

namespace DalviRo.Avatar.Rendering
{
    /// <summary>
    /// A character the walk drives and the renderers draw: a fixed topology whose vertices are
    /// posed in the character's own space (Z up, facing +Y, feet at the origin) on every
    /// <see cref="Update"/>.
    /// </summary>
    internal interface IAvatarPoseSource
    {
        /// <summary>What the body is doing; written before each <see cref="Update"/>.</summary>
        LocomotionSample Motion { get; set; }

        /// <summary>True while the feet are off the ground, with the height above it in model units.</summary>
        bool Airborne { get; set; }
        double AirGap { get; set; }

        /// <summary>Advances the pose by dt seconds for the gait and speed (model units/s) of the walk.</summary>
        void Update(double dt, Locomotion state, double speed);

        int VertexCount { get; }

        /// <summary>Triangle list into the vertex arrays.</summary>
        int[] Indices { get; }

        /// <summary>Posed positions and normals, one per vertex, in the character's space.</summary>
        XYZ[] LocalPositions { get; }
        XYZ[] LocalNormals { get; }

        /// <summary>Flat colour per vertex, for a renderer that draws without the texture.</summary>
        ColorWithTransparency[] Colors { get; }

        /// <summary>Two per vertex; null when the source has no texture.</summary>
        double[] TexCoords { get; }

        /// <summary>Index into <see cref="Materials"/> per vertex; null when the source has no texture.</summary>
        int[] VertexMaterial { get; }
        AvatarMaterial[] Materials { get; }

        /// <summary>The colour atlas, BGRA rows of TextureWidth pixels.</summary>
        byte[] TextureBgra { get; }
        int TextureWidth { get; }
        int TextureHeight { get; }

        /// <summary>
        /// The contact shadow in the character's space: ContactShadow.Lobes runs of x, y, radius x,
        /// radius y and strength. Null casts none.
        /// </summary>
        double[] ShadowLobes { get; }
    }

    /// <summary>A character drawn with one texture per imported submesh instead of the atlas.</summary>
    internal interface IAvatarSubmeshSource
    {
        /// <summary>Indexed by the vertex material; null or empty when the atlas is used.</summary>
        AvatarSubmeshTexture[] SubmeshTextures { get; }
    }
}
