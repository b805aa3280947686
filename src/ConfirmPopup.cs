using System;
using Avalonia.Controls;
using Avalonia.Media;
using Selrivio.Core;

namespace Selrivio;

/// <summary>A yes/no question in the shared dark dialog look (sign-out, web links).</summary>
public static class ConfirmPopup
{
    /// The question on screen, or null when none is shown.
    public static Window? Current { get; private set; }

    /// <summary>
    /// async void: onConfirm runs only from the confirm button; cancelling or closing the window
    /// does nothing. A destructive confirm button takes the header's accent colour.
    /// </summary>
    public static async void Show(AppState state, Window owner, string glyph, string accentHex, string title, string body,
        string cancelLabel, string okLabel, bool destructive, Action onConfirm)
    {
        var header = DialogChrome.Header(glyph, accentHex, title);
        var text = DialogChrome.Body(body, 12, "#FFFFFFFF");
        var cancel = DialogChrome.Button(cancelLabel);
        var ok = DialogChrome.Button(okLabel, accent: true);
        if (destructive) DialogChrome.Paint(ok, accentHex, "#FFFFFFFF");

        var dlg = new Window
        {
            Title = "Selrivio",
            Icon = owner.Icon,
            Width = 400,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush.Parse("#120D1B"),
            Content = DialogChrome.Shell(header, text, DialogChrome.ButtonRow(cancel, ok)),
        };
        cancel.Click += (_, _) => dlg.Close();
        // Closed before the action runs, so a browser or sign-out never sits behind the question.
        ok.Click += (_, _) => { dlg.Close(); onConfirm(); };

        Current = dlg;
        try
        {
            await dlg.ShowDialog(owner);
        }
        catch (Exception ex)
        {
            AppState.Log("confirm popup failed: " + ex.Message);
        }
        finally
        {
            Current = null;
        }
    }
}

/// <summary>Asks before a link leaves the app for the website.</summary>
public static class WebConfirmPopup
{
    /// <summary>The question shows as <see cref="ConfirmPopup.Current"/>; Continue opens the path
    /// on the website in the default browser.</summary>
    public static void Show(AppState state, Window owner, string name, string path)
    {
        var L = state.L;
        ConfirmPopup.Show(state, owner, "\uE288", "#9E70FA", L["web_confirm_title"],
            string.Format(L["web_confirm_body"], name), L["web_not_now"], L["web_continue"],
            false, () => WebLinks.Open(path));
    }
}
