using System.Numerics;
using System.Runtime.InteropServices;

namespace DalviRo.Avatar.Rendering.D3D
{
    // Le strutture copiate tali e quali nei buffer costanti e nei vertex buffer. Ordine e
    // dimensioni devono restare quelli dei cbuffer in Shaders/*.hlsl e degli input layout:
    // Vector4 e Matrix4x4 occupano registri interi da 16 byte, quindi nessun riempimento.

    /// <summary>Per-frame constants, register b0 of the scene and character shaders: 2 × 64 + 6 × 16 = 224 bytes.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct FrameConstants
    {
        public Matrix4x4 ViewProjection;
        public Matrix4x4 LightViewProjection;
        /// <summary>Towards the sun, normalised.</summary>
        public Vector4 LightDirection;
        /// <summary>RGB and power.</summary>
        public Vector4 LightColour;
        public Vector4 AmbientColour;
        public Vector4 CameraPosition;
        /// <summary>Texel size, depth bias, shadow strength, shadows on (1) or off (0).</summary>
        public Vector4 ShadowParams;
        /// <summary>Width, height and their reciprocals.</summary>
        public Vector4 Viewport;
    }

    /// <summary>Sky pass constants, register b0 of Sky.hlsl: 64 + 9 × 16 = 208 bytes.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SkyConstants
    {
        public Matrix4x4 InverseViewProjection;
        /// <summary>Sun vector and, in w, its height.</summary>
        public Vector4 SunDirection;
        public Vector4 SunColour;
        /// <summary>Zenith colour and, in w, the night factor.</summary>
        public Vector4 ZenithColour;
        public Vector4 HorizonColour;
        public Vector4 GroundColour;
        public Vector4 EyePosition;
        public Vector4 CloudLit;
        public Vector4 CloudDark;
        /// <summary>Cover, clock in seconds, clouds on (1) or off (0).</summary>
        public Vector4 CloudParams;
    }

    /// <summary>Ambient occlusion constants, register b0 of Ssao.hlsl: 2 × 16 = 32 bytes.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SsaoConstants
    {
        /// <summary>Radius in AO pixels, scale, blur factor, focal length in AO pixels.</summary>
        public Vector4 Params;
        /// <summary>1/width, 1/height, width, height of the AO target.</summary>
        public Vector4 Screen;
    }

    /// <summary>Post-process constants, register b0 of PostProcess.hlsl: 3 × 16 = 48 bytes.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct PostConstants
    {
        /// <summary>1/width, 1/height, AO strength, exposure.</summary>
        public Vector4 Params;
        /// <summary>FXAA on (1) or off (0), debug view.</summary>
        public Vector4 Flags;
        /// <summary>Rain amount, clock in seconds, outdoor exposure.</summary>
        public Vector4 Rain;
    }

    /// <summary>Per-batch constants of the scene, register b1 of Scene.hlsl.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ObjectConstants
    {
        /// <summary>64 + 2 × 16 bytes, the size of the constant buffer.</summary>
        public const int Size = 96;

        public Matrix4x4 World;
        /// <summary>Linear colour of the batch.</summary>
        public Vector4 Tint;
        /// <summary>Highlight (1) or not (0), cut height in feet.</summary>
        public Vector4 Options;
    }

    /// <summary>Scene vertex: position then normal, the offsets 0 and 12 of SceneGpu's input layout.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SceneVertex
    {
        /// <summary>Stride in bytes.</summary>
        public const int Size = 24;

        public Vector3 Position;
        public Vector3 Normal;
    }

    /// <summary>
    /// Character vertex, 72 bytes, in the order of CharacterGpu's input layout: position 0,
    /// normal 12, tangent 24, UV 40, four 16-bit bone indices 48, weights 56.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SkinnedVertex
    {
        public Vector3 Position;
        public Vector3 Normal;
        public Vector4 Tangent;
        public Vector2 TexCoord;
        public ushort Bone0, Bone1, Bone2, Bone3;
        public Vector4 Weight;
    }

    /// <summary>Per-sub-mesh material constants, register b1 of Character.hlsl: 4 × 16 = 64 bytes.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct MaterialConstants
    {
        public Vector4 BaseColour;
        /// <summary>Roughness, metallic, specular reflectance, occlusion strength.</summary>
        public Vector4 Surface;
        /// <summary>Subsurface colour and amount.</summary>
        public Vector4 Subsurface;
        /// <summary>Colour map present, normal strength, anisotropy, alpha test.</summary>
        public Vector4 Flags;
    }
}
