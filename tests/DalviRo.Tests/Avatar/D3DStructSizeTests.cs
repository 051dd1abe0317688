using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using DalviRo.Avatar.Rendering.D3D;
using Xunit;

namespace DalviRo.Tests.Avatar;

/// <summary>
/// The renderer creates its constant and vertex buffers with fixed byte sizes and strides, and
/// copies these structs into them byte for byte (UpdateSubresource copies Unsafe.SizeOf bytes):
/// a field added, dropped or moved would feed the shaders garbage without any error.
/// </summary>
public class D3DStructSizeTests
{
    [Fact]
    public void Structs_have_the_sizes_of_their_constant_buffers_and_the_strides_and_offsets_of_their_input_layouts()
    {
        // D3D11Renderer.Initialise and D3D11Surface.Initialise: 224, 208, 32 and 48 bytes.
        Assert.Equal(224, Unsafe.SizeOf<FrameConstants>());
        Assert.Equal(208, Unsafe.SizeOf<SkyConstants>());
        Assert.Equal(32, Unsafe.SizeOf<SsaoConstants>());
        Assert.Equal(48, Unsafe.SizeOf<PostConstants>());
        // SceneGpu sizes its buffer by ObjectConstants.Size; Scene.hlsl's cbuffer holds 96 bytes.
        Assert.Equal(ObjectConstants.Size, Unsafe.SizeOf<ObjectConstants>());
        Assert.Equal(96, ObjectConstants.Size);
        // CharacterGpu creates the material buffer with 64 bytes.
        Assert.Equal(64, Unsafe.SizeOf<MaterialConstants>());

        // SceneGpu: POSITION at 0, NORMAL at 12, stride SceneVertex.Size.
        Assert.Equal(24, SceneVertex.Size);
        Assert.Equal(SceneVertex.Size, Unsafe.SizeOf<SceneVertex>());
        Assert.Equal(12, (int)Marshal.OffsetOf<SceneVertex>(nameof(SceneVertex.Normal)));

        // CharacterGpu: stride 72, and the offsets of its six input elements.
        Assert.Equal(72, Unsafe.SizeOf<SkinnedVertex>());
        Assert.Equal(0, (int)Marshal.OffsetOf<SkinnedVertex>(nameof(SkinnedVertex.Position)));
        Assert.Equal(12, (int)Marshal.OffsetOf<SkinnedVertex>(nameof(SkinnedVertex.Normal)));
        Assert.Equal(24, (int)Marshal.OffsetOf<SkinnedVertex>(nameof(SkinnedVertex.Tangent)));
        Assert.Equal(40, (int)Marshal.OffsetOf<SkinnedVertex>(nameof(SkinnedVertex.TexCoord)));
        Assert.Equal(48, (int)Marshal.OffsetOf<SkinnedVertex>(nameof(SkinnedVertex.Bone0)));
        Assert.Equal(56, (int)Marshal.OffsetOf<SkinnedVertex>(nameof(SkinnedVertex.Weight)));
    }
}
