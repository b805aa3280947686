/*
 * Shows a modal yes/no dialog naming a detected display and reports the choice through onAnswer.
 * Current points at the open window while ShowDialog is awaited, and a local answered flag lets
 * each button send its result once.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Selrivio.Core;

namespace Selrivio;

/// <summary>Asks, when a 3D-capable display is detected, whether to unlock glasses mode for it.</summary>
public static class GlassesAskPopup {
    /// <summary>
    /// Set only while the dialog is being awaited; the finally block resets it to null.
    /// </summary>
    public static Window? Current { get; private set; } = null;

    public static async void Show(AppState state, Window owner, DisplayInfo display, Action<bool> onAnswer) {
        Loc L = state.L;
        var header = DialogChrome.Header("\xEE2A", "#4DC2C7",
            string.Format(L["ask_glasses_title"], display.Name));
        var body = DialogChrome.Body(L.Wrapped("ask_glasses_body"));
        var hint = DialogChrome.Body(L.Wrapped("ask_glasses_hint"), 11);

        var no = DialogChrome.Button(L["ask_glasses_no"]);
        var yes = DialogChrome.Button(L["ask_glasses_yes"], accent: true);
        var buttons = DialogChrome.ButtonRow(no, yes);

        var dlg = new Window {
            Title = "Selrivio", Icon = owner.Icon, Width = 440,
            SizeToContent = SizeToContent.Height, CanResize = false,
            ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush.Parse("#120D1B"),
            Content = DialogChrome.Shell(header, body, hint, buttons),
        };
        bool answered = false;
        // The answered flag makes later clicks no-ops, so onAnswer runs at most once per dialog.
        void Answer(bool yes) { if (answered) return; answered = true; onAnswer(yes); }
        no.Click += (_, _) => { Answer(false); dlg.Close(); };
        yes.Click += (_, _) => { Answer(true); dlg.Close(); };
        Current = dlg;
        // Exceptions are logged rather than thrown, since an async void method would otherwise let
        // them escape to the UI thread's context.
        try { await dlg.ShowDialog(owner); }
        catch (Exception e) { AppState.Log($"glasses ask popup failed: {e.Message}"); }
        finally { Current = null; }
    }
}
