/*
 * Runs the Remote Screen mode of AppState, where rendered side-by-side frames are encoded and
 * streamed to a phone instead of shown on a local display. Turning the mode on saves the current
 * FPS, capture resolution and SBS format, applies remote defaults and starts RemoteHost listening.
 * Turning it off stops listening and any pipeline, then restores the saved values. Phase and
 * glasses-size callbacks from RemoteHost start or stop sessions through ReconcileAsync and
 * RunChain and pick the full or half format. The remote render loop paces frames, renders into
 * encoder targets taken from Remote.TryBeginFrame, and feeds counters that MaybeLogRemoteDiag logs
 * and resets.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;

namespace Selrivio.Core;

public sealed partial class AppState : INotifyPropertyChanged
{
    /// <summary>
    /// Sends a change notification on the UI path for every license-dependent property, so bindings
    /// re-read plan, trial banner, lock and Start state; a new license-gated property left out of
    /// this array keeps showing its old value.
    /// </summary>
    private void RaiseLicenseUi()
    {
        foreach (var p in new[] { nameof(IsLoggedIn), nameof(Account), nameof(PlanBadge),
                                  nameof(TrialBannerVisible), nameof(FreeBannerVisible),
                                  nameof(TrialBannerTitle), nameof(TrialBannerSub),
                                  nameof(TrialAccentBrush), nameof(TrialBannerBg), nameof(TrialBannerBorder),
                                  nameof(TrialBannerIcon), nameof(TrialChipBrush),
                                  nameof(TrialUpgradeBrush), nameof(TrialUpgradeShadow),
                                  nameof(TrialRingSweep), nameof(TrialRingTrackBrush),
                                  nameof(TrialEndText), nameof(TrialEndingSoon),
                                  nameof(DepthLocked), nameof(DepthControlsEnabled),
                                  nameof(PresetLocked), nameof(PresetsEnabled),
                                  nameof(MovieLocked), nameof(MovieEnabled),
                                  nameof(EdgeRefinementLocked),
                                  nameof(MovieRowOpacity), nameof(MovieRowIcon), nameof(MovieRowBorder),
                                  nameof(PresetGeneralIcon), nameof(PresetStillIcon), nameof(PresetMovieIcon),
                                  nameof(PresetMotionIcon),
                                  nameof(Fps30Enabled), nameof(Fps60Enabled), nameof(FpsUnlimitedEnabled),
                                  nameof(CapAutoEnabled), nameof(CapNativeEnabled),
                                  nameof(Cap1440Enabled), nameof(Cap1080Enabled), nameof(Cap720Enabled), nameof(Cap480Enabled),
                                  nameof(StartStopLabel), nameof(StartEnabled), nameof(StartOpacity) })
            RaiseOnUi(p);
    }

    /// <summary>
    /// The host is created on first access, and its phase and glasses-display callbacks are wired
    /// at that moment, so no callback can arrive before the handlers are set.
    /// </summary>
    public RemoteHost Remote
    {
        get
        {
            if (_remote == null)
            {
                _remote = new RemoteHost();
                _remote.OnPhase = HandleRemotePhase;
                // The third argument of the glasses-display callback is ignored; only width and
                // height reach HandleRemoteGlasses.
                _remote.OnGlassesDisplay = (w, h, _) => HandleRemoteGlasses(w, h);
                // This subscription sits inside the creation branch, so it is added once and
                // device-store changes re-notify RemoteDevices.
                RemoteDeviceStore.Changed += () => RaiseOnUi(nameof(RemoteDevices));
            }
            return _remote;
        }
    }

    // Remote Screen mode: output goes to Remote (received on the phone)
    public bool RemoteScreenMode
    {
        get => _remoteScreenMode;
        set
        {
            // Setting the same value does nothing, which keeps the snapshot and restore steps
            // below from running twice.
            if (_remoteScreenMode == value) return;
            // Enabling is refused while single-glasses mode is on; disabling is never blocked by
            // it.
            if (value && _singleGlassesMode) return;
            _remoteScreenMode = value;
            Raise(nameof(RemoteScreenMode));
            RaiseRemoteRow();
            RaiseAutoStart();
            RaiseOnUi(nameof(StartEnabled));
            RaiseOnUi(nameof(StartOpacity));
            RaiseOnUi(nameof(ModeSwitchEnabled));
            RaiseOnUi(nameof(ModeSwitchOpacity));
            RefreshAutoModeLabel();
            if (value)
            {
                Log("remote: mode ON");
                // Defaults are applied before listening starts, so a session started after a phone
                // connects already uses 30 fps and 1080p capture.
                ApplyRemotePipelineDefaults();
                FirewallSetup.EnsureRuleAsync();
                Remote.StartListening();
                RemoteWizardRequested?.Invoke();
                return;
            }
            Log("remote: mode OFF");
            RemoteWizardShouldClose?.Invoke();
            Remote.StopListening();
            // _wantRunning is cleared before the stop is queued, so a later Connected phase does
            // not bring the pipeline back through reconcile.
            if (IsRunning || _wantRunning)
            {
                _wantRunning = false;
                RunChain(() =>
                {
                    StopPipeline();
                    return Task.CompletedTask;
                });
            }
            // Format and pipeline prefs are restored after the stop has been queued; the half
            // notice flag is cleared so the next remote session can show it again.
            RestoreFormatAfterRemote();
            RestorePipelinePrefsAfterRemote();
            _remoteHalfNoticeShownThisSession = false;
        }
    }

    public event System.Action? RemoteWizardRequested;
    public event System.Action? RemoteWizardShouldClose;
    public event System.Action<System.Action>? RemoteHalfNoticeRequested;

    /// <summary>
    /// Index into RemoteBitrateSteps; values outside 0..3 or equal to the current one are ignored
    /// without raising or persisting.
    /// </summary>
    public int RemoteBitrateIndex
    {
        get => _remoteBitrateIndex;
        set
        {
            if (_remoteBitrateIndex == value || value < 0 || value >= RemoteBitrateSteps.Length) return;
            _remoteBitrateIndex = value;
            Raise(nameof(RemoteBitrateIndex));
            SchedulePersist();
        }
    }

    /// <summary>The selected bitrate (bps). 0 = auto: picks 20/40 Mbps by the glasses' width.</summary>
    public int ResolvedRemoteBitrate(int width)
    {
        // Steps are Mbps: index 2 gives 20 → 20,000,000 bps; index 0 (auto) gives 20 Mbps for a
        // 1920-wide display and 40 Mbps for a 3840-wide one.
        int mbps = RemoteBitrateSteps[_remoteBitrateIndex];
        if (mbps > 0) return mbps * 1000000;
        if (width < 3000) return 20000000;
        return 40000000;
    }

    public bool RemoteHalfNoticeSuppressed
    {
        get => _remoteHalfNoticeSuppressed;
        set
        {
            if (_remoteHalfNoticeSuppressed == value) return;
            _remoteHalfNoticeSuppressed = value;
            Raise(nameof(RemoteHalfNoticeSuppressed));
            SchedulePersist();
        }
    }

    /// <summary>With Remote Screen mode on: sets FPS and capture resolution to 30 fps / 1080p (the original values come back when it is turned off).</summary>
    private void ApplyRemotePipelineDefaults()
    {
        // The snapshot is taken only when none exists, so repeated applies keep the values from
        // before Remote mode, not the 30 fps / 1080p set here.
        if (_pipelinePrefsBeforeRemote == null)
        {
            _pipelinePrefsBeforeRemote = (_maxFps, _captureResIndex);
            SchedulePersist();
        }
        int prevFps = _maxFps;
        int prevRes = _captureResIndex;
        MaxFps = 30;
        CaptureResIndex = CaptureRes1080;
        Log($"remote: pipeline defaults applied — maxfps {prevFps}→30," + $" capres {prevRes}→3 (1080p)");
    }

    private void RestorePipelinePrefsAfterRemote()
    {
        // Nothing saved means nothing to restore; the snapshot is cleared first so the next apply
        // records fresh values.
        if (_pipelinePrefsBeforeRemote is not { } prefs) return;
        _pipelinePrefsBeforeRemote = null;
        MaxFps = prefs.MaxFps;
        CaptureResIndex = prefs.CaptureRes;
        SchedulePersist();
        Log($"remote: pipeline prefs restored — maxfps {prefs.MaxFps}, capres {prefs.CaptureRes}");
    }

    private void ApplyRemoteFormat(int formatIndex)
    {
        // No change means no snapshot, so a format that already matches the glasses is never
        // recorded or later restored.
        if (_sbsFormatIndex == formatIndex) return;
        // Only the first change in a remote session records the user's format; later glasses
        // changes overwrite the format but not the snapshot.
        if (_formatBeforeRemote == null)
        {
            _formatBeforeRemote = _sbsFormatIndex;
            SchedulePersist();
        }
        Log("remote: format follows glasses → " + (formatIndex == 1 ? "full" : "half"));
        SbsFormatIndex = formatIndex;
    }

    private void RestoreFormatAfterRemote()
    {
        // The saved value is cleared and persisted even when the current format already matches
        // it; the setter runs only on a real difference.
        if (_formatBeforeRemote is not { } format) return;
        _formatBeforeRemote = null;
        SchedulePersist();
        if (_sbsFormatIndex != format)
        {
            Log($"remote: format restored → {format}");
            SbsFormatIndex = format;
        }
    }

    /// <summary>
    /// A session may start only in the Connected phase; StartRemotePipelineAsync checks this before
    /// doing any work.
    /// </summary>
    public bool RemoteReadyToStart => RemotePhase.Kind == RemoteHost.PhaseKind.Connected;

    /// <summary>
    /// Stores the phase and refreshes the row and Start button, then acts per kind. Connected
    /// resumes a wanted session through ReconcileAsync. Off, Waiting, NoGlasses and Dropped stop a
    /// running session but leave _wantRunning set, so the next Connected phase restarts it. Confirm
    /// reopens the wizard only while the mode is on; other kinds only refresh the UI.
    /// </summary>
    private void HandleRemotePhase(RemoteHost.Phase p)
    {
        RemotePhase = p;
        RaiseRemoteRow();
        RaiseOnUi(nameof(StartEnabled));
        RaiseOnUi(nameof(StartOpacity));
        switch (p.Kind)
        {
            case RemoteHost.PhaseKind.Connected:
                if (_wantRunning) ReconcileAsync();
                break;
            case RemoteHost.PhaseKind.Off:
            case RemoteHost.PhaseKind.Waiting:
            case RemoteHost.PhaseKind.NoGlasses:
            case RemoteHost.PhaseKind.Dropped:
                if (_wantRunning && IsRunning)
                {
                    RunChain(() =>
                    {
                        StopPipeline();
                        SetStatus("st_waiting_remote", null);
                        return Task.CompletedTask;
                    });
                }
                break;
            case RemoteHost.PhaseKind.Confirm:
                if (_remoteScreenMode) RemoteWizardRequested?.Invoke();
                break;
        }
    }

    private void HandleRemoteGlasses(int w, int h)
    {
        // Glasses reports are ignored outside Remote mode, and a width of zero or less changes
        // nothing.
        if (!_remoteScreenMode) return;
        if (w > 0)
        {
            int before = _sbsFormatIndex;
            // Width 3000 or more selects format index 1 (full); a 1920-wide display selects
            // HalfSbs.
            ApplyRemoteFormat(w >= 3000 ? 1 : HalfSbs);
            // A restart is requested only when the format index stayed the same; the eye size and
            // encoder config are fixed when StartRemotePipelineAsync runs, so a new size needs a
            // new session.
            if (_sbsFormatIndex == before && _wantRunning && IsRunning)
                RestartIfRunning();
        }
    }

    public void ShowRemoteWizard() => RemoteWizardRequested?.Invoke();

    public List<RemoteDevice> RemoteDevices => RemoteDeviceStore.All;

    public void RevokeRemoteDevice(string id) => Remote.Revoke(id);

    /// <summary>
    /// Refreshes every property the remote settings row binds to; the row text, color and button
    /// all derive from RemotePhase and the mode flag.
    /// </summary>
    private void RaiseRemoteRow()
    {
        RaiseOnUi(nameof(RemotePhase));
        RaiseOnUi(nameof(RemoteScreenMode));
        RaiseOnUi(nameof(RemoteRowStatusText));
        RaiseOnUi(nameof(RemoteRowStatusColor));
        RaiseOnUi(nameof(RemoteRowButtonTitle));
        RaiseOnUi(nameof(RemoteRowButtonVisible));
        RaiseOnUi(nameof(RemoteStatusVisible));
        RaiseOnUi(nameof(RemoteBitrateVisible));
        RaiseOnUi(nameof(RemoteSubtitleVisible));
    }

    /// <summary>
    /// Status and bitrate controls show only in Remote mode, and the subtitle only outside it.
    /// </summary>
    public bool RemoteStatusVisible => _remoteScreenMode;
    public bool RemoteBitrateVisible => _remoteScreenMode;
    public bool RemoteSubtitleVisible => !_remoteScreenMode;

    /// <summary>
    /// Connected shows the phase's Name; every kind not listed, such as Off and Waiting, falls back
    /// to the no-phone text.
    /// </summary>
    public string RemoteRowStatusText => RemotePhase.Kind switch
    {
        RemoteHost.PhaseKind.Connected => RemotePhase.Name,
        RemoteHost.PhaseKind.NoGlasses => L["remote_no_glasses"],
        RemoteHost.PhaseKind.Confirm => L["remote_confirm_hint"],
        RemoteHost.PhaseKind.Dropped => L["remote_dropped"],
        _ => L["remote_no_phone"],
    };

    public IBrush RemoteRowStatusColor => RemotePhase.Kind switch
    {
        RemoteHost.PhaseKind.Connected => Brushes.LimeGreen,
        RemoteHost.PhaseKind.NoGlasses => Brushes.Orange,
        RemoteHost.PhaseKind.Dropped => Brushes.OrangeRed,
        _ => Brush.Parse("#E6B859"),
    };

    /// <summary>
    /// Only the Dropped phase turns the button into a retry; every other phase shows the QR title.
    /// </summary>
    public string RemoteRowButtonTitle => RemotePhase.Kind == RemoteHost.PhaseKind.Dropped
        ? L["remote_retry"]
        : L["remote_show_qr"];

    /// <summary>
    /// The button hides outside Remote mode and when a phone is Connected or reports NoGlasses, the
    /// two cases where a QR code would not help.
    /// </summary>
    public bool RemoteRowButtonVisible => _remoteScreenMode
        && RemotePhase.Kind is not (RemoteHost.PhaseKind.Connected or RemoteHost.PhaseKind.NoGlasses);

    /// <summary>When the receiving glasses are Half-SBS class (narrower than 3000), shows the notice once per launch.
    /// True when the notice was shown (continuing is left to proceed).</summary>
    public bool MaybeShowRemoteHalfNotice(System.Action proceed)
    {
        // Returns false, leaving the caller to continue itself, when the mode is off, the glasses
        // size is unknown, the width is 3000 or more, the notice is suppressed or was already
        // shown.
        if (!_remoteScreenMode) return false;
        if (Remote.GlassesSize is { } size
            && size.Item1 < 3000 && !_remoteHalfNoticeSuppressed && !_remoteHalfNoticeShownThisSession)
        {
            // The handler is read once into a local; with no subscriber the shown flag stays
            // false, so the notice can still appear later this launch.
            var handler = RemoteHalfNoticeRequested;
            if (handler != null)
            {
                _remoteHalfNoticeShownThisSession = true;
                handler(proceed);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Remote session: capture the source, render SBS at the glasses' size into the encoder's
    /// target and stream it to the connected phone. Failures throw into RunChain's error path.
    /// </summary>
    private async Task StartRemotePipelineAsync()
    {
        // The Connected phase brings the start back through reconcile.
        if (!RemoteReadyToStart || Remote.GlassesSize is not (int w, int h)) { SetStatus("st_waiting_remote", null); return; }
        // Without a source the method returns with a waiting status and IsRunning left false.
        var source = SelectedSource;
        if (source == null) { SetStatus("st_waiting_source", null); return; }
        SetStatus("st_starting", null);
        GraphicsDevice.EnsureInitialized();
        await PrepareDepthAndRendererAsync();
        // Each eye gets half the glasses' width and the full height: 3840×1080 gives 1920×1080 per
        // eye; the Max keeps a width of 1 from becoming 0.
        _renderer!.PresentEyeWidth = Math.Max(1, w / 2);
        _renderer.PresentEyeHeight = Math.Max(1, h);
        int maxFps = EffectiveMaxFps;
        int bitrate = ResolvedRemoteBitrate(w);
        // The encoder is configured with the same width, height, FPS and resolved bitrate the
        // session log line reports.
        Remote.StartStreaming(new RemoteEncoder.Config(w, h, maxFps, bitrate));
        _sessionSourceKey = source.PersistentKey;
        _sessionSource = source;

        // Zeroing the stamp makes the first capture callback record a time without counting a gap
        // from an older session.
        _lastCaptureFrameStamp = 0;
        if (!StartCapture(source, maxFps, () =>
            {
                // The longest gap between captured frames feeds the remote diagnostics line.
                long now = Stopwatch.GetTimestamp();
                // Gaps are converted from Stopwatch ticks: with a frequency of 10,000,000, a gap
                // of 333,333 ticks is 33.3 ms.
                if (_lastCaptureFrameStamp != 0)
                    _remoteCapMaxGapMs = Math.Max(_remoteCapMaxGapMs, (now - _lastCaptureFrameStamp) * 1000.0 / Stopwatch.Frequency);
                _lastCaptureFrameStamp = now;
            }))
            return;
        // The session label uses the same 3000-pixel threshold as HandleRemoteGlasses.
        SetSessionFormat(w >= 3000 ? "Full-SBS" : "Half-SBS");

        // The loop receives a generation number; RenderAlive(gen) turns false for it once a newer
        // loop replaces it or rendering stops.
        StartLoops("selrivio.render.remote", gen => RenderLoopRemote(maxFps, gen));
        // IsRunning is set only after capture and loops have started, so the early returns above
        // never mark the session as running.
        IsRunning = true;
        Log($"remote session: {source.Name} → {RemotePhase.Name} · {w}×{h} @ {maxFps} fps · {bitrate / 1000000} Mbps");
        SetStatus("st_running", null);
    }

    private void RenderLoopRemote(int maxFps, int gen)
    {
        // Keeps the screen saver and sleep away (so the Remote stream goes on)
        SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED);
        // Runs on the render thread; logs its generation and thread id so START and EXIT lines can
        // be paired.
        Log($"remote: render loop START gen={gen} fps={maxFps} tid={Environment.CurrentManagedThreadId}");
        try
        {
            // Renderer and estimator are read once into locals, so the loop keeps using the same
            // instances; the early return still passes through finally.
            StereoRenderer? r = _renderer;
            DepthEstimator? estimator = _estimator;
            if (r == null || estimator == null) return;

            // The target interval is kept in Stopwatch ticks
            long intervalTicks = Stopwatch.Frequency / Math.Max(maxFps, 1);
            long lastTick = Stopwatch.GetTimestamp();
            long tickLastAt = 0;
            double intervalMs = 1000.0 / Math.Max(maxFps, 1);
            while (RenderAlive(gen))
            {
                long now = Stopwatch.GetTimestamp();
                if (now < lastTick)
                {
                    // The wait is truncated to whole milliseconds, so a deadline less than 1 ms
                    // away is not slept for.
                    int sleepMs = (int)((lastTick - now) * 1000 / Stopwatch.Frequency);
                    if (sleepMs > 0)
                        Thread.Sleep(sleepMs);
                }
                // The next deadline moves one interval ahead but never trails now by more than one
                // interval, so after a stall the loop renders at most one catch-up frame instead
                // of a burst: lastTick 1,000,000, interval 333,333, now 3,000,000 gives 2,666,667.
                lastTick = Math.Max(lastTick + intervalTicks, Stopwatch.GetTimestamp() - intervalTicks);
                // Checked again after sleeping, since a stop may have come during the wait.
                if (!RenderAlive(gen)) return;

                long tickAt = Stopwatch.GetTimestamp();
                if (tickLastAt > 0)
                {
                    double gapMs = (tickAt - tickLastAt) * 1000.0 / Stopwatch.Frequency;
                    // A tick counts as late when its gap exceeds 1.5 intervals: at 30 fps that is
                    // more than 50 ms.
                    if (gapMs > intervalMs * 1.5) RemoteTickLate++;
                    if (gapMs > RemoteTickMaxGapMs) RemoteTickMaxGapMs = gapMs;
                }
                tickLastAt = tickAt;

                // Until the renderer has a frame, the loop polls every 8 ms without asking the
                // encoder for a target.
                if (!r.HasFrame)
                {
                    Thread.Sleep(8);
                    continue;
                }

                // Auto convergence: follows the mean depth and updates the convergence within 0–1.0
                if (_autoConvergence)
                {
                    // The target is the mean depth plus 0.15, capped at 1.0; the value moves 6% of
                    // the difference per frame and holds within 0.003. Mean 0.5 gives target 0.65;
                    // from 0.45, dv 0.2 adds 0.012 to reach 0.462.
                    float dv = Math.Min(1.0f, estimator.CurrentMeanDepth + 0.15f) - _autoConvergenceValue;
                    if (Math.Abs(dv) > 0.003f)
                        _autoConvergenceValue += 0.06f * dv;
                    // The params are read, changed and assigned back as a whole, so the renderer
                    // receives the new convergence.
                    var rp = r.Params;
                    rp.Convergence = _autoConvergenceValue;
                    r.Params = rp;
                }

                r.MotionDepthScale = estimator.MotionDepthScale;
                // A null target means no encoder buffer is free; the frame is skipped and counted
                // as pool starvation, not rendered.
                var target = Remote.TryBeginFrame();
                if (target == null)
                {
                    RemotePoolStarved++;
                }
                else
                {
                    var (trtv, w, h) = target.Value;
                    r.Render(estimator.LatestTexture, estimator.CurrentDepthShift, trtv, w, h);
                    // FrameReady follows each successful TryBeginFrame and Render, handing the
                    // filled target back to the remote host.
                    Remote.FrameReady();
                    Interlocked.Increment(ref _renderCount);
                }
            }
        }
        finally
        {
            Log($"remote: render loop EXIT gen={gen} tid={Environment.CurrentManagedThreadId} (running={_renderRunning} curGen={Volatile.Read(ref _renderGeneration)})");
            // Resets the execution state to continuous only, clearing the system and display flags
            // set at entry, on every exit path including the early return.
            SetThreadExecutionState(ES_CONTINUOUS);
        }
    }

    /// <summary>
    /// Remote loop diagnostics. While stopped the counter is reset; every 5 calls it logs, then resets the totals.
    /// </summary>
    internal void MaybeLogRemoteDiag()
    {
        // Outside a running remote session the counter is held at zero, so counting starts fresh
        // when a session begins.
        if (!_remoteScreenMode || !IsRunning) { _remoteDiagTick = 0; return; }
        // Calls one to four return; the fifth logs and resets the counter.
        if (++_remoteDiagTick < 5) return;
        _remoteDiagTick = 0;
        // The capture gap is read and zeroed together so the next window starts from zero.
        double capMaxGap = _remoteCapMaxGapMs; _remoteCapMaxGapMs = 0;
        Log($"remote diag: cap maxgap={(int)capMaxGap}ms" +            // largest gap between capture arrivals
            $" · tick late={RemoteTickLate} max={(int)RemoteTickMaxGapMs}ms" +  // late ticks and the largest tick gap
            $" · pool starved={RemotePoolStarved} · {RemoteDiag.CommitLabel()}" +
            $" · {RemoteDiag.MemoryLabel()} · {RemoteDiag.CpuLabel()}");
        // The loop counters are cleared after logging, so each diagnostics line covers only the
        // last five calls.
        RemoteTickLate = 0; RemoteTickMaxGapMs = 0; RemotePoolStarved = 0;
    }

    /// <summary>
    /// Brushes and shadows are built once when the type initializes and shared by every property
    /// that returns them.
    /// </summary>
    private static readonly IBrush StartPurple = Grad("#9E70FA", "#5C33AD");
    private static readonly IBrush StopRed = Grad("#C73847", "#7A1A38");
    private static readonly IBrush GoldBorderRun = new SolidColorBrush(Color.Parse("#59E6B859"), 1.0);
    private static readonly IBrush StartBorderIdle = Grad("#D9E6B859", "#739E70FA");
    private static readonly IBrush StartBorderRun = Grad("#66E6B859", "#40FF453A");
    private static readonly BoxShadows StartShadowIdle = BoxShadows.Parse("0 3 13 0 #809E70FA");
    private static readonly BoxShadows StartShadowRun = BoxShadows.Parse("0 3 13 0 #80FF3B30");
    private static readonly IBrush SbBorderIdle = new SolidColorBrush(Color.Parse("#B3E6B859"), 1.0);
    private static readonly IBrush GoldSolid = new SolidColorBrush(Color.Parse("#E6B859"), 1.0);
    private static readonly IBrush BlackText = new SolidColorBrush(Colors.Black, 1.0);
    private static readonly IBrush DimText = new SolidColorBrush(Color.Parse("#8CFFFFFF"), 1.0);
    private static readonly IBrush WhiteText = new SolidColorBrush(Colors.White, 1.0);
    private static readonly IBrush TileWhite = Brushes.White;
    private static readonly IBrush TileGreen = new SolidColorBrush(Color.Parse("#4CD97B"), 1.0);
    private static readonly IBrush TileOrange = new SolidColorBrush(Color.Parse("#F5A623"), 1.0);
    private static readonly IBrush TileRed = new SolidColorBrush(Color.Parse("#FF5C5C"), 1.0);
    /// <summary>
    /// Chip values, in the order the chips use them.
    /// </summary>
    private static readonly double[] ChipValues = { 0.5, 1.0, 1.5, 2.0, 3.0 };
    private static readonly IBrush MovieBorderOn = new SolidColorBrush(Color.Parse("#8CE6B859"), 1.0);
    private static readonly IBrush MovieBorderOff = new SolidColorBrush(Color.Parse("#527354B8"), 1.0);
    /// <summary>
    /// Parallel to CaptureResWireNames: indices 0 and 1 (auto, native) have no fixed height, and
    /// index 3 is the 1080 entry ApplyRemotePipelineDefaults selects.
    /// </summary>
    private static readonly int[] CaptureResHeights = { 0, 0, 1440, 1080, 720, 480 };
    private static readonly IBrush PresetOn = new SolidColorBrush(Color.Parse("#E6B85A"), 1.0);
    private static readonly IBrush PresetOff = new SolidColorBrush(Color.Parse("#99140E1C"), 1.0);
    private static readonly IBrush PresetOnFg = Brushes.Black;
    private static readonly IBrush PresetOffFg = new SolidColorBrush(Color.Parse("#E6FFFFFF"), 1.0);
    private static readonly IBrush RingTrackGold = new SolidColorBrush(Color.Parse("#40E6B859"), 1.0);
    private static readonly IBrush RingTrackUrgent = new SolidColorBrush(Color.Parse("#40F28C40"), 1.0);
    private static readonly BannerBrushes GoldBanner = MakeBanner("#E6B859");
    private static readonly BannerBrushes UrgentBanner = MakeBanner("#F28C40");
    /// <summary>
    /// Keys of the display settings group, listed in one fixed order.
    /// </summary>
    private static readonly string[] DisplaySettingsKeys =
    {
        "performance_mode", "max_fps", "capture_res", "motion_enhancement", "depth", "foreground_emphasis",
        "convergence", "convergence_auto", "edge_refinement", "anti_flicker", "anti_flicker_auto",
        "swap_eyes", "invert_depth",
    };
    /// <summary>
    /// Wire names indexed by capture resolution index, in the same order as CaptureResHeights.
    /// </summary>
    private static readonly string[] CaptureResWireNames = { "auto", "native", "1440", "1080", "720", "480" };
    /// <summary>
    /// Bitrate choices in Mbps indexed by RemoteBitrateIndex; 0 means auto, resolved from glasses
    /// width in ResolvedRemoteBitrate.
    /// </summary>
    private static readonly int[] RemoteBitrateSteps = { 0, 10, 20, 40 };

    public sealed partial record DisplayRow(
        DisplayInfo Display,
        bool Selected,
        bool IsGlasses,
        bool ShowMain,
        bool ShowExtended,
        bool ShowMirror,
        bool ShowOverride,
        bool OverrideOn,
        string GlassesBadge,
        bool ShowSeparator)
    {
        /// <summary>
        /// Name and Resolution forward to the wrapped DisplayInfo so the row binds without reaching
        /// into it.
        /// </summary>
        public string Name => Display.Name;
        public string Resolution => Display.ResolutionText;
        /// <summary>
        /// Glasses get their own icon first; other displays pick one of two icons by whether they
        /// are built in.
        /// </summary>
        public string Icon => IsGlasses ? "\uEE2A" : (Display.IsBuiltin ? "\uE586" : "\uE32E");
        /// <summary>
        /// The radio mark is filled only for the selected row.
        /// </summary>
        public string Radio => Selected ? "◉" : "○";
    }
}
