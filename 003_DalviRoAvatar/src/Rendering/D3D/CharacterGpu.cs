using System.IO;
using System.Numerics;
using System.Text;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using DalviRo.Avatar.Character;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.Rendering.D3D;

/// <summary>
/// Holds the character on the GPU and draws it.
///
/// The geometry stays in bind pose and is skinned in the vertex shader from a
/// bone palette of three registers per bone. Vertices, indices and textures are
/// uploaded once; each frame only the palette and the per-sub-mesh material
/// constants are updated.
/// </summary>
internal sealed class CharacterGpu : IDisposable
{
    /// <summary>Largest number of bones the shader takes; assets with more are refused.</summary>
    public const int MaxBones = 64;

    private readonly ID3D11Device _device;
    private readonly TextureManager _textures;

    // Vertex and index buffers: 72-byte vertices
    // (<see cref="SkinnedVertex"/>), 32-bit indices.
    private ID3D11Buffer _vertices;
    private ID3D11Buffer _indices;

    // Constant buffers: material constants per sub-mesh (64 bytes,
    // updated between draws) and the bone palette (3072 bytes).
    private ID3D11Buffer _materialCb;
    private ID3D11Buffer _boneCb;

    // Character shaders and their shadow variants, compiled from the
    // <see cref="ShaderLibrary"/> sources.
    private ID3D11VertexShader _vs, _vsShadow;
    private ID3D11PixelShader _ps, _psShadow;
    private ID3D11InputLayout _layout;

    private ID3D11RasterizerState _solid;
    private ID3D11RasterizerState _twoSided;
    private ID3D11RasterizerState _wireframe;
    private ID3D11DepthStencilState _depth;

    private CharacterAsset _asset;

    // Name under which the colour atlas is held by the texture manager...
    private string _atlasName = "atlas";

    // ...and that of the normal atlas; null when there is none.
    private string _normalName = "atlas_normal";

    public bool Ready { get; private set; }
    public string LastError { get; private set; } = "";

    /// <summary>
    /// Draws in wireframe, for diagnosis.
    /// </summary>
    public bool Wireframe { get; set; }

    public int VertexCount => _asset?.VertexCount ?? 0;
    public int TriangleCount => _asset?.TriangleCount ?? 0;
    public int DrawCalls => _asset?.Submeshes.Length ?? 0;
    public int MaterialCount => _asset?.Materials.Length ?? 0;
    public int TextureCount => _textures?.Count ?? 0;

    /// <summary>
    /// True if this very asset is the one uploaded. A reference comparison.
    /// </summary>
    public bool Holds(CharacterAsset asset) => Ready && _asset is not null && ReferenceEquals(_asset, asset);

