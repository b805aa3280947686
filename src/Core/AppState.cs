/*
 * Tracks the app's display-related state and exposes it to the UI through PropertyChanged: it
 * enumerates displays, builds the source and output pickers and their rows, decides which displays
 * count as glasses, and runs the glasses-triggered auto-start. RefreshDisplays feeds
 * RebuildChoices, which feeds RebuildRows, the output-mode options and the start gate, and then
 * NoteGlassesForAutoStart may call EvaluateAutoStart, which calls StartRequested. Property changes
 * go out either through Raise, which notifies at once on the calling thread and also schedules a
 * settings save, or through RaiseOnUi, which posts the notification to the UI dispatcher and saves
 * nothing. RebuildChoices sets _suppressSelection so that writes to the selection setters are
 * ignored while the pickers are rebuilt. Driver install and update, and the elevated blackout
 * request, run on pool threads and post their results back to the UI thread.
 */
using System.ComponentModel;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System.Runtime.InteropServices;
using WinRT;
using WinRT.Interop;

namespace Selrivio.Core;

public sealed partial class AppState : INotifyPropertyChanged
{
    /// <summary>
    /// Win32 SetThreadExecutionState from kernel32 tells Windows that the calling thread needs the
    /// system or the display kept awake; the ES_* constants below are its flag bits.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    private const uint ES_CONTINUOUS = 0x80000000;
    private const uint ES_SYSTEM_REQUIRED = 0x1;
    private const uint ES_DISPLAY_REQUIRED = 0x2;

    private bool _autoStartEnabled;
    private bool _autoStartWaiting;
    private bool _autoStartTriggered;
    /// <summary>
    /// A glasses key that reappears less than this many seconds after it vanished counts as a
    /// replug or 3D toggle, not as a new connection.
    /// </summary>
    private const double AutoStartReplugGraceSeconds = 30;
    /// <summary>
    /// Delay between the wide mode appearing and the 3D check popup continuing on its own during an
    /// auto-start wait.
    /// </summary>
    private const int AutoStartSettleMs = 2000;
    /// <summary>
    /// Stays false until the first NoteGlassesForAutoStart sweep, which only records the glasses
    /// already connected.
    /// </summary>
    private bool _autoStartPrimed;
    /// <summary>
    /// Makes MaybeAutoStartAtLaunch a one-shot; it is set before the enabled check, so later calls
    /// return false even if auto-start was off at launch.
    /// </summary>
    private bool _launchAutoStartDone;
    /// <summary>
    /// The CancellationTokenSource of the pending settle delay; its callback compares identity with
    /// this field to detect that it has been superseded.
    /// </summary>
    private CancellationTokenSource? _autoStartSettle;
    /// <summary>
    /// Set by RebuildChoices while the picker lists are cleared and refilled, so the three
    /// selection setters ignore writes coming back from the bindings.
    /// </summary>
    private bool _suppressSelection;
    private bool _someScreenOff;
    private OutputModeOption? _selectedOutputMode;
    private bool _isRunning;
    private string? _statusArg;
    private bool _pinOnTop;
    private bool _compactMode;
    public const double MinUiScale = 0.75;
    public const double MaxUiScale = 1.25;
    /// <summary>
    /// Besides being a scale limit, this 0.4 value is used in this file as the dimmed opacity of
    /// disabled rows and switches.
    /// </summary>
    public const double FitMinUiScale = 0.4;
    public const string Placeholder = "—";
    private bool _autoConvergence;
    private double _smoothing;
    private bool _autoSmoothing;
    private double _foregroundEmphasis;
    private double _edgeRefinement;
    private bool _swapEyes;
    private bool _invertDepth;
    private bool _movieSync;
    private int _sbsFormatIndex;
    private int _outputRatioIndex;
    private int? _ratioBeforeHalf;
    private bool _applyingAutoRatio;
    /// <summary>
    /// SBS format index that means Half-SBS; SingleHalfMode and AutoModeLabel compare
    /// _sbsFormatIndex with it.
    /// </summary>
    private const int HalfSbs = 2;
    private const int RatioFit = 0;
    private const int RatioStretch = 1;
    private StereoRenderer? _renderer;
    private DepthEstimator? _estimator;
    private CaptureService? _capture;
    private OutputWindow? _output;
    private DisplayInfo? _sessionSource;
    private DepthLoop? _depthLoop;
    private Thread? _renderThread;
    /// <summary>
    /// Volatile so that a write on one thread is seen by the render thread without locking.
    /// </summary>
    private volatile bool _renderRunning;
    private int _renderGeneration;
    private int _sessionRefreshHz;
    private long _idleSkipped;
    private long _stageIdle;
    private long _stagePresents;
    private long _stageCuts;
    public string? DumpFramePath;
    public string? DumpDepthPath;
    private bool _dumped;
    private string? _modeChangedDevice;
    private DisplayModes.Mode? _originalOutputMode;
    private long _captureCount;
    private long _renderCount;
    private long _depthCount;
    private double _stageInferMs;
    private int _stageFrames;
    private int _stageTicks;
    private bool _loadingSettings;
    private bool _convergenceDefault10Migrated;
    private string? _pendingSourceKey;
    private string? _pendingOutputKey;
    private DispatcherTimer? _saveTimer;
    private string? _parkedSessionFormat;
    private int _panelModeIndex;
    private string? _guideTopic;
    private bool _showSettings;
    private int _settingsPage;
    private bool _sidebarHorizontal;
    private bool _wantRunningBacking;
    private HotplugWatcher? _hotplug;
    private DispatcherTimer? _hotplugDebounce;
    private bool _sawUnsettled;
    private string? _sessionSourceKey;
    private string? _sessionOutputKey;
    private RawRect _sessionOutputBounds;
    private bool _startQueued;
    private bool _launchReminderSuppressed;
    private bool _glassesPopupOpen;
    private bool _glassesSawDisconnect;
    private bool _cableWarningShown;
    private bool _halfFallbackActive;
    private const int SlowGpuWindow = 10;
    private const int SlowGpuWarmupTicks = 5;
    private const int SlowGpuClearTicks = 3;
    private const int SlowGpuFps = 8;
    private const int SlowGpuMinFrames = 3;
    private const double SlowGpuInferMs = 120;
    private double _sgInferMsTotal;
    private int _sgFramesTotal;
    private int _sgTicks;
    private int _sgGoodRun;
    private bool _slowGpuActive;
    private DispatcherTimer? _straySweep;
    private int _straySweepAttempts;
    private int _antiPoisonAttempts;
    private bool _panelsWereDetached;
    private bool _virtualActive;
    private int _hotkeyStartHintShown;
    private int _generalTab;
    private bool _startHintArmed;
    private string? _account;
    private string? _licenseNotice;
    private bool _deviceSwitchOffered;
    private DateTimeOffset? _convertExpiresAt;
    private DateTimeOffset? _convertCooldownUntil;
    private DateTimeOffset? _grantChunkExpiresAt;
    private DispatcherTimer? _heartbeatTimer;
    private DispatcherTimer? _grantRenewTimer;
    private DispatcherTimer? _grantHardStopTimer;
    private string? _eulaPending;
    private bool _eulaBusy;
    private string? _eulaError;
    public static bool EulaTestMode;
    private static bool _eulaTestDone;
    private const bool SelfDrawCursor = false;
    private RemoteHost? _remote;
    private bool _remoteScreenMode;
    private int _remoteBitrateIndex;
    private bool _remoteHalfNoticeSuppressed;
    private bool _remoteHalfNoticeShownThisSession;
    private int? _formatBeforeRemote;
    private (int MaxFps, int CaptureRes)? _pipelinePrefsBeforeRemote;
    private const int CaptureRes1080 = 3;
    internal int RemoteTickLate;
    internal double RemoteTickMaxGapMs;
    internal int RemotePoolStarved;
    private int _remoteDiagTick;
    private long _lastCaptureFrameStamp;
    private double _remoteCapMaxGapMs;

