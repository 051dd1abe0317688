using System;
using System.Runtime.InteropServices;
using Vortice;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.Rendering.D3D;

/// <summary>
/// The Direct3D 11 device and its swap chain, owned by the 3D view's dedicated render thread.
///
/// All GPU work for a window happens on the window's own thread: creation, drawing, resizing
/// and disposal - never touching the Revit API.
///
/// Device loss (TDR, driver update, laptop sleep, a second adapter vanishing) surfaces through
/// DeviceRemovedReason or a failed Present. It is recorded in DeviceLost instead of throwing.
/// </summary>
internal sealed class GraphicsDevice : IDisposable
{
    public ID3D11Device Device => _device;
    public ID3D11DeviceContext Context => _context;
    public ID3D11RenderTargetView? BackBufferView => _backBufferView;
    public ID3D11DepthStencilView? DepthView => _depthView;

    public int Width => _width;
    public int Height => _height;
    public FeatureLevel Level { get; private set; }
    public string LastError { get; private set; } = "";

    /// <summary>True once the device is gone and must be recreated.</summary>
    public bool DeviceLost { get; private set; }

    /// <summary>
    /// Creates the device and its immediate context, then the swap chain for the window and the
    /// targets at the given size. Runs on the render thread. False, with LastError, on failure.
    /// </summary>
    public bool Create(IntPtr hwnd, int width, int height)
    {
        try
        {
            // BGRA support for the B8G8R8A8 textures of TextureManager. The highest level the
            // driver offers wins, down to 10_0, where ShaderCompiler falls back to model 4.
            var result = D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport,
                GpuCapabilities.Levels, out _device, out FeatureLevel level, out _context);
            if (result.Failure || _device == null || _context == null)
            {
                LastError = "creazione del device fallita (" + result.ToString() + ")";
                Log.Warn("D3D11: " + LastError);
                return false;
            }
            Level = level;
            _width = width;
            _height = height;
            if (!CreateSwapChain(hwnd) || !CreateTargets())
            {
                LastError = "swap chain o bersagli non creati";
                Log.Warn("D3D11: " + LastError);
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            LastError = "creazione del device: " + ex.Message;
            Log.Warn("D3D11: " + LastError);
            return false;
        }
    }

    /// <summary>Creates the swap chain for an already-created device. Runs on the render thread.</summary>
    private bool CreateSwapChain(IntPtr hwnd)
    {
        // The swap chain must come from the factory that created the device's adapter, so the
        // factory is reached through the device instead of being created fresh.
        using var dxgiDevice = _device!.QueryInterface<IDXGIDevice>();
        using var adapter = dxgiDevice.GetAdapter();
        using var factory = adapter.GetParent<IDXGIFactory2>();

        var sd = new SwapChainDescription1
        {
            Width = (uint)_width,
            Height = (uint)_height,
            Format = BackBufferFormat,
            // Three buffers let the CPU render the next frame while the GPU still reads one and
            // the display owns a third.
            BufferCount = 3,
            BufferUsage = Vortice.DXGI.Usage.RenderTargetOutput,
            SampleDescription = new SampleDescription(1, 0),
            // FlipDiscard presents without copying the back buffer - the cheapest swap model
            // DXGI offers.
            SwapEffect = SwapEffect.FlipDiscard,
            Scaling = Scaling.None,
            // The back buffer's alpha is ignored: the view is composited opaque.
            AlphaMode = Vortice.DXGI.AlphaMode.Ignore
        };

        _swapChain = factory.CreateSwapChainForHwnd(_device, hwnd, sd);
        // Stops DXGI from switching the host window to full screen on Alt+Enter, so the view stays
        // windowed.
        factory.MakeWindowAssociation(hwnd, WindowAssociationFlags.IgnoreAltEnter);
        return _swapChain != null;
    }

    /// <summary>(Re)creates the render target and depth views from the current buffers.</summary>
    private bool CreateTargets()
    {
        // In Direct3D 11, buffer 0 always names the current back buffer, so one view serves every
        // frame. Disposing this texture reference is fine because the view keeps its own.
        using (var backBuffer = _swapChain!.GetBuffer<ID3D11Texture2D>(0))
            _backBufferView = _device!.CreateRenderTargetView(backBuffer);

        // The depth buffer must match the back buffer's size exactly, or binding both together
        // fails.
        var depthDesc = new Texture2DDescription
        {
            Width = (uint)_width,
            Height = (uint)_height,
            MipLevels = 1,
            ArraySize = 1,
            Format = DepthFormat,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.DepthStencil,
            CPUAccessFlags = CpuAccessFlags.None,
            MiscFlags = ResourceOptionFlags.None
        };
        _depthBuffer = _device!.CreateTexture2D(depthDesc);
        _depthView = _device.CreateDepthStencilView(_depthBuffer);

        return _backBufferView != null && _depthView != null;
    }

