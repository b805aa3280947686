using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Selrivio.Core;

namespace Selrivio;

public partial class MainWindow : Window
{
    Window? _rebootDialog;
    Window? _loginDialog;

    const double SettingsPanelWidth = 797;
    const double GuideColumnWidth = 332;
    DispatcherTimer? _panelAnim;
    DispatcherTimer? _layoutHeal;
    Size _baseClient;
    bool _scaleReady;
    const double PanelMargins = 32;
    double? _preZoomScale;
    DispatcherTimer? _screenFit;
    bool _edgeDragging;
    Point _edgeStart;

    static Action<object>? _pendingCallback;

    [DllImport("user32.dll")]
    static extern bool GetGUIThreadInfo(uint idThread, ref GuiThreadInfo gui);

    [DllImport("kernel32.dll")]
    static extern uint GetCurrentThreadId();

    public AppState State { get => _state; }
    readonly AppState _state = new();
    double _panelScale = 1.0;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _state;

        // Apply the persisted global UI scale (purely visual).
        _panelScale = _state.UiScale;
        ApplyScale(_panelScale);

        // Opened handlers run in the order they were added. This one restores the window mode
        // before the EULA check and any launch-flag actions below.
        Opened += (_, _) => HealDesiredMode();
        _state.RefreshDisplays();
        _state.AttachHotplug();
        // The panel is content-sized while shown; re-measure whenever the selection
        // changes (the chosen preset is the only content that varies in height).
        _state.PropertyChanged += OnStateChanged;
        // Moving between monitors with different display DPIs re-renders at the new scale;
        // our layout is design-locked, so push it back out to the current size the moment
        // the DPI changes rather than leaving the user below their chosen zoom.
        ScalingChanged += (_, _) =>
        {
            // At 1:1 zoom there is nothing to push back out, so a DPI change needs no re-apply.
            // The compact strip also runs at 1:1.
            if (_panelScale == 1) return;
            ApplyScale(_panelScale);
            FitScreenNow();
        };
        Opened += (_, _) =>
        {
            // The EULA notice doesn't depend on login, so it is shown once the window exists
            // rather than from the deferred login sequence.
            if (!AppState.EulaAcceptedOnDisk())
                EulaPopup.ShowIfNeeded(_state, _state.HasCredentials);
            // The deferred sequence only starts with saved credentials. Without them, sign-in
            // comes through LoginRequested instead.
            if (_state.HasCredentials) StartDeferred();
        };

        ApplyPanelMode();

        Closing += (_, _) =>
        {
            CloseCompact();
            RemoteScreenPopup.CloseWindow();
        };
        _state.LoginRequested += ShowLoginDialog;
        _state.LoginShouldClose += CloseLoginDialog;

        _state.BlackoutRebootNeeded += async () =>
        {
            // Only one reboot popup at a time; a repeated request while it is open is dropped.
            if (_rebootDialog is not null) return;
            await ShowRebootPopup();
        };

        _state.Glasses3DCheckRequested += fix => Glasses3DCheckPopup.Show(_state, this, fix);
        _state.GlassesAskRequested += (glasses, done) => GlassesAskPopup.Show(_state, this, glasses, done);
        _state.Glasses3DSingleHalfRequested += done => Glasses3DCheckPopup.Show(_state, this, done, Glasses3DCheckPopup.Lead.Applied, Glasses3DCheckPopup.ArmedVariant.SingleHalf);
        _state.Glasses3DNoWideRequested += done => Glasses3DCheckPopup.Show(_state, this, done, Glasses3DCheckPopup.Lead.NoWide);
        _state.Glasses3DArmedRequested += (probe, okAct, cancel) => Glasses3DCheckPopup.ShowArmed(_state, this, probe, okAct, cancel);
        _state.VddSetupOffered += () => VddSetupPopup.Show(_state, this);
        _state.VddSetupFailed += () => VddSetupPopup.ShowFailed(_state, this);
        _state.VddUpdateOffered += (from, to) => VddSetupPopup.ShowUpdate(_state, this, from, to);
        _state.VddUpdateFailed += () => VddSetupPopup.ShowUpdateFailed(_state, this);
        _state.RemoteWizardRequested += () => RemoteScreenPopup.Show(_state, this, () => _state.RemoteScreenMode = false);
        _state.RemoteWizardShouldClose += RemoteScreenPopup.CloseWindow;
        _state.RemoteHalfNoticeRequested += done => RemoteScreenPopup.ShowHalfWideNotice(_state, this, done);
        _state.EulaAcceptRequested += () => EulaPopup.Show(_state, this);
        _state.EulaShouldClose += EulaPopup.CloseWindow;
        _state.ShowWindowRequested += RaiseToFront;

