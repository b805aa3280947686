using System.ComponentModel;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace Selrivio.Core;

public sealed partial class AppState : INotifyPropertyChanged
{
    /// <summary>Visible only while the glasses popup is inspecting the preflight:
    /// a confirmed glasses display with no wide mode. Fires on the UI thread — drives the
    /// glasses-popup cable banner and nothing else.</summary>
    public bool CableWarningShown
    {
        get => _cableWarningShown;
        private set
        {
            if (_cableWarningShown == value) return;
            _cableWarningShown = value;
            var cb = CableWarningChanged;
            // The handler and value are captured before posting, so a handler removed afterwards
            // is still the one invoked, and it sees the value of this set, not a later one.
            if (cb != null) Avalonia.Threading.Dispatcher.UIThread.Post(() => cb(value));
        }
    }

    /// <summary>GLASSES popup window just opened: arm the preflight + settle wait.</summary>
    public void GlassesPopupOpened()
    {
        _glassesPopupOpen = true;
        // Only a disconnect seen after this open counts toward the banner.
        _glassesSawDisconnect = false;
        CableWarningShown = false;
    }

    /// <summary>Debug: force the glasses-popup cable banner on/off. Not a source entry point.</summary>
    public void DebugForceCableWarning(bool on) => CableWarningShown = on;

    /// <summary>GLASSES popup closed: drop the arming and banner so Output→Window starts
    /// ungated.</summary>
    public void GlassesPopupClosed()
    {
        _glassesPopupOpen = false;
        _glassesSawDisconnect = false;
        CableWarningShown = false;
        EndAutoStartWait();
    }

    /// <summary>The user switched to Half (explicit choice) — select the Half-SBS
    /// fallback format.</summary>
    public void ChooseHalfSbsFallback()
    {
        // Format index 2 is the Half-SBS choice here; index 1 is Full-SBS.
        SbsFormatIndex = HalfSbs;
        Log("preflight: user chose Half-SBS fallback (cable warning)");
    }

    /// <summary>Preflight re-check on a display-change broadcast (runs after RefreshDisplays).
    /// Tracks the disconnect→replug cycle that arms the cable banner, and runs both timers.</summary>
    private void NotePreflightDisplaysChanged()
    {
        if (!_glassesPopupOpen) return;
        var outD = _selectedOutput;
        var d = outD is null ? null : Displays.FirstOrDefault(x => x.PersistentKey == outD.PersistentKey);
        if (d is null || !IsGlassesEffective(d) || IsUnsettled(d))
        {
            // Glasses gone or forming: no warning and the gate must not fire on the
            // next settle. Anything in flight is moot — cancel it. A vanish counts as
            // "disconnect observed" for the cycle the banner needs.
            _glassesSawDisconnect = true;
            CancelAutoStartSettle("glasses vanished");
            return;
        }
        if (HasWideMode(d))
        {
            if (CableWarningShown) { CableWarningShown = false; Log("preflight: wide mode appeared — cable warning cleared"); }
            ScheduleAutoStartContinue();
            return;
        }
        // Wide mode absent: a START waiting on the settle is abandoned, never queued.
        if (_autoStartSettle is not null)
        {
            CancelAutoStartSettle("wide mode vanished again");
            return;
        }
        // Both are needed. A glasses display seen without a wide mode on its first enumeration
        // after the popup opened, with no vanish in between, never raises the banner.
        if (_glassesSawDisconnect && !CableWarningShown)
        {
            CableWarningShown = true;
            Log($"preflight: glasses re-enumerated without a wide mode — cable warning shown (wide-modes=0)");
        }
    }

    /// <summary>Public read-only accessor for the notice banner. The flag is flipped
    /// inside this class via the private UpdateHalfFallbackBanner.</summary>
    public bool HalfFallbackBannerVisible => _halfFallbackActive;

    // ---- slow-GPU notice ------------------------------------------
    public bool SlowGpuBannerVisible => _slowGpuActive;

    /// Session start: drop every latch so a previous run's notice can't leak
    /// into this one. Raise only on an actual visible→hidden change.
    private void ResetSlowGpuBanner()
    {
        // Clearing the totals also stops inference times from a previous session feeding this
        // session's average.
        _sgTicks = 0; _sgGoodRun = 0; _sgInferMsTotal = 0; _sgFramesTotal = 0;
        if (_slowGpuActive) { _slowGpuActive = false; RaiseOnUi(nameof(SlowGpuBannerVisible)); }
    }

