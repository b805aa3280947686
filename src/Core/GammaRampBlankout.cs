using System;
using System.Runtime.InteropServices;

namespace Selrivio.Core;

/// <summary>
/// Blacks out a display by zeroing its gamma ramp. The saved ramp is restored on
/// Close/Dispose and, as a safeguard, when the process exits.
/// </summary>
public sealed class GammaRampBlankout : IDisposable
{
    // ---- gamma blackout (display-level, universal) ----
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateDCW(string driver, string device, string port, IntPtr devMode);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr dc);

    [DllImport("gdi32.dll")]
    private static extern bool GetDeviceGammaRamp(IntPtr dc, [Out] ushort[] ramp);

    [DllImport("gdi32.dll")]
    private static extern bool SetDeviceGammaRamp(IntPtr dc, [In] ushort[] ramp);

    private ushort[]? _savedRamp;
    private string? _gammaDevice;
    private bool _exitHooked;

    /// <summary>True while the display ramp is blacked (covers fullscreen/cursor).</summary>
    public bool GammaActive { get; private set; }

    public void Show(string deviceName)
    {
        // Restores any ramp saved by an earlier Show first, so _savedRamp always holds the
        // pre-blackout ramp and never an already-black one.
        Close();
        HookProcessExit();

        GammaActive = TryGammaBlack(deviceName);
        AppState.Log(GammaActive
            ? "blankout: true blackout via gamma (covers fullscreen/cursor)"
            : "blankout: gamma still clamped (reboot pending) — source not blacked");
    }

    public void Close()
    {
        RestoreGamma();
        GammaActive = false;
    }

    public void Dispose() => Close();

    private bool TryGammaBlack(string deviceName)
    {
        IntPtr dc = CreateDCW(null, deviceName, null, IntPtr.Zero);
        if (dc == IntPtr.Zero) return false;

        try
        {
            // A GDI gamma ramp is 256 entries each for red, green and blue, 768 values in all.
            var saved = new ushort[256 * 3];
            if (!GetDeviceGammaRamp(dc, saved))
                return false;

            var black = new ushort[256 * 3]; // all zero = no light
            if (!SetDeviceGammaRamp(dc, black))
                return false;

            // Recorded only after the black ramp was applied, so RestoreGamma does nothing after a
            // failed attempt.
            _savedRamp = saved;
            _gammaDevice = deviceName;
            return true;
        }
        finally
        {
            DeleteDC(dc);
        }
    }

    private void RestoreGamma()
    {
        if (_gammaDevice == null || _savedRamp == null) return;
        IntPtr dc = CreateDCW(null, _gammaDevice, null, IntPtr.Zero);
        if (dc != IntPtr.Zero)
        {
            SetDeviceGammaRamp(dc, _savedRamp);
            DeleteDC(dc);
        }
        // Cleared even when no DC could be opened, so each blackout is restored at most once.
        _gammaDevice = null;
        _savedRamp = null;
    }

    // Gamma is display-global, not process-scoped: restore it when the process exits
    // so the monitor is not left black.
    private void HookProcessExit()
    {
        // The flag is per instance, so each instance adds the handler once and restores its own
        // ramp.
        if (_exitHooked) return;
        _exitHooked = true;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => RestoreGamma();
    }
}
