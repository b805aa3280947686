using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace Selrivio;

/// <summary>
/// Building blocks of the dark dialogs: an icon chip over a title, body text, buttons and the
/// padded column that holds them.
/// </summary>
public static class DialogChrome
{
    /// <summary>The glyph in a chip tinted with the accent, above the bold title.</summary>
    public static Control Header(string glyph, string accentHex, string title)
    {
        var accent = Color.Parse(accentHex);
        var icon = new TextBlock
        {
            Text = glyph,
            FontSize = 22,
            Foreground = new SolidColorBrush(accent),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        icon.Classes.Add("icon");
        var chip = new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(12),
            // The accent at about 14 % and 40 % alpha for the fill and the rim.
            Background = new SolidColorBrush(Color.FromArgb(36, accent.R, accent.G, accent.B)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(102, accent.R, accent.G, accent.B)),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = icon,
        };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(chip);
        panel.Children.Add(Body(title, 16, "#FFFFFFFF", bold: true));
        return panel;
    }

    /// <summary>Wrapping text, centred unless <paramref name="center"/> is false.</summary>
    public static TextBlock Body(string text, double fontSize = 12, string? colorHex = null, bool bold = false, bool center = true) =>
        new()
        {
            Text = text,
            FontSize = fontSize,
            Foreground = Brush.Parse(colorHex ?? "#D9FFFFFF"),
            FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = center ? TextAlignment.Center : TextAlignment.Left,
        };

    /// <summary>A full-width dialog button: accent is the violet action, primary the gold one,
    /// neither a quiet outlined one.</summary>
    public static Button Button(string text, bool accent = false, bool primary = false)
    {
        var button = new Button
        {
            Content = text,
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold,
            MinHeight = 36,
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(10),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        // A label too long for its column (narrow rows, Thai) wraps, centred, instead of clipping.
        button.Styles.Add(new Style(x => x.OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.TextWrappingProperty, TextWrapping.Wrap),
                new Setter(ContentPresenter.TextAlignmentProperty, TextAlignment.Center),
            },
        });
        return accent ? Paint(button, "#9E70FA", "#FFFFFFFF")
            : primary ? Paint(button, "#E6B859", "#FF120D1B")
            : Paint(button, "#1AFFFFFF", "#FFFFFFFF", "#40FFFFFF");
    }

    /// <summary>Buttons side by side in equal columns.</summary>
    public static Control ButtonRow(params Button[] buttons)
    {
        var grid = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        for (int i = 0; i < buttons.Length; i++)
        {
            // A 10 px gap column between neighbours.
            if (i > 0) grid.ColumnDefinitions.Add(new ColumnDefinition(10, GridUnitType.Pixel));
            grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            Grid.SetColumn(buttons[i], 2 * i);
            grid.Children.Add(buttons[i]);
        }
        return grid;
    }

    /// <summary>The dialog body: its parts stacked with even spacing inside the window margin.</summary>
    public static Control Shell(params Control[] children)
    {
        var panel = new StackPanel { Spacing = 12, Margin = new Thickness(24, 22) };
        panel.Children.AddRange(children);
        return panel;
    }

    /// <summary>A small pill button for in-line actions.</summary>
    public static Button Capsule(string text) =>
        Paint(new Button
        {
            Content = text,
            FontSize = 11,
            MinHeight = 0,
            Padding = new Thickness(10, 3),
            CornerRadius = new CornerRadius(11),
            VerticalAlignment = VerticalAlignment.Center,
        }, "#269E70FA", "#FFFFFFFF", "#739E70FA");

    /// <summary>A full-width card that is clicked as a whole.</summary>
    public static Button CardButton(Control content) =>
        Paint(new Button
        {
            Content = content,
            Padding = new Thickness(12, 9),
            CornerRadius = new CornerRadius(10),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        }, "#FF1D172D", "#FFFFFFFF", "#527354B8");

    /// <summary>Colours a button and keeps them while pointed at or pressed, where the theme
    /// would swap in its own; only the rim lightens then.</summary>
    internal static Button Paint(Button button, string background, string foreground, string? border = null)
    {
        button.Background = Brush.Parse(background);
        button.Foreground = Brush.Parse(foreground);
        button.BorderBrush = Brush.Parse(border ?? background);
        button.BorderThickness = new Thickness(1);
        foreach (var state in new[] { "PointerOver", "Pressed" })
        {
            button.Resources["ButtonBackground" + state] = button.Background;
            button.Resources["ButtonForeground" + state] = button.Foreground;
            button.Resources["ButtonBorderBrush" + state] = Brush.Parse("#99FFFFFF");
        }
        return button;
    }
}
