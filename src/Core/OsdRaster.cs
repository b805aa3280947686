/*
 * Builds an Avalonia visual tree off-screen (a rounded chip holding the text, an optional level
 * bar and a fading hairline overlay), measures it, sizes a bitmap to the rounded-up result, then
 * renders it and copies the pixels into a managed array. The corner radius is set only after
 * measuring, because it depends on the measured height, and Arrange must come before Render.
 * Oversized or empty results and any exception give null; exceptions are also logged.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Selrivio.Core;

/// <summary>Premultiplied-alpha BGRA pixels + dimensions for the OSD chip.</summary>
public sealed record OsdImage(byte[] Pixels, int Width, int Height);

/// <summary>
/// Rasterise an OSD chip (deep-navy pill, soft border, text, optional gold level bar) into
/// premultiplied-alpha BGRA pixels. Returns <c>null</c> on any failure.
/// </summary>
public static class OsdRaster
{
    private static readonly Color Gold = Color.Parse("#E6B859");
    private static readonly Color GoldLight = Color.Parse("#FAD98A");

    public static OsdImage? Make(string text, OsdStyle style, double? level, int eyeHeight)
    {
        try
        {
            // Scales with eye height but never below the 480 floor: 1080 gives 30.24, while 300
            // gives 13.44. Padding, bar and corner sizes are all fractions of this.
            double fontSize = Math.Max(eyeHeight, 480) * 0.028;
            double padX = fontSize * 0.85;
            double padY = fontSize * 0.42;
            // Without a level these are zero, so the layout is the label alone.
            double barH = level != null ? fontSize * 0.12 : 0;
            double barGap = level != null ? fontSize * 0.36 : 0;
            double maxCorner = fontSize * 0.55;

            var label = new TextBlock
            {
                Text = text,
                FontSize = fontSize,
                FontWeight = FontWeight.Medium,
                Foreground = new SolidColorBrush(Color.Parse("#F5FFFFFF")),
                TextWrapping = TextWrapping.NoWrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
            };
            var content = new StackPanel
            {
                Spacing = barGap,
                Margin = new Thickness(padX, padY),
            };
            content.Children.Add(label);

            if (level is double lvl)
            {
                var barBg = new Border
                {
                    Height = barH,
                    CornerRadius = new CornerRadius(barH / 2),
                    Background = new SolidColorBrush(Color.Parse("#24FFFFFF")),
                    ClipToBounds = true,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                };
                var fill = new Border
                {
                    Height = barH,
                    CornerRadius = new CornerRadius(barH / 2),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Background = new LinearGradientBrush
                    {
                        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                        EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                        GradientStops =
                        {
                            new GradientStop(Gold, 0.0),
                            new GradientStop(GoldLight, 1.0),
                        },
                    },
                };
                barBg.Child = fill;
                content.Children.Add(barBg);

                // Bar width = level fraction of the text width.
                label.Measure(Size.Infinity);
                double textW = label.DesiredSize.Width;
                // At least barH, so a level of 0 still shows a round dot; for a 200-wide label,
                // level 0.4 gives 80.
                fill.Width = Math.Max(barH, textW * Math.Clamp(lvl, 0, 1));
            }

            // Only the Locked style gets the reddish border; every other style shares the faint
            // white one.
            var chip = new Border
            {
                Background = new SolidColorBrush(Color.Parse("#C7120D1B")),
                BorderBrush = new SolidColorBrush(style == OsdStyle.Locked
                    ? Color.Parse("#BFF25959")
                    : Color.Parse("#24FFFFFF")),
                BorderThickness = new Thickness(1),
                Child = content,
            };
            // Shares the chip's Panel cell, so it overlays the chip and fades out over the top 55%
            // of its height.
            var hairline = new Border
            {
                Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(0, 0.55, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(Color.Parse("#1AFFFFFF"), 0.0),
                        new GradientStop(Color.Parse("#00FFFFFF"), 1.0),
                    },
                },
                IsHitTestVisible = false,
            };
            // The 1-unit margin adds 2 to each measured dimension, which is why the radius below
            // uses h - 2.
            var root = new Panel { Margin = new Thickness(1) };
            RenderOptions.SetTextRenderingMode(root, TextRenderingMode.Antialias);
            root.Children.Add(chip);
            root.Children.Add(hairline);

            root.Measure(Size.Infinity);
            var desired = root.DesiredSize;
            int w = (int)Math.Ceiling(desired.Width);
            int h = (int)Math.Ceiling(desired.Height);
            // Rejects an empty chip and anything 4096 wide or 1024 high and beyond.
            if (w <= 0 || h <= 0 || w >= 4096 || h >= 1024)
                return null;

            // Keeps the pill shape: at fontSize 30.24 the cap is about 16.6, and with h = 60 the
            // limit 58 × 0.42 = 24.36 is larger, so 16.6 is used.
            double cornerRadius = Math.Min(maxCorner, (h - 2) * 0.42);
            chip.CornerRadius = new CornerRadius(cornerRadius);
            hairline.CornerRadius = new CornerRadius(cornerRadius);

            root.Arrange(new Rect(0, 0, w, h));

            // 96 DPI makes one layout unit one pixel, matching the w × h measured above.
            using var target = new RenderTargetBitmap(new PixelSize(w, h), new Avalonia.Vector(96, 96));
            target.Render(root);

            var bytes = new byte[w * h * 4];
            // Pinned so the address handed to CopyPixels stays fixed; the w × 4 stride packs the
            // rows tightly to fill the array exactly.
            var handle = System.Runtime.InteropServices.GCHandle.Alloc(bytes, System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                target.CopyPixels(new PixelRect(0, 0, w, h), handle.AddrOfPinnedObject(), bytes.Length, w * 4);
            }
            finally
            {
                handle.Free();
            }
            return new OsdImage(bytes, w, h);
        }
        catch (Exception ex)
        {
            AppState.Log($"osd: raster failed: {ex.Message}");
            return null;
        }
    }
}
