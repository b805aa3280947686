/*
 * Stores a screen rectangle as four integer edges; width is Right minus Left, height Bottom minus
 * Top.
 */
namespace Selrivio.Core;

/// <summary>Integer screen rectangle (left, top, right, bottom).</summary>
public readonly struct RawRect
{
    public readonly int Left;
    public readonly int Top;
    public readonly int Right;
    public readonly int Bottom;

    public RawRect(int l, int t, int r, int b)
    {
        Left = l;
        Top = t;
        Right = r;
        Bottom = b;
    }
}