    /// Slow-GPU banner.
    ///
    /// Show:  after a short warm-up, every sample in the ring stays below 8 fps shown,
    ///        with the session's measured infer above 120 ms on average.
    /// Clear: 3 consecutive samples at 8 fps or more.
    private void UpdateSlowGpuBanner(long shown, double inferMsSum, int inferFrames)
    {
        var idx = _sgTicks++;
        if (idx >= 1) { _sgInferMsTotal += inferMsSum; _sgFramesTotal += inferFrames; }   // skip the cold first tick
        // Ticks 0 to 4 are dropped entirely and write no ring slot.
        if (idx < SlowGpuWarmupTicks) return;                                         // warm-up ticks
        var pos = idx % SlowGpuWindow;
        _sgShown[pos] = shown;

        // While shown, only the consecutive good run matters and the ring is not consulted, but it
        // keeps filling. After a clear, all SlowGpuWindow slots must be low again before the
        // banner returns.
        if (_slowGpuActive)
        {
            // Clear on reality: 3 good samples in a row = cured; a low sample resets the run.
            _sgGoodRun = shown >= SlowGpuFps ? _sgGoodRun + 1 : 0;
            if (_sgGoodRun >= SlowGpuClearTicks)
            {
                Log($"slow-gpu notice cleared — shown={shown} fps for {SlowGpuClearTicks} s");
                _slowGpuActive = false;
                RaiseOnUi(nameof(SlowGpuBannerVisible));
            }
            return;
        }

        // The ring is full only once the sweep index reaches SlowGpuWindow ticks past warm-up.
        // With a window of 10 that first happens at idx 14, when slots hold samples 5 to 14.
        if (idx - SlowGpuWarmupTicks + 1 < SlowGpuWindow) return;                     // ring warm (10 ticks)
        for (var i = 0; i < SlowGpuWindow; i++)
            if (_sgShown[i] >= SlowGpuFps) return;                          // any high second = alive
        var heldMs = _sgInferMsTotal;
        var heldN = _sgFramesTotal;
        // At least 3 frames are required, which also keeps the division off zero. For example,
        // 1300 ms over 10 frames averages 130 ms and passes a 120 ms threshold.
        if (heldN < SlowGpuMinFrames || heldMs / heldN <= SlowGpuInferMs) return;
        Log($"slow-gpu notice: shown<{SlowGpuFps} fps for {SlowGpuWindow} s" +
            $" · session infer avg={heldMs / heldN:0.0} ms over {heldN} frames");
        _slowGpuActive = true;
        // Start the clearing run from zero so samples from before the show can't count toward
        // clearing it.
        _sgGoodRun = 0;
        RaiseOnUi(nameof(SlowGpuBannerVisible));
    }

    /// Half-SBS cable banner. Shown only when: session running, not remote mode,
    /// format not Full-SBS, not single-glasses, and the chosen output display has NO wide
    /// mode in its enumerated list.
    private void UpdateHalfFallbackBanner()
    {
        // Remote mode is single-display — the glasses half fallback is meaningless.
        if (_remoteScreenMode)
        {
            if (_halfFallbackActive)
            {
                _halfFallbackActive = false;
                RaiseOnUi(nameof(HalfFallbackBannerVisible));
            }
            return;
        }

        bool shouldShow = false;
        // Index 1 is Full-SBS. The check uses the session's output key, not the current selection,
        // so the banner follows the display the running pipeline actually writes to.
        if (IsRunning && _sbsFormatIndex != 1 && !_singleGlassesMode)
        {
            var key = _sessionOutputKey;
            if (key is not null)
            {
                var outputInfo = Displays.FirstOrDefault(d => d.PersistentKey == key);
                if (outputInfo is not null && IsGlassesEffective(outputInfo))
                    shouldShow = !HasWideMode(outputInfo);
            }
        }
        // Only a real change raises the property; only showing is logged.
        if (shouldShow == _halfFallbackActive) return;
        _halfFallbackActive = shouldShow;
        if (shouldShow) Log("panel: Half-SBS cable banner shown");
        RaiseOnUi(nameof(HalfFallbackBannerVisible));
    }

