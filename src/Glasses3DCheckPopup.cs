using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Selrivio.Core;

namespace Selrivio;

public static class Glasses3DCheckPopup {
    /// <summary>Set while the routine dialog is open, so other windows can bring it to
    /// the front (a modal only blocks its own owner, not the app).</summary>
    public static Window? Current { get; private set; } = null;

    /// <summary>Acknowledges the open routine dialog as if its continue button were pressed.</summary>
    private static Action? _autoContinue;
    /// <summary>
    /// Does nothing while no routine dialog is open, because the field is cleared when the dialog
    /// closes.
    /// </summary>
    public static void AutoContinue() { _autoContinue?.Invoke(); }

    /// <summary>The "cable required" dialog grows wider than the standard one so the long
    /// body line doesn't soft-wrap midword.</summary>
    private const double CableDialogWidth = 600;

    [DllImport("user32.dll")] private static extern bool MessageBeep(uint uType);

    /// <summary>
    /// Height follows the 3:2 ratio, so the default width of 396 gives 264 and a width of 360 gives
    /// 240.
    /// </summary>
    private static Border Picture(string file = "activate-3d-mode.png", double width = 396) =>
        new Border {
            CornerRadius = new CornerRadius(12), ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new CrispImage {
                SourceUri = $"avares://Selrivio/Assets/{file}",
                Stretch = Stretch.Uniform, Width = width,
                Height = Math.Round(width * 2.0 / 3.0),            // image is 3:2
            },
        };

    /// <summary>
    /// async void: this returns to the caller at the first await, and the answer arrives only
    /// through onChoice. Exceptions from ShowDialog are logged, not rethrown.
    /// </summary>
    public static async void Show(AppState state, Window owner, Action<bool> onChoice) {
        Loc L = state.L;
        var dlgHeader = DialogChrome.Header("\xEE2A", "#4DC2C7", L["g3d_title"]);
        var dlgPicture = Picture();
        var dlgBody = DialogChrome.Body(L["g3d_body"]);
        var single = DialogChrome.Body(L["g3d_single"], 11.5);
        single.IsVisible = state.SingleGlassesMode;            // only when 3D was the only output
        var dlgHint = DialogChrome.Body(L["g3d_hint"], 11);
        var wait = DialogChrome.Body(L.Wrapped("g3d_autostart_wait"), 11.5, "#FFE6B859", bold: true);
        wait.IsVisible = state.AutoStartWaiting;               // only while autostart politely waits
        var stop = DialogChrome.Button(L["g3d_stop"]);
        // Single-output mode: the capture would fall back onto this same display —
        // starting it makes no sense, so the lone button is the "OK".
        var cont = DialogChrome.Button(state.SingleGlassesMode ? L["g3d_ok"] : L["g3d_continue"], accent: true);
        var dlgButtons = state.SingleGlassesMode
            ? DialogChrome.ButtonRow(cont)
            : DialogChrome.ButtonRow(stop, cont);
        // Text and controls can hold only one parent, so the cable view below builds its own
        // header, picture and buttons.
        var normalBody = DialogChrome.Shell(dlgHeader, dlgPicture, dlgBody, single, dlgHint, wait, dlgButtons);

        var cableStop = DialogChrome.Button(L["g3d_stop"]);
        var cableStart = DialogChrome.Button(L["cable_half_start"], accent: true);
        // In single-output mode the cable view offers only Stop, so the half-SBS start cannot be
        // chosen there.
        var cableButtons = state.SingleGlassesMode
            ? DialogChrome.ButtonRow(cableStop)
            : DialogChrome.ButtonRow(cableStop, cableStart);
        var cableBody = DialogChrome.Shell(
            DialogChrome.Header("\xE4E0", "#FF9F1A", L["cable_title"]),
            Picture("cable-required.png", 360),
            DialogChrome.Body(L.Wrapped("cable_body")),
            DialogChrome.Body(L["cable_options"], 12, bold: true),
            CableRemedy(L["cable_fix_title"], L.Wrapped("cable_fix_body")),
            CableRemedy(L["cable_keep_title"], L.Wrapped("cable_keep_body")),
            cableButtons);
        cableBody.IsVisible = false;
        // Both bodies share one cell and only one is visible at a time. The hidden one adds no
        // height under SizeToContent.
        var container = new Panel();
        container.Children.Add(normalBody);
        container.Children.Add(cableBody);

        var dlg = new Window {
            Title = "Selrivio", Icon = owner.Icon, Width = 440,
            SizeToContent = SizeToContent.Height, CanResize = false,
            ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush.Parse("#120D1B"), Content = container,
        };
        bool answered = false;
        // The guard makes onChoice run exactly once. After a button has answered, the
        // Answer(false) in finally does nothing.
        void Answer(bool proceed) { if (answered) return; answered = true; onChoice(proceed); }
        stop.Click += (_, _) => { Answer(false); dlg.Close(); };
        cableStop.Click += (_, _) => { Answer(false); dlg.Close(); };
        // In single-output mode "OK" answers false, so pressing it never starts the capture.
        bool startOnContinue = !state.SingleGlassesMode;
        cont.Click += (_, _) => { Answer(startOnContinue); dlg.Close(); };
        _autoContinue = () => { Answer(startOnContinue); dlg.Close(); };   // same path as the continue button
        cableStart.Click += (_, _) => {
            // The fallback is chosen before Answer(true), so it is already in place when onChoice
            // runs.
            state.ChooseHalfSbsFallback();
            Answer(true);
            dlg.Close();
        };
        void OnCableWarning(bool shown) {
            normalBody.IsVisible = !shown;
            cableBody.IsVisible = shown;
            // Switches between the 600 cable width and the standard 440.
            dlg.Width = shown ? CableDialogWidth : 440;
        }
        // Unsubscribed in finally, so warnings raised after closing never touch this window.
        state.CableWarningChanged += OnCableWarning;
        // Paired with GlassesPopupClosed in finally, which runs on every exit path.
        state.GlassesPopupOpened();
        Current = dlg;
        try {
            await dlg.ShowDialog(owner);
        } catch (Exception e) {
            AppState.Log($"g3d popup failed: {e.Message}");
        } finally {
            state.CableWarningChanged -= OnCableWarning;
            state.GlassesPopupClosed();
            Current = null;
            // Cleared so that AutoContinue cannot close or answer a dialog that has already
            // closed.
            _autoContinue = null;
            Answer(false);                        // closed by other means — treat as Stop
        }
    }