        string[] cmdArgs = Environment.GetCommandLineArgs();

        // Optional --thai launch flag: straight to the Thai UI (persisted, so the next
        // relaunch without the flag stays Thai) instead of the English default.
        if (cmdArgs.Contains("--thai"))
        {
            _state.SetLanguage(true);
        }

        // --test-eula: ignores any remembered accept/trust for the EULA popup only
        // (session-only, on-disk state untouched).
        if (cmdArgs.Contains("--test-eula"))
        {
            AppState.EulaTestMode = true;
        }

        // --noskip disables the "unchanged frame = wasted work" heuristic.
        if (cmdArgs.Contains("--noskip"))
        {
            _state.SkipUnchangedFrames = false;
        }

        // --dump=N: pick the capture resolution before the pipeline opens.
        var resStr = cmdArgs.FirstOrDefault(x => x.StartsWith("--dump="));
        // Split('=') with no count keeps only the text up to any second '='. "--dumpframe=" and
        // the other dump flags never match this prefix, because their next character is not '='.
        if (resStr is not null && int.TryParse(resStr.Split('=')[1], out var resIdx))
        {
            _state.CaptureResIndex = resIdx;
        }

        // --perfmode=N: launch with the given performance level.
        var perfStr = cmdArgs.FirstOrDefault(x => x.StartsWith("--perfmode="));
        if (perfStr is not null && int.TryParse(perfStr.Split('=')[1], out var perfIdx))
        {
            _state.PerformanceModeIndex = perfIdx;
        }

        // --advanced / --basic: launch straight into the chosen panel mode.
        if (cmdArgs.Contains("--advanced")) _state.PanelModeIndex = 1;
        // Checked after --advanced, so --basic wins when both are given.
        if (cmdArgs.Contains("--basic")) _state.PanelModeIndex = 0;

        if (cmdArgs.Contains("--remoteqr")) RemoteScreenPopup.DebugExpandProductQr();
        if (cmdArgs.Contains("--remote")) _state.RemoteScreenMode = true;

        // --compact: open directly in the collapsed floating-compact strip (persisted, so
        // the next relaunch without the flag returns to whatever the user left it in).
        if (cmdArgs.Contains("--compact")) { _state.CompactMode = true; ApplyScale(1); UpdateDecorations(); }

        // --guide=1: show the "Guide" support column beside the content; "=0" hides it
        // again if the persisted setting was on; omitted simply keeps whatever was persisted.
        var guideArg = cmdArgs.FirstOrDefault(x => x.StartsWith("--guide="));
        if (guideArg is not null)
            _state.GuideDialogEnabled = guideArg.Split('=', 2)[1] != "0";
        // Which guide page the Guide column opens with.
        var guideTopicArg = cmdArgs.FirstOrDefault(x => x.StartsWith("--guidetopic="));
        if (guideTopicArg is not null)
            _state.GuideTopic = guideTopicArg.Split('=', 2)[1];
        // Which license notice is shown, resolved per language.
        var licensesArg = cmdArgs.FirstOrDefault(x => x.StartsWith("--licenses="));
        if (licensesArg is not null)
            _state.LicenseNotice = _state.L[licensesArg.Split('=', 2)[1]];

        // --autocompact: real pointer test — shortly after the window opens, fire a
        // genuine left-button press-release through the OS input queue at the AI banner.
        if (cmdArgs.Contains("--autocompact")) Opened += (_, _) => RunAfter(3000, PressCompactTestClick);

