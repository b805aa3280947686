using System;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Media.Imaging;
using Selrivio.Core;
using QRCoder;
using NAudio.CoreAudioApi;

namespace Selrivio;

public partial class MainWindow : Window
{
    // True when launched for a UI capture (--dumpui / --dumpclose).
    private static readonly bool SkipScreenFit = Environment.GetCommandLineArgs()
        .Any(x => x.StartsWith("--dumpui=") || x.StartsWith("--dumpclose="));

    private void OnOpened(object? sender, EventArgs e) => InitScaling();

    private void OnStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Handlers are posted rather than run inline, so they run on the UI thread after the
        // current change notification returns.
        if (e.PropertyName == nameof(AppState.L) || e.PropertyName == nameof(AppState.StatusText)
            || e.PropertyName == nameof(AppState.SidebarStartTip))
            Dispatcher.UIThread.Post(ApplySidebarTips);
        if (e.PropertyName == nameof(AppState.PanelModeIndex))
            Dispatcher.UIThread.Post(ApplyPanelMode);
        if (e.PropertyName == nameof(AppState.GuideDialogEnabled))
            Dispatcher.UIThread.Post(ApplyPanelMode);
        if (e.PropertyName == nameof(AppState.ShowSettings))
            Dispatcher.UIThread.Post(() =>
            {
                // Compact mode is expanded before the panel mode is applied, so settings are laid
                // out in the full view.
                if (_state.ShowSettings && _state.CompactMode) ExpandToFull();
                ApplyPanelMode();
            });
        if (e.PropertyName == nameof(AppState.IsRunning))
        {
            // When a session starts, bring the window back onto a visible screen; re-fit the layout either way.
            if (_state.IsRunning)
                Dispatcher.UIThread.Post(MoveToVisibleScreenForSession);
            // Runs on both start and stop; only a start moves the window.
            ReassertLayoutSoon();
        }
        if (e.PropertyName == nameof(AppState.UiScale))
            Dispatcher.UIThread.Post(() =>
            {
                _panelScale = _state.UiScale;
                if (!_state.CompactMode) FitScreenNow();
            });
    }

    private void OnWhatsNewClosed(object? sender, EventArgs e) => ReassertLayoutSoon();

    private void OnSidebarSizeChanged(object? sender, SizeChangedEventArgs e) => ApplySidebarTips();

    // Sidebar tooltips follow the language and the run state; they open beside a vertical sidebar
    // and below a horizontal one.
    private void ApplySidebarTips()
    {
        var L = _state.L;
        var placement = _state.SidebarHorizontal ? PlacementMode.Bottom : PlacementMode.Right;
        foreach (var (control, tip) in new (Control, string)[]
        {
            (SideStartButton, _state.SidebarStartTip), (SideStatus, _state.StatusText),
            (SideLangPair, L["lang_toggle_tip"]), (SideLangButton, L["lang_tip"]), (SidePinButton, _state.PinTipText),
            (SideSettingsButton, L["settings_tip"]), (SideCompactButton, L[_state.CompactMode ? "expand_tip" : "compact_tip"]),
        })
        {
            ToolTip.SetTip(control, tip);
            ToolTip.SetPlacement(control, placement);
        }
    }

    // Clean exit goes through here so the run log records it.
    private void OnClosingEv(object? s, WindowClosingEventArgs e)
    {
        // The session is stopped before the exit line is logged.
        _state.Stop();
        AppState.Log("=== app exit (clean) ===");
    }

    private void ShowSettingsPopup()
    {
        if (_state.CompactMode) ExpandToFull(); // settings pages live in the full view
        _state.OpenSettings(0);
    }

    private void QuickHideSettings()
    {
        // Only page 0, the page ShowSettingsPopup opens, is hidden here; other settings pages stay
        // open.
        if (_state.ShowSettings && _state.SettingsPage == 0) _state.ShowSettings = false;
    }

    private void OfferReboot() => ShowRebootPopup();

    private void ShowGlasses3DCheck(Action<bool> onChoice)
        => Glasses3DCheckPopup.Show(_state, this, onChoice);

    private void ShowGlassesAsk(DisplayInfo d, Action<bool> answer)
        => GlassesAskPopup.Show(_state, this, d, answer);

    // Armed variants: confirm reports true, cancel reports false through onChoice.
    private void ShowGlasses3DCheckArmed(Action<bool> onChoice)
        => Glasses3DCheckPopup.ShowArmed(_state, this, () => true, () => onChoice(true), () => onChoice(false),
            Glasses3DCheckPopup.ArmedVariant.Half);

    private void ShowGlasses3DCheckArmedNoWide(Action<bool> onChoice)
        => Glasses3DCheckPopup.ShowArmed(_state, this, () => true, () => onChoice(true), () => onChoice(false),
            Glasses3DCheckPopup.ArmedVariant.NoWide);

    // Start-time glasses confirm.
    private void ShowGlassesStartCheck(Func<bool> canStart, Action onStart, Action onCancel)
        => Glasses3DCheckPopup.ShowArmed(_state, this, canStart, onStart, onCancel,
            Glasses3DCheckPopup.ArmedVariant.Glasses);

    // Driver setup prompt.
    private void ShowVddSetupPopup() => VddSetupPopup.Show(_state, this);

    private void ShowVddSetupFailedPopup() => VddSetupPopup.ShowFailed(_state, this);

    private void ShowVddUpdatePopup(string from, string to) => VddSetupPopup.ShowUpdate(_state, this, from, to);

    private void ShowVddUpdateFailedPopup() => VddSetupPopup.ShowUpdateFailed(_state, this);

    private void ShowRemoteScreenPopup() => RemoteScreenPopup.Show(_state, this);

    private void ShowRemoteHalfNotice(Action proceed) => RemoteHalfNoticePopup.Show(_state, this, proceed);

    // The EULA needs a visible owner window.
    private void ShowEulaPopup()
    {
        // The window is shown first when hidden, because the popup needs a visible owner.
        if (!IsVisible) Show();
        EulaPopup.Show(_state, this);
    }

    // Toggles compact mode four times, logging the window size after each settle, then closes.
    private void OnAutoCompactTest(object? sender, EventArgs e)
    {
        int step = 0;
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2500) };
        t.Tick += (_, _) =>
        {
            AppState.Log($"autocompact settle[{step}]: compact={_state.CompactMode} " +
                $"client {ClientSize.Width:0}x{ClientSize.Height:0} " +
                $"winWH {Width:0}x{Height:0} stc={SizeToContent} " +
                $"minW {MinWidth:0} maxW {MaxWidth:0}");
            // The first tick logs the starting state before any toggle. Ticks 0–3 each toggle
            // once, and tick 4 logs and closes. That makes four toggles over about 12.5 s, ending
            // in the starting mode.
            if (step >= 4) { t.Stop(); Close(); return; }
            step++;
            AppState.Log($"autocompact toggle[{step}]");
            // Called with null sender and args, so the handler must not depend on them.
            OnCompactClick(null, null);
        };
        t.Start();
    }

    private void OnLoaded(object? sender, EventArgs e) => _state.StartRequested();

    private async void RunVdTest()
    {
        await Task.Delay(500);
        await _state.VdTestAsync();
        Close();
    }

    // The deferred launch sequence for stored sign-in tokens: the launch auto-start or the 3D reminder.
    private async void StartDeferred()
    {
        await Task.Delay(600);
        // Order matters: if auto-start handled the launch, no reminder is shown, and the
        // suppression flag is only consulted after that.
        if (_state.MaybeAutoStartAtLaunch()) return;
        if (_state.LaunchReminderSuppressed) return;
        if (_state.AnyGlassesIn3DNow)
        {
            AppState.Log("launch reminder skipped: glasses already in 3D");
            return;
        }
        if (_state.SingleHalfMode)
        {
            AppState.Log("launch reminder skipped: single-glasses Half-SBS (no wide mode expected)");
            return;
        }
        Glasses3DCheckPopup.ShowLaunch(_state, this);
    }

    // Self-test of the output-ratio handling around Half-SBS; the exit code reports the result.
    internal async void OnRatioTest(object? sender, EventArgs e)
    {
        await Task.Delay(300);
        int fails = 0;
        // The original format, ratio and pre-Half ratio are saved here so they can be put back
        // after the checks.
        int s0 = _state.SbsFormatIndex, r0 = _state.OutputRatioIndex;
        int? raw0 = _state.RatioBeforeHalfRaw;
        // Pure Half from Fit: snap to Stretch; leaving Half restores Fit.
        _state.SbsFormatIndex = 0; _state.OutputRatioIndex = 0;
        // Index 2 is Half, ratio 0 is Fit and ratio 1 is Stretch, as the check names below show.
        _state.SbsFormatIndex = 2;
        Check("Half from Fit → Stretch", _state.OutputRatioIndex == 1);
        _state.SbsFormatIndex = 0;
        Check("leave Half → Fit restored", _state.OutputRatioIndex == 0);
        // Manual Fit after Half must survive leaving Half (no forced restore).
        _state.SbsFormatIndex = 2; _state.OutputRatioIndex = 0;
        // Moving from 2 to 1 counts as leaving Half.
        _state.SbsFormatIndex = 1;
        Check("manual Fit in Half → stays Fit after leaving", _state.OutputRatioIndex == 0);
        // Stretch chosen before Half stays Stretch after leaving Half.
        _state.OutputRatioIndex = 1;
        _state.SbsFormatIndex = 2;
        _state.SbsFormatIndex = 1;
        Check("Stretch before Half → stays Stretch", _state.OutputRatioIndex == 1);
        // Cable fallback: forced to Stretch; leaving Half must still restore Fit.
        _state.OutputRatioIndex = 0;
        _state.ChooseHalfSbsFallback();
        Check("cable fallback → Stretch", _state.OutputRatioIndex == 1 && _state.SbsFormatIndex == 2);
        _state.SbsFormatIndex = 0;
        Check("leave Half after fallback → Fit restored", _state.OutputRatioIndex == 0);
        // The format is restored first because setting SbsFormatIndex can itself move the ratio;
        // the ratio and RatioBeforeHalfRaw are written afterwards so the saved values win and the
        // test leaves settings as it found them.
        _state.SbsFormatIndex = s0; _state.OutputRatioIndex = r0; _state.RatioBeforeHalfRaw = raw0;
        AppState.Log("ratiotest: " + (fails == 0 ? "ALL PASS" : fails + " FAILED"));
        await Task.Delay(700);
        // Exit code 0 only when every check passed, otherwise 1. The desktop lifetime writes the
        // process exit code when its loop ends, so the code goes through its Shutdown.
        (Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
            ?.Shutdown(fails == 0 ? 0 : 1);

        void Check(string name, bool ok)
        {
            AppState.Log("ratiotest: " + (ok ? "PASS" : "FAIL") + " — " + name);
            if (!ok) fails++;
        }
    }

    private void StartVddCheck() => _state.MaybeOfferVddUpdate();

    private async void StartUpdateCheck()
    {
        // Fetch a newer release, if any, and open the update popup for it.
        try
        {
            // Any failure during the check ends silently with no popup.
            var newer = await UpdateCheck.FetchNewerVersion();
            if (newer.HasValue)
            {
                var (ver, payload) = newer.Value;
                UpdatePopup.Show(_state, ver, this, payload);
            }
        }
        catch { }
    }

    // Places the button beside the text (adv) or on its own row below it.
    private static void PlaceBannerButton(Control text, Control button, ref BannerButtonPlace place)
    {
        // Expects a three-column grid. With adv, the text takes column 0 and the button column 2
        // on the same row. Without it, both span all three columns, and the button sits on row 1
        // with an 8 px top gap.
        Grid.SetColumnSpan(text, place.adv ? 1 : 3);
        Grid.SetRow(button, place.adv ? 0 : 1);
        Grid.SetColumn(button, place.adv ? 2 : 0);
        Grid.SetColumnSpan(button, place.adv ? 1 : 3);
        button.Margin = place.adv ? default : new Thickness(0, 8, 0, 0);
    }

    private void LayoutBanner(Control text, Control button, bool adv)
    {
        var place = new BannerButtonPlace { adv = adv };
        PlaceBannerButton(text, button, ref place);
    }

    // Where a banner's button goes: beside its text (adv) or below it.
    private struct BannerButtonPlace
    {
        public bool adv;
    }

    // True when the center of the rect lies within the screen's bounds.
    internal static bool CenterIn(Screen s, RawRect b)
        => s.Bounds.Contains(new PixelPoint((b.Left + b.Right) / 2, (b.Top + b.Bottom) / 2));
}
