/*
 * Renders on-screen-display chips with OsdRaster.Make on the headless Skia platform and inspects
 * the BGRA pixel buffers it returns. The tests check the light label text, the gold level bar that
 * appears only when a level is given, the red border of the locked style, and how the chip size
 * follows the last argument.
 */
using Avalonia.Headless.XUnit;
using Selrivio.Core;

namespace Selrivio.Tests;

public class OsdRasterTests
{
    /// <summary>
    /// Walks the buffer four bytes at a time in B, G, R, A order and returns as soon as one pixel
    /// satisfies the predicate.
    /// </summary>
    private static bool HasPixel(OsdImage img, Func<byte, byte, byte, byte, bool> bgra)
    {
        for (int i = 0; i < img.Pixels.Length; i += 4)
            if (bgra(img.Pixels[i], img.Pixels[i + 1], img.Pixels[i + 2], img.Pixels[i + 3])) return true;
        return false;
    }

    [AvaloniaFact]
    public void Depth_hotkey_osd_draws_text_chip_with_gold_level_bar()
    {
        var plain = OsdRaster.Make("Depth 2.0", OsdStyle.Status, null, 1080);
        // Same label and style, but with a level of 0.4, while the null call above draws no bar.
        var img = OsdRaster.Make("Depth 2.0", OsdStyle.Status, 0.4, 1080);

        Assert.NotNull(plain);
        Assert.NotNull(img);
        // The buffer holds exactly four bytes per pixel, with no row padding.
        Assert.Equal(img.Width * img.Height * 4, img.Pixels.Length);
        // The level bar adds a row under the label.
        Assert.True(img.Height > plain.Height);
        // Near-white label text on the dark chip, and the gold bar (#E6B859..#FAD98A) only with a level.
        Assert.True(HasPixel(plain, (b, g, r, a) => a > 200 && r > 200 && g > 200 && b > 200));
        // A gold pixel here means opaque, with high red, fairly high green and low blue.
        static bool gold(byte b, byte g, byte r, byte a) => a > 200 && r > 200 && g > 150 && b < 150;
        Assert.True(HasPixel(img, gold));
        Assert.False(HasPixel(plain, gold));
    }

    [AvaloniaFact]
    public void Locked_style_draws_a_red_border()
    {
        var img = OsdRaster.Make("Depth is locked in Free mode", OsdStyle.Locked, null, 1080);

        Assert.NotNull(img);
        // A reddish pixel with red above 150 and green and blue below 120.
        Assert.True(HasPixel(img, (b, g, r, a) => a > 100 && r > 150 && g < 120 && b < 120));
    }

    [AvaloniaFact]
    public void Font_size_has_a_floor_at_eye_height_480()
    {
        var small = OsdRaster.Make("Pin on top: On", OsdStyle.Status, null, 240);
        var floor = OsdRaster.Make("Pin on top: On", OsdStyle.Status, null, 480);
        var tall = OsdRaster.Make("Pin on top: On", OsdStyle.Status, null, 1440);

        // 240 and 480 give identical sizes, so any value below 480 is drawn at the 480 size, while
        // 1440 is taller.
        Assert.Equal((floor!.Width, floor.Height), (small!.Width, small.Height));
        Assert.True(tall!.Height > floor.Height);
    }
}