    /// <summary>
    /// The setter logs the change, raises and persists it, and then re-raises every derived
    /// auto-start property, because they all depend on this flag.
    /// </summary>
    public bool AutoStartEnabled
    {
        get => _autoStartEnabled;
        set
        {
            if (_autoStartEnabled == value) return;
            _autoStartEnabled = value;
            Log($"auto-start: {(value ? "ON" : "OFF")}");
            Raise();
            RaiseAutoStart();
        }
    }

    /// <summary>
    /// Auto-start is locked for every entitlement that is not unlimited.
    /// </summary>
    public bool AutoStartLocked => !_entitlement.IsUnlimited;
    public bool AutoStartAvailable => !_singleGlassesMode && !_remoteScreenMode;
    /// <summary>
    /// True only when the user enabled it, the plan allows it and neither single-glasses nor Remote
    /// Screen mode is on.
    /// </summary>
    public bool AutoStartEffective => _autoStartEnabled && !AutoStartLocked && AutoStartAvailable;
    /// <summary>
    /// The switch also stays disabled while a session is active, so the flag cannot change
    /// mid-session.
    /// </summary>
    public bool AutoStartSwitchEnabled => !AutoStartLocked && AutoStartAvailable && !SessionActive;
    public double AutoStartSwitchOpacity => AutoStartSwitchEnabled ? 1.0 : FitMinUiScale;
    public string AutoStartSubtitle => L[AutoStartLocked ? "gen_autostart_sub_locked" : "gen_autostart_sub"];
    public double AutoStartRowOpacity => AutoStartLocked ? FitMinUiScale : 1.0;

