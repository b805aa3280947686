using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Selrivio;

// Raised hardware-key pill: #000 drop shadow at rest, neutral border, darker body, inner top highlight. Text is
// drawn centered using the glyph's ink bounds (not the em box) so Wingdings glyphs are actually visually centered.
public sealed class Keycap : Control
{
    public static readonly StyledProperty<string> GlyphProperty = AvaloniaProperty.Register<Keycap, string>(nameof(Glyph), "");
    public static readonly StyledProperty<bool> DimProperty = AvaloniaProperty.Register<Keycap, bool>(nameof(Dim));

    public string Glyph { get => GetValue(GlyphProperty); set => SetValue(GlyphProperty, value); }
    public bool Dim { get => GetValue(DimProperty); set => SetValue(DimProperty, value); } // idle/inactive tint

    /// <summary>
    /// MinW/MinH are the drawn pill size; Edge reserves a strip below it for the shadow offset.
    /// </summary>
    const double MinW = 48, MinH = 44, PadX = 10, Edge = 2;

    static Keycap()
    {
        // Dim only changes colours, so it affects rendering but not measurement.
        AffectsRender<Keycap>(GlyphProperty, DimProperty);
        AffectsMeasure<Keycap>(GlyphProperty);
    }

    FormattedText Text() => new(Glyph ?? "", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
        new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.DemiBold, FontStretch.Normal), 15,
        Dim ? Brush.Parse("#8CFFFFFF") : Brush.Parse("#E6B859"));

    protected override Size MeasureOverride(Size availableSize)
    {
        var t = Text();
        // A 40.3-wide glyph gives ceil 41 + 20 = 61 px wide; narrower glyphs get 48. The height is
        // always 46, whatever space is available.
        return new Size(Math.Max(MinW, Math.Ceiling(t.Width) + PadX * 2), MinH + Edge); // keep min 48x46 pill (44 drawn + 2 edge)
    }

    public override void Render(DrawingContext ctx)
    {
        // r excludes the Edge strip; the shadow is r shifted down 2 px, so it shows only in that
        // strip.
        var b = Bounds; var r = new Rect(0, 0, b.Width, b.Height - Edge); var dim = Dim;
        ctx.DrawRectangle(Brush.Parse("#8C000000"), null, new RoundedRect(r.Translate(new Vector(0, 2)), 8));
        var body = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
            GradientStops = { new GradientStop(Color.Parse(dim ? "#0DFFFFFF" : "#1AFFFFFF"), 0), new GradientStop(Color.Parse(dim ? "#05FFFFFF" : "#0AFFFFFF"), 1) }
        };
        // This near-opaque base must come before the body, whose gradient is mostly transparent
        // white; without it, content behind the control would show through.
        ctx.DrawRectangle(Brush.Parse("#F0120D1B"), null, new RoundedRect(r, 8));
        ctx.DrawRectangle(body, new Pen(Brush.Parse(dim ? "#14FFFFFF" : "#29FFFFFF"), 1, lineCap: PenLineCap.Flat, lineJoin: PenLineJoin.Miter, miterLimit: 10), new RoundedRect(r, 8));

        // Center by ink bounds: DrawText positions by the layout box (which includes line leading/ascent spacing), not by
        // the visually inked glyph, so Wingdings drawn by FormattedText ended up visibly above the pill's vertical center.
        // We build the glyph's outline geometry at the origin and center on geo.Bounds instead.
        var t = Text();
        var geo = t.BuildGeometry(new Point(0, 0));
        // Falls back to the layout box when no outline geometry is produced, for example with an
        // empty glyph.
        var outline = geo?.Bounds ?? new Rect(0, 0, t.Width, t.Height);
        // In a 61x44 pill with the outline centred at (20, 12), the text is drawn at (10.5, 10).
        var origin = new Point(r.Width / 2 - outline.Center.X, r.Height / 2 - outline.Center.Y);
        ctx.DrawText(t, origin);
    }
}

// screen-print stripe texture (CSS repeating-linear-gradient 135deg overlay), clipped to panel/card
public sealed class StripeTexture : Control
{
    public static readonly StyledProperty<double> SpacingProperty = AvaloniaProperty.Register<StripeTexture, double>(nameof(Spacing), 9.0);
    public static readonly StyledProperty<double> ThicknessProperty = AvaloniaProperty.Register<StripeTexture, double>(nameof(Thickness), 2.5);
    public static readonly StyledProperty<Color> StripeColorProperty = AvaloniaProperty.Register<StripeTexture, Color>(nameof(StripeColor), Color.Parse("#0EFFFFFF"));
    public static readonly StyledProperty<double> CornerRadiusProperty = AvaloniaProperty.Register<StripeTexture, double>(nameof(CornerRadius), 14.0);

    public double Spacing { get => GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }
    public double Thickness { get => GetValue(ThicknessProperty); set => SetValue(ThicknessProperty, value); }
    public Color StripeColor { get => GetValue(StripeColorProperty); set => SetValue(StripeColorProperty, value); }
    public double CornerRadius { get => GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }

    public override void Render(DrawingContext ctx)
    {
        var b = Bounds;
        var pen = new Pen(new SolidColorBrush(StripeColor), Thickness, lineJoin: PenLineJoin.Miter, lineCap: PenLineCap.Flat, miterLimit: 10);
        // Lines rise at 45° from (offset, H) to (offset+H, 0). Starting at -H covers the top-left
        // corner, and Spacing is horizontal, so 9 gives about 6.4 px between stripes. Spacing must
        // be positive for the loop to advance. The clip keeps stripes inside the rounded corners.
        using (ctx.PushClip(new RoundedRect(new Rect(b.Size), CornerRadius)))
            for (double offset = -b.Height; offset < b.Width; offset += Spacing)
                ctx.DrawLine(pen, new Point(offset, b.Height), new Point(offset + b.Height, 0));
    }
}
