using System;
using System.Diagnostics;
using System.Threading;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.Rendering.D3D;

/// <summary>
/// A dedicated thread driving a fixed-timestep loop with interpolated rendering (Gaffer's
/// "Fix Your Timestep"), which keeps simulation speed independent of the machine and of the
/// display's refresh rate.
///
/// Simulation steps run at exactly <see cref="FixedStep"/> seconds. When a frame lands between
/// two simulation states, the remainder is exposed as alpha and the draw callback interpolates.
///
/// The loop is the one place that knows about threads and the clock; the views supply three
/// callbacks and never touch either.
/// </summary>
internal sealed class RenderLoop : IDisposable
{
    /// <summary>Simulation step in seconds: 120 Hz.</summary>
    public const double FixedStep = 1.0 / 120.0;

    /// <summary>Cap on simulation catch-up per frame. A long stall (GC, a frozen window) must not
    /// trigger a death spiral of ever more catch-up steps; past the cap the accumulator resets.</summary>
    private const int MaxCatchUp = 8;

    /// <summary>A frame whose wall time exceeds this many seconds is counted as a stall in the HUD.</summary>
    private const double StallSeconds = 0.10;

    private Thread? _thread;
    private volatile bool _running;

    // Plain fields rather than events: the callbacks are set by the view that owns the loop.
    public Action<double>? Simulate;
    public Action<double>? Draw;
    public Action? DeviceLost;

    private long _frames;
    private double _frameMs;
    private double _worstMs;
    private double _simMs;
    private double _idleMs;
    private int _stalls;
    private double _fps;

    /// <summary>
    /// Interlocked.Read is needed because a 64-bit read is not atomic in a 32-bit process.
    /// </summary>
    public long Frames => Interlocked.Read(ref _frames);
    public double FrameMilliseconds => Volatile.Read(ref _frameMs);
    public double WorstMilliseconds => Volatile.Read(ref _worstMs);
    public double SimulationMilliseconds => Volatile.Read(ref _simMs);
    public double FramesPerSecond => Volatile.Read(ref _fps);
    public int Stalls => Volatile.Read(ref _stalls);

    /// <summary>Milliseconds the thread spent between finishing one frame and starting the next.</summary>
    public double IdleMilliseconds => Volatile.Read(ref _idleMs);

    /// <summary>True while the thread is alive. The view uses this to avoid double-starting.</summary>
    public bool IsRunning => _running;

    public void Start()
    {
        if (_running) return;
        _running = true;
        // Reset before the thread starts, so Stop waits for this run and not for a signal left by
        // the previous one.
        _stopped.Reset();
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name = "Avatar Walk 3D render",
            // Above normal rather than realtime: the render thread wants the CPU when input
            // arrives, but must not starve Revit's own UI loop.
            Priority = ThreadPriority.AboveNormal
        };
        _thread.Start();
    }

    /// <summary>Asks the thread to stop and waits for it to finish drawing. If a native call is
    /// stuck the wait times out rather than blocking Revit's Closing event indefinitely.</summary>
    public void Stop()
    {
        if (!_running) return;
        _running = false;
        // Timeout in milliseconds. The result is ignored, so Stop returns after two seconds even
        // if the thread is still inside a native call.
        _stopped.Wait(2000);
        _thread = null;
    }

    private void Run()
    {
        var clock = Stopwatch.StartNew();
        // Starting from the current time makes the first frame's delta near zero.
        double previous = clock.Elapsed.TotalSeconds;
        double accumulator = 0.0;

        // One-second window for the HUD's frames-per-second figure.
        double window = 0.0;
        int windowFrames = 0;
        double worst = 0.0;
        // A negative value means no frame has finished yet, so no idle time is reported on the
        // first pass.
        double lastFinish = -1.0;
        try
        {
            while (_running)
            {
                double now = clock.Elapsed.TotalSeconds;
                double frameTime = now - previous;
                previous = now;

                if (lastFinish >= 0.0)
                {
                    Volatile.Write(ref _idleMs, (now - lastFinish) * 1000.0);
                }

                // A debugger break or a minimised window can hand back a giant delta; clamping keeps
                // the panel from lurching forward by seconds when it comes back.
                if (frameTime < 0.0) frameTime = 0.0;
                // A 0.5 s delta is worth 60 steps, but the catch-up cap runs only 8 (about 67 ms
                // of simulation). The rest is dropped by the resync below.
                if (frameTime > 0.5) frameTime = 0.5;
                accumulator += frameTime;

                double simStart = clock.Elapsed.TotalSeconds;
                int catchUp = 0;
                while (accumulator >= FixedStep && catchUp < MaxCatchUp)
                {
                    Simulate?.Invoke(FixedStep);
                    accumulator -= FixedStep;
                    catchUp++;
                }
                if (accumulator >= FixedStep) accumulator = 0.0; // resync after a stall
                double simEnd = clock.Elapsed.TotalSeconds;
                Volatile.Write(ref _simMs, (simEnd - simStart) * 1000.0);

                // Interpolation factor between the previous and current simulation states.
                double alpha = accumulator / FixedStep;
                if (alpha < 0.0) alpha = 0.0;
                else if (alpha > 1.0) alpha = 1.0;

                Draw?.Invoke(alpha);

                double frameEnd = clock.Elapsed.TotalSeconds;
                double elapsedMs = (frameEnd - now) * 1000.0;
                lastFinish = frameEnd;

                Interlocked.Increment(ref _frames);
                Volatile.Write(ref _frameMs, elapsedMs);
                if (elapsedMs > worst) worst = elapsedMs;
                // frameTime runs from one frame start to the next, so it includes the Present wait
                // and idle time. It is the clamped value, so it never exceeds 0.5 s.
                if (frameTime > StallSeconds) Interlocked.Increment(ref _stalls);

                windowFrames++;
                window += frameTime;
                if (window >= 1.0)
                {
                    // For example, 61 frames over 1.01 s gives about 60.4 fps. The worst frame is
                    // reported per window and then reset.
                    Volatile.Write(ref _fps, windowFrames / window);
                    Volatile.Write(ref _worstMs, worst);
                    windowFrames = 0;
                    window = 0.0;
                    worst = 0.0;
                }
            }
        }
        catch (Exception ex)
        {
            // An exception from Simulate or Draw ends the thread. The callback lets the view
            // react.
            Log.Warn("D3D11: il thread di rendering e' terminato: " + ex);
            try
            {
                DeviceLost?.Invoke();
            }
            catch { /* the view may already be closing */ }
        }
        finally
        {
            // Runs on every exit, so IsRunning turns false and a waiting Stop returns.
            _running = false;
            _stopped.Set();
        }
    }

    public void Dispose()
    {
        Stop();
        _stopped.Dispose();
    }

    private readonly ManualResetEventSlim _stopped = new ManualResetEventSlim(false);
}