    /// <summary>
    /// The private setter notifies through RaiseOnUi, so setting it schedules no save; StatusText
    /// is raised too because the status reflects the wait.
    /// </summary>
    public bool AutoStartWaiting
    {
        get => _autoStartWaiting;
        private set
        {
            if (_autoStartWaiting == value) return;
            _autoStartWaiting = value;
            RaiseOnUi(nameof(AutoStartWaiting));
            RaiseOnUi("StatusText");
        }
    }

    /// <summary>
    /// Posts a change notification for each auto-start property and StatusText to the UI thread;
    /// call it whenever the entitlement, the mode or the session state changes what these
    /// properties report.
    /// </summary>
    public void RaiseAutoStart()
    {
        foreach (var name in new[]
                 {
                     nameof(AutoStartEnabled), nameof(AutoStartLocked), nameof(AutoStartAvailable),
                     nameof(AutoStartEffective), nameof(AutoStartSwitchEnabled), nameof(AutoStartSwitchOpacity),
                     nameof(AutoStartSubtitle), nameof(AutoStartRowOpacity), "StatusText"
                 })
            RaiseOnUi(name);
    }

    /// Tracks which glasses are present; a glasses display that appears anew
    /// (not a quick re-appearance inside the replug grace) may trigger auto-start.
    private void NoteGlassesForAutoStart()
    {
        // One timestamp is used for both the vanish records and the grace check of the same sweep.
        var now = DateTime.UtcNow;
        // Only settled, non-virtual displays that count as glasses take part, so a display that is
        // still churning is neither appeared nor vanished.
        var present = Displays
            .Where(d => IsGlassesEffective(d) && !d.IsOwnVirtual && !IsUnsettled(d))
            .Select(d => d.PersistentKey)
            .ToHashSet();
        if (!_autoStartPrimed)
        {
            // First sweep only records what is already connected.
            _autoStartPrimed = true;
            _seenGlassesKeys.Clear();
            _seenGlassesKeys.UnionWith(present);
            return;
        }

        // Each key that was seen before and is now missing gets a vanish time; the re-appear check
        // below reads these times.
        foreach (var gone in _seenGlassesKeys.Except(present).ToList())
        {
            _glassesVanishedAt[gone] = now;
            if (_autoStartEnabled) Log($"auto-start: glasses vanished ({gone})");
        }
        // Computed before _seenGlassesKeys is replaced with the current set, because afterwards
        // the difference would be empty.
        var appeared = present.Except(_seenGlassesKeys).ToList();
        _seenGlassesKeys.Clear();
        _seenGlassesKeys.UnionWith(present);

        var connected = new List<string>();
        foreach (var key in appeared)
        {
            // Example: glasses vanish at T and come back at T+12 s, and 12 < 30, so they are
            // logged as a grace re-appearance and not started on; if they come back at T+45 s they
            // count as connected.
            if (_glassesVanishedAt.TryGetValue(key, out var vanishedAt)
                && (now - vanishedAt).TotalSeconds < AutoStartReplugGraceSeconds)
            {
                if (_autoStartEnabled)
                    Log($"auto-start: glasses re-appeared {(int)(now - vanishedAt).TotalSeconds} s after vanishing ({key}) — 3D toggle / replug grace, not a new connection");
            }
            else
            {
                connected.Add(key);
            }
            // The entry is removed in both branches, so a later vanish starts a fresh timing.
            _glassesVanishedAt.Remove(key);
        }
        // Only sweeps with at least one genuinely new glasses display go on to EvaluateAutoStart.
        if (connected.Count == 0) return;
        EvaluateAutoStart($"glasses connected ({string.Join(", ", connected)})");
    }

    /// <summary>
    /// Returns true only when a start was actually requested. Unlike the sweep, its presence check
    /// does not filter out unsettled displays.
    /// </summary>
    public bool MaybeAutoStartAtLaunch()
    {
        if (_launchAutoStartDone) return false;
        _launchAutoStartDone = true;
        if (!_autoStartEnabled) return false;
        if (!Displays.Any(d => IsGlassesEffective(d) && !d.IsOwnVirtual))
        {
            Log("auto-start: launch — no glasses connected");
            return false;
        }
        return EvaluateAutoStart("launch — glasses already connected");
    }

    /// <summary>
    /// Checks the blockers in a fixed order and logs only the first one that fails, so the log
    /// names the earliest reason. It then requires the selected output to be glasses before calling
    /// StartRequested.
    /// </summary>
    private bool EvaluateAutoStart(string reason)
    {
        if (!_autoStartEnabled) return false;
        string? blocker =
            !IsLoggedIn || _entitlement.Plan == default ? "not signed in / no plan" :
            AutoStartLocked ? "free tier (locked)" :
            _singleGlassesMode ? "single-glasses mode" :
            _remoteScreenMode ? "Remote Screen" :
            _eulaPending != null ? "EULA pending" :
            InCooldown ? "cooldown" :
            SessionActive || IsRunning ? $"status is {_statusKey}" :
            _glassesPopupOpen ? "a Start popup is open" :
            !StartEnabled ? "selection not ready" :
            null;
        if (blocker != null)
        {
            Log($"auto-start: skipped ({reason}) — {blocker}");
            return false;
        }
        if (_selectedOutput is not { } output || !IsGlassesEffective(output))
        {
            Log($"auto-start: skipped ({reason}) — the output is not glasses");
            return false;
        }
        Log($"auto-start: {reason} → start requested");
        // Stays true only for the synchronous duration of StartRequested, so
        // ArmAutoStartWaitIfTriggered, if reached during it, knows that the start came from
        // auto-start.
        _autoStartTriggered = true;
        try
        {
            StartRequested();
        }
        finally
        {
            // Reset in finally, so an exception in StartRequested cannot leave later manual starts
            // marked as automatic.
            _autoStartTriggered = false;
        }
        return true;
    }