    private void RestartIfRunning()
    {
        if (!IsRunning) return;
        _ = RunChain(async () => { StopPipeline(); await StartPipelineAsync(); });
    }

    /// <summary>Restart the pipeline if the user wanted it running. Used by the
    /// dead-thread recovery: a session whose capture/depth thread died is reset
    /// and brought back instead of left frozen.</summary>
    private void RestartIfWanted()
    {
        // Unlike RestartIfRunning, this also brings back a session that is no longer running, as
        // long as the user still wants it.
        if (!_wantRunning) return;
        _ = RunChain(async () => { StopPipeline(); await StartPipelineAsync(); });
    }

    /// <summary>Anti-poison topology save: never persist a plan where a glasses
    /// output sits wide. Sweeps wide glasses to their largest narrow mode first, then saves
    /// only once no glasses output is left wide and no connected display is OFF.</summary>
    private void AntiPoisonSave(string why)
    {
        bool hasGlasses = false, wideLeft = false;
        foreach (var d in DisplayManager.Enumerate())
        {
            // The own virtual screen is never swept and never counts as glasses.
            if (d.IsOwnVirtual) continue;
            if (!IsGlassesEffective(d)) continue;
            hasGlasses = true;
            if (DisplayModes.CurrentMode(d.DeviceName) is not { IsWide: true }) continue;
            // No matching narrow = nothing to sweep to; the output stays wide and the save is skipped.
            var n = DisplayModes.ListModes(d.DeviceName).Where(m => !m.IsWide)
                .OrderByDescending(m => (long)m.W * m.H).ThenBy(m => Math.Abs(m.Hz - 60))
                .Select(m => (DisplayModes.Mode?)m).FirstOrDefault();
            if (n is not null) { Log($"anti-poison: {d.DeviceName} sits wide → {n}"); DisplayModes.ApplyOutputMode(d.DeviceName, n.Value); }
            // Re-read after applying, so wideLeft reflects the mode actually in effect, whether or
            // not the apply took hold.
            if (DisplayModes.CurrentMode(d.DeviceName) is { IsWide: true }) wideLeft = true;
        }
        // With no glasses present nothing is saved at all.
        if (!hasGlasses) return;
        if (wideLeft) { Log($"anti-poison save ({why}) skipped: glasses still wide (SBS on)"); return; }
        // A display still OFF: the arrangement is broken and saving it would persist it.
        if (VirtualScreenWin.HasInactiveTargets())
        { Log($"anti-poison save ({why}) skipped: a connected display is OFF — saving would persist the broken arrangement"); return; }
        VirtualScreenWin.SaveCurrentTopology(why);
    }

    /// <summary>True while the session's displays owe the user a real desktop and
    /// don't have one: a detach in flight, or a session target no longer active while
    /// a target sits OFF.</summary>
    private bool ArrangementOwed()
    {
        if (_panelsWereDetached) return true;
        if (_sessionTargets.Count == 0) return false;
        var active = VirtualScreenWin.ActiveTargets();
        // Both conditions are required: a session target missing from the active set and some
        // target sitting OFF.
        return _sessionTargets.Any(n => !active.Contains(n)) && VirtualScreenWin.HasInactiveTargets();
    }

    /// <summary>Extended belongs to the neighbours: no display may sit as a mirror or
    /// OFF once the session no longer owes one.</summary>
    private void AssertExtended(string why)
    {
        bool clone = DisplayManager.Enumerate().Any(d => d.IsMirrored);
        bool inactive = VirtualScreenWin.HasInactiveTargets();
        if (!clone && !inactive) return;
        Log($"assert extended ({why}): clone={clone} inactive={inactive}");
        DisplayModes.ForceExtend();
        // Blocking wait between ForceExtend and re-enumerating, so RefreshDisplays runs after the
        // extend request.
        Thread.Sleep(1200);
        RefreshDisplays();
        // Cleared only after extending, so ArrangementOwed stops reporting a detach in flight.
        _panelsWereDetached = false;
    }

