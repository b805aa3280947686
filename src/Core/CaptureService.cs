using System;
using System.Diagnostics;
using Vortice.Direct3D11;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;

namespace Selrivio.Core;

/// <summary>
/// Screen capture via WGC, capped at maxFps in software (FrameArrived pacing).
/// OnFrame receives an ID3D11Texture2D that is only valid for the duration of the
/// call. FrameArrived runs on the pool's free-threaded dispatcher thread.
/// </summary>
public sealed class CaptureService : IDisposable
{
    public Action<ID3D11Texture2D, int, int>? OnFrame;

    /// <summary>
    /// Raised once when capture stops irrecoverably (e.g. the capture item is closed).
    /// The subscriber is expected to Stop() and start a fresh service.
    /// </summary>
    public Action<Exception?>? OnStopped;

    /// <summary>
    /// Whether the OS pointer is drawn in the captured frames. Default true.
    /// </summary>
    public bool CaptureCursor { get; set; } = true;

    private GraphicsCaptureItem? _item;
    private Direct3D11CaptureFramePool? _pool;
    private GraphicsCaptureSession? _session;
    private Windows.Graphics.SizeInt32 _poolSize;
    private long _nextDueTicks;
    private long _periodTicks;
    private long _toleranceTicks;

    private bool _stopped;

    public int CaptureWidth { get; private set; }
    public int CaptureHeight { get; private set; }

    public void Start(IntPtr hmonitor, int maxFps)
    {
        Stop();
        _stopped = false; // allow a restart after Stop()
        // For example, a Frequency of 10,000,000 and maxFps 60 gives 166,666 ticks. Zero or a
        // negative value disables pacing.
        _periodTicks = maxFps <= 0 ? 0 : Stopwatch.Frequency / maxFps;
        // A frame arriving up to a fifth of a period before its due time is still accepted.
        _toleranceTicks = _periodTicks / 5; // 20% of the frame period
        _nextDueTicks = 0;

        _item = CaptureInterop.CreateItemForMonitor(hmonitor);
        _item.Closed += (_, _) => Fail(null);
        _poolSize = _item.Size;
        CaptureWidth = _poolSize.Width;
        CaptureHeight = _poolSize.Height;

        _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(
            GraphicsDevice.WinRtDevice,
            DirectXPixelFormat.B8G8R8A8UIntNormalized,
            numberOfBuffers: 2,
            _poolSize);
        _pool.FrameArrived += FrameArrived;

        _session = _pool.CreateCaptureSession(_item);
        _session.IsCursorCaptureEnabled = CaptureCursor;
        // Where the property is not supported, the exception is ignored and capture starts anyway.
        try { _session.IsBorderRequired = false; } catch { }
        _session.StartCapture();
    }

    private void FrameArrived(Direct3D11CaptureFramePool sender, object args)
    {
        using var frame = sender.TryGetNextFrame();
        if (frame == null) return;

        var size = frame.ContentSize;
        // On a size change the pool is rebuilt at the new size and this frame is dropped, so
        // OnFrame only sees frames matching CaptureWidth and CaptureHeight.
        if (size.Width != _poolSize.Width || size.Height != _poolSize.Height)
        {
            _poolSize = size;
            CaptureWidth = size.Width;
            CaptureHeight = size.Height;
            sender.Recreate(GraphicsDevice.WinRtDevice,
                DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, size);
            return;
        }

        if (_periodTicks > 0)
        {
            long now = Stopwatch.GetTimestamp();
            if (now < _nextDueTicks - _toleranceTicks) return;
            // Math.Max stops a backlog after a stall. With period 100, due 1000 and now 1500, the
            // next due time is 1400, not 1100.
            _nextDueTicks = Math.Max(_nextDueTicks + _periodTicks, now - _periodTicks);
        }

        ID3D11Texture2D frameTex = CaptureInterop.GetTexture(frame.Surface);
        try
        {
            OnFrame?.Invoke(frameTex, size.Width, size.Height);
        }
        finally
        {
            // The texture is released here, so OnFrame must copy anything it needs to keep.
            frameTex?.Dispose();
        }
    }

    private void Fail(Exception? e)
    {
        if (_stopped) return;
        _stopped = true;
        OnStopped?.Invoke(e);
    }

    public void Stop()
    {
        // Set first so that a Closed event raised during teardown does not raise OnStopped.
        _stopped = true;
        if (_pool != null) _pool.FrameArrived -= FrameArrived;
        try { _session?.Dispose(); } catch { }
        try { _pool?.Dispose(); } catch { }
        _session = null;
        _pool = null;
        _item = null;
    }

    public void Dispose() => Stop();
}