    private void CancelAutoStartSettle(string why)
    {
        // Nothing pending means nothing to cancel and nothing to log.
        if (_autoStartSettle is not { } cts) return;
        cts.Cancel();
        _autoStartSettle = null;
        Log($"auto-start: settle cancelled — {why}");
    }

    /// <summary>The wide mode appeared while auto-start waits: after it has settled, the 3D check
    /// popup continues the start the same way its Continue button does.</summary>
    private void ScheduleAutoStartContinue()
    {
        // Runs only during an auto-start wait and only when no settle is already pending, so
        // repeated wide-mode reports do not stack timers.
        if (!_autoStartWaiting || _autoStartSettle is not null) return;
        var cts = new CancellationTokenSource();
        _autoStartSettle = cts;
        Log($"auto-start: wide mode appeared — continuing in {AutoStartSettleMs} ms");
        // The continuation runs on the thread pool; a cancelled delay ends there, and otherwise
        // the work is posted to the UI thread.
        _ = Task.Delay(AutoStartSettleMs, cts.Token).ContinueWith(t =>
        {
            if (t.IsCanceled) return;
            Dispatcher.UIThread.Post(() =>
            {
                // Identity check: if this settle was cancelled or replaced after the delay
                // finished but before the post ran, the stale callback does nothing.
                if (_autoStartSettle != cts) return;
                _autoStartSettle = null;
                Glasses3DCheckPopup.AutoContinue();
            });
        });
    }

    /// <summary>
    /// Can be called when no wait is active; both the flag reset and the cancel are then skipped.
    /// </summary>
    private void EndAutoStartWait()
    {
        if (_autoStartWaiting)
        {
            AutoStartWaiting = false;
            Log("auto-start: popup closed — wait over");
        }
        CancelAutoStartSettle("popup closed");
    }

    private void ArmAutoStartWaitIfTriggered()
    {
        // Only a start requested by EvaluateAutoStart arms the wait; a manual start that shows the
        // popup leaves AutoStartWaiting false.
        if (!_autoStartTriggered) return;
        AutoStartWaiting = true;
        Log("auto-start: glasses not in 3D yet — popup shown, waiting for the wide mode");
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Notifies synchronously on the caller's thread and also schedules a save, so every property
    /// raised this way, derived ones included, triggers persistence.
    /// </summary>
    private void Raise([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        SchedulePersist();
    }
    /// <summary>
    /// Posts to the UI dispatcher, so it can be called from worker threads; it does not schedule a
    /// save.
    /// </summary>
    private void RaiseOnUi(string name) =>
        Dispatcher.UIThread.Post(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)));

    // Glasses recognition: the OS flag OR a per-display override the user set.
    public bool IsGlassesEffective(DisplayInfo d) =>
        d.IsGlasses || _glassesOverrides.Contains(d.PersistentKey);

    // Source candidates: settled physical displays that are not glasses (built-in panels always qualify).
    public bool IsSourceEligible(DisplayInfo d) =>
        !d.IsOwnVirtual && (d.IsBuiltin || !IsGlassesEffective(d)) && !IsUnsettled(d);

    private bool _singleGlassesMode;