    /// <summary>
    /// Text summary of what is on the GPU, for diagnosis: asset, textures,
    /// sub-meshes, shaders and the date of the loaded DLL.
    /// </summary>
    public string Diagnostic
    {
        get
        {
            if (_asset is null) return "nessun personaggio in GPU";
            var sb = new StringBuilder();
            sb.Append($"asset '{_asset.Name}'");
            sb.Append($"  vertici {_asset.VertexCount}");
            sb.Append($"  triangoli {_asset.TriangleCount}");
            sb.Append($"  sotto-mesh {_asset.Submeshes?.Length ?? 0}");
            sb.Append($"  materiali {MaterialCount}");

            // Per-sub-mesh textures, or else the single baked atlas.
            if (_asset.Textures is { Length: > 0 })
            {
                sb.Append($"\n  texture cotte ({_asset.Textures.Length}):");
                for (int i = 0; i < _asset.Textures.Length; i++)
                {
                    var t = _asset.Textures[i];
                    if (t is null) continue;
                    sb.Append($" {t.Name}={t.Width}x{t.Height}");
                    sb.Append(_textures?.Get(t.Name) is not null ? "" : "[ASSENTE]");
                }
            }
            else
            {
                sb.Append($"\n  atlante '{_atlasName}' ");
                sb.Append($"{_asset.AtlasWidth}x{_asset.AtlasHeight}");
                // The texture manager's stamp for the atlas, as 16 hexadecimal digits; 0 when
                // there is no texture manager.
                sb.Append($" impronta {(_textures?.Stamp(_atlasName) ?? 0):x16}");
                sb.Append(_textures?.Get(_atlasName) is not null ? " [in GPU]" : " [ASSENTE]");
                sb.Append($"\n  normali '{_normalName}' {(HasNormalMap ? "[in GPU]" : "[assente]")}");
            }

            // One entry per sub-mesh: material, triangle count and flags.
            if (_asset.Submeshes is not null && _asset.Materials is not null)
            {
                sb.Append("\n  sotto-mesh:");
                for (int i = 0; i < _asset.Submeshes.Length; i++)
                {
                    var sm = _asset.Submeshes[i];
                    // sm.Material is an index into Materials.
                    var mat = _asset.Materials[sm.Material];
                    sb.Append($" {mat.Name}={sm.IndexCount / 3}");
                    if (mat.AlphaTest) sb.Append("/alfa");
                    if (mat.DoubleSided) sb.Append("/2facce");
                }
            }

            sb.Append("\n  shader VSMain/PSMain + VSShadow/PSShadow ");
            sb.Append("(risorse incorporate nella DLL)");

            sb.Append($"  draw call {DrawCalls}");

            // Which DLL is loaded, by its write time.
            try
            {
                var loc = typeof(CharacterGpu).Assembly.Location;
                if (!string.IsNullOrEmpty(loc) && File.Exists(loc))
                    sb.Append($"\n  DLL {Path.GetFileName(loc)} del " +
                              File.GetLastWriteTime(loc).ToString("yyyy-MM-dd HH:mm:ss"));
            }
            catch { /* non essenziale */ }
            return sb.ToString();
        }
    }

    /// <summary>True if the asset has a normal atlas and it is loaded under its name.</summary>
    public bool HasNormalMap =>
        _asset?.NormalAtlas is not null && _textures is not null
        && _normalName is not null && _textures.Get(_normalName) is not null;

    /// <summary>
    /// Three Vector4 registers per bone, 64 × 3 × 16 = 3072 bytes. This matches the size of
    /// _boneCb, so UpdateSubresource always copies the whole palette.
    /// </summary>
    private readonly Vector4[] _palette = new Vector4[MaxBones * 3];

    public CharacterGpu(ID3D11Device device, TextureManager textures)
    {
        _device = device;
        _textures = textures;
    }

