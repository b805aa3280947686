using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Selrivio.Tests.TestEnvironment))]

namespace Selrivio.Tests;

public static class TestEnvironment
{
    // Settings, logs and tokens go to a temporary folder, never the user's own.
    [ModuleInitializer]
    internal static void Init() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("selrivio-tests").FullName);

    // Headless Avalonia with Skia drawing, so text and bitmaps really render.
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Application>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