    /// <summary>
    /// Turning the mode on is refused while Remote Screen is on. After notifying, a missing driver
    /// either offers setup or switches the mode back off, and otherwise a running session restarts
    /// or a pending start is dropped.
    /// </summary>
    public bool SingleGlassesMode
    {
        get => _singleGlassesMode;
        set
        {
            if (_singleGlassesMode == value) return;
            if (value && _remoteScreenMode) return; // splits are mutually exclusive

            _singleGlassesMode = value;
            Raise();
            RaiseAutoStart();
            RebuildChoices();
            Raise(nameof(SourceDimOpacity));
            Raise(nameof(MirrorBannerVisible));
            Raise(nameof(GlassesMainBannerVisible));
            RaiseOnUi(nameof(StartEnabled));
            RaiseOnUi(nameof(StartOpacity));
            RefreshAutoModeLabel();
            SchedulePersist();

            if (value)
            {
                // Drivers or their autostart tasks are missing: re-pop the setup
                // only when the bundled files exist; there is nothing to install otherwise.
                if (!VddPower.DevNodePresent ||
                    !VirtualScreenWin.DriverInstalled && !VddPower.TasksHealthy())
                {
                    // The setup path returns without a restart, so a running session keeps its old
                    // split until setup completes and RestartIfWanted runs.
                    if (VddSetup.FilesPresent) VddSetupOffered?.Invoke();
                    else
                    {
                        Log("vdd: driver missing and no bundled files — mode unavailable");
                        VddSetupFailed?.Invoke();
                        // This assignment runs the whole setter again with false, which skips the
                        // driver checks, re-raises everything and may restart; the return below
                        // then ends the outer call.
                        SingleGlassesMode = false;
                    }
                    return;
                }
            }

            // Behind-release notice: once per session, only while glasses mode is on.
            if (value) MaybeOfferVddUpdate();

            // A running session restarts to apply the new split; when idle, a pending start
            // request is dropped and the status goes back to ready.
            if (IsRunning) { RestartIfWanted(); return; }
            if (_wantRunning) { _wantRunning = false; SetStatus("st_ready"); }
        }
    }

    /// <summary>
    /// True only in single-glasses mode with the Half-SBS format index selected.
    /// </summary>
    public bool SingleHalfMode => _singleGlassesMode && _sbsFormatIndex == HalfSbs;

    /// Global Start/Stop hotkey is enabled and its registration did not fail.
    public bool StartStopHotkeyAvailable =>
        _hotkeysEnabled && !_hotkeyFailures.Contains(HotkeyAction.StartStop);

    public double SourceDimOpacity => _singleGlassesMode ? FitMinUiScale : 1.0;
    /// <summary>
    /// Mode switching is locked while running, while a start is pending and during Remote Screen.
    /// </summary>
    public bool ModeSwitchEnabled => !IsRunning && !_wantRunning && !_remoteScreenMode;
    public double ModeSwitchOpacity => ModeSwitchEnabled ? 1.0 : FitMinUiScale;

    private DisplayInfo? _selectedSource;
    /// <summary>
    /// Ignored while a rebuild is suppressing selection. The change test compares persistent keys,
    /// so picking the same display again, even as a new DisplayInfo instance, does not restart. The
    /// choices are rebuilt because the source is excluded from the outputs.
    /// </summary>
    public DisplayInfo? SelectedSource
    {
        get => _selectedSource;
        set
        {
            if (_suppressSelection) return;
            var changed = value?.PersistentKey != _selectedSource?.PersistentKey;
            _selectedSource = value;
            Raise();
            RebuildChoices();
            if (changed) RestartIfRunning();
        }
    }

    private DisplayInfo? _selectedOutput;
    /// <summary>
    /// The output does not affect the source list, so only the rows, mode options, per-eye values
    /// and start gate are refreshed; a restart happens only when the output key actually changes.
    /// </summary>
    public DisplayInfo? SelectedOutput
    {
        get => _selectedOutput;
        set
        {
            if (_suppressSelection) return;
            var changed = value?.PersistentKey != _selectedOutput?.PersistentKey;
            _selectedOutput = value;
            Raise();
            RebuildRows();
            UpdateOutputModeOptions();
            UpdatePerEye();
            RaiseStartGate();
            if (changed) RestartIfRunning();
        }
    }

    /// Blank the source display while converting. The gamma-ramp blackout needs
    /// an elevated registry change, so turning it on asks for that first.
    private bool _blankSourceDuringConvert;
    private bool _requestingBlackout;
    /// <summary>
    /// Turning it on without the registry change requests permission and returns with the flag left
    /// true; RequestBlackoutPermission then shows the blankout on grant or resets the flag on
    /// refusal. Otherwise the setter takes effect at once, but only while running.
    /// </summary>
    public bool BlankSourceDuringConvert
    {
        get => _blankSourceDuringConvert;
        set
        {
            if (_blankSourceDuringConvert == value) return;
            _blankSourceDuringConvert = value;
            Raise();
            if (value && !TrueBlackoutEnabled)
            {
                RequestBlackoutPermission();
                return;
            }
            if (!IsRunning) return;
            if (value) ShowBlankout();
            else CloseBlankout();
        }
    }

    private void ShowBlankout()
    {
        // Uses the session's source rather than the current pick, so it blanks the display
        // actually being converted, and does nothing when no session exists.
        if (_sessionSource is not { } source) return;
        _blankout.Show(source.DeviceName);
        Log($"blankout: on ({source.Name}, gamma={_blankout.GammaActive})");
    }

    private void CloseBlankout()
    {
        _blankout.Close();
        Log("blankout: off");
    }

    private bool TrueBlackoutEnabled => GammaBlackout.IsRegistryEnabled();

    public event Action? BlackoutRebootNeeded;