    /// <summary>One quiet sweep attempt: detach a stray "Selrivio" virtual screen left
    /// on the desktop (a past auto-start or an aborted session can do this without the
    /// pipeline ever running). Bounded to 3 attempts; while idle the virtual display
    /// driver is powered down.</summary>
    private Task StraySweepAsync() => RunChain(() =>
    {
        if (!IsRunning && !_wantRunning && !_virtualActive
            && _straySweepAttempts < 3 && VirtualScreenWin.IsActiveInTopology())
        {
            // The counter is never reset here, so at most 3 detaches happen across passes.
            _straySweepAttempts++;
            Log($"quiet sweep {_straySweepAttempts}/3: stray virtual screen — detaching");
            VirtualScreenWin.Detach();
            RefreshDisplays();
            if (_straySweepAttempts == 3) Log("quiet sweep: giving up until the next session (clone is harmless)");
        }
        if (!IsRunning && !_wantRunning && !_virtualActive)
        {
            // The driver is powered down on every idle pass, whether or not a sweep attempt ran.
            VddPower.DisableBlocking();
            // Interruption-owed cleanup: an interrupted session must not leave the desktop a
            // detached clone.
            if (ArrangementOwed()) AssertExtended("quiet sweep");
        }
        return Task.CompletedTask;
    });

    /// <summary>Test: briefly attach the virtual screen at 1920×1080, then detach it and
    /// power the virtual display driver down again.</summary>
    public Task VdTestAsync() => RunChain(async () =>
    {
        // A null serial is logged as FAILED, and the detach and power-down still run.
        var serial = await VirtualScreenWin.EnsureAttachedAsync(1920, 1080);
        Log($"vdtest attach → {serial ?? "FAILED"}");
        RefreshDisplays();
        await Task.Delay(1500);
        VirtualScreenWin.Detach();
        Log("vdtest detached");
        RefreshDisplays();
        VddPower.DisableBlocking();
    });

    // -------------------------------------------------------------- reconcile

    /// <summary>Watcher/broadcast gate: observe the desktop and react to REAL divergence.
    /// A live session whose source or output display vanished → stop; whose output changed
    /// position/size → restart against the new desktop state. An idle session that still wants
    /// to run and now has both displays → start. Nothing restarts a healthy pipeline.</summary>
    private async Task ReconcileAsync()
    {
        await RunChain(async () =>
        {
            RefreshDisplays();

            if (_remoteScreenMode)
            {
                // Remote mode reconcile: the single "display" is the source. Gone → stop and
                // wait for it to come back; reappeared while the user still wants the session →
                // restart through the same grant chokepoint a user start would take.
                if (IsRunning)
                {
                    var src = Displays.FirstOrDefault(d => d.PersistentKey == _sessionSourceKey);
                    if (src == null)
                    {
                        StopPipeline();
                        SetStatus("st_waiting_source");
                    }
                }
                else if (_wantRunning && _selectedSource != null && RemoteReadyToStart)
                {
                    // Plans that are neither unlimited nor Pro need an unexpired grant chunk, and
                    // a missing expiry counts as expired. The grant request is posted to the UI
                    // thread and this pass does not start. Without a stored license token, nothing
                    // is requested or started.
                    if (!Entitlement.IsUnlimited && Entitlement.Plan != Plan.Pro
                        && (_grantChunkExpiresAt is not { } rexp || DateTimeOffset.UtcNow >= rexp))
                    {
                        if (TokenStore.Get("license") is { } rlt)
                            Dispatcher.UIThread.Post(() => RequestGrant(rlt, initial: true));
                        return;
                    }
                    await StartPipelineAsync();
                }
                return;
            }

            if (IsRunning)
            {
                var src = Displays.FirstOrDefault(d => d.PersistentKey == _sessionSourceKey);
                var outD = Displays.FirstOrDefault(d => d.PersistentKey == _sessionOutputKey);
                if (src == null || outD == null)
                {
                    // Source or output gone → stop and wait for it to come back.
                    StopPipeline();
                    // When both displays are gone, the output status wins.
                    SetStatus(outD == null ? "st_waiting_output" : "st_waiting_source");
                }
                // Output mode/position changed under us (fullscreen, another app moved it) →
                // a new pipeline restart against the new desktop state.
                else if (outD.Bounds.Left != _sessionOutputBounds.Left || outD.Bounds.Top != _sessionOutputBounds.Top
                      || outD.Bounds.Right != _sessionOutputBounds.Right || outD.Bounds.Bottom != _sessionOutputBounds.Bottom)
                {
                    Log("reconcile: output mode/bounds changed → restart");
                    StopPipeline();
                    await StartPipelineAsync();
                }
                return;
            }

            // Single-glasses mode starts without a selected source.
            if (_wantRunning && (_selectedSource != null || _singleGlassesMode) && _selectedOutput != null)
            {
                // Grant-loss gate: a user who still WANTS the session but holds no current
                // grant chunk requests a new grant instead of starting.
                if (!Entitlement.IsUnlimited && Entitlement.Plan != Plan.Pro
                    && (_grantChunkExpiresAt is not { } exp || DateTimeOffset.UtcNow >= exp))
                {
                    if (TokenStore.Get("license") is { } lt)
                        Dispatcher.UIThread.Post(() => RequestGrant(lt, initial: true));
                    return;
                }
                await StartPipelineAsync();
                return;
            }

            // Anti-poison (only outside a session): a glasses output without a wide mode while
            // idle means a poisoned topology was saved. Sweep it then save, at most 3 times.
            if (!_wantRunning)
                if (_antiPoisonAttempts < 3
                    && Displays.Any(d => !d.IsOwnVirtual && IsGlassesEffective(d) && !HasWideMode(d)))
                {
                    _antiPoisonAttempts++;
                    AntiPoisonSave($"idle heal {_antiPoisonAttempts}/3");
                }
        });
    }

