global using Xunit;
using Avalonia;
using Avalonia.Headless;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Selrivio.Core;

[assembly: AvaloniaTestApplication(typeof(Selrivio.Tests.TestEnvironment))]
// The program keeps one token store, one API address and one display set per process: tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selrivio.Tests;

/// <summary>
/// Runs before any test touches the program: keeps its files out of the user's folder and points
/// BackendConfig.BaseUrl (read once) at a loopback port the account tests serve.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string DataHome = Path.Combine(Path.GetTempPath(), $"selrivio-tests-{Environment.ProcessId}");
    public static readonly int ApiPort = FreePort();
    public static readonly string HotkeyPressFile = Path.Combine(DataHome, "hotkey-presses");
    public static readonly string AllHotkeys = string.Join(",", HotkeyActions.All.Select(a => "ctrl+alt+" + a.KeyLabel()));

    // The Win32 stand-in reads its settings from the native environment, which
    // Environment.SetEnvironmentVariable does not change.
    [DllImport("libc")] public static extern int setenv(string name, string value, int overwrite);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(DataHome);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(DataHome, true);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        Environment.SetEnvironmentVariable("SELRIVIO_API_URL", $"http://127.0.0.1:{ApiPort}");
        // Each AppState a test builds would hold the global hotkeys for the rest of the run, so they
        // count as taken by another program; HotkeyManagerTests frees them while it runs alone.
        setenv("SELRIVIO_HOTKEY_PRESS", HotkeyPressFile, 1);
        setenv("SELRIVIO_TAKEN_HOTKEYS", AllHotkeys, 1);
    }

    /// <summary>The program's App on the headless platform, for [AvaloniaFact] tests that need a dispatcher;
    /// Skia draws, so text and bitmaps really render.</summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}

/// <summary>An HTTP server on 127.0.0.1 answering each request with handler(path, authorization, body).</summary>
internal sealed class Loopback : IDisposable
{
    private readonly HttpListener _listener = new();

    public Loopback(int port, Func<string, string?, string, (int Status, string Body)> handler)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); } catch { return; }
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                var (status, reply) = handler(context.Request.Url!.AbsolutePath, context.Request.Headers["Authorization"], body);
                context.Response.StatusCode = status;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(reply));
                context.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}