    /// <summary>
    /// Uploads a <see cref="CharacterAsset"/> to the GPU. Returns false and sets
    /// <see cref="LastError"/> if the asset is invalid or anything fails.
    /// </summary>
    public bool Upload(CharacterAsset asset, ShaderCompiler shaders)
    {
        if (asset is null) { LastError = "nessun asset"; return false; }

        var invalid = asset.Validate();
        if (invalid is not null)
        {
            LastError = "asset non valido: " + invalid;
            Log.Warn("D3D11: " + LastError);
            return false;
        }
        // The palette has only MaxBones slots. Extra bones would have nowhere to go.
        if (asset.BoneCount > MaxBones)
        {
            // A clear refusal rather than a silently truncated animation.
            LastError = $"troppe ossa: {asset.BoneCount} (massimo {MaxBones})";
            Log.Warn("D3D11: " + LastError);
            return false;
        }

        // A different asset: release the old geometry buffers.
        if (_asset is not null && !ReferenceEquals(_asset, asset))
        {
            Ready = false;
            Release(_indices); _indices = null;
            Release(_vertices); _vertices = null;
            Log.Info("D3D11: personaggio cambiato, buffer ricreati");
        }
        _asset = asset;

        try
        {
            // Character.hlsl together with the shared Common.hlsli.
            var source = ShaderLibrary.Combined("Common.hlsli", "Character.hlsl");
            if (source is null)
            {
                LastError = "Character.hlsl non trovato";
                return false;
            }

            _vs = shaders.VertexShader("character", source, "VSMain");
            _ps = shaders.PixelShader("character", source, "PSMain");
            _vsShadow = shaders.VertexShader("character_shadow", source, "VSShadow");
            _psShadow = shaders.PixelShader("character_shadow", source, "PSShadow");
            // All four shaders are required; the compiler's own error becomes LastError.
            if (_vs is null || _ps is null || _vsShadow is null || _psShadow is null)
            {
                LastError = shaders.LastError;
                return false;
            }

            // The offsets must follow the field order of SkinnedVertex: position 0 (12 bytes),
            // normal 12 (12), tangent 24 (16), UV 40 (8), bone indices 48 (four 16-bit = 8),
            // weights 56 (16). They end at 72, the stride passed to IASetVertexBuffer.
            var inputs = new[]
            {
                new InputElementDescription("POSITION",     0, Format.R32G32B32_Float,    0, 0),
                new InputElementDescription("NORMAL",       0, Format.R32G32B32_Float,   12, 0),
                new InputElementDescription("TANGENT",      0, Format.R32G32B32A32_Float,24, 0),
                new InputElementDescription("TEXCOORD",     0, Format.R32G32_Float,      40, 0),
                new InputElementDescription("BLENDINDICES", 0, Format.R16G16B16A16_UInt, 48, 0),
                new InputElementDescription("BLENDWEIGHT",  0, Format.R32G32B32A32_Float,56, 0),
            };

            // The layout is checked against the "character" vertex shader's input signature. The
            // shadow vertex shader is drawn with the same layout, so its inputs must stay
            // compatible.
            _layout = _device!.CreateInputLayout(inputs, shaders.VertexBytecode("character")!);

            var vertices = BuildVertices(asset);
            _vertices = _device!.CreateBuffer(vertices, BindFlags.VertexBuffer);
            _indices = _device.CreateBuffer(asset.Index, BindFlags.IndexBuffer);

            // Four Vector4 fields of MaterialConstants: base colour, surface, subsurface and
            // flags, 4 × 16 = 64 bytes.
            _materialCb = _device.CreateBuffer(new BufferDescription(
                64, BindFlags.ConstantBuffer, ResourceUsage.Default, CpuAccessFlags.None));
            // 64 bones × 48 bytes (three 16-byte registers) = 3072 bytes, a multiple of 16 as
            // constant buffers require.
            _boneCb = _device.CreateBuffer(new BufferDescription(
                MaxBones * 48, BindFlags.ConstantBuffer, ResourceUsage.Default, CpuAccessFlags.None));

            // FrontCounterClockwise = false makes clockwise triangles front faces, so
            // counterclockwise ones are culled.
            _solid = _device.CreateRasterizerState(new RasterizerDescription
            { CullMode = CullMode.Back, FillMode = FillMode.Solid, FrontCounterClockwise = false, DepthClipEnable = true });
            _twoSided = _device.CreateRasterizerState(new RasterizerDescription
            { CullMode = CullMode.None, FillMode = FillMode.Solid, FrontCounterClockwise = false, DepthClipEnable = true });
            _wireframe = _device.CreateRasterizerState(new RasterizerDescription
            { CullMode = CullMode.None, FillMode = FillMode.Wireframe, DepthClipEnable = true });
            // LessEqual also lets a fragment at equal depth pass, with depth writes on.
            _depth = _device.CreateDepthStencilState(new DepthStencilDescription
            { DepthEnable = true, DepthWriteMask = DepthWriteMask.All, DepthFunc = ComparisonFunction.LessEqual });

            // Atlas names come from the first material, with defaults otherwise.
            _atlasName = asset.Materials is { Length: > 0 } ? asset.Materials[0].BaseColorMap : "atlas";
            _normalName = asset.Materials is { Length: > 0 } ? asset.Materials[0].NormalMap : "atlas_normal";
            if (asset.Textures is { Length: > 0 })
            {
                // Textures of their own per sub-mesh.
                int loaded = 0;
                for (int i = 0; i < asset.Textures.Length; i++)
                {
                    var t = asset.Textures[i];
                    // Textures without pixel data or without a name are skipped and not counted as
                    // loaded.
                    if (t?.Bgra is null || string.IsNullOrEmpty(t.Name)) continue;
                    if (_textures!.Load(t.Name, t.Bgra, t.Width, t.Height, t.SRgb)) loaded++;
                }
                Log.Info($"D3D11: {loaded} texture di sottogruppo su {asset.Textures.Length} caricate per '{asset.Name}'");
            }
            else
            {
                // A single baked colour atlas and, if present, its normal atlas.
                if (asset.ColorAtlas is not null)
                    _textures!.Load(_atlasName, asset.ColorAtlas, asset.AtlasWidth, asset.AtlasHeight, sRgb: true);
                if (asset.NormalAtlas is not null && _normalName is not null)
                    _textures!.Load(_normalName, asset.NormalAtlas, asset.AtlasWidth, asset.AtlasHeight, sRgb: false);
            }

            Ready = true;
            Log.Info("D3D11: personaggio in GPU - " + asset);
            return true;
        }
        catch (Exception ex)
        {
            // Failure is reported, not thrown; the caller reads LastError.
            LastError = ex.GetType().Name + ": " + ex.Message;
            Log.Warn("D3D11: caricamento del personaggio fallito: " + LastError);
            return false;
        }
    }