    private const Format BackBufferFormat = Format.R8G8B8A8_UNorm;
    private const Format DepthFormat = Format.D32_Float;

    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private IDXGISwapChain1? _swapChain;
    private ID3D11RenderTargetView? _backBufferView;
    private ID3D11Texture2D? _depthBuffer;
    private ID3D11DepthStencilView? _depthView;
    private int _width;
    private int _height;

    // Resize requests arrive from the UI thread; the resize itself must happen on the render thread.
    private volatile int _pendingWidth;
    private volatile int _pendingHeight;
    private volatile bool _resizePending;

    /// <summary>Queues a resize for the render thread; non-positive sizes are ignored.</summary>
    public void RequestResize(int width, int height)
    {
        // A minimised window can report 0x0. Resizing the buffers to zero would fail, so the last
        // real size is kept.
        if (width <= 0 || height <= 0) return;
        _pendingWidth = width;
        _pendingHeight = height;
        _resizePending = true;
    }

    /// <summary>Applies a queued resize. Must run on the render thread, between frames.</summary>
    public void ApplyPendingResize()
    {
        if (!_resizePending || _swapChain == null) return;
        // The flag is cleared before the size is read. A request that lands in between sets it
        // again and is applied on the next call instead of being lost.
        _resizePending = false;

        int w = _pendingWidth;
        int h = _pendingHeight;
        if (w == _width && h == _height) return;

        try
        {
            // ResizeBuffers fails while anything still references the back buffers, including the
            // context's bindings. So the state is cleared and the views released first.
            _context!.ClearState();
            ReleaseTargets();
            _width = w;
            _height = h;
            // Zero keeps the existing three buffers, and Unknown keeps the current format.
            _swapChain.ResizeBuffers(0, (uint)_width, (uint)_height, Format.Unknown, SwapChainFlags.None);
            CreateTargets();
        }
        catch (Exception ex)
        {
            // Any failure here counts as device loss, so the owner rebuilds the device instead of
            // drawing into missing targets.
            LastError = "ridimensionamento fallito: " + ex.Message;
            DeviceLost = true;
            Log.Warn("D3D11: " + LastError);
        }
    }

    /// <summary>Clears the back buffer and depth, and binds both for the frame's draw calls.</summary>
    public void BeginFrame(float r, float g, float b)
    {
        _context!.OMSetRenderTargets(_backBufferView!, _depthView);
        // Set on every frame because a resize clears the context state and may change the size.
        _context.RSSetViewport(0, 0, _width, _height);
        _context.ClearRenderTargetView(_backBufferView!, new Color4(r, g, b, 1f));
        _context.ClearDepthStencilView(_depthView!, DepthStencilClearFlags.Depth, 1f, 0);
    }