        // --autostart: real pointer test — after the window is ready, click Start at its
        // real position.
        if (cmdArgs.Contains("--autostart")) Opened += (_, _) => RunAfter(2500, AutoStartPressClick);

        // --autostop=N: close the window N seconds after launch.
        var stopArg = cmdArgs.FirstOrDefault(x => x.StartsWith("--autostop="));
        if (stopArg is not null && int.TryParse(stopArg.Split('=')[1], out var stopSeconds))
        {
            var stopTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(stopSeconds) };
            stopTimer.Tick += (_, _) =>
            {
                // Stopped first so the close runs once, even if closing takes longer than the
                // interval.
                stopTimer.Stop();
                Close();
            };
            stopTimer.Start();
        }

        // --dumpframe=path: dump raw frame PNGs for dev visual checks.
        var dumpPath = cmdArgs.FirstOrDefault(x => x.StartsWith("--dumpframe="));
        if (dumpPath is not null)
        {
            _state.DumpFramePath = dumpPath.Split('=', 2)[1];
        }

        // --dumpdepth=path: dump the first composite depth frame.
        var dumpDepthPath = cmdArgs.FirstOrDefault(x => x.StartsWith("--dumpdepth="));
        if (dumpDepthPath is not null)
        {
            _state.DumpDepthPath = dumpDepthPath.Split('=', 2)[1];
        }

        // --dumpsettings=path (or --dumpshortcuts / --dumpremotetab / --dumpabout /
        // --dumpreport / --dumpreportfail): capture the Settings pane as a PNG.
        string[]? settingsDump = cmdArgs
            .Select(x => x.Split('=', 2))
            .FirstOrDefault(p => p.Length == 2 && p[0] is "--dumpsettings" or "--dumpshortcuts" or "--dumpremotetab"
                or "--dumpabout" or "--dumpreport" or "--dumpreportfail");

        // --fakeplan=name: pretend the signed-in account has the given plan.
        var fakePlan = cmdArgs.FirstOrDefault(x => x.StartsWith("--fakeplan="));
        if (fakePlan is not null)
        {
            _state.DebugFakePlan(fakePlan.Split('=', 2)[1]);
        }

        if (settingsDump is not null)
        {
            // Settings page index: 1 is the settings tab, 2 is About, 3 is the report page.
            var dumpPage = settingsDump[0] switch
            {
                "--dumpsettings" or "--dumpshortcuts" or "--dumpremotetab" => 1,
                "--dumpabout" => 2,
                "--dumpreport" or "--dumpreportfail" => 3,
                _ => 0,
            };
            var settingsPath = settingsDump[1];
            Opened += (_, _) => RunSettingsDump(settingsDump[0], dumpPage, settingsPath);
        }

        // --dumpresolution=path: navigate to Settings and capture that screen.
        var dumpRes = cmdArgs.FirstOrDefault(x => x.StartsWith("--dumpresolution="));
        if (dumpRes is not null)
        {
            var resPath = dumpRes.Split('=', 2)[1];
            Opened += (_, _) => RunResolutionDump(resPath);
        }

        // --vdtest: exercise the virtual display once the window is up.
        if (cmdArgs.Contains("--vdtest"))
        {
            Opened += (_, _) => RunVdTest();
        }

        // --dumpmain=path: capture the main window.
        var dumpMain = cmdArgs.FirstOrDefault(x => x.StartsWith("--dumpmain="));
        if (dumpMain is not null)
        {
            var mainPath = dumpMain.Split('=', 2)[1];
            Opened += (_, _) => RunMainDump(mainPath);
        }

        // --dumpcable=path / --dumpcablearm=path: capture the cable check, plain or armed.
        var dumpCable = cmdArgs.FirstOrDefault(x => x.StartsWith("--dumpcable=") || x.StartsWith("--dumpcablearm="));
        if (dumpCable is not null)
        {
            var armed = dumpCable.StartsWith("--dumpcablearm=");
            var cablePath = dumpCable.Split('=', 2)[1];
            Opened += (_, _) => RunCableDump(armed, cablePath);
        }

        // --dumpg3d=path / --dumpg3dhalf=path / --dumpg3dnowide=path: capture the 3D glasses
        // check popup in the chosen variant.
        var dumpGlasses = cmdArgs.FirstOrDefault(x => x.StartsWith("--dumpg3d"));
        if (dumpGlasses is not null)
        {
            var glassesPath = dumpGlasses.Split('=', 2)[1];
            var variant = dumpGlasses.StartsWith("--dumpg3dhalf=") ? Glasses3DCheckPopup.ArmedVariant.SingleHalf
                : dumpGlasses.StartsWith("--dumpg3dnowide=") ? Glasses3DCheckPopup.ArmedVariant.NoWide
                : Glasses3DCheckPopup.ArmedVariant.Default;
            Opened += (_, _) => RunGlassesDump(variant, glassesPath);
        }

        // --dumpvddfail=path: open the failure variant of the virtual display popup.
        // --dumpvddup=path: open the update variant the same way.
        var dumpVddAny = cmdArgs.FirstOrDefault(x => x.StartsWith("--dumpvddfail=") || x.StartsWith("--dumpvddup="));
        if (dumpVddAny is not null)
        {
            var failVariant = dumpVddAny.StartsWith("--dumpvddfail=");
            var updateVariant = dumpVddAny.StartsWith("--dumpvddup=");
            var vddPopupPath = dumpVddAny.Split('=', 2)[1];
            Opened += (_, _) => RunVddPopupDump(vddPopupPath, updateVariant, failVariant);
        }

        // --dumpremote=path: capture the remote-screen step.
        var dumpRemote = cmdArgs.FirstOrDefault(x => x.StartsWith("--dumpremote="));
        if (dumpRemote is not null)
        {
            var remotePath = dumpRemote.Split('=', 2)[1];
            Opened += (_, _) => RunRemoteDump(remotePath);
        }

        // Any capture flag (every "--dump..." except --dump=N, which only picks the resolution)
        // skips the virtual display check. The update check below follows the same rule.
        if (!cmdArgs.Any(x => x.StartsWith("--dump") && !x.StartsWith("--dump=")))
        {
            Opened += (_, _) => StartVddCheck();
        }

        // --dumpremotepairs=a|b: capture exactly-wide vs half-wide guidance in one launch.
        var dumpPairs = cmdArgs.FirstOrDefault(x => x.StartsWith("--dumpremotepairs="));
        if (dumpPairs is not null)
        {
            // Splits into at most two paths; any further '|' stays inside the second path.
            var pairPaths = dumpPairs.Split('=', 2)[1].Split('|', 2);
            Opened += (_, _) => RunRemotePairsDump(pairPaths);
        }

        // --ratiotest: dev-only ratio pre-check once the remote popup is up.
        if (Array.IndexOf(cmdArgs, "--ratiotest") >= 0)
        {
            Opened += (_, _) => RunAfter(900, RemoteScreenPopup.DebugStartRatioTest);
        }

        // --dumpupdate=dir: drive the update pipeline offline over staged dirs.
        // The argument is URL|SHA256 (a staged download) or path[,auto] (capture the update popup).
        string? updArg = cmdArgs.FirstOrDefault(x => x.StartsWith("--dumpupdate="));
        if (updArg is not null)
        {
            var updPath = updArg.Split('=', 2)[1];
            Opened += (_, _) => RunUpdateDump(updPath);
        }

        // --dumpvdd=dir: drive the virtual display download flow against a staged layout.
        var dumpVddArg = cmdArgs.FirstOrDefault(x => x.StartsWith("--dumpvdd="));
        if (dumpVddArg is not null)
        {
            var vddDir = dumpVddArg.Split('=', 2)[1];
            Opened += (_, _) => RunVddDump(vddDir);
        }

        // --dumplogin=path / --dumpsignout=path: capture the account dialog.
        var dumpLogin = cmdArgs.FirstOrDefault(x => x.StartsWith("--dumplogin=") || x.StartsWith("--dumpsignout="));
        if (dumpLogin is not null)
        {
            var loginPath = dumpLogin.Split('=', 2)[1];
            var signout = dumpLogin.StartsWith("--dumpsignout=");
            Opened += (_, _) => RunLoginDump(signout, loginPath);
        }

        // --dumpeula=path: capture the EULA popup.
        var dumpEula = cmdArgs.FirstOrDefault(x => x.StartsWith("--dumpeula="));
        if (dumpEula is not null)
        {
            var eulaPath = dumpEula.Split('=', 2)[1];
            Opened += (_, _) => RunEulaDump(eulaPath);
        }

        if (!cmdArgs.Any(x => x.StartsWith("--dump") && !x.StartsWith("--dump=")))
        {
            Opened += (_, _) => StartUpdateCheck();
        }
    }

    async Task ShowRebootPopup()
    {
        var L = _state.L;
        var header = DialogChrome.Header("\uE036", "#E6B859", L["blank_reboot_title"]);
        var body = DialogChrome.Body(L["blank_reboot_msg"], 13, "#FFFFFFFF", false);
        var later = DialogChrome.Button(L["reboot_later"], false, false);
        var now = DialogChrome.Button(L["reboot_now"], true, false);
        var buttons = DialogChrome.ButtonRow(later, now);

        var dlg = new Window
        {
            Title = L["blank_reboot_title"],
            Icon = Icon,
            Width = 520,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush.Parse("#120D1B"),
            Content = DialogChrome.Shell(new Control[] { header, body, buttons }),
        };

        later.Click += (_, _) => dlg.Close();
        now.Click += (_, _) =>
        {
            // The popup closes before the restart is launched. A failed launch is only logged, and
            // the user gets no second prompt.
            dlg.Close();
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "shutdown",
                    Arguments = "/r /t 0",
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                AppState.Log("restart failed: " + ex.Message);
            }
        };

        // Cleared in the finally block so that a failed or closed dialog never blocks the next
        // request.
        _rebootDialog = dlg;
        try
        {
            await dlg.ShowDialog(this);
        }
        finally
        {
            _rebootDialog = null;
        }
    }

    // The sign-in view (AccountPane) as its own dialog, for a start with nobody signed in; it
    // closes once this device is activated (LoginShouldClose).
    async void ShowLoginDialog()
    {
        // Single instance: a second request brings the open sign-in dialog forward instead of
        // stacking another.
        if (_loginDialog is not null)
        {
            _loginDialog.Activate();
            return;
        }
        // A dialog needs a visible owner.
        if (!IsVisible) Show();
        var dlg = new Window
        {
            Title = _state.L["login_title"],
            Icon = Icon,
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush.Parse("#120D1B"),
            Content = new AccountPane { DataContext = _state, Margin = new Thickness(24, 22) },
        };

        _loginDialog = dlg;
        try
        {
            await dlg.ShowDialog(this);
        }
        finally
        {
            _loginDialog = null;
        }
    }

    void CloseLoginDialog() => _loginDialog?.Close();

    void OnStartStop(object? sender, RoutedEventArgs e) => _state.StartRequested();

    void OnUpgradeClick(object? sender, RoutedEventArgs e) =>
        WebConfirmPopup.Show(_state, this, _state.L["upgrade"], "/profile");

    public void RaiseToFront()
    {
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    void ApplyPanelMode()
    {
        bool adv = _state.AdvancedMode;
        // The guide column adds 332 (a 12 gap plus 320), so advanced is 1216 or 1548 wide. The
        // settings width takes precedence over either mode.
        double advancedWidth = 1216 + (_state.GuideDialogEnabled ? GuideColumnWidth : 0);
        double target = _state.ShowSettings ? SettingsPanelWidth : adv ? advancedWidth : 400;
        double current = FullPanel.Width;

        // NaN means the panel width has not been set yet. Hidden, compact, unset or sub-pixel
        // changes jump straight to the target instead of animating.
        bool animate = IsVisible && !_state.CompactMode && !double.IsNaN(current)
                       && Math.Abs(current - target) > 0.5;
        if (!animate)
        {
            _panelAnim?.Stop();
            _panelAnim = null;
            FullPanel.ClipToBounds = false;
            ApplyCardGrid(adv);
            FullPanel.Width = target;
            // Forces FitScreenNow to re-measure the unzoomed size of the new layout.
            _scaleReady = false;
            ReFitWindow();
            return;
        }

        // Growing: lay the wider grid out first so it is revealed by the animation.
        if (target > current) ApplyCardGrid(adv);
        AnimatePanelWidth(current, target, () =>
        {
            // When shrinking, the narrower grid only lands once the panel has reached its target
            // width, so the wide cards are clipped away rather than reflowing mid-animation.
            ApplyCardGrid(adv);
            _scaleReady = false;
            ReFitWindow();
        });
    }

    void ApplyCardGrid(bool adv)
    {
        ImageColumn.IsVisible = adv;
        MidColumn.IsVisible = adv;

        var cols = CardColumns.ColumnDefinitions;
        // The gap and column widths must add up to the widths in ApplyPanelMode. Basic mode
        // collapses them all to 0.
        cols[1].Width = new GridLength(adv ? 12 : 0);
        cols[2].Width = new GridLength(adv ? 416 : 0);
        cols[3].Width = new GridLength(adv ? 12 : 0);
        cols[4].Width = new GridLength(adv ? 376 : 0);

        bool guide = adv && _state.GuideDialogEnabled;
        GuideColumn.IsVisible = guide;
        // 12 + 320 must stay equal to GuideColumnWidth.
        cols[5].Width = new GridLength(guide ? 12 : 0);
        cols[6].Width = new GridLength(guide ? 320 : 0);

        var preset = PresetCardControl;
        // The shared preset card can have only one parent. The old host is emptied before the card
        // is attached to the new one.
        if (adv && PresetHostAdv.Content != preset)
        {
            PresetHostBasic.Content = null;
            PresetHostAdv.Content = preset;
        }
        else if (!adv && PresetHostBasic.Content != preset)
        {
            PresetHostAdv.Content = null;
            PresetHostBasic.Content = preset;
        }

        var rows = LeftColumn.RowDefinitions;
        // Advanced stretches row 4. Basic instead stretches row 6 below a 10-pixel gap in row 5.
        rows[4].Height = adv ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
        rows[5].Height = new GridLength(adv ? 0 : 10);
        rows[6].Height = adv ? new GridLength(0) : new GridLength(1, GridUnitType.Star);

        ApplyBannerLayout(adv);
    }

    void ApplyBannerLayout(bool adv)
    {
        LayoutBanner(MirrorBannerText, MirrorBannerButton, adv);
        LayoutBanner(GlassesMainBannerText, GlassesMainBannerButton, adv);
        LayoutBanner(ScreenOffBannerText, ScreenOffBannerButton, adv);
    }

    void AnimatePanelWidth(double from, double to, Action done)
    {
        _panelAnim?.Stop();
        _scaleReady = false;
        // The size limits are lifted and the window follows its content, so the window tracks the
        // panel on every tick.
        MinWidth = 0;
        MaxWidth = double.PositiveInfinity;
        SizeToContent = SizeToContent.WidthAndHeight;
        // Clipping keeps content wider than the current animated width from spilling out.
        FullPanel.ClipToBounds = true;

        var sw = Stopwatch.StartNew();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(10) };
        _panelAnim = timer;
        timer.Tick += (_, _) =>
        {
            // The animation takes 280 ms, ticking every 10 ms. At 70 ms, t = 0.25 and eased =
            // 4·0.25³ = 0.0625. At 140 ms, t = 0.5 and eased = 0.5.
            double t = Math.Min(1, sw.ElapsedMilliseconds / 280.0);
            // Cubic ease-in-out.
            double eased = t < 0.5 ? 4 * t * t * t : 1 - Math.Pow(-2 * t + 2, 3) / 2;
            FullPanel.Width = from + (to - from) * eased;
            if (t >= 1)
            {
                timer.Stop();
                // A newer ApplyPanelMode may already have replaced or cleared the field, so only
                // this timer's own entry is reset.
                if (_panelAnim == timer) _panelAnim = null;
                FullPanel.ClipToBounds = false;
                done();
            }
        };
        timer.Start();
    }

    // The zoom is a layout transform over the whole content, so the window follows its size.
    void ApplyScale(double scale) => ScaleRoot.LayoutTransform = new ScaleTransform(scale, scale);

    // Once the window is on a screen: apply the chosen zoom, fit it to that screen, and fit again
    // shortly after each move, since the window may have changed screens.
    void InitScaling()
    {
        _panelScale = _state.UiScale;
        if (!_state.CompactMode) ApplyScale(_panelScale);
        FitScreenNow();
        // Moves are debounced: fitting runs 300 ms after the last PositionChanged.
        _screenFit = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _screenFit.Tick += (_, _) =>
        {
            _screenFit.Stop();
            FitScreenNow();
        };
        PositionChanged += (_, _) =>
        {
            _screenFit.Stop();
            _screenFit.Start();
        };
    }

    // Shrinks the zoom (down to FitMinUiScale) while the panel would not fit the working area of
    // its screen, and gives the chosen zoom back once it fits again.
    void FitScreenNow()
    {
        // The compact strip is never refitted and stays at 1:1.
        if (!IsVisible || SkipScreenFit || _state.CompactMode || Screens.ScreenFromWindow(this) is not { } screen) return;
        if (!_scaleReady)
        {
            // The unzoomed content size, measured once per panel layout.
            UpdateLayout();
            // The child's desired size is measured inside the layout transform, so it is the size
            // at zoom 1.
            _baseClient = ScaleRoot.Child!.DesiredSize;
            _scaleReady = true;
        }
        // The working area is in pixels; dividing by the screen scaling gives layout units. For
        // example, 1920×1040 at 1.5 gives 1280×693.
        var area = screen.WorkingArea.Size.ToSize(screen.Scaling);
        // The title bar and border height, or 0 when the frame size is unknown.
        double frameH = (FrameSize?.Height ?? ClientSize.Height) - ClientSize.Height;
        // Example: an area of 1280×693 with frameH 32 and a 1216×700 base gives width
        // (1280−32)/1216 ≈ 1.03 and height (693−32−32)/700 ≈ 0.90, so the fit is 0.90.
        double fit = Math.Min((area.Width - PanelMargins) / _baseClient.Width,
            (area.Height - frameH - PanelMargins) / _baseClient.Height);
        // The zoom never goes above the chosen zoom, and never below FitMinUiScale, even if the
        // panel then overflows.
        double scale = Math.Max(AppState.FitMinUiScale, Math.Min(_panelScale, fit));
        // Logged only on entering the shrunk state, not on every refit while shrunk.
        if (scale < _panelScale && _preZoomScale is null)
            AppState.Log($"ui: zoom {_panelScale:0.00} → {scale:0.00} to fit the screen");
        // Holds the chosen zoom while the window is shrunk, and null once it fits at the chosen
        // zoom.
        _preZoomScale = scale < _panelScale ? _panelScale : null;
        ApplyScale(scale);
    }

    // The window follows its content's size again, then is kept inside its screen once the new
    // layout has been measured.
    void ReFitWindow()
    {
        SizeToContent = SizeToContent.WidthAndHeight;
        // Posted at Background priority so it runs after the pending layout, against the new
        // content size.
        Dispatcher.UIThread.Post(FitScreenNow, DispatcherPriority.Background);
    }

    // Compact shows only the sidebar, as a borderless strip at 1:1 zoom; the full view brings the
    // panel and the title bar back.
    void UpdateDecorations()
    {
        bool compact = _state.CompactMode;
        FullPanel.IsVisible = !compact;
        SystemDecorations = compact ? SystemDecorations.None : SystemDecorations.Full;
        DockPanel.SetDock(Sidebar, _state.SidebarHorizontal ? Dock.Top : Dock.Left);
        Sidebar.Margin = _state.SidebarHorizontal ? new Thickness(0, 0, 0, 12) : new Thickness(0, 0, 12, 0);
        ApplySidebarTips();
        ReFitWindow();
    }

    void OnCompactClick(object? sender, RoutedEventArgs? e)
    {
        if (_state.CompactMode)
        {
            ExpandToFull();
            return;
        }
        _state.CompactMode = true;
        // The zoom is restored to _panelScale in ExpandToFull.
        ApplyScale(1);
        UpdateDecorations();
    }

    void ExpandToFull()
    {
        // Compact must be off before ApplyPanelMode reads CompactMode to decide on width and
        // animation.
        CloseCompact();
        ApplyScale(_panelScale);
        ApplyPanelMode();
    }

    // Leaves the compact strip for the full view.
    void CloseCompact()
    {
        if (!_state.CompactMode) return;
        _state.CompactMode = false;
        UpdateDecorations();
    }

    // The borderless compact strip is moved by dragging the sidebar.
    void OnSidebarPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_state.CompactMode) BeginMoveDrag(e);
    }

    // Re-applies the layout shortly after something outside the panel changed (a session starting
    // or stopping, a notice closing); a burst of calls re-applies it once.
    void ReassertLayoutSoon()
    {
        // Each call restarts the 400 ms wait, so a burst re-applies the layout once, 400 ms after
        // the last call.
        _layoutHeal?.Stop();
        _layoutHeal = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _layoutHeal.Tick += (_, _) =>
        {
            _layoutHeal?.Stop();
            _layoutHeal = null;
            if (_state.CompactMode) UpdateDecorations();
            else ApplyPanelMode();
        };
        _layoutHeal.Start();
    }

    // A session covers the output display: a window sitting on it moves to another screen, the
    // primary one first.
    void MoveToVisibleScreenForSession()
    {
        if (_state.SelectedOutput is not { } output || Screens.ScreenFromWindow(this) is not { } here
            || !CenterIn(here, output.Bounds)) return;
        // Primary first, because true sorts before false in the descending order. If no screen
        // passes the check, the window stays where it is.
        var target = Screens.All.OrderByDescending(s => s.IsPrimary).FirstOrDefault(s => !CenterIn(s, output.Bounds));
        if (target is null) return;
        // Placed PanelMargins in from the top-left of the target's working area.
        Position = new PixelPoint(target.WorkingArea.X + (int)PanelMargins, target.WorkingArea.Y + (int)PanelMargins);
        AppState.Log("window moved off the output display for the session");
    }

    // The window opens restored, in the compact strip or the full panel as the state asks.
    void HealDesiredMode()
    {
        // A window that opens minimized or maximized is brought back to normal before the layout
        // is applied.
        if (WindowState != WindowState.Normal) WindowState = WindowState.Normal;
        if (_state.CompactMode) UpdateDecorations();
        else ApplyPanelMode();
    }

    void RunAfter(int delayMs, Action action) => DispatcherTimer.RunOnce(action, TimeSpan.FromMilliseconds(delayMs));

    // The gear opens settings, and closes them again from the page it opened.
    void OnSettingsClick(object? sender, RoutedEventArgs e)
    {
        // The gear only closes settings from page 0. From any other page it opens settings again.
        if (_state.ShowSettings && _state.SettingsPage == 0) QuickHideSettings();
        else ShowSettingsPopup();
    }

    void OnOpenDisplaySettings(object? sender, RoutedEventArgs e) => AppState.OpenDisplaySettings();

    void OnRestoreExtended(object? sender, RoutedEventArgs e) => _state.RestoreExtended();

    void OnLangClick(object? sender, RoutedEventArgs e) => _state.ToggleLanguage();

    void OnLangEnClick(object? sender, RoutedEventArgs e) => _state.SetLanguage(false);

    void OnLangThClick(object? sender, RoutedEventArgs e) => _state.SetLanguage(true);

    void OnModeBasic(object? sender, RoutedEventArgs e) => _state.PanelModeIndex = 0;

    void OnModeAdvanced(object? sender, RoutedEventArgs e) => _state.PanelModeIndex = 1;
}
