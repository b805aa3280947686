namespace Selrivio.Core;
// SKELETON (issue 4)
public static class DisplayManager
{
    public static IReadOnlyList<DisplayInfo> Enumerate() => Array.Empty<DisplayInfo>();
}
