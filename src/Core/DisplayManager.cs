using System.Runtime.InteropServices;
using static Selrivio.Core.VirtualScreenWin;

namespace Selrivio.Core;

/// <summary>The displays on the desktop now: one entry per active screen (GDI monitor joined
/// to its CCD target), two for one monitor when a source is cloned to two screens.</summary>
public static class DisplayManager
{
    private const uint MONITORINFOF_PRIMARY = 1;

    /// <summary>
    /// Leading words of the monitor names (EDID, as Windows reports them) that AR glasses carry:
    /// XREAL's models report "Air…" or "XREAL …", older ones "nreal air". A name that says
    /// "glasses" anywhere ("SmartGlasses" of TCL/RayNeo) counts too. Glasses missing here are
    /// covered by the user's "mark as glasses" and the glasses question at Start.
    /// </summary>
    private static readonly string[] GlassesNames = { "XREAL", "nreal", "Air", "VITURE", "Rokid", "RayNeo" };

    /// <summary>CCD output technologies of a panel built into the machine: internal, LVDS,
    /// embedded DisplayPort, embedded UDI.</summary>
    private static readonly uint[] BuiltinTechnologies = { 0x80000000, 6, 11, 13 };

    private delegate bool MonitorEnumProc(nint monitor, nint dc, nint rect, nint data);

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(nint dc, nint clip, MonitorEnumProc proc, nint data);

    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfoW(nint monitor, ref MONITORINFOEXW info);

    [DllImport("user32.dll", EntryPoint = "DisplayConfigGetDeviceInfo")]
    private static extern int DisplayConfigGetDeviceInfo(ref SOURCE_NAME request);

    public static IReadOnlyList<DisplayInfo> Enumerate()
    {
        var monitors = new List<(nint Handle, MONITORINFOEXW Info)>();
        EnumDisplayMonitors(0, 0, (handle, _, _, _) =>
        {
            var info = new MONITORINFOEXW { cbSize = Marshal.SizeOf<MONITORINFOEXW>() };
            if (GetMonitorInfoW(handle, ref info)) monitors.Add((handle, info));
            return true;
        }, 0);

        // Active screens by the GDI device name of the source that drives them.
        var screens = new Dictionary<string, List<TARGET_NAME>>(StringComparer.OrdinalIgnoreCase);
        if (CcdQuery(QDC_ONLY_ACTIVE_PATHS, out var paths, out _))
        {
            foreach (var path in paths)
            {
                string source = SourceGdiName(path.sourceInfo.adapterId, path.sourceInfo.id);
                if (!screens.TryGetValue(source, out var list)) screens[source] = list = new List<TARGET_NAME>();
                list.Add(TargetName(path.targetInfo.adapterId, path.targetInfo.id));
            }
        }
        string? ownVirtual = FindAdapter(out _);

        var displays = new List<DisplayInfo>();
        foreach (var (handle, info) in monitors)
        {
            string device = info.szDevice;
            var rc = info.rcMonitor;
            var mode = DisplayModes.CurrentMode(device);
            int width = mode?.W ?? rc.Right - rc.Left, height = mode?.H ?? rc.Bottom - rc.Top;
            // Rates 0 and 1 mean "the hardware default", which is unknown here.
            int hz = mode is { Hz: > 1 } m ? m.Hz : 0;
            bool primary = (info.dwFlags & MONITORINFOF_PRIMARY) != 0;
            bool own = string.Equals(device, ownVirtual, StringComparison.OrdinalIgnoreCase);
            var bounds = new RawRect(rc.Left, rc.Top, rc.Right, rc.Bottom);
            // No CCD screen for this monitor: keyed by its GDI name, which Windows may reassign.
            if (!screens.TryGetValue(device, out var targets))
            {
                displays.Add(new DisplayInfo(handle, "gdi-" + device.TrimStart('\\', '.'), device, device,
                    width, height, hz, primary, false, false, false, own, bounds));
                continue;
            }
            foreach (var target in targets)
            {
                string name = string.IsNullOrEmpty(target.friendly) ? device : target.friendly;
                displays.Add(new DisplayInfo(handle, PersistentKey(target), name, device,
                    width, height, hz, primary, BuiltinTechnologies.Contains(target.outputTechnology),
                    IsGlassesName(name), targets.Count > 1, own, bounds));
            }
        }
        return displays;
    }

    /// <summary>
    /// "mfg-product-connector-instance": EDID manufacturer and product codes (hex), the connector
    /// instance and the PnP instance from the monitor's device interface path
    /// (\\?\DISPLAY#XRE0001#5&amp;2b1a3c4d&amp;0&amp;UID4352#{guid} gives 5&amp;2b1a3c4d&amp;0&amp;UID4352).
    /// While the monitor device is still forming its path is empty and the key ends at its third
    /// '-' (DisplayInfo.IsTransitional).
    /// </summary>
    private static string PersistentKey(TARGET_NAME target)
    {
        var parts = (target.devicePath ?? "").Split('#');
        string instance = parts.Length > 2 ? parts[2] : "";
        return $"{target.edidMfg:X4}-{target.edidProduct:X4}-{target.connectorInstance}-{instance}";
    }

    private static bool IsGlassesName(string name) =>
        name.Contains("glasses", StringComparison.OrdinalIgnoreCase)
        || GlassesNames.Any(word => name.Equals(word, StringComparison.OrdinalIgnoreCase)
                              || name.StartsWith(word + " ", StringComparison.OrdinalIgnoreCase));

    private static string SourceGdiName(LUID adapter, uint id)
    {
        var request = default(SOURCE_NAME);
        request.header.type = 1; // DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME
        request.header.size = (uint)Marshal.SizeOf<SOURCE_NAME>();
        request.header.adapterId = adapter;
        request.header.id = id;
        return DisplayConfigGetDeviceInfo(ref request) == 0 ? request.gdiDeviceName ?? "" : "";
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SOURCE_NAME
    {
        public DEVICE_INFO_HEADER header;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string gdiDeviceName;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MONITORINFOEXW
    {
        public int cbSize;
        public MouseFence.RECT rcMonitor;
        public MouseFence.RECT rcWork;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szDevice;
    }
}
