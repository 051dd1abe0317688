using System;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace DalviRo.Avatar.Rendering.D3D;

/// <summary>
/// The off-screen textures the forward pass writes so the deferred SSAO pass can read them:
/// view-space normals and a colour copy alongside the depth already in
/// <see cref="GraphicsDevice"/>. Recreated whenever the viewport is resized; every consumer
/// checks <see cref="Valid"/>.
/// </summary>
internal sealed class RenderTargets : IDisposable
{
    /// <summary>Edge length in pixels of the square shadow depth map.</summary>
    public const int ShadowSize = 2048;

    private readonly ID3D11Device _device;

    private ID3D11Texture2D? _colourTexture;
    private ID3D11Texture2D? _normalTexture;
    private ID3D11Texture2D? _ssaoTexture;
    private ID3D11Texture2D? _ssaoBlurTexture;
    private ID3D11Texture2D? _shadowTexture;

    public ID3D11RenderTargetView? ColourTarget { get; private set; }
    public ID3D11ShaderResourceView? ColourView { get; private set; }
    public ID3D11RenderTargetView? NormalTarget { get; private set; }
    public ID3D11ShaderResourceView? NormalView { get; private set; }
    public ID3D11RenderTargetView? SsaoTarget { get; private set; }
    public ID3D11ShaderResourceView? SsaoView { get; private set; }
    public ID3D11RenderTargetView? SsaoBlurTarget { get; private set; }
    public ID3D11ShaderResourceView? SsaoBlurView { get; private set; }

    /// <summary>Depth-only target for the shadow pass. No colour target is bound when drawing
    /// into it, so no colour surface is allocated. If creation fails the device runs without
    /// the depth map.</summary>
    public ID3D11DepthStencilView? ShadowDepth { get; private set; }
    public ID3D11ShaderResourceView? ShadowView { get; private set; }

    public int Width { get; private set; }
    public int Height { get; private set; }
    public int SsaoWidth { get; private set; }
    public int SsaoHeight { get; private set; }

    /// <summary>False until a resize has produced usable targets; SSAO skips itself otherwise.</summary>
    public bool Valid => ColourTarget != null;

    public string LastError { get; private set; } = "";

    /// <summary>
    /// The device is borrowed. This class disposes only the textures and views it creates.
    /// </summary>
    public RenderTargets(ID3D11Device device)
    {
        _device = device;
    }

    /// <summary>Creates the fixed-size shadow depth map. Returns false, logging the reason,
    /// if allocation fails.</summary>
    public bool CreateShadow()
    {
        try
        {
            // Typeless storage lets one texture be bound as D32_Float depth for the shadow pass
            // and read as R32_Float in shaders. A typed depth format cannot take a shader-resource
            // view. At 2048 square and 4 bytes per texel, it takes 16 MiB.
            var desc = new Texture2DDescription
            {
                Width = ShadowSize,
                Height = ShadowSize,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.R32_Typeless,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.DepthStencil | BindFlags.ShaderResource
            };
            _shadowTexture = _device.CreateTexture2D(desc);
            ShadowDepth = _device.CreateDepthStencilView(_shadowTexture, new DepthStencilViewDescription
            {
                Format = Format.D32_Float,
                ViewDimension = DepthStencilViewDimension.Texture2D
            });
            ShadowView = _device.CreateShaderResourceView(_shadowTexture, new ShaderResourceViewDescription
            {
                Format = Format.R32_Float,
                ViewDimension = ShaderResourceViewDimension.Texture2D,
                Texture2D = new Texture2DShaderResourceView
                {
                    MipLevels = 1,
                    MostDetailedMip = 0
                }
            });
            return true;
        }
        catch (Exception ex)
        {
            LastError = "mappa d'ombra: " + ex.Message;
            Avatar.Util.Log.Warn("D3D11: " + LastError);
            return false;
        }
    }

