using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Selrivio.Core;

namespace Selrivio;

/// <summary>The EULA gate: accept (sent to the server for the pending version) or decline and quit.</summary>
public static class EulaPopup
{
    /// The EULA on screen, or null when none is shown.
    public static Window? Current { get; private set; }

    /// <summary>
    /// Launch check while no acceptance is on disk. Signed in, the server names the version due and
    /// the sign-in raises the popup itself; with nobody signed in, or with --test-eula, it shows now.
    /// </summary>
    public static void ShowIfNeeded(AppState state, bool hasCredentials)
    {
        if (hasCredentials && !AppState.EulaTestMode) return;
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: { } owner })
            Show(state, owner);
    }

    public static async void Show(AppState state, Window owner)
    {
        // A repeat request brings the open one forward.
        if (Current is { } open)
        {
            open.Activate();
            return;
        }
        var L = state.L;
        var header = DialogChrome.Header("\uEB7A", "#9E70FA", L["eula_title"]);
        var body = DialogChrome.Body(L.Wrapped("eula_body"), 12, "#FFFFFFFF");
        var version = DialogChrome.Body("", 11.5, "#FFE6B859", bold: true);
        var openFull = DialogChrome.CardButton(new TextBlock
        {
            Text = L["eula_open"],
            FontSize = 12,
            FontWeight = FontWeight.Medium,
            Foreground = Brush.Parse("#FFFFFFFF"),
        });
        var error = DialogChrome.Body("", 11.5, "#F2736B");
        var decline = DialogChrome.Button(L["eula_decline"]);
        var accept = DialogChrome.Button(L["eula_accept"], accent: true);

        // Follows the state: the pending version, the saving label while busy, the last error.
        void Refresh()
        {
            version.Text = string.Format(L["eula_version"], state.EulaPending);
            version.IsVisible = state.EulaPending is not null;
            error.Text = state.EulaError;
            error.IsVisible = state.EulaError is not null;
            accept.Content = state.EulaBusy ? L["eula_saving"] : L["eula_accept"];
            accept.IsEnabled = decline.IsEnabled = !state.EulaBusy;
        }
        Refresh();

        var dlg = new Window
        {
            Title = "Selrivio",
            Icon = owner.Icon,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush.Parse("#120D1B"),
            Content = DialogChrome.Shell(header, body, version, openFull, error, DialogChrome.ButtonRow(decline, accept)),
        };
        PropertyChangedEventHandler onStateChanged = (_, e) =>
        {
            if (e.PropertyName is nameof(AppState.EulaPending) or nameof(AppState.EulaBusy) or nameof(AppState.EulaError))
                Refresh();
        };
        state.PropertyChanged += onStateChanged;

        openFull.Click += (_, _) => WebLinks.Open("/legal/eula");
        // DeclineEula closes this through EulaShouldClose, then quits.
        decline.Click += (_, _) => state.DeclineEula();
        accept.Click += async (_, _) =>
        {
            // With nobody signed in no version is pending and there is nothing to send, so the
            // accept only closes; the server asks again after sign-in if its version is still due.
            if (state.EulaPending is null)
            {
                dlg.Close();
                return;
            }
            // Success closes this through EulaShouldClose; a failure shows in the error line.
            await state.AcceptEula();
        };

        Current = dlg;
        try
        {
            await dlg.ShowDialog(owner);
        }
        catch (Exception ex)
        {
            AppState.Log("eula popup failed: " + ex.Message);
        }
        finally
        {
            state.PropertyChanged -= onStateChanged;
            Current = null;
        }
    }

    public static void CloseWindow() => Current?.Close();
}