    private void RequestBlackoutPermission()
    {
        // Prevents a second elevation prompt while one is outstanding; the flag is cleared on the
        // UI thread once the result arrives.
        if (_requestingBlackout) return;
        _requestingBlackout = true;
        _ = Task.Run(() =>
        {
            var granted = GammaBlackout.RequestElevatedChange(true);
            Dispatcher.UIThread.Post(() =>
            {
                _requestingBlackout = false;
                if (granted)
                {
                    BlackoutRebootNeeded?.Invoke();
                    if (IsRunning && _blankSourceDuringConvert) ShowBlankout();
                }
                else
                {
                    // Resets through the setter; with false it skips the request and closes the
                    // blankout if running.
                    BlankSourceDuringConvert = false;
                }
            });
        });
    }

    public event Action? VddSetupOffered;   // mode on, driver missing
    public event Action? VddSetupFailed;    // declined/failed → mode stays off
    private bool _installingVdd;

    /// Behind-release notice: the installed driver predates the bundled one.
    private bool _vddUpdateOfferedThisSession;
    public event Action<string, string>? VddUpdateOffered; // installed, bundled
    public event Action? VddUpdateFailed;
    /// The current install-failure prompt is a retry of a failed update.
    public bool VddUpdateRetry { get; private set; }

    /// ✕ on a mandatory offer: reopen next time, and switch the mode off now.
    public void DeclineMandatoryVddUpdate()
    {
        Log("vdd update: declined (✕) — single-glasses switch off until updated");
        _vddUpdateOfferedThisSession = false;
        SingleGlassesMode = false;
    }

    /// <summary>
    /// Offers at most once per session and only in single-glasses mode, and only when bundled files
    /// exist and the installed driver is behind; unknown versions are shown as "?".
    /// </summary>
    public void MaybeOfferVddUpdate()
    {
        if (_vddUpdateOfferedThisSession || !_singleGlassesMode) return;
        if (!VddSetup.FilesPresent || !VddSetup.UpdateAvailable()) return;

        _vddUpdateOfferedThisSession = true;
        var installed = VddSetup.InstalledDriverVersion()?.ToString() ?? "?";
        var bundled = VddSetup.BundledDriverVersion()?.ToString() ?? "?";
        Log($"vdd update available: {installed} → {bundled}");
        VddUpdateOffered?.Invoke(installed, bundled);
    }

    /// <summary>
    /// A second call while an install is running is ignored. The install runs on the pool thread
    /// and the result is applied on the UI thread.
    /// </summary>
    public void BeginVddInstall(bool forUpdate = false)
    {
        if (_installingVdd) return;
        _installingVdd = true;
        SetStatus("st_vdd_install");
        _ = Task.Run(() =>
        {
            var ok = VddSetup.RequestElevatedInstall();   // one UAC; headless install/update
            // Update only: success means the installed driver is no longer behind.
            if (ok && forUpdate) ok = !VddSetup.UpdateAvailable();
            // Called on the worker thread before the result is posted, and only when no session is
            // running or wanted.
            if (!IsRunning && !_wantRunning) VddPower.DisableBlocking();
            Dispatcher.UIThread.Post(() =>
            {
                _installingVdd = false;
                SetStatus("st_ready");
                if (ok)
                {
                    VddUpdateRetry = false;
                    Log(forUpdate ? "vdd update: success" : "vdd install: success");
                    RefreshDisplays();
                    // After a successful install, displays are re-enumerated so the new virtual
                    // display is seen before any restart.
                    if (_wantRunning || IsRunning) RestartIfWanted();
                }
                else if (forUpdate)
                {
                    // A failed update is offered again rather than ending the mode.
                    Log("vdd update: failed — re-offering");
                    VddUpdateRetry = true;
                    _vddUpdateOfferedThisSession = false; // explicit retry ≠ per-session guard
                    MaybeOfferVddUpdate();
                }
                else
                {
                    // A failed first install switches the mode off before the failure event, so
                    // handlers see the mode already disabled.
                    SingleGlassesMode = false;
                    VddSetupFailed?.Invoke();
                }
            });
        });
    }

