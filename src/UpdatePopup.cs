/*
 * Shows a modal update dialog over the owner window, holding three views in one shell: the idle
 * buttons, a download and install progress view, and a failure view with its own buttons. Without
 * a payload, the primary button opens the product web page; with a payload, it starts RunUpdate.
 * RunUpdate runs Updater.Perform on a worker thread, posts progress to the UI thread, and then
 * stops the app state and shuts the application down. While the install runs, a shared busy flag
 * stops the window from closing; the failure path clears that flag. Current points to the window
 * only while ShowDialog is pending.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Selrivio.Core;

namespace Selrivio;

public static class UpdatePopup
{
    /// The popup on screen, or null when none is shown.
    public static Window Current { get; private set; }

    // null = update notification only; non-null = install of that newer build.
    public static async void Show(AppState state, string newVersion, Window owner, AppUpdatePayload update = null)
    {
        var l = state.L;

        var header = DialogChrome.Header("\uE036", "#E6B859", l["update_msg"]);
        // The format arguments are the offered version and then the running version.
        var body = DialogChrome.Body(string.Format(l["update_detail"], newVersion, UpdateCheck.AppVersion), 12, "#FFFFFFFF");
        var later = DialogChrome.Button(l["update_later"]);
        // With a payload → install; otherwise open the download page.
        var openLink = DialogChrome.Button(l["update_open"], primary: true);
        var install = DialogChrome.Button(l["update_now"], primary: true);
        // Only one primary button goes into the row: install when a payload exists, otherwise the
        // link.
        var idleRow = DialogChrome.ButtonRow(later, update != null ? install : openLink);

        var progressText = DialogChrome.Body("", 11.5, "#FFFFFFFF");
        var progressBar = new ProgressBar
        {
            Minimum = 0,
            Maximum = 1,
            Value = 0,
            Height = 6,
            Foreground = Brush.Parse("#E6B859"),
            Background = Brush.Parse("#33FFFFFF"),
            CornerRadius = new CornerRadius(3),
        };
        // Hidden until Install is clicked; at that point the idle row and the changelog button are
        // hidden in its place.
        var progress = new StackPanel { Spacing = 6, IsVisible = false };
        progress.Children.Add(progressText);
        progress.Children.Add(progressBar);

        var failed = DialogChrome.Body(l["update_auto_failed"], 11.5, "#F2736B");
        var failedLater = DialogChrome.Button(l["update_later"]);
        var failedDownload = DialogChrome.Button(l["update_open"], primary: true);
        var failedRow = DialogChrome.ButtonRow(failedLater, failedDownload);
        // Shown only by RunUpdate's failure path.
        var failedRows = new StackPanel { Spacing = 12, IsVisible = false };
        failedRows.Children.Add(failed);
        failedRows.Children.Add(failedRow);

        var changelogIcon = new TextBlock
        {
            Text = "\uE23A",
            FontSize = 11,
            Foreground = Brush.Parse("#FFFFFFFF"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        changelogIcon.Classes.Add("icon");
        var changelogText = new TextBlock
        {
            Text = l["update_changelog"],
            FontSize = 12,
            FontWeight = FontWeight.Medium,
            Foreground = Brush.Parse("#FFFFFFFF"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var changelogContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        changelogContent.Children.Add(changelogIcon);
        changelogContent.Children.Add(changelogText);
        var changelogBtn = DialogChrome.CardButton(changelogContent);

        var dlg = new Window
        {
            Title = "Selrivio",
            Icon = owner.Icon,
            Width = 380,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush.Parse("#120D1B"),
            Content = DialogChrome.Shell(header, body, idleRow, progress, failedRows, changelogBtn),
        };
        // Set before the dialog opens and cleared in the finally block, so it stays non-null for
        // the whole time the dialog is open.
        Current = dlg;

        // Both download buttons close first; busy is false whenever they are reachable, so the
        // Closing handler does not cancel.
        openLink.Click += (_, _) => OpenProductAndClose();
        failedDownload.Click += (_, _) => OpenProductAndClose();
        later.Click += (_, _) => dlg.Close();
        failedLater.Click += (_, _) => dlg.Close();
        changelogBtn.Click += (_, _) => WebLinks.Open("/changelog");

        var busy = false;
        install.Click += (_, _) =>
        {
            // busy is set synchronously before RunUpdate starts, so a second click cannot start
            // another update.
            if (busy || update == null) return;
            busy = true;
            idleRow.IsVisible = false;
            changelogBtn.IsVisible = false;
            progress.IsVisible = true;
            progressText.Text = string.Format(l["update_downloading_pct"], 0);

            // Not awaited, because RunUpdate catches its own exceptions. onFailed runs only on
            // failure, so busy stays true once the installer takes over.
            _ = RunUpdate(state, update, progressText, progressBar, progress, failedRows, changelogBtn, onFailed: () => busy = false);
        };

        // A local function shared by the idle and the failure download buttons.
        void OpenProductAndClose()
        {
            dlg.Close();
            WebLinks.Open("/product");
        }

        // No closing while an install is running.
        dlg.Closing += (_, e) => { if (busy) e.Cancel = true; };

        try
        {
            // Show is async void, so exceptions from showing the dialog are caught and logged here
            // instead of escaping.
            await dlg.ShowDialog(owner);
        }
        catch (Exception ex)
        {
            AppState.Log("update popup failed: " + ex.Message);
        }
        finally
        {
            Current = null;
        }
    }

    private static async Task RunUpdate(AppState state, AppUpdatePayload update, TextBlock progressText, ProgressBar bar, Control progress, Control failed, Control changelogBtn, Action onFailed)
    {
        var l = state.L;
        try
        {
            // Updater.Perform runs on a worker thread, so its progress callback posts to the UI
            // thread before it touches controls. A negative fraction means no known total, so the
            // bar switches to indeterminate; otherwise 0.437 shows as 43 percent. Any phase other
            // than Downloading shows the installing text.
            await Task.Run(() => Updater.Perform(update, (phase, f) =>
                Dispatcher.UIThread.Post(() =>
                {
                    if (phase == Updater.Phase.Downloading)
                    {
                        if (f < 0) { bar.IsIndeterminate = true; progressText.Text = l["update_downloading"]; }
                        else { bar.IsIndeterminate = false; bar.Value = f; progressText.Text = string.Format(l["update_downloading_pct"], (int)(f * 100)); }
                    }
                    else { bar.IsIndeterminate = true; progressText.Text = l["update_installing"]; }
                })));

            // Reached only when Perform returns without throwing; the process then exits so the
            // installer can take over.
            AppState.Log("update: exiting for the installer");
            state.Stop();
            // A desktop lifetime gets a normal Shutdown; otherwise the process is ended with exit
            // code 0.
            if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime ds)
                ds.Shutdown();
            else
                Environment.Exit(0);
        }
        catch (Exception)
        {
            // Lift the busy lock so the popup can close again, and show the
            // failed view with its close and download buttons.
            onFailed();
            // The await resumes on the UI thread that started it, so the controls can be changed
            // directly here.
            progress.IsVisible = false;
            failed.IsVisible = true;
            changelogBtn.IsVisible = true;
        }
    }
}
