/*
 * Main first checks the command line for one-shot modes: elevated setup helpers, self-tests and
 * remote-encoder tweaks. Only when none of these exits early does it claim a per-session named
 * mutex. A second copy focuses the running window instead of starting. The first copy logs its
 * version and hardware, hooks crash and unobserved-task logging, then runs Avalonia with a bundled
 * Thai font fallback.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Selrivio.Core;

namespace Selrivio;

internal static class Program
{
    // Single-instance guard: two copies would fight over capture + display output.
    private static Mutex? _instanceMutex;

    [System.Runtime.InteropServices.DllImport("user32.dll",
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern nint FindWindowW(string? className, string? windowName);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool IsIconic(nint hwnd);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hwnd, int cmd);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);

    [System.STAThread]
    public static void Main(string[] args)
    {
        // Helper flags are scanned before the mutex is taken, so an elevated helper still runs
        // while the main instance holds it; the first matching argument decides and returns.
        foreach (var a in args)
        {
            // Only a value ending in "=1" passes true; "--setup-blackout=0" or any other suffix
            // passes false.
            if (a.StartsWith("--setup-blackout="))
            {
                // Elevated helper invocation: registry only.
                GammaBlackout.ApplyRegistry(a.EndsWith("=1"));
                return;
            }
            if (a == "--setup-vdd")
            {
                Environment.ExitCode = VddSetup.RunElevatedSetup();
                return;
            }
            if (a == "--setup-firewall")
            {
                Environment.ExitCode = FirewallSetup.RunElevatedSetup();
                return;
            }
        }
        // IndexOf returns -1 when the flag is absent, so the pattern matches only when it is
        // present.
        if (Array.IndexOf(args, "--logtest") is >= 0)
        {
            Environment.ExitCode = AppLogSelfTest.Run() ? 0 : 1;
            return;
        }
        // Split with a limit of 2 keeps everything after the first colon, so
        // "--remoteenc=skip:a:b" stores "a:b".
        var skip = Array.Find(args, a => a.StartsWith("--remoteenc=skip:"));
        if (skip != null) RemoteEncoder.SkipNameContains = skip.Split(':', 2)[1];
        // Only this exact flag clears the preference; without it the existing default stays.
        if (Array.IndexOf(args, "--remoteenc=hwfirst") >= 0) RemoteEncoder.PreferSoftwareH264 = false;
        // Test modes exit with 0 on pass and 1 on failure, and they never reach the
        // single-instance check.
        if (Array.IndexOf(args, "--capturetest") is >= 0)
        {
            Environment.ExitCode = CaptureCursorTest.Run() ? 0 : 1;
            return;
        }
        if (Array.IndexOf(args, "--remotetest") is >= 0)
        {
            Environment.ExitCode = RemoteSelfTest.Run() ? 0 : 1;
            return;
        }
        // The "Local\" prefix scopes the name to the current session; created is false when
        // another process there already made it.
        _instanceMutex = new Mutex(initiallyOwned: true, "Local\\Selrivio.SingleInstance", out bool created);
        if (!created)
        {
            AppState.Log("second instance blocked — focusing the running one");
            FocusExistingInstance();
            return;
        }
        AppState.Log($"=== Selrivio {AppState.AppVersion} launch " +
                     $"(Windows {Environment.OSVersion.Version}) ===");
        // Available memory is shown in whole GiB, e.g. 17,000,000,000 bytes / 1,073,741,824 ≈
        // 15.83, rounded to 16.
        AppState.Log($"hw: {HardwareModel()} · GPU {GraphicsDevice.ProbeAdapterName()} · RAM " +
                     $"{Math.Round(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024.0 * 1024 * 1024))} GB");
        AppState.Log(ShaderCompile.LocaleLine());
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            AppState.Log($"=== FATAL unhandled exception ===\n{e.ExceptionObject}");
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            AppState.Log($"unobserved task exception: {e.Exception}");
            // Marking the exception observed stops it from being escalated after it is logged.
            e.SetObserved();
        };
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
        // This keeps the mutex referenced until the desktop lifetime returns, so the hold spans
        // the whole run.
        GC.KeepAlive(_instanceMutex);
    }

    // The SMBIOS manufacturer/product strings identify the machine model.
    private static string HardwareModel()
    {
        try
        {
            using var bios = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"HARDWARE\DESCRIPTION\System\BIOS");
            // A missing key or a non-string value yields an empty part; if both are empty the
            // trimmed result is "" and "unknown" is returned.
            string mfg = bios?.GetValue("SystemManufacturer") as string ?? "";
            string prod = bios?.GetValue("SystemProductName") as string ?? "";
            string m = (mfg + " " + prod).Trim();
            return m.Length > 0 ? m : "unknown";
        }
        catch { return "unknown"; }
    }

    // Finds the running instance's main window by its title and brings it to the front.
    private static void FocusExistingInstance()
    {
        // The match is on the exact window title; if the window isn't found, the method returns
        // without doing anything.
        nint hwnd = FindWindowW(null, "Selrivio – Real-Time AI 2D to 3D SBS Conversion");
        if (hwnd == nint.Zero) return;
        if (IsIconic(hwnd)) ShowWindow(hwnd, 9);               // SW_RESTORE
        else if (!IsWindowVisible(hwnd)) ShowWindow(hwnd, 5);  // SW_SHOW
        SetForegroundWindow(hwnd);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .With(new FontManagerOptions
            {
                // Default font has no Thai glyphs → boxes. Fallback: bundled full face.
                FontFallbacks = new[]
                {
                    new FontFallback
                    {
                        // The Sarabun face is loaded from the assembly's Assets resources and used
                        // only for the Thai block and the zero-width space.
                        FontFamily = new FontFamily("avares://Selrivio/Assets#Sarabun"),
                        UnicodeRange = UnicodeRange.Parse("U+0E00-U+0E7F, U+200B"),
                    }
                }
            })
            .UsePlatformDetect()
            .LogToTrace();
}