    // =================================================================
    // Geometry
    // =================================================================

    /// <summary>Bind-pose vertices, interleaved: position, normal, tangent, UV, bone indices and weights.</summary>
    private static SkinnedVertex[] BuildVertices(CharacterAsset a)
    {
        var vertices = new SkinnedVertex[a.VertexCount];
        for (int i = 0; i < a.VertexCount; i++)
        {
            // Per-vertex strides into the flat arrays: 3 floats for position and normal, 4 for
            // tangent, bone indices and weights, 2 for UV. Vertex 5 reads Position[15..17],
            // Tangent[20..23] and TexCoord[10..11].
            int p = i * 3, v = i * 4, u = i * 2;
            vertices[i] = new SkinnedVertex
            {
                Position = new Vector3(a.Position[p], a.Position[p + 1], a.Position[p + 2]),
                Normal = new Vector3(a.Normal[p], a.Normal[p + 1], a.Normal[p + 2]),
                Tangent = new Vector4(a.Tangent[v], a.Tangent[v + 1], a.Tangent[v + 2], a.Tangent[v + 3]),
                TexCoord = new Vector2(a.TexCoord[u], a.TexCoord[u + 1]),
                Bone0 = a.BoneIndex[v], Bone1 = a.BoneIndex[v + 1],
                Bone2 = a.BoneIndex[v + 2], Bone3 = a.BoneIndex[v + 3],
                Weight = new Vector4(a.BoneWeight[v], a.BoneWeight[v + 1], a.BoneWeight[v + 2], a.BoneWeight[v + 3]),
            };
        }
        return vertices;
    }

    // =================================================================
    // Pose
    // =================================================================

    /// <summary>
    /// Loads the skinning transforms into the bone palette, three registers per
    /// bone. Slots beyond the given transforms are set to identity.
    /// </summary>
    public void SetPose(Transform3[] skin) => SetPose(skin, Transform3.Identity);

