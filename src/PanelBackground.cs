/*
 * Paints a panel's whole background. A wallpaper bitmap is loaded once for the type and shared by
 * every instance; when it loaded and the control has a size, it is scaled to cover the panel and
 * center-cropped. Otherwise the panel gets a dark vertical gradient, a purple glow centered on the
 * top-left corner, a gold glow centered on the bottom-right corner, and a staggered grid of faint
 * dots. All brushes are static, so each render reuses them.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Selrivio;

// Reference panel shell: #120D1B → #0B0812 vertical, faint dot texture, purple + gold radial blooms
public sealed class PanelBackground : Control
{
    static readonly Color Bg = Color.Parse("#120D1B");
    static readonly Color BgDeep = Color.Parse("#0B0812");
    static readonly Color Purple = Color.Parse("#9E70FA");
    static readonly Color Gold = Color.Parse("#E6B859");
    static readonly IBrush Dot = new SolidColorBrush(Color.Parse("#0AFFFFFF"), 1.0);
    /// <summary>
    /// Static initializers run in textual order, so the colors used here and by the glows must stay
    /// declared above them or they would still hold their default values.
    /// </summary>
    static readonly IBrush Base = new LinearGradientBrush
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
        GradientStops =
        {
            new GradientStop(Bg, 0),
            new GradientStop(BgDeep, 1)
        }
    };
    static readonly IBrush PurpleGlow = Glow(Purple, 36);
    static readonly IBrush GoldGlow = Glow(Gold, 15);
    static readonly Bitmap? Wallpaper = LoadWallpaper();

    /// <summary>
    /// Alpha is the glow's strength at the center, fading linearly to fully transparent at the
    /// ellipse edge.
    /// </summary>
    static IBrush Glow(Color c, byte alpha) => new RadialGradientBrush
    {
        Center = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
        GradientOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
        RadiusX = new RelativeScalar(0.5, RelativeUnit.Relative), RadiusY = new RelativeScalar(0.5, RelativeUnit.Relative),
        GradientStops =
        {
            new GradientStop(Color.FromArgb(alpha, c.R, c.G, c.B), 0),
            new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 1)
        }
    };

    /// <summary>
    /// A missing or unreadable asset is logged and yields null, which switches rendering to the
    /// drawn fallback.
    /// </summary>
    static Bitmap? LoadWallpaper()
    {
        try
        {
            return new Bitmap(Avalonia.Platform.AssetLoader.Open(new Uri("avares://Selrivio/Assets/app-wallpaper.jpg")));
        }
        catch (Exception ex)
        {
            Selrivio.Core.AppState.Log($"wallpaper load failed: {ex.Message}");
            return null;
        }
    }

    public override void Render(DrawingContext ctx)
    {
        var b = Bounds;
        // The size check keeps the scale and the crop rectangle from becoming zero or NaN.
        if (Wallpaper is { } img && b.Width > 0 && b.Height > 0)
        {
            // CSS background-size:cover / object-fit:cover - fill the panel, keep aspect, center-crop
            var s = img.Size;
            // For example, a 1600x1200 image on an 800x400 panel gives scale max(0.5, 0.333) =
            // 0.5, a 1600x800 view, and a crop starting at (0, 200).
            var scale = Math.Max(b.Width / s.Width, b.Height / s.Height);
            var viewW = b.Width / scale;
            var viewH = b.Height / scale;
            var src = new Rect((s.Width - viewW) / 2, (s.Height - viewH) / 2, viewW, viewH);
            using var _ = ctx.PushRenderOptions(new RenderOptions { BitmapInterpolationMode = BitmapInterpolationMode.HighQuality });
            ctx.DrawImage(img, src, new Rect(b.Size));
            return;
        }
        ctx.FillRectangle(Base, new Rect(b.Size));
        // With centers at the corners, only a quarter of each large glow lands inside the panel.
        ctx.DrawEllipse(PurpleGlow, null, new Point(0, 0), 760, 760);
        ctx.DrawEllipse(GoldGlow, null, new Point(b.Width, b.Height), 820, 820);
        // Rows are 22 apart starting at 5; even rows start at x 5 and odd rows at 16, half a step
        // over, so y 27 gives row 1 and starts at 16.
        for (double y = 5; y < b.Height; y += 22)
            for (double x = (int)(y / 22) % 2 == 0 ? 5 : 16; x < b.Width; x += 22)
                ctx.DrawEllipse(Dot, null, new Point(x + 0.75, y + 0.75), 0.75, 0.75);
    }
}
