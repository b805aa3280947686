using System.Runtime.InteropServices;

namespace Selrivio.Core;

/// <summary>Brings application windows that sit wholly off a screen onto it.</summary>
public static class WindowMigration
{
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    /// SWP_NOZORDER | SWP_NOACTIVATE.
    private const uint SWP_FLAGS = 0x0004 | 0x0010;

    private delegate bool EnumWindowsProc(nint hwnd, nint data);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc proc, nint data);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hwnd);

    [DllImport("user32.dll")]
    private static extern nint GetWindowLongPtrW(nint hwnd, int index);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out MouseFence.RECT rect);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hwnd, nint insertAfter, int x, int y, int width, int height, uint flags);

    /// <summary>
    /// Centres every visible, non-minimised top-level window that lies wholly outside
    /// <paramref name="bounds"/> on it, shrunk to fit. Our own windows move too, except
    /// <paramref name="excludeHwnd"/> (the output window on the glasses). Tool windows (taskbars,
    /// palettes) stay, and so does anything touching the bounds, such as the desktop itself.
    /// </summary>
    public static void MoveAllTo(RawRect bounds, nint excludeHwnd)
    {
        int boundsWidth = bounds.Right - bounds.Left, boundsHeight = bounds.Bottom - bounds.Top;
        int moved = 0;
        EnumWindows((hwnd, _) =>
        {
            if (hwnd == excludeHwnd || !IsWindowVisible(hwnd) || IsIconic(hwnd)
                || (GetWindowLongPtrW(hwnd, GWL_EXSTYLE) & WS_EX_TOOLWINDOW) != 0
                || !GetWindowRect(hwnd, out var r)
                || (r.Left < bounds.Right && r.Right > bounds.Left && r.Top < bounds.Bottom && r.Bottom > bounds.Top))
                return true;
            int width = Math.Min(r.Right - r.Left, boundsWidth), height = Math.Min(r.Bottom - r.Top, boundsHeight);
            if (SetWindowPos(hwnd, 0, bounds.Left + (boundsWidth - width) / 2, bounds.Top + (boundsHeight - height) / 2,
                    width, height, SWP_FLAGS))
                moved++;
            return true;
        }, 0);
        if (moved > 0) AppState.Log($"window migration: {moved} window(s) moved onto the virtual screen");
    }
}