    /// <summary>
    /// As <see cref="SetPose(Transform3[])"/>, with each bone transform combined
    /// with <paramref name="world"/>, which places the character in the scene.
    /// </summary>
    public void SetPose(Transform3[] skin, Transform3 world)
    {
        // Every slot is rewritten on each call, so a shorter skin array leaves no bones from an
        // earlier pose.
        for (int b = 0; b < MaxBones; b++)
        {
            int o = b * 3;
            if (skin is not null && b < skin.Length)
            {
                // world is the left operand of Mul, combined into each bone before upload.
                var m = Transform3.Mul(world, skin[b]);
                // Each register holds one row of the 3×3 part plus that row's translation, a 3×4
                // matrix in three float4s. The values are narrowed to float here.
                _palette[o] = new Vector4((float)m.A00, (float)m.A01, (float)m.A02, (float)m.Tx);
                _palette[o + 1] = new Vector4((float)m.A10, (float)m.A11, (float)m.A12, (float)m.Ty);
                _palette[o + 2] = new Vector4((float)m.A20, (float)m.A21, (float)m.A22, (float)m.Tz);
            }
            else
            {
                // Unused slot: identity.
                _palette[o] = new Vector4(1, 0, 0, 0);
                _palette[o + 1] = new Vector4(0, 1, 0, 0);
                _palette[o + 2] = new Vector4(0, 0, 1, 0);
            }
        }
    }

    /// <summary>Sets every palette slot to identity, leaving the bind pose.</summary>
    public void SetRestPose() => SetPose(null);

    /// <summary>Draws the character into the shadow map.</summary>
    /// <remarks>
    /// Same geometry, layout and bone palette as <see cref="Draw"/>, with the
    /// shadow shaders.
    /// </remarks>
    public void DrawShadow(ID3D11DeviceContext ctx, ID3D11Buffer frameCb)
    {
        if (!Ready || _asset is null) return;

        // The palette is copied from the CPU array at every pass. A SetPose call takes effect at
        // the next Draw or DrawShadow, and both passes agree if no SetPose comes between them.
        ctx.UpdateSubresource(_palette, _boneCb!);
        ctx.IASetInputLayout(_layout);
        ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        ctx.IASetVertexBuffer(0, _vertices, 72);
        ctx.IASetIndexBuffer(_indices, Format.R32_UInt, 0);
        ctx.VSSetShader(_vsShadow);
        ctx.VSSetConstantBuffer(0, frameCb);
        // Slot 2 of the vertex stage holds the bones, slot 0 the frame constants, and slot 1 of
        // the pixel stage the material. These slots must match the registers in Character.hlsl.
        ctx.VSSetConstantBuffer(2, _boneCb!);

        // Rasterizer and depth-stencil state are not set in this pass; whatever the context
        // already holds is used.
        ctx.PSSetShader(_psShadow);
        ctx.PSSetSampler(0, _textures!.LinearWrap);

        for (int s = 0; s < _asset.Submeshes.Length; s++)
        {
            var sm = _asset.Submeshes[s];
            // Sub-meshes with no indices get no draw call.
            if (sm.IndexCount <= 0) continue;
            var mat = _asset.Materials[sm.Material];
            // The base colour texture and the alpha-test flag are still passed here; only normal
            // strength is fixed at 0.
            var diffuse = _textures.Get(mat.BaseColorMap);

            // Same material constants as the colour pass, without the normal map.
            var constants = new MaterialConstants
            {
                BaseColour = new Vector4(mat.BaseColor[0], mat.BaseColor[1], mat.BaseColor[2], mat.BaseColor[3]),
                Surface = new Vector4(mat.Roughness, mat.Metallic, mat.SpecularReflectance, mat.OcclusionStrength),
                Subsurface = new Vector4(mat.SubsurfaceColor[0], mat.SubsurfaceColor[1], mat.SubsurfaceColor[2], mat.Subsurface),
                Flags = new Vector4(diffuse is not null ? 1f : 0f, 0f, mat.Anisotropy, mat.AlphaTest ? 1f : 0f),
            };
            // The buffer is rewritten before each sub-mesh. The context applies the update in
            // order, so each draw sees its own material.
            ctx.UpdateSubresource(ref constants, _materialCb!);
            ctx.PSSetConstantBuffer(1, _materialCb);
            // A null texture clears slot 0, so a texture bound for the previous sub-mesh is not
            // left in place.
            ctx.PSSetShaderResource(0, diffuse);
            ctx.DrawIndexed((uint)sm.IndexCount, (uint)sm.IndexStart, 0);
        }
    }

