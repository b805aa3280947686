/*
 * Shows one of four modal prompts about a driver: first install, install failure, update, or
 * update failure. A Mode value picks the strings, icon colour, optional hint and retry lines, and
 * the buttons. Answer applies the user's choice to AppState at most once; the button handlers call
 * it, and the finally block calls it again with a decline, so any other way of closing counts as
 * declining. Current points to the open window while ShowDialog is pending.
 */
using System;
using Avalonia.Controls;
using Selrivio.Core;

namespace Selrivio;

// Driver setup prompts (install, update and their failure notes) in the
// shared dark dialog look.
public static class VddSetupPopup
{
    /// The prompt on screen, or null when none is shown.
    public static Window Current { get; private set; }

    /// <summary>
    /// Each mode fixes the texts, colours, visible lines and buttons, and what Answer does.
    /// </summary>
    private enum Mode { Install, InstallFailed, Update, UpdateFailed }

    public static void Show(AppState state, Window owner)
        => ShowInner(state, owner, Mode.Install);

    public static void ShowFailed(AppState state, Window owner)
        => ShowInner(state, owner, Mode.InstallFailed);

    public static void ShowUpdate(AppState state, Window owner, string fromVersion, string toVersion)
        => ShowInner(state, owner, Mode.Update, fromVersion, toVersion);

    public static void ShowUpdateFailed(AppState state, Window owner)
        => ShowInner(state, owner, Mode.UpdateFailed);

    private static async void ShowInner(
        AppState state, Window owner, Mode mode,
        string fromVersion = "", string toVersion = "")
    {
        var l = state.L;

        // The default arm covers UpdateFailed, which shares its title with InstallFailed.
        var (titleKey, bodyKey) = mode switch
        {
            Mode.Install => ("vdd_title", "vdd_body"),
            Mode.InstallFailed => ("vdd_fail_title", "vdd_fail_body"),
            Mode.Update => ("vdd_up_title", "vdd_up_body"),
            _ => ("vdd_fail_title", "vdd_up_fail"),
        };
        // Failure notes only inform: their single button changes nothing.
        var noteOnly = mode == Mode.InstallFailed || mode == Mode.UpdateFailed;

        // When both versions are equal, a separate text with no version numbers is used instead of
        // the formatted one.
        var bodyText = mode == Mode.Update
            ? (fromVersion == toVersion ? l["vdd_up_body_settings"] : string.Format(l[bodyKey], fromVersion, toVersion))
            : l[bodyKey];

        // Teal for a first install, amber for updates and failures.
        var (icon, accent) = mode switch
        {
            Mode.Install => ("\uE32E", "#4DC2C7"),
            Mode.Update => ("\uE32E", "#E6B859"),
            _ => ("\uE4E0", "#E6B859"),
        };

        var header = DialogChrome.Header(icon, accent, l[titleKey]);
        var body = DialogChrome.Body(bodyText, 12, "#FFFFFFFF");
        var hint = DialogChrome.Body(l["vdd_hint"], 11, "#FFFFFFFF");
        hint.IsVisible = mode == Mode.Install;
        var retry = DialogChrome.Body(l["vdd_up_retry"], 11.5, "#FFFF9F1A");
        // The retry line appears only for updates, and only when the state flags a retry.
        retry.IsVisible = mode == Mode.Update && state.VddUpdateRetry;
        // In the failure modes this is the single OK button.
        var no = DialogChrome.Button(l[mode switch { Mode.Install => "vdd_cancel", Mode.Update => "vdd_up_later", _ => "g3d_ok" }]);
        var yes = DialogChrome.Button(l[mode == Mode.Update ? "vdd_up_install" : "vdd_install"], primary: true);
        // Update mode shows only the install button, so closing the window is the only way to
        // decline, and the finally block handles that.
        var buttons = noteOnly
            ? DialogChrome.ButtonRow(no)
            : mode == Mode.Update
            ? DialogChrome.ButtonRow(yes)
            : DialogChrome.ButtonRow(no, yes);

        var dlg = new Window
        {
            Title = "Selrivio",
            Icon = owner.Icon,
            Width = 400,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Avalonia.Media.Brush.Parse("#120D1B"),
            Content = DialogChrome.Shell(header, body, hint, retry, buttons),
        };

        // Guards against a second effect, because a button click and the finally block both call
        // Answer.
        var answered = false;
        void Answer(bool install)
        {
            if (answered) return;
            answered = true;
            // Failure notes: nothing to answer.
            if (noteOnly) return;
            if (install)
            {
                // The flag tells BeginVddInstall whether this is an update or a first install.
                state.BeginVddInstall(mode == Mode.Update);
            }
            else if (mode == Mode.Install)
            {
                // Declining the first install turns SingleGlassesMode off.
                state.SingleGlassesMode = false;
            }
            else if (mode == Mode.Update)
            {
                state.DeclineMandatoryVddUpdate();
            }
        }
        no.Click += (_, _) => { Answer(install: false); dlg.Close(); };
        yes.Click += (_, _) => { Answer(install: true); dlg.Close(); };

        Current = dlg;
        try
        {
            await dlg.ShowDialog(owner);
            // The finally block still runs after this return.
            return;
        }
        catch (Exception ex)
        {
            AppState.Log("vdd popup failed: " + ex.Message);
        }
        finally
        {
            Current = null;
            // Closing the prompt any other way counts as declining.
            Answer(install: false);
        }
    }

}
