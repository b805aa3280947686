/*
 * Captures a window's image and saves it to a file. It gets the native handle and the outer window
 * rectangle, creates a memory DC with a 32-bit top-down DIB section, and asks PrintWindow to draw
 * the window into it. The pixels are copied into an Avalonia WriteableBitmap with alpha forced to
 * 255, and the bitmap is saved. It returns false if any step before the capture fails; otherwise
 * it returns PrintWindow's result. The GDI objects are released in a finally block, so an
 * exception thrown while saving still frees them.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Selrivio;

// Saves a snapshot of a window, drawn through PrintWindow into a 32-bit DIB.
public static unsafe class WindowDump
{
    private const uint PW_RENDERFULLCONTENT = 0x00000002;

    /// <summary>
    /// Only the BITMAPINFOHEADER fields are declared, in sequential order to match the native
    /// layout; 32-bit pixels need no colour table.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFO
    {
        public int Size;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
        public int Compression;
        public int SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public int ClrUsed;
        public int ClrImportant;
    }

    [DllImport("user32.dll")] private static extern bool PrintWindow(nint hwnd, nint hdcBlt, uint nFlags);
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int Left, Top, Right, Bottom; }
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hwnd, out RECT rect);
    [DllImport("user32.dll")] private static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint hwnd, nint hdc);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleDC(nint hdc);
    [DllImport("gdi32.dll")] private static extern nint CreateDIBSection(
        nint hdc, ref BITMAPINFO bmi, uint usage, out nint bits, nint section, uint offset);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint hdc, nint obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint hdc);

    /// Saves the window to path. PW_RENDERFULLCONTENT includes composited
    /// content in the capture.
    public static bool Save(Window window, string path)
    {
        var handle = window.TryGetPlatformHandle();
        if (handle == null)
            return false;
        var hwnd = handle.Handle;
        // The rectangle is the window's outer bounds in screen coordinates, frame included.
        if (!GetWindowRect(hwnd, out var rc))
            return false;

        // Left 100 and Right 500 give a width of 400 pixels.
        int width = rc.Right - rc.Left, height = rc.Bottom - rc.Top;
        if (width <= 0 || height <= 0)
            return false;

        var screenDc = GetDC(0);
        var memDc = CreateCompatibleDC(screenDc);
        // Fields left unset stay 0; a Compression of 0 means uncompressed RGB.
        var bmi = new BITMAPINFO
        {
            Size = Marshal.SizeOf<BITMAPINFO>(),
            Width = width,
            Height = -height, // top-down rows, matching Avalonia's bitmap
            Planes = 1,
            BitCount = 32,
        };
        // bits receives a pointer to pixel memory owned by the DIB, valid until DeleteObject frees
        // it.
        var dib = CreateDIBSection(memDc, ref bmi, 0 /*DIB_RGB_COLORS*/, out var bits, 0, 0);
        if (dib == 0)
        {
            DeleteDC(memDc);
            ReleaseDC(0, screenDc);
            return false;
        }
        // The previous bitmap is kept so it can be selected back before the DIB is deleted.
        var oldBmp = SelectObject(memDc, dib);

        var ok = false;
        try
        {
            ok = PrintWindow(hwnd, memDc, PW_RENDERFULLCONTENT);

            if (ok)
            {
                // GDI does not fill the alpha bytes reliably; copy the colour
                // channels and write every pixel opaque.
                using var bitmap = new WriteableBitmap(
                    new PixelSize(width, height),
                    new Vector(96, 96),
                    Avalonia.Platform.PixelFormat.Bgra8888,
                    AlphaFormat.Opaque);
                using (var fb = bitmap.Lock())
                {
                    var src = (byte*)bits;   // GDI, rows top-down
                    var dst = (byte*)fb.Address;
                    for (int y = 0; y < height; y++)
                    {
                        // At 32 bits per pixel a GDI row is exactly width*4 bytes, while the
                        // Avalonia buffer may pad its rows, so each side uses its own stride; long
                        // keeps large offsets from overflowing int.
                        var row = src + (long)y * width * 4;
                        var drow = dst + (long)y * fb.RowBytes;
                        for (int x = 0; x < width; x++)
                        {
                            // Both buffers store pixels as blue, green, red, alpha, so the bytes
                            // copy straight across.
                            drow[x * 4] = row[x * 4];
                            drow[x * 4 + 1] = row[x * 4 + 1];
                            drow[x * 4 + 2] = row[x * 4 + 2];
                            drow[x * 4 + 3] = 255;
                        }
                    }
                }
                bitmap.Save(path);
            }
        }
        finally
        {
            // Cleanup runs whether or not PrintWindow or the save succeeded.
            SelectObject(memDc, oldBmp);
            DeleteObject(dib);
            DeleteDC(memDc);
            ReleaseDC(0, screenDc);
        }
        // false here means PrintWindow failed and no file was written.
        return ok;
    }
}