    /// <summary>Unsettled mid-transition: no enumerable modes AND flagged Transitional.</summary>
    private static bool IsUnsettled(DisplayInfo d) =>
        d.IsTransitional && DisplayModes.ListModes(d.DeviceName).Count == 0;

    // Session context for the log: which modes the output offers, then the settings
    // and license state. One line each.
    private void LogSessionContext(DisplayInfo output, bool single)
    {
        // Logging failures are swallowed so session start is never interrupted by them.
        try
        {
            var modes = DisplayModes.ListModes(output.DeviceName);
            var wide = modes.Where(m => m.IsWide).ToList();
            // The best wide mode tie-breaks on the highest refresh rate, unlike the sweep's
            // preference for nearest 60 Hz.
            var bestW = wide.OrderByDescending(m => (long)m.W * m.H).ThenByDescending(m => m.Hz).Select(m => (DisplayModes.Mode?)m).FirstOrDefault();
            var bestN = modes.Where(m => !m.IsWide).OrderByDescending(m => (long)m.W * m.H).ThenByDescending(m => m.Hz).Select(m => (DisplayModes.Mode?)m).FirstOrDefault();
            static string F(DisplayModes.Mode? m) => m is null ? "none" : $"{m.Value.W}×{m.Value.H} @ {m.Value.Hz} Hz";
            Log($"modes[{output.Name}]: {modes.Count} usable · wide={wide.Count} (best {F(bestW)}) · best narrow {F(bestN)}");
            LogSettingsAndLicense(single);
        }
        catch { }
    }

    // Settings + license state for support.
    private void LogSettingsAndLicense(bool single = false)
    {
        try
        {
            // The first active preset wins, and "-" means none.
            var preset = PresetGeneralActive ? "general" : PresetStillActive ? "still"
                       : PresetMovieActive ? "movie" : PresetMotionActive ? "motion" : "-";
            Log($"settings: preset={preset} depth={_depthStrength:0.0} fg={_foregroundEmphasis:0.0} conv={_convergence:0.00} " +
                $"edge={(int)_edgeRefinement} flicker={_smoothing:0.00} format={_sbsFormatIndex} ratio={_outputRatioIndex} " +
                $"maxfps={_maxFps} depthq={PerformanceModeName(_performanceModeIndex)} capres={_captureResIndex} movie={_movieSync} blank={_blankSourceDuringConvert} single={single}");
            var lim = _entitlement.Limits;
            Log($"license: start plan={_entitlement.Plan}" + (_entitlement.IsUnlimited ? " (unlimited)"
                : $" caps depth={lim.DepthMax?.ToString() ?? "-"} fps={lim.FpsMax?.ToString() ?? "-"} h={lim.CaptureMaxH?.ToString() ?? "-"}"));
        }
        catch { }
    }
}
