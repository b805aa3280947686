// SKELETON (issue 8): compile-only placeholders, replaced by the real members.
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace Selrivio;

public class CardShell : ContentControl
{
    public static readonly StyledProperty<string?> TitleProperty = AvaloniaProperty.Register<CardShell, string?>(nameof(Title));
    public static readonly StyledProperty<Color> AccentProperty = AvaloniaProperty.Register<CardShell, Color>(nameof(Accent));
    public static readonly StyledProperty<string?> GlyphProperty = AvaloniaProperty.Register<CardShell, string?>(nameof(Glyph));
    public static readonly StyledProperty<object?> TrailingContentProperty = AvaloniaProperty.Register<CardShell, object?>(nameof(TrailingContent));
    public string? Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public Color Accent { get => GetValue(AccentProperty); set => SetValue(AccentProperty, value); }
    public string? Glyph { get => GetValue(GlyphProperty); set => SetValue(GlyphProperty, value); }
    public object? TrailingContent { get => GetValue(TrailingContentProperty); set => SetValue(TrailingContentProperty, value); }
}

public sealed class GuideHover
{
    public static readonly AttachedProperty<string?> TopicProperty = AvaloniaProperty.RegisterAttached<GuideHover, Control, string?>("Topic");
    public static string? GetTopic(Control c) => c.GetValue(TopicProperty);
    public static void SetTopic(Control c, string? v) => c.SetValue(TopicProperty, v);
}

public class KnobBoxTexture : Control
{
    public static readonly StyledProperty<Color> AccentProperty = AvaloniaProperty.Register<KnobBoxTexture, Color>(nameof(Accent));
    public Color Accent { get => GetValue(AccentProperty); set => SetValue(AccentProperty, value); }
}

public class GuideRingTexture : Control
{
    public static readonly StyledProperty<Color> AccentProperty = AvaloniaProperty.Register<GuideRingTexture, Color>(nameof(Accent));
    public Color Accent { get => GetValue(AccentProperty); set => SetValue(AccentProperty, value); }
}

public class GuideDotTexture : Control { }

public class CrispImage : Control
{
    public string? SourceUri { get; set; }
    public Stretch Stretch { get; set; }
}

public struct BtRow { public bool adv; }

public partial class App
{
    void WhenReady(Action action) => action();
}

public partial class MainWindow
{
    void ApplyScale(double scale) { }
    void InitScaling() { }
    void FitScreenNow() { }
    void ReFitWindow() { }
    void LayoutBanner(Control text, Control button, bool adv) { }
    void ApplySidebarTips() { }
    void ExpandToFull() { }
    void CloseCompact() { }
    void UpdateDecorations() { }
    void OnCompactClick(object? sender, RoutedEventArgs? e) { }
    void ReassertLayoutSoon() { }
    void MoveToVisibleScreenForSession() { }
    void HealDesiredMode() { }
    void StartDeferred() { }
    void StartVddCheck() { }
    void StartUpdateCheck() { }
    void RunAfter(int delayMs, Action action) { }
    void OnStateChanged(object? sender, PropertyChangedEventArgs e) { }
}
