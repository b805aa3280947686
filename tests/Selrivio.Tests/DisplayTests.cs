/*
 * Drives display enumeration, mode choice and switching, the virtual screen, window migration and
 * AppState's display sweep from display lists written to a file named by SELRIVIO_DISPLAYS. Each
 * line holds a device name, display name, a code, flags, position, current mode, available modes
 * and optionally a hardware path. Tests change the displays by writing or appending lines and
 * enumerating again, and Dispose clears the variable after every test.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Selrivio.Core;
using static Selrivio.Core.DisplayModes;

namespace Selrivio.Tests;

/// <summary>Tests that point the Win32 stand-in at a display file of their own; they share that
/// process-wide setting, so they never run beside other tests, and hand back the default set.</summary>
[CollectionDefinition("Displays", DisableParallelization = true)]
public class DisplaysCollection { }

[Collection("Displays")]
public class DisplayTests : IDisposable
{
    /// <summary>
    /// Primary built-in panel at the origin.
    /// </summary>
    private const string Builtin = @"\\.\DISPLAY1 | Built-in Display | BOE0A1B | builtin primary active | 0,0 | 1920x1080@60 | 1920x1080@60 1280x720@60";
    /// <summary>
    /// Glasses to its right at x 1920, offering wide 3840x1080 modes at 60 and 72 Hz beside normal
    /// ones up to 90 Hz.
    /// </summary>
    private const string Glasses = @"\\.\DISPLAY2 | Air 2 Pro | MRG0424 | active | 1920,0 | 1920x1080@60 | 1920x1080@60 1920x1080@90 3840x1080@60 3840x1080@72 1280x720@60";
    /// <summary>
    /// A monitor left of the primary, at x −2560.
    /// </summary>
    private const string Monitor = @"\\.\DISPLAY3 | DELL U2720Q | DEL41A9 | active | -2560,0 | 2560x1440@60 | 2560x1440@60 1920x1080@60";

    /// <summary>
    /// Real top-level windows and their rectangles, for the migration test.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowExW(uint exStyle, string className, string title, uint style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, [Out] int[] rect);

    /// <summary>
    /// GetWindowRect fills left, top, right, bottom in that order.
    /// </summary>
    private static int[] Rect(nint hwnd) { var rect = new int[4]; GetWindowRect(hwnd, rect); return rect; }

    /// <summary>The stand-in reads the variable natively, so it is set in the C environment.</summary>
    private static string UseDisplays(params string[] lines)
    {
        // A new file per call; the returned path lets a test append lines later.
        var path = Path.Combine(TestEnvironment.DataHome, $"displays-{Guid.NewGuid():N}.txt");
        File.WriteAllLines(path, lines);
        TestEnvironment.setenv("SELRIVIO_DISPLAYS", path, 1);
        return path;
    }

    /// <summary>
    /// Emptying the variable after each test returns enumeration to its default.
    /// </summary>
    public void Dispose() => TestEnvironment.setenv("SELRIVIO_DISPLAYS", "", 1);

    /// <summary>
    /// Enumerates afresh each call, so it reflects mode changes; Single throws if the name is
    /// missing or repeated.
    /// </summary>
    private static DisplayInfo Display(string name) => DisplayManager.Enumerate().Single(d => d.Name == name);

    [Fact]
    public void EnumerateListsEachScreenWithItsRoleBoundsAndKey()
    {
        UseDisplays(Builtin, Glasses, Monitor);
        var displays = DisplayManager.Enumerate();
        Assert.Equal(3, displays.Count);
        var (builtin, glasses, monitor) = (Display("Built-in Display"), Display("Air 2 Pro"), Display("DELL U2720Q"));
        Assert.Equal((true, true, false), (builtin.IsPrimary, builtin.IsBuiltin, builtin.IsGlasses));
        Assert.Equal((false, false, true), (glasses.IsPrimary, glasses.IsBuiltin, glasses.IsGlasses));
        Assert.False(monitor.IsGlasses);
        // Bounds come from position plus current mode: 1920 + 1920 = 3840 on the right, 0 + 1080
        // at the bottom.
        Assert.Equal((1920, 0, 3840, 1080), (glasses.Bounds.Left, glasses.Bounds.Top, glasses.Bounds.Right, glasses.Bounds.Bottom));
        Assert.Equal((-2560, 1440, 60, @"\\.\DISPLAY3"), (monitor.Bounds.Left, monitor.PixelHeight, monitor.RefreshHz, monitor.DeviceName));
        // None of these lines is transitional, mirrored or the app's own virtual display, and no
        // key starts with gdi-.
        Assert.All(displays, d => Assert.False(d.IsTransitional || d.IsMirrored || d.IsOwnVirtual || d.PersistentKey.StartsWith("gdi-")));
        Assert.Equal(3, displays.Select(d => d.PersistentKey).Distinct().Count());
        Assert.Equal(3, displays.Select(d => d.Hmonitor).Distinct().Count());
    }

    [Fact]
    public void EnumerateMarksTheVirtualDisplayAndAMirroredPair()
    {
        // Glasses switched to clone, plus a virtual display whose last field is a root hardware
        // path.
        UseDisplays(Builtin, Glasses.Replace("| active |", "| clone |"),
            @"\\.\DISPLAY4 | VDD by MTT | MTT1337 | active | 1920,0 | 1920x1080@60 | 1920x1080@60 | Root\MttVDD");
        var displays = DisplayManager.Enumerate();
        Assert.True(Display("VDD by MTT").IsOwnVirtual);
        // Clone pairs the glasses with the built-in panel, so both are marked mirrored; the
        // virtual one is not.
        Assert.Equal((true, true, false), (Display("Air 2 Pro").IsMirrored, Display("Built-in Display").IsMirrored, Display("VDD by MTT").IsMirrored));
        // The mirrored glasses take the built-in panel's device name.
        Assert.Equal(@"\\.\DISPLAY1", Display("Air 2 Pro").DeviceName);

        // ForceExtend ends the mirroring.
        ForceExtend();
        Assert.DoesNotContain(DisplayManager.Enumerate(), d => d.IsMirrored);
    }

    [AvaloniaFact]
    public void UnpluggingADisplayRaisesChangedOnTheUiThread()
    {
        UseDisplays(Builtin, Glasses);
        DisplayManager.Enumerate();
        int? raisedOn = null;
        new HotplugWatcher().Changed += () => raisedOn = Environment.CurrentManagedThreadId;
        // Gives the watcher time to start before the list changes.
        Thread.Sleep(200);
        UseDisplays(Builtin);
        // Polls up to 50 × 100 ms, running dispatcher jobs so a Changed posted to the UI thread
        // can fire.
        for (int i = 0; i < 50 && raisedOn == null; i++)
        {
            Thread.Sleep(100);
            Dispatcher.UIThread.RunJobs();
        }
        // Under AvaloniaFact the test itself runs on the UI thread, so the ids must match.
        Assert.Equal(Environment.CurrentManagedThreadId, raisedOn);
    }

    /// <summary>
    /// As the cases show, Full takes the widest mode at its highest rate (72 Hz), Half takes the
    /// highest-rate normal mode (90 Hz), and a display not treated as glasses yields null.
    /// </summary>
    [Theory]
    [InlineData(@"\\.\DISPLAY2", 1, true, "3840x1080@72")]   // Full: the glasses' largest wide mode
    [InlineData(@"\\.\DISPLAY2", 2, true, "1920x1080@90")]   // Half: their largest normal mode
    [InlineData(@"\\.\DISPLAY4", 0, true, "1920x1080@60")]   // Auto on glasses not in 3D: normal
    [InlineData(@"\\.\DISPLAY2", 1, false, null)]            // not glasses: the mode stays
    public void AutoTargetFollowsTheFormatOnGlasses(string device, int format, bool glasses, string? expected)
    {
        // A second glasses entry with only normal modes, for the Auto case.
        UseDisplays(Builtin, Glasses, @"\\.\DISPLAY4 | VITURE | VIT0001 | active | 3840,0 | 1920x1080@60 | 1920x1080@60 1280x720@60");
        var output = DisplayManager.Enumerate().Single(d => d.DeviceName == device);
        var target = AutoTargetMode(output, format, glasses);
        Assert.Equal(expected, target is { } m ? $"{m.W}x{m.H}@{m.Hz}" : null);
    }

    [Fact]
    public void APinnedModeWinsWhileTheOutputOffersIt()
    {
        UseDisplays(Builtin, Glasses);
        var glasses = Display("Air 2 Pro");
        // A pinned mode the glasses list wins, even the wide 3840x1080@60 under Half.
        Assert.Equal(new Mode(3840, 1080, 60), SelectTargetMode(glasses, 2, true, new Mode(3840, 1080, 60)));
        // A pinned 2560x1440 is not listed, so Half's own pick, 1920x1080@90, is used.
        Assert.Equal(new Mode(1920, 1080, 90), SelectTargetMode(glasses, 2, true, new Mode(2560, 1440, 60)));
    }

    [Fact]
    public void ApplyingAModeSwitchesTheOutputAndRestorePutsItBack()
    {
        UseDisplays(Builtin, Glasses);
        var glasses = Display("Air 2 Pro");
        // The starting mode, kept for Restore.
        var original = CurrentMode(glasses.DeviceName)!.Value;

        // 0 is the success result.
        Assert.Equal(0, ApplyOutputMode(glasses.DeviceName, new Mode(3840, 1080, 72)));
        Assert.Equal((3840, 72), (Display("Air 2 Pro").PixelWidth, Display("Air 2 Pro").RefreshHz));
        Assert.Contains(new Mode(3840, 1080, 72), ListModes(glasses.DeviceName));

        Restore(glasses.DeviceName, original);
        Assert.Equal(new Mode(1920, 1080, 60), CurrentMode(glasses.DeviceName));
    }

    [Fact]
    public async Task SingleGlassesMovesTheDesktopOntoTheVirtualScreenAndBack()
    {
        // A virtual display with empty flags, so not yet active, which can run 2560x1440.
        var file = UseDisplays(Builtin, Glasses, @"\\.\DISPLAY4 | VDD by MTT | MTT1337 |  | 0,0 | 1920x1080@60 | 1920x1080@60 2560x1440@60 | Root\MttVDD");
        Assert.Equal(@"\\.\DISPLAY4", await VirtualScreenWin.EnsureAttachedAsync(2560, 1440));
        var screen = Display("VDD by MTT");
        // Once attached, it is primary at the requested size.
        Assert.Equal((true, true, 2560, 1440), (screen.IsOwnVirtual, screen.IsPrimary, screen.PixelWidth, screen.PixelHeight));

        // Leaves only the named glasses and the virtual display enumerated; the detached panel is
        // still owed a restore, which HasInactiveTargets reports.
        VirtualScreenWin.DetachOtherScreens("Air 2 Pro");
        Assert.Equal(["Air 2 Pro", "VDD by MTT"], DisplayManager.Enumerate().Select(d => d.Name).Order());
        Assert.True(VirtualScreenWin.HasInactiveTargets());
        var glasses = Display("Air 2 Pro").Bounds;
        // Two visible windows on the glasses (WS_VISIBLE); the second is the output window.
        var (window, output) = (CreateWindowExW(0, "STATIC", "app", 0x10000000, glasses.Left + 100, 100, 800, 600, 0, 0, 0, 0),
            CreateWindowExW(0, "STATIC", "output", 0x10000000, glasses.Left, 0, 1920, 1080, 0, 0, 0, 0));
        // Every visible window except output moves onto the virtual screen, centred: (2560 − 800)
        // / 2 = 880 and (1440 − 600) / 2 = 420. The output window stays on the glasses.
        WindowMigration.MoveAllTo(screen.Bounds, output);
        Assert.Equal([880, 420, 1680, 1020], Rect(window));
        Assert.Equal([glasses.Left, 0, glasses.Left + 1920, 1080], Rect(output));

        // A monitor plugged in meanwhile is detached too; the built-in panel stays owed.
        File.AppendAllLines(file, [Monitor]);
        VirtualScreenWin.DetachOtherScreens("Air 2 Pro");
        Assert.Equal(["Air 2 Pro", "VDD by MTT"], DisplayManager.Enumerate().Select(d => d.Name).Order());

        // Restore brings back the built-in panel and the monitor, Detach removes the virtual
        // display, and the built-in panel is primary again.
        VirtualScreenWin.RestoreDetachedScreens();
        VirtualScreenWin.Detach();
        Assert.Equal(["Air 2 Pro", "Built-in Display", "DELL U2720Q"], DisplayManager.Enumerate().Select(d => d.Name).Order());
        Assert.True(Display("Built-in Display").IsPrimary);
    }

    /// <summary>
    /// Half of 3840x1080 is 1920x1080. A non-wide mode, a half wider than 3840 (10240 gives 5120)
    /// or no mode all fall back to 1920x1080, so every case expects that size.
    /// </summary>
    [Theory]
    [InlineData(3840, 1080, 1920, 1080)]    // a wide mode: its left half
    [InlineData(3440, 1440, 1920, 1080)]    // not wide
    [InlineData(10240, 2160, 1920, 1080)]   // the half is wider than 3840
    [InlineData(0, 0, 1920, 1080)]          // no mode
    public void WorkingSizeIsHalfOfAWideMode(int w, int h, int expectedW, int expectedH) =>
        Assert.Equal((expectedW, expectedH), VirtualScreenWin.WorkingSizeFor(w > 0 ? new Mode(w, h, 60) : null));

    /// <summary>
    /// A key ending in a dash on a device the list does not name is unsettled. The same key on
    /// DISPLAY2, which lists modes, is not, and neither is a full key or a gdi- key.
    /// </summary>
    [Theory]
    [InlineData("4DE7-0424-0-", @"\\.\DISPLAY9", true)]     // forming and no modes yet
    [InlineData("4DE7-0424-0-", @"\\.\DISPLAY2", false)]    // forming but modes listed
    [InlineData("4DE7-0424-0-5&1&0&UID4354", @"\\.\DISPLAY9", false)]
    [InlineData("gdi-DISPLAY9", @"\\.\DISPLAY9", false)]
    public void ADisplayIsUnsettledWhileItsKeyIsFormingAndItListsNoModes(string key, string device, bool unsettled)
    {
        UseDisplays(Builtin, Glasses);
        var display = new DisplayInfo(0, key, "Air 2 Pro", device, 0, 0, 0, false, false, true, false, false, default);
        // IsUnsettled is private and static, so reflection reaches it.
        var isUnsettled = typeof(AppState).GetMethod("IsUnsettled", BindingFlags.NonPublic | BindingFlags.Static)!;
        Assert.Equal(unsettled, (bool)isUnsettled.Invoke(null, [display])!);
    }

    [AvaloniaFact]
    public void GlassesBackWithinTheGraceAreAReplugNotANewConnection()
    {
        // With auto-start on, the sweeps log their auto-start decisions.
        var state = new AppState { AutoStartEnabled = true };
        // Swaps the display list, runs one sweep and returns only the log text it appended.
        string Sweep(params string[] lines)
        {
            var before = File.ReadAllText(AppLog.FilePath).Length;
            UseDisplays(lines);
            state.RefreshDisplays();
            return File.ReadAllText(AppLog.FilePath)[before..];
        }
        Assert.DoesNotContain("glasses connected", Sweep(Builtin, Glasses));   // the first sweep only records
        Assert.Contains("auto-start: glasses vanished", Sweep(Builtin));
        // Back within the grace period, the glasses are logged as a replug, not a connection.
        var back = Sweep(Builtin, Glasses);
        Assert.Contains("replug grace", back);
        Assert.DoesNotContain("glasses connected", back);
        Sweep(Builtin);
        // Vanish times per key; backdating each by 31 s puts them past the grace period.
        var vanished = (Dictionary<string, DateTime>)typeof(AppState)
            .GetField("_glassesVanishedAt", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(state)!;
        foreach (var key in vanished.Keys.ToList()) vanished[key] = DateTime.UtcNow.AddSeconds(-31);   // past the grace
        // Now the return counts as a new connection, which auto-start logs as skipped.
        Assert.Contains("skipped (glasses connected", Sweep(Builtin, Glasses));
    }
}
