namespace Selrivio.Core;
// SKELETON (issue 4)
public static class WindowMigration
{
    public static void MoveAllTo(RawRect bounds, nint excludeHwnd) { }
}