    /// <summary>A remedy line: a coloured cue dot beside the option name in bold and its
    /// consequence, in a tight 2-column grid, the text wrapping inside its column.</summary>
    private static Control CableRemedy(string title, string text) {
        var body = new TextBlock {
            FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
            Inlines = {
                new Avalonia.Controls.Documents.Run(title) {
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Brush.Parse("#FFFFFFFF"),
                },
                new Avalonia.Controls.Documents.Run(" " + text) {
                    Foreground = Brush.Parse("#FFFFFFFF"),
                },
            },
        };
        var cue = new Border {
            Width = 5, Height = 5, CornerRadius = new CornerRadius(2.5),
            Background = Brush.Parse("#CCFF9F1A"),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 6, 0, 0),
        };
        // Columns: the dot at its own size, a fixed 7 gap, then the text taking the remaining
        // width.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,7,*") };
        Grid.SetColumn(cue, 0);
        Grid.SetColumn(body, 2);
        grid.Children.Add(cue);
        grid.Children.Add(body);
        return grid;
    }

    /// <summary>Launch reminder of the 3D-mode routine; the checkbox persists a
    /// "don't show again".</summary>
    public static async void ShowLaunch(AppState state, Window owner) {
        Loc L = state.L;
        var dlgHeader = DialogChrome.Header("\xEE2A", "#4DC2C7", L["g3d_title"]);
        var dlgPicture = Picture();
        var dlgBody = DialogChrome.Body(L["g3d_launch_body"]);
        var dlgHint = DialogChrome.Body(L["g3d_hint"], 11);
        var dontShow = new CheckBox {
            Content = new TextBlock {
                Text = L["g3d_dontshow"], Foreground = Brushes.White, FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
            },
            IsChecked = state.LaunchReminderSuppressed,
            MinHeight = 0,                       // also overrides the theme's touch target
            Padding = new Thickness(6, 0, 0, 0),
        };
        // Every toggle is stored at once, even if the dialog is closed without OK. A null state
        // counts as unchecked.
        dontShow.IsCheckedChanged += (_, _) =>
            state.LaunchReminderSuppressed = dontShow.IsChecked ?? false;
        var dontShowFrame = new Border {
            Classes = { "checkFrame" },          // the global accent-frame style
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = dontShow,
        };
        var ok = DialogChrome.Button(L["g3d_ok"], accent: true);
        var dlgButtons = DialogChrome.ButtonRow(ok);
        var dlg = new Window {
            Title = "Selrivio", Icon = owner.Icon, Width = 440,
            SizeToContent = SizeToContent.Height, CanResize = false,
            ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush.Parse("#120D1B"),
            Content = DialogChrome.Shell(dlgHeader, dlgPicture, dlgBody, dlgHint, dontShowFrame, dlgButtons),
        };
        // No answer callback exists here; closing by any means only clears Current.
        ok.Click += (_, _) => dlg.Close();
        Current = dlg;
        try { await dlg.ShowDialog(owner); } catch (Exception e) { AppState.Log($"g3d launch popup failed: {e.Message}"); }
        finally { Current = null; }
    }

    /// <summary>Which routine the armed dialog explains.</summary>
    public enum ArmedVariant {
        /// 3D mode switched on for the glasses.
        Glasses,
        /// SBS switched on at the display.
        Half,
        /// SBS without Wide mode on the named display.
        NoWide,
        /// The single-glasses Half-SBS routine: the same SBS switch at the display.
        SingleHalf = Half,
        /// The plain glasses routine.
        Default = Glasses,
    }

    /// <summary>Why the Half-SBS confirmation comes before a single-glasses start: Half-SBS is
    /// already applied, or the display has no wide mode (Half-SBS is set on start).</summary>
    public enum Lead { Applied, NoWide }

    /// <summary>The armed routine for a single-glasses Half-SBS start; the answer arrives through
    /// onChoice. The NoWide lead always shows the no-wide routine.</summary>
    public static void Show(AppState state, Window owner, Action<bool> onChoice, Lead lead,
        ArmedVariant variant = ArmedVariant.Default) =>
        ShowArmed(state, owner, () => true, () => onChoice(true), () => onChoice(false),
            lead == Lead.NoWide ? ArmedVariant.NoWide : variant);

    /// <summary>Waits for the user to switch the display's mode and press a key; the
    /// capture starts once <paramref name="canStart"/> allows it, otherwise the OS beeps.</summary>
    public static async void ShowArmed(AppState state, Window owner,
        Func<bool> canStart, Action onStart, Action onCancel,
        ArmedVariant variant = ArmedVariant.Glasses) {
        Loc L = state.L;
        bool glasses = variant == ArmedVariant.Glasses;
        // With no selected output the NoWide body gets an empty name.
        string display = state.SelectedOutput?.Name ?? "";
        Control dlgHeader = variant switch {
            ArmedVariant.Half => DialogChrome.Header("\xE32E", "#9E70FA", L["g3d_half_arm_title"]),
            ArmedVariant.NoWide => DialogChrome.Header("\xE4E0", "#FF9F1A", L["g3d_nowide_title"]),
            _ => DialogChrome.Header("\xE7B8", "#9E70FA", L["g3d_arm_title"]),
        };
        // Half and NoWide share the SBS picture.
        var dlgPicture = Picture(glasses
            ? "activate-3d-mode-and-press-on-keyboard.png"
            : "activate-sbs-on-display-and-press-on-keyboard.png");
        string bodyKey = variant switch {
            ArmedVariant.Half => "g3d_half_arm_body",
            ArmedVariant.NoWide => "g3d_nowide_body",
            _ => "g3d_arm_body",
        };
        // Only the NoWide body is formatted, with the display name as its first argument.
        var body = DialogChrome.Body(variant == ArmedVariant.NoWide
            ? string.Format(L.Wrapped(bodyKey), display)
            : glasses ? L[bodyKey] : L.Wrapped(bodyKey));
        var hint = DialogChrome.Body(glasses ? L["g3d_hint"] : L.Wrapped("g3d_half_hint"), 11);
        var hotkey = DialogChrome.Body(L.Wrapped("g3d_half_hotkey"), 11.5, "#FFE6B859", bold: true);
        hotkey.IsVisible = state.StartStopHotkeyAvailable;       // only when the start/stop hotkey is registered
        // A second copy of the hotkey line is needed because one control cannot sit in both top
        // sections.
        var startHotkey = DialogChrome.Body(L.Wrapped("g3d_half_hotkey"), 11.5, "#FFE6B859", bold: true);
        startHotkey.IsVisible = state.StartStopHotkeyAvailable;
        var cancel = DialogChrome.Button(L["g3d_arm_cancel"]);
        cancel.Focusable = false;                 // keys are answered by the dialog, not a focused button
        var start = DialogChrome.Button(variant == ArmedVariant.NoWide
            ? L["cable_half_start"] : L["g3d_arm_start"], accent: true);
        start.Focusable = false;
        var dlgButtons = DialogChrome.ButtonRow(cancel, start);

        var normalTop = new StackPanel { Spacing = 12, Children = { dlgHeader, dlgPicture, body, hint, hotkey } };
        // Bandwidth warning: replaces the top section when the cable can't carry the
        // chosen mode; its own button starts with the half-SBS fallback.
        var cableTop = new StackPanel { Spacing = 12, IsVisible = false };
        cableTop.Children.Add(DialogChrome.Header("\xE4E0", "#FF9F1A", L["cable_arm_title"]));
        cableTop.Children.Add(Picture("cable-required.png", 360));
        cableTop.Children.Add(DialogChrome.Body(L.Wrapped("cable_arm_body")));
        cableTop.Children.Add(DialogChrome.Body(L.Wrapped("cable_arm_remedy"), 11.5));
        cableTop.Children.Add(startHotkey);
        var cableHalfStart = DialogChrome.Button(L["cable_half_start"], accent: true);
        cableHalfStart.Focusable = false;
        cableTop.Children.Add(DialogChrome.ButtonRow(cableHalfStart));
        var panel = new Panel();
        panel.Children.Add(normalTop);
        panel.Children.Add(cableTop);
        // Unlike the other dialogs, this one is Topmost.
        var dlg = new Window {
            Title = "Selrivio", Icon = owner.Icon, Width = 440,
            SizeToContent = SizeToContent.Height, CanResize = false,
            ShowInTaskbar = false, Topmost = true, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush.Parse("#120D1B"),
            Content = DialogChrome.Shell(panel, dlgButtons),
        };
        void OnCableWarning(bool shown) {
            // The other variants stay subscribed but ignore every warning.
            if (!glasses) return;              // only the glasses variant swaps in the cable warning
            normalTop.IsVisible = !shown;
            cableTop.IsVisible = shown;
            dlg.Width = shown ? CableDialogWidth : 440;
        }
        state.CableWarningChanged += OnCableWarning;
        state.GlassesPopupOpened();
        bool answered = false;
        void AnswerStart(bool started) {
            if (answered) return;
            answered = true;
            if (started) onStart(); else onCancel();
        }
        void TryStart() {
            // When canStart refuses, the dialog stays open and unanswered, so another key or click
            // can retry.
            if (!canStart()) {
                // 0xFFFFFFFF requests the simple system beep.
                MessageBeep(0xFFFFFFFF);
                return;
            }
            AnswerStart(true);
            dlg.Close();
        }
        // Tunnel routing lets the dialog see the key before any child control does.
        dlg.AddHandler(InputElement.KeyDownEvent, (_, e) => {
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Alt) || e.KeyModifiers.HasFlag(KeyModifiers.Meta))
                return;                          // leave shortcut combinations alone
            // A lone lock or modifier key is not the keypress the routine waits for.
            if (e.Key is Key.CapsLock or Key.LWin or Key.RWin or Key.NumLock
                or Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl
                or Key.LeftAlt or Key.RightAlt)
                return;
            // Marking the key handled keeps it from reaching inner controls once it counts as the
            // start key.
            e.Handled = true;
            TryStart();
        }, RoutingStrategies.Tunnel);
        start.Click += (_, _) => TryStart();
        cancel.Click += (_, _) => { AnswerStart(false); dlg.Close(); };
        // This path starts with the half-SBS fallback without consulting canStart.
        cableHalfStart.Click += (_, _) => {
            state.ChooseHalfSbsFallback();
            AnswerStart(true);
            dlg.Close();
        };
        // _autoContinue is never set here, so AutoContinue has no effect on this dialog.
        Current = dlg;
        try { await dlg.ShowDialog(owner); }
        catch (Exception e) { AppState.Log($"g3d armed popup failed: {e.Message}"); }
        finally {
            state.CableWarningChanged -= OnCableWarning;
            state.GlassesPopupClosed();
            Current = null;
            // Does nothing if Start or Cancel has already answered.
            AnswerStart(false);                 // closed by other means — treat as Cancel
        }
    }
}