    /// <summary>Draws the character, one draw call per sub-mesh.</summary>
    public void Draw(ID3D11DeviceContext ctx, ID3D11Buffer frameCb)
    {
        if (!Ready || _asset is null) return;

        ctx.UpdateSubresource(_palette, _boneCb!);
        ctx.IASetInputLayout(_layout);
        ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        ctx.IASetVertexBuffer(0, _vertices, 72);
        ctx.IASetIndexBuffer(_indices, Format.R32_UInt, 0);
        ctx.VSSetShader(_vs);
        ctx.VSSetConstantBuffer(0, frameCb);
        ctx.VSSetConstantBuffer(2, _boneCb!);

        ctx.PSSetShader(_ps);
        ctx.PSSetConstantBuffer(0, frameCb);
        ctx.PSSetConstantBuffer(1, _materialCb!);
        ctx.PSSetSampler(0, _textures!.LinearWrap);
        ctx.OMSetDepthStencilState(_depth, 0);

        for (int s = 0; s < _asset.Submeshes.Length; s++)
        {
            var sm = _asset.Submeshes[s];
            // Same rule as the shadow pass: empty sub-meshes are skipped.
            if (sm.IndexCount <= 0) continue;
            var mat = _asset.Materials[sm.Material];

            // Wireframe overrides both culling and double-sided, so both faces are always shown
            // while it is on.
            ctx.RSSetState(Wireframe ? _wireframe : (mat.DoubleSided ? _twoSided : _solid));

            var diffuse = _textures.Get(mat.BaseColorMap);
            // Without a normal texture, the normal strength sent in Flags.y is 0.
            var normal = _textures.Get(mat.NormalMap);

            // Flags: base colour texture present, normal strength (0 without a
            // normal map), anisotropy, alpha test.
            var constants = new MaterialConstants
            {
                BaseColour = new Vector4(mat.BaseColor[0], mat.BaseColor[1], mat.BaseColor[2], mat.BaseColor[3]),
                Surface = new Vector4(mat.Roughness, mat.Metallic, mat.SpecularReflectance, mat.OcclusionStrength),
                Subsurface = new Vector4(mat.SubsurfaceColor[0], mat.SubsurfaceColor[1], mat.SubsurfaceColor[2], mat.Subsurface),
                Flags = new Vector4(
                    diffuse is not null ? 1f : 0f,
                    normal is not null ? mat.NormalStrength : 0f,
                    mat.Anisotropy,
                    mat.AlphaTest ? 1f : 0f),
            };
            ctx.UpdateSubresource(ref constants, _materialCb!);
            ctx.PSSetConstantBuffer(1, _materialCb);

            ctx.PSSetShaderResource(0, diffuse);
            // Binding null clears slot 1 for sub-meshes without a normal map.
            ctx.PSSetShaderResource(1, normal);
            ctx.DrawIndexed((uint)sm.IndexCount, (uint)sm.IndexStart, 0);
        }
    }

    public void Dispose()
    {
        // Ready is cleared first, so Draw and DrawShadow return at once instead of using released
        // buffers.
        Ready = false;
        Release(_depth); _depth = null;
        Release(_twoSided); _twoSided = null;
        Release(_wireframe); _wireframe = null;
        Release(_solid); _solid = null;
        Release(_boneCb); _boneCb = null;
        Release(_materialCb); _materialCb = null;
        Release(_indices); _indices = null;
        Release(_vertices); _vertices = null;
        Release(_layout); _layout = null;
        // The shaders are not released here: they come from the <see cref="ShaderCompiler"/>.
    }

    private static void Release(IDisposable? d)
    {
        if (d is null) return;
        // Failures are swallowed so that Dispose goes on releasing the remaining objects.
        try { d.Dispose(); } catch { }
    }
}
