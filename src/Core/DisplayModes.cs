using System.Runtime.InteropServices;

namespace Selrivio.Core;

/// <summary>Display modes of a GDI device: listing, switching and the mode a session wants.</summary>
public static class DisplayModes
{
    public readonly record struct Mode(int W, int H, int Hz)
    {
        public bool IsWide => H > 0 && (double)W / H >= 3.2;
    }

    private const int ENUM_CURRENT_SETTINGS = -1;
    private const uint DM_PELSWIDTH = 0x00080000;
    private const uint DM_PELSHEIGHT = 0x00100000;
    private const uint DM_DISPLAYFREQUENCY = 0x00400000;
    /// SDC_TOPOLOGY_EXTEND | SDC_APPLY.
    private const uint SDC_EXTEND = 0x00000084;
    private const int HalfSbs = 2;

    [DllImport("user32.dll", EntryPoint = "EnumDisplaySettingsW", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettingsW(string deviceName, int modeNum, ref DEVMODEW devMode);

    [DllImport("user32.dll", EntryPoint = "ChangeDisplaySettingsExW", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsExW(string deviceName, ref DEVMODEW devMode, nint hwnd,
        uint flags, nint param);

    /// <summary>The modes the device offers, each size and rate once, in the driver's order.
    /// Empty for a device that is gone or still forming.</summary>
    public static IReadOnlyList<Mode> ListModes(string deviceName)
    {
        var modes = new List<Mode>();
        var dm = NewDevMode();
        for (int i = 0; EnumDisplaySettingsW(deviceName, i, ref dm); i++)
        {
            // The same size and rate come back once per colour depth and scaling variant.
            var mode = new Mode((int)dm.dmPelsWidth, (int)dm.dmPelsHeight, (int)dm.dmDisplayFrequency);
            if (!modes.Contains(mode)) modes.Add(mode);
        }
        return modes;
    }

    public static Mode? CurrentMode(string deviceName)
    {
        var dm = NewDevMode();
        return EnumDisplaySettingsW(deviceName, ENUM_CURRENT_SETTINGS, ref dm)
            ? new Mode((int)dm.dmPelsWidth, (int)dm.dmPelsHeight, (int)dm.dmDisplayFrequency)
            : null;
    }

    /// <summary>Switches the device for this session only (not written to the registry).
    /// Returns 0 when applied, otherwise the DISP_CHANGE refusal code.</summary>
    public static int ApplyOutputMode(string deviceName, Mode mode)
    {
        var dm = NewDevMode();
        dm.dmPelsWidth = (uint)mode.W;
        dm.dmPelsHeight = (uint)mode.H;
        dm.dmDisplayFrequency = (uint)mode.Hz;
        // A rate of 0 leaves the refresh to the driver.
        dm.dmFields = DM_PELSWIDTH | DM_PELSHEIGHT | (mode.Hz > 0 ? DM_DISPLAYFREQUENCY : 0);
        int rc = ChangeDisplaySettingsExW(deviceName, ref dm, 0, 0, 0);
        AppState.Log($"mode {deviceName} → {mode.W}×{mode.H} @ {mode.Hz} Hz: rc={rc}");
        return rc;
    }

    /// <summary>The mode Auto switches the output to, or null to keep its current mode.
    /// Only glasses are switched: Full-SBS (1) and Auto (0) take the largest wide mode the glasses
    /// list, Half-SBS (2) — or glasses not yet in 3D, with no wide mode — the largest normal one;
    /// a tie goes to the higher refresh rate.</summary>
    public static Mode? AutoTargetMode(DisplayInfo output, int sbsFormatIndex, bool glasses)
    {
        if (!glasses) return null;
        var modes = ListModes(output.DeviceName);
        bool wide = sbsFormatIndex != HalfSbs && modes.Any(m => m.IsWide);
        return modes.Where(m => m.IsWide == wide)
            .OrderByDescending(m => (long)m.W * m.H).ThenByDescending(m => m.Hz)
            .Select(m => (Mode?)m).FirstOrDefault();
    }

    /// <summary>The mode pinned for this output while the output still offers it, else the Auto target.</summary>
    public static Mode? SelectTargetMode(DisplayInfo output, int sbsFormatIndex, bool glasses, Mode? pinned) =>
        pinned is { } pin && ListModes(output.DeviceName).Contains(pin)
            ? pin
            : AutoTargetMode(output, sbsFormatIndex, glasses);

    /// <summary>Forces the Extend topology (out of clone or single-screen).</summary>
    public static void ForceExtend()
    {
        int rc = VirtualScreenWin.SetDisplayConfig(0, null!, 0, null!, SDC_EXTEND);
        AppState.Log($"force extend: rc={rc}");
    }

    /// <summary>Puts back the mode the device had before the session, if it differs now.</summary>
    public static void Restore(string deviceName, Mode original)
    {
        if (CurrentMode(deviceName) != original)
            ApplyOutputMode(deviceName, original);
    }

    private static DEVMODEW NewDevMode() => new DEVMODEW { dmSize = (ushort)Marshal.SizeOf<DEVMODEW>() };

    /// <summary>The display part of the native DEVMODEW (220 bytes); the printer fields are not read.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 220)]
    private struct DEVMODEW
    {
        [FieldOffset(68)] public ushort dmSize;
        [FieldOffset(72)] public uint dmFields;
        [FieldOffset(172)] public uint dmPelsWidth;
        [FieldOffset(176)] public uint dmPelsHeight;
        [FieldOffset(184)] public uint dmDisplayFrequency;
    }
}
