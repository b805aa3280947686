/*
 * Drives a Windows virtual display adapter through EnumDisplayDevices and the CCD
 * display-configuration API: finding the adapter, activating its path, setting its mode, making it
 * primary, and undoing all of that later. Screens are told apart by the EDID friendly name from
 * TargetName. Most operations read the current paths with CcdQuery, build a changed path list and
 * apply it with SetDisplayConfig. Static state (_previousPrimary, _detachedScreens and a marker
 * file) links EnsureAttachedAsync and DetachOtherScreens to Detach and RestoreDetachedScreens.
 * HookExitCleanup adds a one-time process-exit handler that runs those undo steps.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Selrivio.Core;

/// <summary>Windows virtual-screen backend: VDD by MTT via CCD + EnumDisplayDevices.</summary>
public static class VirtualScreenWin
{
    /// <summary>
    /// Compared case-insensitively with each adapter's DeviceID in FindAdapter.
    /// </summary>
    public const string AdapterHardwareId = @"Root\MttVDD";
    /// <summary>
    /// Compared with exact, case-sensitive equality against EDID friendly names, so this is how
    /// every CCD method tells the virtual display's paths from real screens.
    /// </summary>
    public const string MonitorName = "VDD by MTT";

    /// <summary>
    /// Refresh rate used for every mode EnsureAttachedAsync applies.
    /// </summary>
    private const int Hz = 60;
    /// <summary>
    /// The defaults are used for non-positive requested sizes, for sizes the driver refuses, and by
    /// WorkingSizeFor.
    /// </summary>
    private const int DefaultWidth = 1920;
    private const int DefaultHeight = 1080;

    /// <summary>
    /// Set by EnsureAttachedAsync; after a refused mode they hold the defaults, not the requested
    /// size.
    /// </summary>
    public static int Width { get; private set; } = DefaultWidth;
    public static int Height { get; private set; } = DefaultHeight;

    // Primary screen as it was before we attached, put back on Detach.
    private static string? _previousPrimary;
    /// <summary>
    /// Makes HookExitCleanup add its ProcessExit handler at most once per process.
    /// </summary>
    private static bool _exitHooked;

    // Screens turned off by DetachOtherScreens, also kept in a marker file so a later
    // process can still put them back.
    private static List<string> _detachedScreens = new();

    /// <summary>
    /// Per-user location, so a marker left by a crashed process is found by the next one. The
    /// write, read and delete each catch their own exceptions.
    /// </summary>
    private static string DetachMarkerPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Selrivio", "detached_displays.txt");

    // ---------- P/Invoke ----------

    private const uint QDC_ALL_PATHS = 0x00000001;
    /// <summary>
    /// ONLY_ACTIVE lists the current layout; ALL_PATHS also lists inactive source/target
    /// combinations, which are the only way to find a screen that is turned off.
    /// </summary>
    internal const uint QDC_ONLY_ACTIVE_PATHS = 0x00000002;
    /// <summary>
    /// Bit in PATH_INFO.flags marking a path as part of the desktop.
    /// </summary>
    private const uint PATH_ACTIVE = 1;
    /// <summary>
    /// Stored in modeInfoIdx to mean the path points at no entry in the modes array.
    /// </summary>
    private const uint IDX_INVALID = 0xFFFFFFFF;
    /// SDC_APPLY | SDC_USE_SUPPLIED_DISPLAY_CONFIG.
    private const uint SDC_EXACT = 0x000000A0;
    /// Also persist the applied configuration to the CCD database.
    private const uint SDC_SAVE_TO_DATABASE = 0x00000200;
    /// <summary>
    /// Bit of DISPLAY_DEVICEW.StateFlags read by FindAdapter.
    /// </summary>
    private const int DISPLAY_DEVICE_ATTACHED_TO_DESKTOP = 1;

    /// <summary>
    /// With a null device name this enumerates adapters by index and returns false past the last
    /// one.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "EnumDisplayDevicesW", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevicesW(string? lpDevice, uint iDevNum,
        ref DISPLAY_DEVICEW lpDisplayDevice, uint dwFlags);

    /// <summary>
    /// Gives the array sizes CcdQuery must allocate before QueryDisplayConfig.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetDisplayConfigBufferSizes")]
    private static extern int GetDisplayConfigBufferSizes(uint flags, out uint numPaths, out uint numModes);

    /// <summary>
    /// Fills the caller's arrays and writes back how many entries were actually used.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "QueryDisplayConfig")]
    private static extern int QueryDisplayConfig(
        uint flags,
        ref uint numPaths,
        [In, Out] PATH_INFO[] paths,
        ref uint numModes,
        [In, Out] MODE_INFO[] modes,
        IntPtr currentTopologyId);

    [DllImport("user32.dll", EntryPoint = "SetDisplayConfig")]
    internal static extern int SetDisplayConfig(uint numPaths, PATH_INFO[] paths,
        uint numModes, MODE_INFO[] modes, uint flags);

    /// <summary>
    /// Used only with a TARGET_NAME request, whose header selects the query type.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "DisplayConfigGetDeviceInfo")]
    private static extern int DisplayConfigGetDeviceInfo(ref TARGET_NAME request);

    /// <summary>
    /// Size of the left half of a wide (≥ 3.2:1) mode, or 1920×1080 when there is no such
    /// mode or the half falls outside 1280×720 … 3840×2160.
    /// </summary>
    public static (int Width, int Height) WorkingSizeFor(DisplayModes.Mode? wideMode)
    {
        // A null mode or one with non-positive height gives the defaults; otherwise the pattern
        // binds it to mode.
        if (wideMode is not { H: > 0 } mode)
            return (DefaultWidth, DefaultHeight);
        if (!mode.IsWide)
            return (DefaultWidth, DefaultHeight);
        // Integer division, so odd widths drop a pixel. Example: 5120×1440 gives 2560×1440;
        // 8000×2160 gives a half of 4000, above 3840, so 1920×1080 is returned.
        int halfWidth = mode.W / 2;
        int height = mode.H;
        if (halfWidth < 1280 || halfWidth > 3840 || height < 720 || height > 2160)
            return (DefaultWidth, DefaultHeight);
        return (halfWidth, height);
    }

    /// <summary>GDI device name of the VDD adapter, or null when it isn't present.</summary>
    public static string? FindAdapter(out bool attached)
    {
        attached = false;
        // The struct is rebuilt before each call so cb is set and no text from the previous
        // adapter remains.
        var device = NewDevice();
        for (uint index = 0; EnumDisplayDevicesW(null, index, ref device, 0); device = NewDevice(), index++)
        {
            // Stops at the first matching adapter; attached reports whether it is part of the
            // desktop.
            if (string.Equals(device.DeviceID, AdapterHardwareId, StringComparison.OrdinalIgnoreCase))
            {
                attached = (device.StateFlags & DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) != 0;
                return device.DeviceName;
            }
        }
        return null;
    }

    /// <summary>
    /// Enumerates all adapters on every read and ignores the attached state.
    /// </summary>
    public static bool DriverInstalled => FindAdapter(out _) != null;

    /// <summary>
    /// Attaches the virtual display, sets its output mode and makes it the primary screen.
    /// Returns the adapter's device name, or null when the driver is missing or attach failed.
    /// </summary>
    public static async Task<string?> EnsureAttachedAsync(int width = DefaultWidth, int height = DefaultHeight)
    {
        // Stored in the static properties before anything else, so later steps and other readers
        // see the requested size.
        Width = width > 0 ? width : DefaultWidth;
        Height = height > 0 ? height : DefaultHeight;
        // From here on the desktop layout is changed; restore it on process exit too.
        HookExitCleanup();

        bool attached;
        // First lookup; a null result leads to one try at enabling the driver.
        var dev = FindAdapter(out attached);
        if (dev == null)
        {
            // The driver may be disabled: enable it and look again.
            if (await VddPower.EnableAsync())
                dev = FindAdapter(out attached);
            // Reached both when enabling reports failure and when the adapter is still absent
            // afterwards.
            if (dev == null)
            {
                AppState.Log("virtual screen: VDD driver not installed/enabled");
                return null;
            }
        }

        // Snapshot BEFORE attach, while the current layout is still the user's own.
        _previousPrimary ??= PrimaryTargetFriendly();

        // Not attached to the desktop yet having an active CCD path: the path is removed first,
        // then the adapter is looked up again, keeping the old name if that lookup finds nothing.
        if (!attached && IsActiveInTopology())
        {
            AppState.Log("virtual screen: active as clone — resetting before attach");
            CcdDetach();
            await Task.Delay(800);
            dev = FindAdapter(out attached) ?? dev;
        }

        // Up to three attempts. After each successful CcdAttach, FindAdapter is polled up to 12
        // times at 250 ms (about 3 s) for the attached flag, with 1 s between attempts.
        int attempt = 1;
        while (!attached)
        {
            if (CcdAttach())
            {
                for (int i = 0; i < 12 && !attached; i++)
                {
                    await Task.Delay(250);
                    dev = FindAdapter(out attached) ?? dev;
                }
            }
            if (attached)
                break;
            // Returns null here with _previousPrimary already recorded and the exit hook in place,
            // so Detach and the exit handler still act on it.
            if (attempt >= 3)
            {
                AppState.Log("virtual screen: attach failed after 3 attempts");
                return null;
            }
            AppState.Log($"virtual screen: attach not visible yet (attempt {attempt}) — retrying");
            await Task.Delay(1000);
            attempt++;
        }

        // A mode is applied only when the current one is unknown or differs from Width×Height.
        var current = DisplayModes.CurrentMode(dev);
        if (current is not { } mode || mode.W != Width || mode.H != Height)
        {
            int rc = DisplayModes.ApplyOutputMode(dev, new DisplayModes.Mode(Width, Height, Hz));
            // Falls back only when a non-default size was refused. If 1920×1080 itself is refused,
            // there is no second try.
            if (rc != 0 && (Width != DefaultWidth || Height != DefaultHeight))
            {
                AppState.Log($"virtual screen: {Width}×{Height} refused (rc={rc}) — "
                    + $"falling back to {DefaultWidth}×{DefaultHeight} (update vdd_settings.xml)");
                Width = DefaultWidth;
                Height = DefaultHeight;
                DisplayModes.ApplyOutputMode(dev, new DisplayModes.Mode(Width, Height, Hz));
            }
            // Gives the mode change time to settle before the primary swap reads positions.
            await Task.Delay(800);
        }

        // A failed swap is only logged; the device name is still returned.
        if (!CcdMakePrimary(MonitorName))
            AppState.Log("virtual screen: primary swap failed");
        await Task.Delay(1200);
        return dev;
    }

    /// <summary>True when the virtual display has an active path.</summary>
    public static bool IsActiveInTopology()
    {
        // A failed query counts as not active, which makes Detach do nothing.
        if (!CcdQuery(QDC_ONLY_ACTIVE_PATHS, out var paths, out _))
            return false;
        foreach (var path in paths)
        {
            // Costs one DisplayConfigGetDeviceInfo call per active path.
            if (TargetFriendly(path.targetInfo.adapterId, path.targetInfo.id) == MonitorName)
                return true;
        }
        return false;
    }

    /// <summary>Friendly names of the active screens other than the virtual display.</summary>
    public static List<string> ActiveTargets()
    {
        var names = new List<string>();
        if (!CcdQuery(QDC_ONLY_ACTIVE_PATHS, out var paths, out _))
            return names;
        foreach (var path in paths)
        {
            string name = TargetFriendly(path.targetInfo.adapterId, path.targetInfo.id);
            // Skips names from failed lookups and lists a screen once even if it has several
            // active paths. Contains here is case-sensitive.
            if (name.Length > 0 && name != MonitorName && !names.Contains(name))
                names.Add(name);
        }
        return names;
    }

    /// <summary>True when a real screen is connected but has no active path.</summary>
    public static bool HasInactiveTargets()
    {
        // ALL_PATHS lists a screen once per possible source, so a name counts as active if any of
        // its paths carries the active flag.
        if (!CcdQuery(QDC_ALL_PATHS, out var paths, out _))
            return false;
        var active = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var all = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths)
        {
            string name = TargetFriendly(path.targetInfo.adapterId, path.targetInfo.id);
            if (name.Length == 0 || name == MonitorName)
                continue;
            all.Add(name);
            if ((path.flags & PATH_ACTIVE) != 0)
                active.Add(name);
        }
        // What remains are screens with no active path. Example: A active and B only inactive
        // gives {B} and true.
        all.ExceptWith(active);
        return all.Count > 0;
    }

    /// <summary>
    /// Turns off every real screen except <paramref name="keepFriendly"/>; the virtual display
    /// stays. The turned-off screens are remembered for <see cref="RestoreDetachedScreens"/>.
    /// </summary>
    public static void DetachOtherScreens(string keepFriendly)
    {
        // The active paths define what stays on; anything not copied into keep is turned off.
        if (!CcdQuery(QDC_ONLY_ACTIVE_PATHS, out var paths, out var modes))
            return;
        var keep = new List<PATH_INFO>();
        var detached = new List<string>();
        bool found = false;
        foreach (var path in paths)
        {
            string name = TargetFriendly(path.targetInfo.adapterId, path.targetInfo.id);
            // Matched case-insensitively, unlike the virtual display check.
            if (string.Equals(name, keepFriendly, StringComparison.OrdinalIgnoreCase))
            {
                found = true;
                keep.Add(path);
            }
            else if (name == MonitorName || name.Length == 0)
            {
                keep.Add(path);
            }
            else
            {
                detached.Add(name);
            }
        }
        // Nothing changes when the named screen is absent, so a wrong name never leaves only the
        // virtual display running.
        if (!found)
        {
            AppState.Log("detach other screens: '" + keepFriendly + "' not found — skipping");
            return;
        }
        // Nothing to turn off: no marker is written and no configuration is applied.
        if (detached.Count == 0)
            return;

        // The list is stored and the marker written before the topology change. If the process
        // dies after the change, the screens can still be restored. Screens an earlier call
        // turned off stay listed.
        var previous = _detachedScreens;
        // Union drops case-insensitive duplicates and keeps earlier names first. Example: [A] with
        // [B, a] becomes [A, B].
        _detachedScreens = previous.Union(detached, StringComparer.OrdinalIgnoreCase).ToList();
        try
        {
            // A write failure is logged and the topology change still goes ahead, so only the
            // in-memory list remembers the screens.
            File.WriteAllLines(DetachMarkerPath, _detachedScreens);
        }
        catch (Exception ex)
        {
            AppState.Log("detach marker write failed: " + ex.Message);
        }

        // The full modes array is passed unchanged, so each kept path's mode indexes stay valid.
        int rc = SetDisplayConfig((uint)keep.Count, keep.ToArray(), (uint)modes.Length, modes, SDC_EXACT);
        AppState.Log($"detach other screens ({string.Join(", ", detached)}): rc={rc}");
        // On failure nothing more was turned off, so the list goes back to the earlier one, and the
        // marker is dropped when that is empty. Names it keeps are still active and restoring
        // skips them.
        if (rc != 0)
        {
            _detachedScreens = previous;
            if (previous.Count == 0) DeleteDetachMarker();
            return;
        }
        // The exit hook is added only after a successful change.
        HookExitCleanup();
    }

    private static void HookExitCleanup()
    {
        if (_exitHooked)
            return;
        _exitHooked = true;
        // Restores screens before Detach, so a previous primary that had been turned off is active
        // again when Detach tries to make it primary. Exceptions are swallowed so exit proceeds.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try
            {
                RestoreDetachedScreens();
                Detach();
                VddPower.DisableNoWait();
            }
            catch
            {
            }
        };
    }

    /// <summary>
    /// Turns the screens remembered by <see cref="DetachOtherScreens"/> (or listed in the
    /// marker file of an earlier process) back on.
    /// </summary>
    public static void RestoreDetachedScreens()
    {
        // The in-memory list wins. The marker is read only when it is empty, which covers a marker
        // left by an earlier process.
        var owed = _detachedScreens;
        if (owed.Count == 0)
        {
            try
            {
                if (File.Exists(DetachMarkerPath))
                    owed = new List<string>(File.ReadAllLines(DetachMarkerPath));
            }
            catch
            {
            }
            owed.RemoveAll(string.IsNullOrWhiteSpace);
            if (owed.Count == 0)
                return;
        }

        // ALL_PATHS is needed because the screens to restore have no active path.
        if (!CcdQuery(QDC_ALL_PATHS, out var paths, out var modes))
            return;

        var owedSet = new HashSet<string>(owed, StringComparer.OrdinalIgnoreCase);
        var activeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Identifies a source by adapter LUID and source id.
        var usedSources = new HashSet<(uint, int, uint)>();
        var result = new List<PATH_INFO>();
        var candidates = new Dictionary<string, List<PATH_INFO>>(StringComparer.OrdinalIgnoreCase);
        // Every active path is kept as it is; inactive paths of owed screens are grouped by name
        // as candidates.
        foreach (var path in paths)
        {
            string name = TargetFriendly(path.targetInfo.adapterId, path.targetInfo.id);
            if ((path.flags & PATH_ACTIVE) != 0)
            {
                activeNames.Add(name);
                usedSources.Add(SourceKey(path));
                result.Add(path);
            }
            else if (owedSet.Contains(name))
            {
                if (!candidates.TryGetValue(name, out var list))
                    candidates[name] = list = new List<PATH_INFO>();
                list.Add(path);
            }
        }

        foreach (var entry in candidates)
        {
            // Add fails for a screen that is already active, so that screen is skipped.
            if (!activeNames.Add(entry.Key))
                continue;
            // Prefer a path whose source isn't already driving another screen.
            int index = entry.Value.FindIndex(p => !usedSources.Contains(SourceKey(p)));
            // With no free source the first candidate is used, even though its source already
            // drives another screen.
            if (index < 0)
                index = 0;
            var chosen = entry.Value[index];
            chosen.flags |= PATH_ACTIVE;
            // Cleared mode indexes mean the chosen path points at nothing in the modes array.
            chosen.sourceInfo.modeInfoIdx = IDX_INVALID;
            chosen.targetInfo.modeInfoIdx = IDX_INVALID;
            usedSources.Add(SourceKey(chosen));
            result.Add(chosen);
        }

        int rc = SetDisplayConfig((uint)result.Count, result.ToArray(), (uint)modes.Length, modes, SDC_EXACT);
        AppState.Log($"restore detached screens ({string.Join(", ", owed)}): rc={rc}");
        // On failure the list and marker stay, so a later call can retry.
        if (rc != 0)
            return;
        _detachedScreens = new List<string>();
        DeleteDetachMarker();
    }

    /// <summary>
    /// A value tuple makes source identity usable as a HashSet key.
    /// </summary>
    private static (uint, int, uint) SourceKey(PATH_INFO path) =>
        (path.sourceInfo.adapterId.LowPart, path.sourceInfo.adapterId.HighPart, path.sourceInfo.id);

    private static void DeleteDetachMarker()
    {
        try
        {
            if (File.Exists(DetachMarkerPath))
                File.Delete(DetachMarkerPath);
        }
        catch
        {
        }
    }

    /// <summary>Puts the previous primary screen back and removes the virtual display's path.</summary>
    public static void Detach()
    {
        // Cleared before the activity check, so the next EnsureAttachedAsync takes a fresh
        // snapshot.
        string? previous = _previousPrimary;
        _previousPrimary = null;
        if (!IsActiveInTopology())
            return;
        // With no usable snapshot, or one naming the virtual display itself, the first other named
        // active screen becomes primary.
        if (previous != null && previous != MonitorName)
            CcdMakePrimary(previous);
        else
            CcdMakePrimaryAnyExcept(MonitorName);
        // Primary is moved first, so the virtual display is no longer at the origin when its path
        // is removed.
        CcdDetach();
    }

    internal static bool CcdQuery(uint flags, out PATH_INFO[] paths, out MODE_INFO[] modes)
    {
        // On every failure the outputs stay empty arrays, so callers may iterate them safely.
        paths = Array.Empty<PATH_INFO>();
        modes = Array.Empty<MODE_INFO>();
        if (GetDisplayConfigBufferSizes(flags, out uint numPaths, out uint numModes) != 0)
            return false;
        paths = new PATH_INFO[(int)numPaths];
        modes = new MODE_INFO[(int)numModes];
        // The counts are passed by ref and come back as the number of entries actually filled.
        int rc = QueryDisplayConfig(flags, ref numPaths, paths, ref numModes, modes, IntPtr.Zero);
        if (rc != 0)
        {
            AppState.Log($"QueryDisplayConfig({flags}) rc={rc}");
            return false;
        }
        // Trims the arrays to those filled counts.
        Array.Resize(ref paths, (int)numPaths);
        Array.Resize(ref modes, (int)numModes);
        return true;
    }

    /// <summary>
    /// A failed lookup returns a default struct whose string is null, which becomes "" here.
    /// </summary>
    private static string TargetFriendly(LUID adapter, uint id) => TargetName(adapter, id).friendly ?? "";

    /// <summary>The target's EDID identity, or an all-empty struct when the lookup fails.</summary>
    internal static TARGET_NAME TargetName(LUID adapter, uint id)
    {
        var request = default(TARGET_NAME);
        request.header.type = 2; // DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME
        // The size covers the whole struct, header included.
        request.header.size = (uint)Marshal.SizeOf<TARGET_NAME>();
        request.header.adapterId = adapter;
        request.header.id = id;
        return DisplayConfigGetDeviceInfo(ref request) == 0 ? request : default;
    }

    /// <summary>Friendly name of the screen whose source sits at (0,0).</summary>
    private static string? PrimaryTargetFriendly()
    {
        if (!CcdQuery(QDC_ONLY_ACTIVE_PATHS, out var paths, out var modes))
            return null;
        foreach (var path in paths)
        {
            // The index is checked against the array and the source-mode type (1) before position
            // fields are read; the first path at (0,0) wins.
            uint idx = path.sourceInfo.modeInfoIdx;
            if (idx != IDX_INVALID && idx < modes.Length && modes[idx].infoType == 1
                && modes[idx].srcPosX == 0 && modes[idx].srcPosY == 0)
                return TargetFriendly(path.targetInfo.adapterId, path.targetInfo.id);
        }
        return null;
    }

    /// <summary>Activates the first inactive path of the virtual display next to the active ones.</summary>
    private static bool CcdAttach()
    {
        // ALL_PATHS is needed because the virtual display's path is inactive at this point.
        if (!CcdQuery(QDC_ALL_PATHS, out var paths, out var modes))
            return false;
        var result = new List<PATH_INFO>();
        bool added = false;
        foreach (var original in paths)
        {
            var path = original;
            bool active = (path.flags & PATH_ACTIVE) != 0;
            bool isVdd = TargetFriendly(path.targetInfo.adapterId, path.targetInfo.id) == MonitorName;
            // Already active: reports success without applying anything.
            if (isVdd && active)
                return true;
            // Only the first virtual-display path is turned on. Its other paths and every inactive
            // path of other screens are left out.
            if (isVdd && !added)
            {
                path.flags |= PATH_ACTIVE;
                path.sourceInfo.modeInfoIdx = IDX_INVALID;
                path.targetInfo.modeInfoIdx = IDX_INVALID;
                added = true;
                result.Add(path);
            }
            else if (active)
            {
                result.Add(path);
            }
        }
        if (!added)
        {
            AppState.Log("virtual screen: no VDD path in CCD");
            return false;
        }
        // Applying the active paths plus the new one adds the virtual display beside the current
        // screens.
        int rc = SetDisplayConfig((uint)result.Count, result.ToArray(), (uint)modes.Length, modes, SDC_EXACT);
        AppState.Log($"virtual screen CCD attach rc={rc}");
        return rc == 0;
    }

    private static void CcdDetach()
    {
        // Applying the active list without the virtual display's paths turns it off; nothing is
        // applied when it has none.
        if (!CcdQuery(QDC_ONLY_ACTIVE_PATHS, out var paths, out var modes))
            return;
        var result = new List<PATH_INFO>();
        bool found = false;
        foreach (var path in paths)
        {
            if (TargetFriendly(path.targetInfo.adapterId, path.targetInfo.id) == MonitorName)
                found = true;
            else
                result.Add(path);
        }
        if (!found)
            return;
        int rc = SetDisplayConfig((uint)result.Count, result.ToArray(), (uint)modes.Length, modes, SDC_EXACT);
        AppState.Log($"virtual screen CCD detach rc={rc}");
    }

    /// <summary>Makes <paramref name="friendly"/> primary by shifting all sources so it lands at (0,0).</summary>
    private static bool CcdMakePrimary(string friendly)
    {
        if (!CcdQuery(QDC_ONLY_ACTIVE_PATHS, out var paths, out var modes))
            return false;
        int offsetX = 0;
        int offsetY = 0;
        bool found = false;
        foreach (var path in paths)
        {
            // Exact, case-sensitive name match; the first matching path decides.
            if (TargetFriendly(path.targetInfo.adapterId, path.targetInfo.id) != friendly)
                continue;
            uint idx = path.sourceInfo.modeInfoIdx;
            // A path without a usable source mode makes the whole call fail.
            if (idx == IDX_INVALID || idx >= modes.Length || modes[idx].infoType != 1)
                return false;
            offsetX = modes[idx].srcPosX;
            offsetY = modes[idx].srcPosY;
            found = true;
            break;
        }
        if (!found)
            return false;
        // Already at the origin: nothing is applied.
        if (offsetX == 0 && offsetY == 0)
            return true;
        // Every source mode moves by the same offset, so the layout keeps its shape. Example:
        // target at (1920,0), other at (0,0) gives (0,0) and (-1920,0).
        for (int i = 0; i < modes.Length; i++)
        {
            if (modes[i].infoType == 1)
            {
                modes[i].srcPosX -= offsetX;
                modes[i].srcPosY -= offsetY;
            }
        }
        int rc = SetDisplayConfig((uint)paths.Length, paths, (uint)modes.Length, modes, SDC_EXACT);
        AppState.Log($"primary → {friendly}: rc={rc}");
        return rc == 0;
    }

    private static void CcdMakePrimaryAnyExcept(string exceptFriendly)
    {
        if (!CcdQuery(QDC_ONLY_ACTIVE_PATHS, out var paths, out _))
            return;
        // Takes the first active path with a non-empty name that is not the excluded screen.
        foreach (var path in paths)
        {
            string name = TargetFriendly(path.targetInfo.adapterId, path.targetInfo.id);
            if (name != exceptFriendly && name.Length > 0)
            {
                CcdMakePrimary(name);
                return;
            }
        }
    }

    /// <summary>Re-applies the current active topology and persists it to the CCD database.</summary>
    public static bool SaveCurrentTopology(string why)
    {
        // The active layout is re-applied unchanged, adding only the save flag; why appears only
        // in the log.
        if (!CcdQuery(QDC_ONLY_ACTIVE_PATHS, out var paths, out var modes))
            return false;
        int rc = SetDisplayConfig((uint)paths.Length, paths, (uint)modes.Length, modes,
            SDC_EXACT | SDC_SAVE_TO_DATABASE);
        AppState.Log($"topology save ({why}): rc={rc}");
        return rc == 0;
    }

    /// <summary>
    /// cb must hold the struct size for EnumDisplayDevicesW; strings start empty, not null.
    /// </summary>
    private static DISPLAY_DEVICEW NewDevice() => new DISPLAY_DEVICEW
    {
        cb = Marshal.SizeOf<DISPLAY_DEVICEW>(),
        DeviceName = "",
        DeviceString = "",
        DeviceID = "",
        DeviceKey = "",
    };

    // ---------- interop structs ----------

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAY_DEVICEW
    {
        public int cb;
        /// <summary>
        /// ByValTStr with SizeConst lays these out as inline UTF-16 buffers of that many
        /// characters, matching the native struct.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceKey;
    }

    /// <summary>
    /// Adapter id split into two halves, matching the native LUID.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct LUID { public uint LowPart; public int HighPart; }

    [StructLayout(LayoutKind.Sequential)]
    internal struct DEVICE_INFO_HEADER
    {
        /// <summary>
        /// type selects the query and size must hold the full request struct size.
        /// </summary>
        public uint type;
        public uint size;
        public LUID adapterId;
        public uint id;
    }

    /// <summary>
    /// Header first, then the reply fields; friendly holds up to 64 characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct TARGET_NAME
    {
        public DEVICE_INFO_HEADER header;
        public uint flags;
        public uint outputTechnology;
        public ushort edidMfg;
        public ushort edidProduct;
        public uint connectorInstance;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string friendly;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string devicePath;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct PATH_SOURCE { public LUID adapterId; public uint id; public uint modeInfoIdx; public uint statusFlags; }

    [StructLayout(LayoutKind.Sequential)]
    internal struct PATH_TARGET
    {
        public LUID adapterId;
        public uint id;
        public uint modeInfoIdx;
        public uint outputTechnology;
        public uint rotation;
        public uint scaling;
        public uint refreshNum;
        public uint refreshDen;
        public uint scanLineOrdering;
        public int targetAvailable;
        public uint statusFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct PATH_INFO { public PATH_SOURCE sourceInfo; public PATH_TARGET targetInfo; public uint flags; }

    /// <summary>
    /// Explicit offsets mirror the native union; only the source-mode fields are declared, and _pad
    /// fixes the size for array marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct MODE_INFO
    {
        [FieldOffset(0)] public uint infoType;
        [FieldOffset(4)] public uint id;
        [FieldOffset(8)] public LUID adapterId;
        [FieldOffset(16)] public uint srcWidth;
        [FieldOffset(20)] public uint srcHeight;
        [FieldOffset(24)] public uint srcPixelFormat;
        [FieldOffset(28)] public int srcPosX;
        [FieldOffset(32)] public int srcPosY;
        [FieldOffset(56)] public long _pad; // union padding — keeps sizeof = 64
    }
}