    /// <summary>
    /// Copies the current swap-chain back buffer to the CPU as BGRA8 through a staging texture.
    /// Must run on the render thread AND on a frame that has already been drawn - between Draw and
    /// Present - because the back buffer's contents are undefined with FlipDiscard afterwards.
    /// </summary>
    public bool ReadBackBuffer(out byte[] bgra, out int width, out int height)
    {
        // Out values must be assigned on every path. Callers read them only when the method
        // returns true.
        bgra = null!;
        width = 0;
        height = 0;

        if (_swapChain == null || _device == null || _context == null) return false;
        if (_width <= 0 || _height <= 0) return false;

        ID3D11Texture2D? backBuffer = null;
        ID3D11Texture2D? staging = null;
        bool mapped = false;

        try
        {
            backBuffer = _swapChain.GetBuffer<ID3D11Texture2D>(0);

            var desc = new Texture2DDescription
            {
                Width = (uint)_width,
                Height = (uint)_height,
                MipLevels = 1,
                ArraySize = 1,
                Format = BackBufferFormat,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Staging,
                BindFlags = BindFlags.None,
                CPUAccessFlags = CpuAccessFlags.Read,
                MiscFlags = ResourceOptionFlags.None
            };
            staging = _device.CreateTexture2D(desc);

            // CopyResource needs a matching size and format, which is why the staging description
            // repeats the back buffer's.
            _context.CopyResource(staging, backBuffer);

            // Map waits until the GPU has finished the copy, so this call can stall the render
            // thread.
            var map = _context.Map(staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
            mapped = true;

            int w = _width;
            int h = _height;

            // Create and fill the buffer inside the mapped region.
            var data = new byte[w * h * 4];
            var row = new byte[w * 4];
            for (int y = 0; y < h; y++)
            {
                // RowPitch can exceed w * 4 because rows may be padded, so each row is copied from
                // its own offset. A 1920x1080 frame yields 8,294,400 bytes.
                Marshal.Copy(new IntPtr(map.DataPointer.ToInt64() + (long)y * map.RowPitch), row, 0, w * 4);
                int dest = y * w * 4;
                for (int x = 0; x < w * 4; x += 4)
                {
                    // R8G8B8A8 -> BGRA byte order: red and blue swap. The back buffer has no real
                    // alpha to trust, so force it opaque.
                    data[dest + x + 0] = row[x + 2];
                    data[dest + x + 1] = row[x + 1];
                    data[dest + x + 2] = row[x + 0];
                    data[dest + x + 3] = 0xFF;
                }
            }

            bgra = data;
            width = w;
            height = h;
            return true;
        }
        catch (Exception ex)
        {
            LastError = "cattura del fotogramma: " + ex.Message;
            Log.Warn("D3D11: " + LastError);
            return false;
        }
        finally
        {
            // Every cleanup step is best-effort: a teardown throw nested inside another catch
            // would replace the original useful message.
            try
            {
                // Unmap runs only if Map succeeded.
                if (mapped && staging != null) _context.Unmap(staging, 0);
            }
            catch { /* best-effort */ }
            try
            {
                staging?.Dispose();
            }
            catch { /* best-effort */ }
            try
            {
                backBuffer?.Dispose();
            }
            catch { /* best-effort */ }
        }
    }

    /// <summary>
    /// Presents the frame with vsync. A removed or reset device marks the device lost and
    /// returns false.
    /// </summary>
    public bool Present()
    {
        try
        {
            // Sync interval 1 makes Present wait for a vertical blank, which paces the render
            // thread to the display.
            var r = _swapChain!.Present(1, PresentFlags.None);
            if (r == Vortice.DXGI.ResultCode.DeviceRemoved || r == Vortice.DXGI.ResultCode.DeviceReset)
            {
                DeviceLost = true;
                LastError = "device perso durante il Present (" + r.ToString() + ")";
                Log.Warn("D3D11: " + LastError);
                return false;
            }
            // Other failure codes return false without marking the device lost.
            return r.Success;
        }
        catch (Exception ex)
        {
            DeviceLost = true;
            LastError = "Present: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Checks whether the device has been removed - the only reliable, rendering-independent way
    /// to learn about a TDR or driver reset.
    /// </summary>
    public void CheckDeviceState()
    {
        if (_device == null || DeviceLost) return;
        try
        {
            // Reports success while the device is alive, and the removal cause once it is gone.
            var reason = _device.DeviceRemovedReason;
            if (reason.Failure)
            {
                DeviceLost = true;
                LastError = "device rimosso (" + reason.ToString() + ")";
                Log.Warn("D3D11: " + LastError);
            }
        }
        catch
        {
            // A throw while querying is itself taken as loss.
            DeviceLost = true;
        }
    }

    private void ReleaseTargets()
    {
        if (_depthView != null) { _depthView.Dispose(); _depthView = null; }
        if (_depthBuffer != null) { _depthBuffer.Dispose(); _depthBuffer = null; }
        if (_backBufferView != null) { _backBufferView.Dispose(); _backBufferView = null; }
    }

    /// <summary>All views released before any resource, in dependency order; both the swap chain
    /// and the device report "live objects" at shutdown if this ordering slips.</summary>
    public void Dispose()
    {
        try
        {
            ReleaseTargets();
            if (_swapChain != null) { _swapChain.Dispose(); _swapChain = null; }
            // Clearing and flushing first lets the context drop its bound objects before the
            // device is released.
            if (_context != null) { _context.ClearState(); _context.Flush(); _context.Dispose(); _context = null; }
            if (_device != null) { _device.Dispose(); _device = null; }
        }
        catch (Exception ex)
        {
            Log.Warn("D3D11: rilascio incompleto: " + ex.Message);
        }
    }
}
