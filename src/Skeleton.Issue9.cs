// SKELETON (issue 9): compile-only placeholders, replaced by the real members.
using Avalonia.Controls;
using Selrivio.Core;

namespace Selrivio;

public static class DialogChrome
{
    public static Control Header(string glyph, string accentHex, string title) => new TextBlock { Text = title };
    public static TextBlock Body(string text, double fontSize = 12, string? colorHex = null, bool bold = false, bool center = true) => new() { Text = text };
    public static Button Button(string text, bool accent = false, bool primary = false) => new() { Content = text };
    public static Control ButtonRow(params Button[] buttons) { var p = new StackPanel(); foreach (var b in buttons) p.Children.Add(b); return p; }
    public static Control Shell(params Control[] children) { var p = new StackPanel(); foreach (var c in children) p.Children.Add(c); return p; }
    public static Button CardButton(Control content) => new() { Content = content };
    public static Button Capsule(string text) => new() { Content = text };
}

public static class ConfirmPopup
{
    public static Window? Current { get; private set; }
    public static void Show(AppState state, Window owner, string glyph, string accentHex, string title, string body,
        string cancelLabel, string okLabel, bool destructive, Action onConfirm) { }
}

public static class WebConfirmPopup
{
    public static void Show(AppState state, Window owner, string name, string path) { }
}

public static class EulaPopup
{
    public static void ShowIfNeeded(AppState state, bool hasCredentials) { }
    public static void Show(AppState state, Window owner) { }
    public static void CloseWindow() { }
}

public static partial class Glasses3DCheckPopup
{
    public enum Lead { Applied, NoWide }
    public static void Show(AppState state, Window owner, Action<bool> onChoice, Lead lead, ArmedVariant variant = ArmedVariant.Glasses) { }
}

public static partial class RemoteScreenPopup
{
    public static void Show(AppState state, Window owner, Action onClosed) => Show(state, owner);
    public static void ShowHalfWideNotice(AppState state, Window owner, Action proceed) => RemoteHalfNoticePopup.Show(state, owner, proceed);
    public static void DebugStartRatioTest() { }
}

public partial class MainWindow
{
    void ShowLoginDialog() { }
    void CloseLoginDialog() { }
}
