using System.Runtime.InteropServices;

namespace Selrivio.Core;

/// <summary>
/// Confines the pointer to a rect via ClipCursor while engaged.
/// </summary>
public static class MouseFence
{
    /// <param name="bounds">Virtual-screen rect in PHYSICAL pixels.</param>
    public static void Engage(RawRect bounds)
    {
        // A copy is kept so Reassert can reapply the same rect.
        _rect = new RECT
        {
            Left = bounds.Left,
            Top = bounds.Top,
            Right = bounds.Right,
            Bottom = bounds.Bottom,
        };
        // Set before the call, so Reassert keeps trying even if this first clip doesn't hold.
        _engaged = true;
        ClipCursor(ref _rect);
    }

    /// <summary>Re-apply after anything that might have reset the clip (display change, focus).</summary>
    public static void Reassert()
    {
        if (_engaged)
            ClipCursor(ref _rect);
    }

    public static void Release()
    {
        // Calling this without Engage does nothing, so a clip set elsewhere isn't cleared.
        if (!_engaged)
            return;
        _engaged = false;
        // A null rect lifts the confinement.
        ClipCursor(IntPtr.Zero);
    }

    private static RECT _rect;
    private static bool _engaged;

    [StructLayout(LayoutKind.Sequential)]
    internal struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll")]
    private static extern bool ClipCursor(ref RECT lpRect);

    [DllImport("user32.dll")]
    private static extern bool ClipCursor(IntPtr lpRectNull);
}
