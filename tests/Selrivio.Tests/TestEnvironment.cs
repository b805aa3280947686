using System.Runtime.CompilerServices;

namespace Selrivio.Tests;

internal static class TestEnvironment
{
    /// <summary>Settings, logs and paired phones go to a fresh folder, never the user's own.</summary>
    [ModuleInitializer]
    internal static void Init() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("selrivio-tests-").FullName);
}
