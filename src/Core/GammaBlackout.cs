namespace Selrivio.Core;
// SKELETON (issue 5)
public static class GammaBlackout
{
    public static bool IsRegistryEnabled() => false;
    public static bool RequestElevatedChange(bool enable) => false;
    public static void ApplyRegistry(bool enable) { }
}
