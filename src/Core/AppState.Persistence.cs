/*
 * Holds the app's observable state and keeps it in sync with stored settings. The constructor
 * loads saved settings into backing fields, then starts the FPS timer, publishes a ready status,
 * restores the session and sets up hotkeys. Most setters raise change notifications for Avalonia
 * bindings and call SchedulePersist, which groups rapid edits into one PersistNow write on the UI
 * thread. The file also derives the guide tile's content and brushes from the current topic, runs
 * start requests one at a time through a semaphore, and watches display hotplug through two
 * restartable dispatcher timers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
namespace Selrivio.Core;

/// <summary>
/// Observable UI/engine state. INotifyPropertyChanged drives Avalonia bindings.
/// </summary>
public sealed partial class AppState : INotifyPropertyChanged
{
    // ---- exposed lists
    public ObservableCollection<DisplayInfo> Displays { get; } = new();
    public ObservableCollection<DisplayInfo> SourceChoices { get; } = new();
    public ObservableCollection<DisplayInfo> OutputChoices { get; } = new();
    public ObservableCollection<DisplayRow> SourceRows { get; } = new();
    public ObservableCollection<DisplayRow> OutputRows { get; } = new();

    // Displays the user marked as glasses, by stable monitor key.
    readonly System.Collections.Generic.HashSet<string> _glassesOverrides = new();

    // Glasses seen earlier this session but disconnected since, and the keys seen so far.
    readonly System.Collections.Generic.Dictionary<string, System.DateTime> _glassesVanishedAt = new();
    readonly System.Collections.Generic.HashSet<string> _seenGlassesKeys = new();

    // Glasses whose enable-3D prompt was declined during this run.
    readonly System.Collections.Generic.HashSet<string> _glassesAskDeclinedThisRun = new();

    public ObservableCollection<OutputModeOption> OutputModeOptions { get; } = new();
    readonly System.Collections.Generic.Dictionary<string, DisplayModes.Mode> _outputModePrefs = new(); // remembered across re-enumeration

    // ---- Lang
    public Loc L { get; private set; } = new Loc(false);
    /// <summary>
    /// LW wraps a Loc and starts in English; LoadSettings replaces L and LW together when Thai is
    /// stored, so the two always refer to the same language.
    /// </summary>
    public WrappedLoc LW { get; private set; } = new WrappedLoc(new Loc(false));

    // ---- status
    string _statusKey = "st_ready";
    /// <summary>
    /// Starts as the ready status; the constructor also calls SetStatus("st_ready", null)
    /// explicitly.
    /// </summary>
    string _statusText = "Ready";

    /// <summary>
    /// LoadSettings clamps a stored value into MinUiScale..MaxUiScale before it lands here.
    /// </summary>
    double _uiScale = 1.0;

    // ---- corner readouts
    string _captureFpsText = Placeholder;
    /// <summary>
    /// The corner readouts start as Placeholder and are set back to it whenever MonitorEnabled is
    /// switched off.
    /// </summary>
    string _renderFpsText = Placeholder;
    string _depthFpsText = Placeholder;

    // Perf snapshot
    string _engineText = Placeholder;
    string _perEyeText = Placeholder;
    string _resolutionText = Placeholder;
    string _sessionFormatText = Placeholder;
    string _ramText = Placeholder;
    /// <summary>
    /// Starts as TileWhite and returns to TileWhite when monitoring is switched off.
    /// </summary>
    IBrush _ramBrush = TileWhite;

    // ---- parameters
    double _depthStrength = 1.0;
    /// <summary>
    /// Defaults to 1.0; a stored value of exactly 0.5 is moved to 1.0 once by the migration in
    /// LoadSettings.
    /// </summary>
    double _convergence = 1.0;
    /// <summary>
    /// Defaults to 1; LoadSettings clamps stored values into 0..2.
    /// </summary>
    int _performanceModeIndex = 1;
    int _loadedPerformanceMode = -1;
    /// <summary>
    /// Stored MaxFps is read first, then replaced by MaxFpsBeforeRemote when that value is present.
    /// </summary>
    int _maxFps = 60;
    int _captureResIndex = 1;

    readonly GammaRampBlankout _blankout = new();
    readonly IngestHub _hub = new();
    public bool SkipUnchangedFrames = true;

    float _stageDuckMin = 1f;

    // ---- diagnostics
    readonly System.Timers.Timer _fpsTimer = new(1000);

    /// <summary>
    /// PushParams sends this value to the renderer in place of _convergence while auto convergence
    /// is on.
    /// </summary>
    float _autoConvergenceValue = 0.55f;
    bool _monitorEnabled = true;

    // ---- per-control guide takeover
    bool _guideDialogEnabled = true;
    /// <summary>
    /// Matches the HoveredHelp setter, which turns null or empty input into a single space.
    /// </summary>
    string _hoveredHelp = " ";

    /// <summary>
    /// With a count of 1, RunChain lets only one transition run at a time, and later ones wait in
    /// turn.
    /// </summary>
    readonly System.Threading.SemaphoreSlim _chain = new(1, 1);
    readonly long[] _sgShown = new long[SlowGpuWindow];
    List<string> _sessionTargets = new();

    readonly HotkeyManager _hotkeys = new();
    bool _hotkeysEnabled = true;
    readonly System.Collections.Generic.HashSet<HotkeyAction> _hotkeyFailures = new();

    /// <summary>
    /// Starts locked until something else in the class changes it.
    /// </summary>
    Entitlement _entitlement = Selrivio.Core.Entitlement.Locked;
    TimeSpan _clockSkew = TimeSpan.Zero;
    readonly System.Collections.Generic.HashSet<string> _reportedDisplayKeys = new();

    /// <summary>
    /// Starts in the Off phase with empty text.
    /// </summary>
    public RemoteHost.Phase RemotePhase { get; private set; } = new RemoteHost.Phase(RemoteHost.PhaseKind.Off, "");

    /// <summary>
    /// The order matters: settings load first so every later step reads stored values rather than
    /// field defaults.
    /// </summary>
    public AppState()
    {
        LoadSettings();
        _fpsTimer.Elapsed += (_, _) =>
        {
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so EvaluateFps runs off
            // the UI thread about once a second.
            EvaluateFps();
        };
        _fpsTimer.Start();
        SetStatus("st_ready", null);
        // Runs after LoadSettings so that preset-match bindings reflect the loaded values.
        RaisePresetMatch();
        RestoreSession();
        InitHotkeys();
    }

    /// <summary>
    /// Each stored setting is nullable, and a field is overwritten only when its value is present;
    /// otherwise the default above stays. While _loadingSettings is true, SchedulePersist does
    /// nothing, so assignments made during loading do not queue saves.
    /// </summary>
    void LoadSettings()
    {
        _loadingSettings = true;
        var s = Settings.Load();
        if (s.DepthStrength is { } d) _depthStrength = d;
        if (s.Convergence is { } cv) _convergence = cv;
        // A stored exact 0.5 is the retired default and is reset once.
        bool convMigratedNow = false;
        // When the flag is stored as true, the reset is skipped. Otherwise a value within 0.0001
        // of 0.5 becomes 1.0, and 0.7, for example, stays as it is. The flag is set in both cases,
        // so the check runs at most once per settings file.
        if (s.ConvergenceDefault10Migrated == true) _convergenceDefault10Migrated = true;
        else
        {
            if (Math.Abs(_convergence - 0.5) < 0.0001)
            {
                Log("settings: convergence 0.5 (old default) → 1.0 (new default)");
                _convergence = 1.0;
            }
            _convergenceDefault10Migrated = true;
            convMigratedNow = true;                      // save now so the reset doesn't re-run
        }
        if (s.Smoothing is { } sm) _smoothing = sm;
        if (s.InvertDepth is { } inv) _invertDepth = inv;
        // Out-of-range stored values are pulled into range, e.g. 5.0 becomes 3.0 and -4.0 becomes
        // -3.0.
        if (s.ForegroundEmphasis is { } fe) _foregroundEmphasis = Math.Clamp(fe, -3.0, 3.0);
        if (s.EdgeRefinement is int er) _edgeRefinement = Math.Clamp(er, 0, 4);
        if (s.SbsFormat is { } f) _sbsFormatIndex = f;
        if (s.OutputRatio is { } orf) _outputRatioIndex = Math.Clamp(orf, 0, 1);
        if (s.RatioBeforeHalf is { } rbh) _ratioBeforeHalf = Math.Clamp(rbh, 0, 1);
        if (s.SwapEyes is { } se) _swapEyes = se;
        if (s.GlassesOverrides is { } go) foreach (var k in go) _glassesOverrides.Add(k);
        // Only arrays with exactly three entries (W, H, Hz, the order PersistNow writes) are
        // restored; any other length is dropped without notice.
        if (s.OutputModePrefs is { } mp)
            foreach (var (id, t) in mp)
                if (t is { Length: 3 }) _outputModePrefs[id] = new DisplayModes.Mode(t[0], t[1], t[2]);
        if (s.AutoConvergence is { } ac) _autoConvergence = ac;
        if (s.AutoSmoothing is { } asm) _autoSmoothing = asm;
        if (s.MovieSync is { } ms) _movieSync = ms;
        if (s.MaxFps is { } mfp) _maxFps = mfp;
        if (s.PerformanceMode is { } pm) _performanceModeIndex = Math.Clamp(pm, 0, 2);
        if (s.CaptureResPref is { } crp) _captureResIndex = crp;
        if (s.LanguageThai is true) { L = new Loc(true); LW = new WrappedLoc(L); }
        // ---- runtime-level state
        if (s.MonitorEnabled is { } me) _monitorEnabled = me;
        if (s.SingleGlassesMode is { } sgm) _singleGlassesMode = sgm;
        if (s.PanelMode is { } pan) _panelModeIndex = Math.Clamp(pan, 0, 1);
        if (s.GuideDialog is { } gd) _guideDialogEnabled = gd;
        if (s.SidebarHorizontal is { } shr) _sidebarHorizontal = shr;
        if (s.UiScale is { } usc) _uiScale = Math.Clamp(usc, MinUiScale, MaxUiScale);
        if (s.LaunchReminderSuppressed is { } lrs) _launchReminderSuppressed = lrs;
        if (s.AutoStart is { } ast) _autoStartEnabled = ast;
        if (s.HotkeysEnabled is { } hke) _hotkeysEnabled = hke;
        // A negative stored count becomes 0.
        if (s.HotkeyStartHintShown is { } hsh) _hotkeyStartHintShown = Math.Max(0, hsh);
        // Unlike the clamped fields, a bitrate outside 0..3 is ignored entirely and the default
        // index stays.
        if (s.RemoteBitrate is { } rbr && rbr is >= 0 and <= 3) _remoteBitrateIndex = rbr;
        if (s.RemoteHalfNoticeSuppressed is { } rhn) _remoteHalfNoticeSuppressed = rhn;
        // Values saved while a remote session had overridden them: restore the user's own.
        if (s.FormatBeforeRemote is { } fbr)
        {
            _sbsFormatIndex = fbr;
            Log($"remote: format restored at launch → {fbr}");
        }
        if (s.MaxFpsBeforeRemote is { } mbr)
        {
            _maxFps = mbr;
            Log($"remote: maxfps restored at launch → {mbr}");
        }
        if (s.CaptureResBeforeRemote is { } crbr)
        {
            _captureResIndex = crbr;
            Log($"remote: capres restored at launch → {crbr}");
        }
        // The saved display keys are held as pending until displays are enumerated; PersistNow
        // writes them back when no display is selected yet, so an unresolved choice survives a
        // save.
        _pendingSourceKey = s.SourceKey;
        _pendingOutputKey = s.OutputKey;
        // Cleared before the last two steps, so the preset fallback below is no longer blocked
        // from scheduling saves.
        _loadingSettings = false;
        // Writes synchronously because SchedulePersist is still blocked by the loading flag at
        // this point, and saving ensures the migration flag is stored.
        if (convMigratedNow) PersistNow();
        // In the basic panel (index 0), a loaded state that matches no preset is moved to the
        // general preset.
        if (_panelModeIndex == 0 && !AnyPresetMatches) ApplyPreset("general");
    }

    /// <summary>Debounced (0.5 s): sliders would otherwise hit disk every tick.
    /// CheckAccess: _saveTimer is a DispatcherTimer (UI-thread-only API).</summary>
    void SchedulePersist()
    {
        // Loading persists the migration reset synchronously instead of using this coalesced path.
        if (_loadingSettings || !Avalonia.Threading.Dispatcher.UIThread.CheckAccess()) return;
        // The timer is created on first use; its tick stops it first, so each burst of edits leads
        // to one write.
        if (_saveTimer is null)
        {
            _saveTimer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _saveTimer.Tick += (_, _) =>
            {
                _saveTimer.Stop();
                PersistNow();
            };
        }
        // Restarting pushes the save 500 ms past the latest call. For example, a 2 s slider drag
        // that fires every 50 ms writes once, about 500 ms after release.
        _saveTimer.Stop();
        _saveTimer.Start();
    }
    void PersistNow()
    {
        // Each Mode is flattened to [W, H, Hz], the three-entry shape LoadSettings accepts back.
        var outModes = new Dictionary<string, int[]>();
        foreach (var (id, m) in _outputModePrefs) outModes[id] = [m.W, m.H, m.Hz];
        // Takes a full snapshot of current fields, so every save rewrites all settings. The
        // BeforeRemote entries are null unless a remote override is in effect.
        var s = new Settings
        {
            DepthStrength = _depthStrength,
            Convergence = _convergence,
            ConvergenceDefault10Migrated = _convergenceDefault10Migrated,
            Smoothing = _smoothing,
            InvertDepth = _invertDepth,
            ForegroundEmphasis = _foregroundEmphasis,
            EdgeRefinement = (int)_edgeRefinement,
            SbsFormat = _sbsFormatIndex,
            OutputRatio = _outputRatioIndex,
            RatioBeforeHalf = _ratioBeforeHalf,
            SwapEyes = _swapEyes,
            GlassesOverrides = [.. _glassesOverrides],
            OutputModePrefs = outModes,
            AutoConvergence = _autoConvergence,
            AutoSmoothing = _autoSmoothing,
            MovieSync = _movieSync,
            MaxFps = _maxFps,
            PerformanceMode = _performanceModeIndex,
            CaptureResPref = _captureResIndex,
            LanguageThai = L.IsThai,
            SourceKey = _selectedSource?.PersistentKey ?? _pendingSourceKey,
            OutputKey = _selectedOutput?.PersistentKey ?? _pendingOutputKey,
            MonitorEnabled = _monitorEnabled,
            SingleGlassesMode = _singleGlassesMode,
            PanelMode = _panelModeIndex,
            GuideDialog = _guideDialogEnabled,
            SidebarHorizontal = _sidebarHorizontal,
            UiScale = _uiScale,
            LaunchReminderSuppressed = _launchReminderSuppressed,
            AutoStart = _autoStartEnabled,
            HotkeysEnabled = _hotkeysEnabled,
            HotkeyStartHintShown = _hotkeyStartHintShown,
            RemoteBitrate = _remoteBitrateIndex,
            RemoteHalfNoticeSuppressed = _remoteHalfNoticeSuppressed,
            FormatBeforeRemote = _formatBeforeRemote,
            MaxFpsBeforeRemote = _pipelinePrefsBeforeRemote?.MaxFps,
            CaptureResBeforeRemote = _pipelinePrefsBeforeRemote?.CaptureRes,
        };
        // Runs on the caller's thread: the UI thread from the debounce tick, or the constructor's
        // thread during the load-time migration.
        s.Save();
    }

    /// <summary>Live readout park gate. When monitoring is OFF the session format is stored,
    /// not published.</summary>
    void SetSessionFormat(string text)
    {
        // While monitoring is off, the text is parked instead, so the placeholder readout is not
        // overwritten.
        if (_monitorEnabled) SessionFormatText = text;
        else _parkedSessionFormat = text;
    }

    /// <summary>When off, the corner readouts show "—".</summary>
    public bool MonitorEnabled
    {
        get => _monitorEnabled;
        set
        {
            // Repeating the current value does nothing: no notification and no save.
            if (_monitorEnabled == value) return;
            _monitorEnabled = value;
            Raise(nameof(MonitorEnabled));
            if (!value)
            {
                // Park the current format text so it can be published again when monitoring returns.
                _parkedSessionFormat = _sessionFormatText;
                // The chained assignment sets every readout to Placeholder through its setter, so
                // each one raises its own notification.
                RenderFpsText = DepthFpsText = CaptureFpsText = ResolutionText = SessionFormatText = RamText = Placeholder;
                RamBrush = TileWhite;
            }
            else if (_parkedSessionFormat is { } pf)
            {
                // The parked value is cleared first; if no session is running, it is dropped and
                // the placeholder stays.
                _parkedSessionFormat = null;
                // Publish only while a session is actually running.
                if (IsRunning) SessionFormatText = pf;
            }
            SchedulePersist();
        }
    }

    public int PanelModeIndex
    {
        get => _panelModeIndex;
        set
        { if (_panelModeIndex == value) return;
            _panelModeIndex = value;
            Raise(nameof(PanelModeIndex));
            Raise(nameof(AdvancedMode));
            Raise(nameof(ModeBasicFg));
            Raise(nameof(ModeAdvFg));
            Raise(nameof(GuideActive));
            // Entering BASIC while no preset matches → silently land on GENERAL so the
            // basic panel isn't blank.
            if (value == 0 && !AnyPresetMatches) ApplyPreset("general");
            SchedulePersist(); }
    }
    /// <summary>
    /// Only index 1 counts as advanced; any other value is shown as basic.
    /// </summary>
    public bool AdvancedMode => _panelModeIndex == 1;
    /// <summary>Muted label tint for the segment that's NOT active (BASIC/ADV).</summary>
    public IBrush ModeBasicFg => AdvancedMode ? DimText : WhiteText;
    public IBrush ModeAdvFg => AdvancedMode ? WhiteText : DimText;

    /// <summary>Shows the guide tile in the advanced panel.</summary>
    public bool GuideDialogEnabled
    {
        get => _guideDialogEnabled;
        set
        {
            // Same-value writes return early, so no save is scheduled.
            if (_guideDialogEnabled == value)
            {
                return;
            }
            _guideDialogEnabled = value;
            Raise(nameof(GuideDialogEnabled));
            // GuideActive depends on this flag, so it is raised as well.
            Raise(nameof(GuideActive));
            SchedulePersist();
        }
    }

    /// <summary>Hidden in compact mode.</summary>
    public bool GuideActive => AdvancedMode && _guideDialogEnabled && !_compactMode;

    /// <summary>
    /// Every guide property is derived from the topic, so a change raises the whole guide set
    /// through RaiseGuide.
    /// </summary>
    public string GuideTopic
    {
        get => _guideTopic;
        set { if (_guideTopic == value) return; _guideTopic = value; RaiseGuide(); }
    }

    /// <summary>
    /// A null or empty topic gives null, which every guide property treats as the welcome screen.
    /// </summary>
    GuideEntry? GuideNow => string.IsNullOrEmpty(_guideTopic) ? null : GuideContent.Get(_guideTopic, L);
    void RaiseGuide()
    {
        // The name list is fixed; a new Guide* property must be added here, or bindings will not
        // refresh it when the topic changes. The brushes and glow are rebuilt on every read, so
        // raising them here produces fresh objects.
        foreach (var p in new[] { nameof(GuideTopic), nameof(GuideIsWelcome), nameof(GuideTitle),
            nameof(GuideDesc), nameof(GuideGlyph), nameof(GuideRecommend), nameof(GuideHasRecommend),
            nameof(GuideHigh), nameof(GuideHasHigh), nameof(GuideLow), nameof(GuideHasLow),
            nameof(GuideAccent), nameof(GuideShortcut), nameof(GuideHasShortcut),
            nameof(GuideShortcutLabel), nameof(GuideBorderBrush), nameof(GuideChipBrush),
            nameof(GuideImageBrush), nameof(GuideDividerBrush), nameof(GuideGlow),
            nameof(GuideRecommendLabel), nameof(GuideHighLabel), nameof(GuideLowLabel) })
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(p));
    }

    public bool GuideIsWelcome => GuideNow is null;
    /// <summary>
    /// With no entry, the title and description fall back to the localized welcome strings.
    /// </summary>
    public string GuideTitle => GuideNow?.Title ?? L["guide_welcome_title"];
    public string GuideDesc => GuideNow?.Desc ?? ThaiWrap.Prepare(L["guide_welcome_hint"]);
    public string GuideGlyph => GuideNow?.Glyph ?? "\uE0E2";
    public string GuideRecommend => GuideNow?.Recommend ?? "";
    /// <summary>
    /// The Has* flags are true only when the matching text is non-empty, so blank fields hide their
    /// rows.
    /// </summary>
    public bool GuideHasRecommend => !string.IsNullOrEmpty(GuideNow?.Recommend);
    public string GuideHigh => GuideNow?.High ?? "";
    public bool GuideHasHigh => !string.IsNullOrEmpty(GuideNow?.High);
    public string GuideLow => GuideNow?.Low ?? "";
    public bool GuideHasLow => !string.IsNullOrEmpty(GuideNow?.Low);
    public string GuideShortcut => GuideNow?.Shortcut ?? "";
    public bool GuideHasShortcut => !string.IsNullOrEmpty(GuideNow?.Shortcut);
    public string GuideShortcutLabel => L["guide_shortcut"] + ":";
    // Static tile labels, raised by RaiseGuide.
    public string GuideRecommendLabel => L["guide_recommend"];
    public string GuideHighLabel => L["guide_high"] + ":";
    public string GuideLowLabel => L["guide_low"] + ":";
    public Avalonia.Media.Color GuideAccent => GuideNow?.Accent ?? GuideContent.WelcomeAccent;

    /// <summary>
    /// Coordinates are relative to the target's bounds, so (0,0) to (1,1) runs corner to corner
    /// whatever the size. Stops are added in the order given.
    /// </summary>
    static IBrush GuideLinear(double x0, double y0, double x1, double y1, params GradientStop[] stops)
    {
        var b = new LinearGradientBrush { StartPoint = new RelativePoint(x0, y0, RelativeUnit.Relative), EndPoint = new RelativePoint(x1, y1, RelativeUnit.Relative) };
        foreach (var s in stops) b.GradientStops.Add(s);
        return b;
    }
    /// <summary>
    /// Each read builds a new brush from GuideAccent, starting from the plain accent at offset 0
    /// and moving to WithA(GuideAccent, 0.55) at offset 1.
    /// </summary>
    public IBrush GuideBorderBrush => GuideLinear(0, 0, 1, 1,
        new(GuideAccent, 0), new(WithA(GuideAccent, 0.55), 1));
    public IBrush GuideChipBrush => GuideLinear(0, 0, 1, 1,
        new(GuideAccent, 0), new(WithA(GuideAccent, 0.62), 1));
    public IBrush GuideImageBrush => GuideLinear(0, 0, 1, 1,
        new(WithA(GuideAccent, 0.55), 0), new(WithA(GuideAccent, 0.28), 1));
    public IBrush GuideDividerBrush => new SolidColorBrush(WithA(GuideAccent, 0.35));
    /// <summary>
    /// Uses Avalonia's shadow syntax of offset x, offset y, blur, spread and colour, here 0, 3, 14
    /// and 0, with the colour taken from WithA.
    /// </summary>
    public BoxShadows GuideGlow => BoxShadows.Parse($"0 3 14 0 {WithA(GuideAccent, 0.35)}");

    // ---- Settings takeover
    public bool ShowSettings
    {
        get => _showSettings;
        // Opening or closing the takeover does not schedule a save.
        set { if (_showSettings == value) return; _showSettings = value; Raise(nameof(ShowSettings)); }
    }

    /// <summary>0 Account, 1 General, 2 About, 3 Report.</summary>
    public int SettingsPage
    {
        get => _settingsPage;
        set
        {
            // There is no equality guard or range check, so each write raises all five
            // notifications. A page outside 0..3 leaves all four flags false.
            _settingsPage = value;
            Raise(nameof(SettingsPage));
            Raise(nameof(SettingsPageIsAccount));
            Raise(nameof(SettingsPageIsGeneral));
            Raise(nameof(SettingsPageIsAbout));
            Raise(nameof(SettingsPageIsReport));
        }
    }
    public bool SettingsPageIsAccount => _settingsPage == 0;
    public bool SettingsPageIsGeneral => _settingsPage == 1;
    public bool SettingsPageIsAbout => _settingsPage == 2;
    public bool SettingsPageIsReport => _settingsPage == 3;

    /// <summary>
    /// The page is set before the takeover is shown, so it opens on the requested page rather than
    /// the previous one.
    /// </summary>
    public void OpenSettings(int page)
    {
        SettingsPage = page;
        ShowSettings = true;
    }

    /// <summary>
    /// True when the current settings match any of four fixed MatchesPreset combinations.
    /// LoadSettings and PanelModeIndex use it to fall back to the general preset.
    /// </summary>
    bool AnyPresetMatches =>
        MatchesPreset(false, 1.0, 0.0) || MatchesPreset(false, 1.5, 0.0)
        || MatchesPreset(false, 1.5, 1.0) || MatchesPreset(true, 2.0, 2.0);

    /// <summary>Lays the sidebar out horizontally when set.</summary>
    public bool SidebarHorizontal
    {
        get => _sidebarHorizontal;
        // Also raises SidebarOrientation, which is derived from this flag.
        set { _sidebarHorizontal = value; Raise(nameof(SidebarHorizontal)); Raise(nameof(SidebarOrientation)); }
    }
    public Avalonia.Layout.Orientation SidebarOrientation =>
        _sidebarHorizontal ? Avalonia.Layout.Orientation.Horizontal : Avalonia.Layout.Orientation.Vertical;

    /// <summary>Live readout for the bottom-left help tile (hover or keyboard focus).</summary>
    public string HoveredHelp { get => _hoveredHelp; set { _hoveredHelp = string.IsNullOrEmpty(value) ? " " : value; RaiseOnUi(nameof(HoveredHelp)); } }

    /// <summary>
    /// The renderer and estimator may each be null; whichever is present receives a fresh copy of
    /// the current parameters.
    /// </summary>
    void PushParams()
    {
        if (_renderer != null)
        {
            // The UI value is scaled by 0.01, so 80 gives 0.8, and the same number is used for
            // both Strength and CropStrength.
            double strength = EffectiveDepthStrength;
            _renderer.Params = new StereoRenderer.RenderParams
            {
                Strength = (float)(strength * 0.01),            // UI 0-100 → ~0-1
                Convergence = _autoConvergence ? _autoConvergenceValue : (float)_convergence,
                InvertDepth = _invertDepth,
                SwapEyes = _swapEyes,
                CropStrength = (float)(strength * 0.01),
                MovieSync = _movieSync,
                RatioMode = _outputRatioIndex,
            };
        }
        if (_estimator != null)
        {
            // Smoothing is clamped to 0..0.9 and inverted into a new-frame weight. For example,
            // 0.3 gives 0.7, and 1.5 is clamped to 0.9, giving 0.1, so new frames always keep some
            // weight.
            double setting = System.Math.Clamp(_smoothing, 0, 0.9);
            _estimator.AutoSmoothing = _autoSmoothing;
            _estimator.NewFrameWeight = (float)(1.0 - setting);
            _estimator.ForegroundEmphasis = (float)_foregroundEmphasis;
            _estimator.EdgeRefinementIterations = (int)_edgeRefinement;
            _estimator.SyncEveryFrame = _movieSync;
        }
    }

    /// <summary>
    /// Raised through RaiseOnUi because starts and stops can set this from outside the UI thread.
    /// </summary>
    bool _wantRunning { get => _wantRunningBacking; set { if (_wantRunningBacking == value) return; _wantRunningBacking = value; RaiseOnUi(nameof(ModeSwitchEnabled)); RaiseOnUi(nameof(ModeSwitchOpacity)); } }

    /// <summary>Clears a virtual screen left over from a previous run and starts watching
    /// for display changes (debounced reconcile plus a later stray sweep).</summary>
    public void AttachHotplug()
    {
        // Runs before the watcher is created, so cleanup of leftover screens does not trigger its
        // own hotplug reconcile.
        VirtualScreenWin.RestoreDetachedScreens();
        if (VirtualScreenWin.IsActiveInTopology())
        {
            Log("leftover virtual screen at launch — detaching");
            VirtualScreenWin.Detach();
            RefreshDisplays();
        }
        VddPower.DisableBlocking();
        _hotplug = new HotplugWatcher();
        // Reconcile runs 800 ms after the latest change event, and a stray sweep runs 20 s after
        // it.
        _hotplugDebounce = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
        _hotplugDebounce.Tick += (_, _) =>
        {
            // Stopped first so that each burst of changes leads to a single reconcile.
            _hotplugDebounce.Stop();
            ReconcileAsync();
        };
        _straySweep = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        _straySweep.Tick += (_, _) =>
        {
            _straySweep.Stop();
            StraySweepAsync();
        };
        // Each event restarts both timers. For example, three events 200 ms apart reconcile 800 ms
        // after the third, or 5000 ms after it while _sawUnsettled is set.
        _hotplug.Changed += () =>
        {
            // Wait longer while the display topology is still unsettled.
            _hotplugDebounce.Stop();
            _hotplugDebounce.Interval = TimeSpan.FromMilliseconds(_sawUnsettled ? 5000 : 800);
            _hotplugDebounce.Start();
            _straySweep.Stop();
            _straySweep.Start();
        };
    }

    /// <summary>
    /// Failures are logged and shown as an error status instead of being thrown to the caller. The
    /// release in finally keeps a failed operation from blocking later ones.
    /// </summary>
    async Task RunChain(Func<Task> op)
    {
        await _chain.WaitAsync();
        try { await op(); }
        catch (Exception e) { Log($"transition failed: {e}"); SetStatus("st_error", e.Message); }
        finally { _chain.Release(); }
    }

    /// <summary>
    /// Start through the chain. One start per press: a start that arrives while another is
    /// queued or in flight, or while a session's render loop is alive, is ignored.
    /// </summary>
    internal Task StartGatedPipeline()
    {
        // The intent flags are set even when the start is then ignored below.
        _wantRunning = true;
        _startHintArmed = true;
        if (_startQueued)
        {
            Log("start ignored: a start is already queued/in flight");
            return Task.CompletedTask;
        }
        // Any live session rejects the start.
        if (_renderThread?.IsAlive == true)
        {
            Log("start ignored: a session is already live (render loop alive)");
            return Task.CompletedTask;
        }
        // Set before queuing and cleared in the operation's own finally, so a second press while
        // this one waits on the chain or is running is rejected.
        _startQueued = true;
        return RunChain(async () =>
        {
            try { await StartPipelineAsync(); }
            finally { _startQueued = false; }
        });
    }

    public event Action<System.Action<bool>>? Glasses3DCheckRequested;

    public event Action<System.Action<bool>>? Glasses3DSingleHalfRequested;

    public event Action<System.Action<bool>>? Glasses3DNoWideRequested;

    public event Action<System.Func<bool>, System.Action, System.Action>? Glasses3DArmedRequested;

    public bool LaunchReminderSuppressed
    {
        get => _launchReminderSuppressed;
        set
        {
            if (_launchReminderSuppressed == value) return;
            _launchReminderSuppressed = value;
            Raise(nameof(LaunchReminderSuppressed));
            Raise(nameof(LaunchReminderEnabled));
        }
    }
    /// <summary>
    /// An inverted view for bindings; writes go through LaunchReminderSuppressed, so both
    /// properties notify.
    /// </summary>
    public bool LaunchReminderEnabled
    {
        get => !_launchReminderSuppressed;
        set => LaunchReminderSuppressed = !value;
    }

    /// <summary>Idle glasses output without a wide mode: show the full-SBS hint.</summary>
    public bool FullSbsHintVisible =>
        !_remoteScreenMode && !SessionActive && _selectedOutput is { IsGlasses: true } o
        && !HasWideMode(o);

    /// <summary>
    /// Uses IsGlassesEffective, which takes user overrides into account, whereas FullSbsHintVisible
    /// checks the display's own IsGlasses.
    /// </summary>
    bool NeedsGlasses3DWarning =>
        _selectedOutput is DisplayInfo o && IsGlassesEffective(o) && !HasWideMode(o)
        // SBS2(0) and Mono(1) need a wide mode; Single (2, SBS Simple) is the
        // intended path for such displays. In single-glasses mode every format
        // but Single warns.
        && (_singleGlassesMode ? _sbsFormatIndex != HalfSbs : _sbsFormatIndex is 0 or 1);

    /// <summary>
    /// Lists the display's modes on every call. A mode counts as wide at an aspect ratio of 3.2 or
    /// more, so 3840x1080 (about 3.56) qualifies and 1920x1080 (about 1.78) does not. The H &gt; 0
    /// check avoids dividing by zero.
    /// </summary>
    static bool HasWideMode(DisplayInfo d) =>
        DisplayModes.ListModes(d.DeviceName).Any(m => m.H > 0 && (double)m.W / m.H >= 3.2);

    /// <summary>True if any connected display is glasses and has a wide mode.</summary>
    public bool AnyGlassesIn3DNow => Displays.Any(d => IsGlassesEffective(d) && HasWideMode(d));

    public event Action<bool>? CableWarningChanged;
}