    public static void OpenDisplaySettings()
    {
        try
        {
            // Opens the Windows display settings page through the ms-settings URI scheme with
            // shell execute; a failure is only logged.
            Process.Start(new ProcessStartInfo { FileName = "ms-settings:display", UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log($"open display settings failed: {ex.Message}");
        }
    }

    public void SelectSource(DisplayInfo d) => SelectedSource = d;
    public void SelectOutput(DisplayInfo d) => SelectedOutput = d;

    // Ask the user whether a display is glasses; the callback receives the answer.
    public event Action<DisplayInfo, Action<bool>>? GlassesAskRequested;

    /// <summary>
    /// Remove returns false when the key is absent, and the key is then added, so each call flips
    /// the override. The rebuild re-evaluates both pickers, and a running session restarts.
    /// </summary>
    public void ToggleGlassesOverride(string key)
    {
        if (!_glassesOverrides.Remove(key)) _glassesOverrides.Add(key);
        RebuildChoices();
        RestartIfRunning();
    }

    /// A display mirrors another → show the banner asking for Extend.
    public bool MirrorBannerVisible =>
        !_singleGlassesMode && Displays.Any(d => d.IsMirrored);

    /// Glasses are the primary display while another display exists.
    public bool GlassesMainBannerVisible =>
        !_singleGlassesMode && Displays.Count > 1
        && Displays.Any(d => d.IsPrimary && IsGlassesEffective(d));

    /// Idle with at least one panel detached.
    public bool ScreenOffBannerVisible => !IsRunning && _someScreenOff;

    /// Failsafe out of a stuck topology: force Extend, then re-enumerate.
    public void RestoreExtended() => RunChain(async () =>
    {
        // Forces Extend, waits 1.2 s so the topology change can apply, then re-enumerates.
        Log("restore extended: requested by the user");
        DisplayModes.ForceExtend();
        await Task.Delay(1200);

        // Clearing this treats the topology after a manual restore as known.
        _panelsWereDetached = false; // manual restore counts as known state
        RefreshDisplays();
    });

    /// Enumerate displays and log each one with its geometry and role.
    public void RefreshDisplays()
    {
        // The list is rebuilt from scratch on every call, so DisplayInfo instances change;
        // selection is therefore matched by PersistentKey.
        Displays.Clear();
        foreach (var d in DisplayManager.Enumerate())
        {
            Displays.Add(d);
            // Width divided by height at 3.2 or above is logged as Full-SBS; for example 3840×1080
            // gives 3.56, which is Full-SBS, and 1920×1080 gives 1.78, which is Half-SBS. This
            // only affects the log line.
            var fullSbs = d.PixelHeight > 0 && (double)d.PixelWidth / d.PixelHeight >= 3.2;
            // Wide modes are only listed for glasses rows.
            var wideCount = d.IsOwnVirtual || !IsGlassesEffective(d) ? (int?)null :
                DisplayModes.ListModes(d.DeviceName).Count(m => m.IsWide);
            var modeTag = wideCount == null ? "" : $" · wide-modes={wideCount}";
            Log($"display: {d.Name} — {d.PixelWidth}×{d.PixelHeight} px @ {d.RefreshHz} Hz" +
                $" · {(fullSbs ? "Full-SBS" : "Half-SBS")} · {d.RoleBadge}" +
                $"{(IsGlassesEffective(d) ? " · Glasses" : "")}{modeTag}" +
                $" · key={d.PersistentKey} dev={d.DeviceName}");
        }

        // Feeds ScreenOffBannerVisible, which RebuildRows raises below.
        _someScreenOff = VirtualScreenWin.HasInactiveTargets();

        var sawUnsettled = Displays.Any(IsUnsettled);
        // Logs only on transitions between churning and settled, not on every refresh.
        if (sawUnsettled != _sawUnsettled)
            Log(sawUnsettled
                ? "topology churning — reconcile backs off to a 5 s quiet window"
                : "topology settled — reconcile back to 0.8 s");
        _sawUnsettled = sawUnsettled;

        // Choices are rebuilt before the auto-start sweep, so StartEnabled and the selected output
        // already reflect the new displays when EvaluateAutoStart reads them.
        RebuildChoices();
        NotePreflightDisplaysChanged();
        UpdateHalfFallbackBanner();
        NoteGlassesForAutoStart();
    }

    /// Rebuild both pickers, keeping the remembered (or pending) picks where possible.
    private void RebuildChoices()
    {
        _suppressSelection = true;
        SourceChoices.Clear();
        foreach (var d in Displays) if (IsSourceEligible(d)) SourceChoices.Add(d);
        // Source priority is the current or pending key, then the primary display, then the first
        // eligible one; for example, if the remembered display is gone the primary display is
        // picked.
        var srcKey = _selectedSource?.PersistentKey ?? _pendingSourceKey;
        _selectedSource = (srcKey == null ? null : SourceChoices.FirstOrDefault(d => d.PersistentKey == srcKey))
                       ?? SourceChoices.FirstOrDefault(d => d.IsPrimary)
                       ?? SourceChoices.FirstOrDefault();
        // The pending key is cleared as soon as anything is selected, even a fallback, so a
        // pending pick is tried only once.
        if (_selectedSource != null) _pendingSourceKey = null;

        OutputChoices.Clear();
        foreach (var d in Displays)
        {
            // Outside single-glasses mode the source display is never an output.
            if (!_singleGlassesMode && d.PersistentKey == _selectedSource?.PersistentKey) continue;
            if (d.IsOwnVirtual) continue; // never a conversion target
            if (IsUnsettled(d)) continue;
            OutputChoices.Add(d);
        }
        // Prefer the remembered pick when it is glasses, else the first glasses display.
        var outKey = _selectedOutput?.PersistentKey ?? _pendingOutputKey;
        var stickyOut = outKey == null ? null : OutputChoices.FirstOrDefault(d => d.PersistentKey == outKey);
        // Output priority is the remembered display if it is glasses, else the first glasses
        // display, else the remembered display, else the first choice; for example, a remembered
        // plain monitor loses to connected glasses.
        _selectedOutput = stickyOut is { } so && IsGlassesEffective(so)
            ? so
            : OutputChoices.FirstOrDefault(IsGlassesEffective) ?? stickyOut;
        _selectedOutput ??= OutputChoices.FirstOrDefault();
        if (_selectedOutput != null) _pendingOutputKey = null;
        // Suppression ends before raising, so binding writebacks from here on reach the setters
        // normally.
        _suppressSelection = false;
        Raise(nameof(SelectedSource));
        Raise(nameof(SelectedOutput));
        RebuildRows();
        UpdateOutputModeOptions();
        UpdatePerEye();
        RaiseStartGate();
    }

    /// <summary>
    /// Raised through the UI thread because the start gate can change during refreshes triggered
    /// off it.
    /// </summary>
    private void RaiseStartGate()
    {
        RaiseOnUi(nameof(StartEnabled));
        RaiseOnUi(nameof(StartOpacity));
    }

    /// <summary>
    /// Rows mirror the choice lists in order; every row except the first gets a separator, and only
    /// output rows offer the glasses override toggle.
    /// </summary>
    private void RebuildRows()
    {
        SourceRows.Clear();
        foreach (var (d, i) in SourceChoices.Select((d, i) => (d, i)))
        {
            var selected = d.PersistentKey == _selectedSource?.PersistentKey;
            SourceRows.Add(Row(d, selected, withOverride: false, separator: i > 0));
        }
        OutputRows.Clear();
        foreach (var (d, i) in OutputChoices.Select((d, i) => (d, i)))
        {
            var selected = d.PersistentKey == _selectedOutput?.PersistentKey;
            OutputRows.Add(Row(d, selected, withOverride: true, separator: i > 0));
        }
        Raise(nameof(MirrorBannerVisible));
        Raise(nameof(GlassesMainBannerVisible));
        Raise(nameof(ScreenOffBannerVisible));
        // Returns before the local Row function, which is only a helper for the loops above.
        return;
        DisplayRow Row(DisplayInfo d, bool selected, bool withOverride, bool separator)
        {
            var glasses = IsGlassesEffective(d);
            var multi = Displays.Count > 1;
            // ShowOverride tests the OS flag, not the effective one, so a display marked as glasses by
            // override still shows the toggle to undo it.
            return new DisplayRow(d, selected, glasses,
                ShowMain: d.IsPrimary,
                ShowExtended: multi && !d.IsMirrored && !d.IsPrimary, // glasses primary = the banner's job
                ShowMirror: multi && d.IsMirrored,
                ShowOverride: withOverride && !d.IsGlasses,                 // OS-native glasses already say so
                OverrideOn: glasses && _glassesOverrides.Contains(d.PersistentKey),
                GlassesBadge: L["badge_glasses"],
                ShowSeparator: separator);
        }
    }

    /// <summary>
    /// Ignored during a rebuild. The pick is remembered per output key, and an option without a
    /// Mode, the automatic choice, removes that output's stored preference.
    /// </summary>
    public OutputModeOption? SelectedOutputMode
    {
        get => _selectedOutputMode;
        set
        {
            if (_suppressSelection) return;
            _selectedOutputMode = value;
            Raise();
            // Remember the pick per output display.
            if (_selectedOutput != null)
            {
                if (value?.Mode is { } m) _outputModePrefs[_selectedOutput.PersistentKey] = m;
                else _outputModePrefs.Remove(_selectedOutput.PersistentKey);
            }
            UpdatePerEye();
            RestartIfRunning();
        }
    }

    // "1920×1080 px @ 120Hz · Full-SBS" — resolution, refresh and the wide test.
    private static string ModeLabel(DisplayModes.Mode m) =>
        $"{m.W}×{m.H} px @ {m.Hz}Hz · {(m.IsWide ? "Full-SBS" : "Half-SBS")}";

    /// <summary>
    /// Names the mode Auto would use: in single-glasses mode with a full format it passes format
    /// index 1 and forces the wide test, and otherwise the current format and whether the output is
    /// glasses. If no target mode results, it falls back to the display's current mode, giving for
    /// example "Auto (1920×1080 px @ 60Hz · Half-SBS)".
    /// </summary>
    private string AutoModeLabel()
    {
        var auto = L["auto_mode"];
        if (_selectedOutput is not { } t) return auto;

        var glassesFull = _singleGlassesMode && _sbsFormatIndex != HalfSbs;
        var effective = DisplayModes.AutoTargetMode(t, glassesFull ? 1 : SbsFormatIndex,
                            glassesFull || IsGlassesEffective(t))
                     ?? DisplayModes.CurrentMode(t.DeviceName);
        return effective is { } em ? $"{auto} ({ModeLabel(em)})" : auto;
    }

}
