using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Vortice.Direct3D11;

namespace Selrivio.Core;

/// <summary>
/// One-shot A/B test of the cursor-only-frames assumption, capturing the primary monitor:
///   idle   — cursor still: count captured frames
///   wiggle — oscillate the cursor: count frames again
///   idle   — cursor still again
/// If "wiggle" shows clearly more frames than the second idle, cursor moves alone
/// produce captured frames.
/// </summary>
public static class CaptureCursorTest
{
    public static bool Run()
    {
        AppState.Log("=== capturetest begin ===");
        try
        {
            GraphicsDevice.EnsureInitialized();
            IntPtr hmon = MonitorFromPoint(new POINT { X = 0, Y = 0 }, MONITOR_DEFAULTTOPRIMARY);
            // The capture callback increments this counter on the pool's thread, which is why
            // every access is interlocked or volatile.
            _frames = 0;

            using var cap = new CaptureService();
            cap.OnFrame = (_, _, _) => Interlocked.Increment(ref _frames);
            // A maxFps of 0 turns off pacing, so every frame the pool delivers is counted.
            cap.Start(hmon, maxFps: 0);

            int idle1 = Sample("idle-1", 3);

            GetCursorPos(out POINT orig);
            bool flip = false;
            int wiggle = Sample("cursor-wiggle", 3, () =>
            {
                flip = !flip;
                SetCursorPos(orig.X + (flip ? 2 : -2), orig.Y); // 2px shuttle, netting to zero
            });
            // Puts the cursor back exactly where it started before the second idle sample.
            SetCursorPos(orig.X, orig.Y);

            int idle2 = Sample("idle-2", 3);

            // A margin of 15 frames over 3 s is about 5 fps more than the idle rate.
            AppState.Log(wiggle > idle2 + 15
                ? "capturetest: VERDICT — cursor moves DO produce frames"
                : "capturetest: VERDICT — cursor-only moves do NOT produce frames (static desktop = frozen stream)");
            return true;
        }
        catch (Exception ex)
        {
            AppState.Log("capturetest: failed — " + ex.Message);
            return false;
        }
    }

    /// <summary>Count frames over `seconds`, calling perTick each 33 ms if provided.</summary>
    private static int Sample(string name, int seconds, Action? perTick = null)
    {
        // Resetting at the start of each window makes each count cover only this phase.
        Interlocked.Exchange(ref _frames, 0);
        var sw = Stopwatch.StartNew();
        // Each 33 ms tick gives roughly 30 cursor moves a second, or about 90 in a 3 s sample.
        while (sw.ElapsedMilliseconds < seconds * 1000)
        {
            perTick?.Invoke();
            Thread.Sleep(33);
        }
        // Frames that arrive after this read fall into the next phase's reset and are not counted.
        int n = Volatile.Read(ref _frames);
        AppState.Log($"capturetest: {name} — {n} frames in {seconds}s" +
                     $" ({n / (double)seconds:F1} fps)");
        return n;
    }

    // frame counter shared by the capture callback and Sample
    private static int _frames;

    // -------- P/Invoke --------
    private const uint MONITOR_DEFAULTTOPRIMARY = 0x00000001;

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    [DllImport("user32.dll")] private static extern IntPtr MonitorFromPoint(POINT pt, uint flags);
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")] private static extern bool SetCursorPos(int x, int y);
}