    /// <summary>(Re)creates the screen-size colour/normal targets and the half-size AO targets.
    /// Returns false - and leaves the object invalid - if allocation fails; the renderer then
    /// draws without SSAO instead of faulting on a resize.</summary>
    public bool Resize(int width, int height)
    {
        if (width <= 0 || height <= 0) return false;
        // The Valid check makes a previously failed attempt at the same size retry instead of
        // reporting success.
        if (width == Width && height == Height && Valid) return true;

        // Released before the new size is recorded, so a failed allocation leaves no stale targets
        // behind.
        ReleaseScreenTargets();
        Width = width;
        Height = height;
        // AO runs at half resolution, rounded down and never below 1. For example, 1921x1081 gives
        // 960x540, and a 1-pixel-wide viewport still gives a width of 1.
        SsaoWidth = Math.Max(1, width / 2);
        SsaoHeight = Math.Max(1, height / 2);

        try
        {
            // A float format stores values outside 0..1, such as signed normal components, that a
            // UNorm format would clamp.
            CreatePair(width, height, Format.R16G16B16A16_Float,
                out _colourTexture, out var colourTarget, out var colourView);
            ColourTarget = colourTarget;
            ColourView = colourView;

            CreatePair(width, height, Format.R16G16B16A16_Float,
                out _normalTexture, out var normalTarget, out var normalView);
            NormalTarget = normalTarget;
            NormalView = normalView;

            // AO is a single 0..1 factor per pixel, so one 8-bit channel is enough.
            CreatePair(SsaoWidth, SsaoHeight, Format.R8_UNorm,
                out _ssaoTexture, out var ssaoTarget, out var ssaoView);
            SsaoTarget = ssaoTarget;
            SsaoView = ssaoView;

            CreatePair(SsaoWidth, SsaoHeight, Format.R8_UNorm,
                out _ssaoBlurTexture, out var blurTarget, out var blurView);
            SsaoBlurTarget = blurTarget;
            SsaoBlurView = blurView;

            return true;
        }
        catch (Exception ex)
        {
            LastError = "bersagli " + width + "x" + height + ": " + ex.Message;
            Avatar.Util.Log.Warn("D3D11: " + LastError);
            // This also zeroes Width and Height, so Valid is false and the next Resize with the
            // same size tries again.
            ReleaseScreenTargets();
            return false;
        }
    }

    /// <summary>
    /// The views are created without descriptions, so they take the texture's own format, which
    /// must therefore be typed.
    /// </summary>
    private void CreatePair(int w, int h, Format format,
        out ID3D11Texture2D texture,
        out ID3D11RenderTargetView target,
        out ID3D11ShaderResourceView view)
    {
        var desc = new Texture2DDescription
        {
            Width = (uint)w,
            Height = (uint)h,
            MipLevels = 1,
            ArraySize = 1,
            Format = format,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource
        };
        texture = _device.CreateTexture2D(desc);
        target = _device.CreateRenderTargetView(texture);
        view = _device.CreateShaderResourceView(texture);
    }

    private void ReleaseScreenTargets()
    {
        Release(ref _colourTexture);
        Release(ref _normalTexture);
        Release(ref _ssaoTexture);
        Release(ref _ssaoBlurTexture);
        ReleaseView(ColourTarget);
        ColourTarget = null;
        ReleaseView(ColourView);
        ColourView = null;
        ReleaseView(NormalTarget);
        NormalTarget = null;
        ReleaseView(NormalView);
        NormalView = null;
        ReleaseView(SsaoTarget);
        SsaoTarget = null;
        ReleaseView(SsaoView);
        SsaoView = null;
        ReleaseView(SsaoBlurTarget);
        SsaoBlurTarget = null;
        ReleaseView(SsaoBlurView);
        SsaoBlurView = null;
        Width = 0;
        Height = 0;
    }

    /// <summary>
    /// The field is passed by ref so it is nulled here. ReleaseView cannot do that, so its callers
    /// clear the properties themselves.
    /// </summary>
    private static void Release(ref ID3D11Texture2D? t)
    {
        if (t == null) return;
        try
        {
            t.Dispose();
        }
        catch { /* best-effort */ }
        t = null;
    }

    private static void ReleaseView(IDisposable? v)
    {
        if (v == null) return;
        try
        {
            v.Dispose();
        }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// The shadow map is fixed-size and survives resizes, so only Dispose releases it.
    /// </summary>
    public void Dispose()
    {
        ReleaseScreenTargets();
        ReleaseView(ShadowDepth); ShadowDepth = null;
        ReleaseView(ShadowView); ShadowView = null;
        Release(ref _shadowTexture);
    }
}
