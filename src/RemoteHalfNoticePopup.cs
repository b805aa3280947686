/*
 * Shows a non-modal notice window over an owner window. Its checkbox writes straight to
 * AppState.RemoteHalfNoticeSuppressed, and its continue button closes the window and then runs the
 * caller's callback. A static field tracks the open notice, so a new Show closes the previous one.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Selrivio.Core;

namespace Selrivio;

/// <summary>
/// Notice window before connecting, with a "don't show again" option →
/// <see cref="AppState.RemoteHalfNoticeSuppressed"/>.
/// </summary>
public static class RemoteHalfNoticePopup
{
    /// <summary>
    /// Set in Show and cleared when the window closes, so this class leaves only the newest notice
    /// open.
    /// </summary>
    private static Window? _current;

    /// <summary>The notice window currently open.</summary>
    public static Window? Current => _current;

    public static void Show(AppState state, Window owner, Action onOk)
    {
        // Closes any earlier notice before a new one replaces it.
        _current?.Close();

        var win = new Window
        {
            Title = "Selrivio",
            SizeToContent = SizeToContent.WidthAndHeight,
            Width = 440,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush.Parse("#120D1B"),
        };
        _current = win;
        // Clears the field however the window closes, including from the title bar.
        win.Closed += (_, _) => _current = null;

        var dontShow = new CheckBox
        {
            Content = new TextBlock
            {
                Text = state.L["remote_half_dontshow"],
                FontSize = 11.5,
                Foreground = Brushes.White,
            },
            IsChecked = state.RemoteHalfNoticeSuppressed,
            MinHeight = 0,
            Padding = new Thickness(6, 0, 0, 0),
        };
        // Saves on every toggle, so the choice sticks even if the user never continues; an
        // indeterminate state counts as false.
        dontShow.IsCheckedChanged += (_, _) =>
            state.RemoteHalfNoticeSuppressed = dontShow.IsChecked == true;

        var dontShowFrame = new Border
        {
            Classes = { "checkFrame" },
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = dontShow,
        };

        var ok = DialogChrome.Button(state.L["remote_half_continue"], accent: true);
        // Only this button calls onOk, after the window is closed; closing any other way skips it.
        ok.Click += (_, _) => { win.Close(); onOk(); };

        win.Content = DialogChrome.Shell(
            DialogChrome.Header("\uEE2A", "#FF9F1A", state.L["remote_half_title"]),
            DialogChrome.Body(state.LW["remote_half_body"], 12, "#FFFFFFFF",
                              center: false),
            dontShowFrame,
            ok);
        // Returns at once instead of waiting for the user.
        win.Show(owner);
    }
}
