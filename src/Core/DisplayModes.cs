namespace Selrivio.Core;
// SKELETON (issue 4)
public static class DisplayModes
{
    public readonly record struct Mode(int W, int H, int Hz)
    {
        public bool IsWide => H > 0 && (double)W / H >= 3.2;
    }
    public static IReadOnlyList<Mode> ListModes(string deviceName) => Array.Empty<Mode>();
    public static Mode? CurrentMode(string deviceName) => null;
    public static int ApplyOutputMode(string deviceName, Mode mode) => -1;
    public static void ForceExtend() { }
    public static Mode? AutoTargetMode(DisplayInfo output, int sbsFormatIndex, bool glasses) => null;
    public static Mode? SelectTargetMode(DisplayInfo output, int sbsFormatIndex, bool glasses, Mode? pinned) => null;
    public static void Restore(string deviceName, Mode original) { }
}
