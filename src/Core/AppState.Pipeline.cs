/*
 * Runs one stereo-conversion session from start to stop. StartPipelineAsync checks preconditions,
 * loads the depth model and readies the renderer, and may switch the output display mode while
 * remembering the old one. In single-glasses mode it attaches a virtual screen as the source; it
 * then opens the output window, starts capture into the hub, and launches the depth loop and
 * render thread. RenderLoop paces frames and skips redraws when none of its tracked inputs
 * changed. StopPipeline bumps _renderGeneration so the loop exits, then tears everything down;
 * only when _wantRunning is false does it also restore the display mode and arrangement.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;

namespace Selrivio.Core;

public sealed partial class AppState : INotifyPropertyChanged
{
    // ───────────────── pipeline ─────────────────

    private async Task StartPipelineAsync()
    {
        // While EULA acceptance is pending, the start is refused. _wantRunning is cleared and the
        // request is handed to EulaAcceptRequested listeners.
        if (_eulaPending != null)
        {
            Log("start refused: EULA acceptance pending");
            _wantRunning = false;
            EulaAcceptRequested?.Invoke();
            return;
        }
        // StopPipeline bumps the render generation and joins the old thread, so the old loop sees
        // a stale generation and leaves before a new window and thread are built.
        if (_renderThread?.IsAlive ?? false)
        {
            Log("start while a render loop is alive → stopping the old session first");
            StopPipeline();
        }
        // Remote mode uses its own pipeline and skips every step below.
        if (_remoteScreenMode)
        {
            await StartRemotePipelineAsync();
            return;
        }

        // In single-glasses mode, source starts as the output itself and is replaced by the
        // virtual screen further down.
        bool single = _singleGlassesMode;
        _straySweepAttempts = 0;
        _antiPoisonAttempts = 0;

        var output = SelectedOutput;
        // A missing output or source only sets a waiting status; _wantRunning is left as it was.
        if (output == null) { SetStatus("st_waiting_output", null); return; }
        var source = single ? output : SelectedSource;
        if (source == null) { SetStatus("st_waiting_source", null); return; }
        if (IsUnsettled(output) || IsUnsettled(source))
        {
            Log("display still renegotiating (" + (IsUnsettled(output) ? output : source).Name + ") — waiting");
            SetStatus("st_negotiating", null);
            return;
        }

        // Single-glasses mode needs the VDD device node plus either the installed driver or
        // healthy tasks. Otherwise the mode is switched off, and setup is offered if its files
        // exist; if not, the failure event is raised.
        if (single && (!VddPower.DevNodePresent || (!VirtualScreenWin.DriverInstalled && !VddPower.TasksHealthy())))
        {
            _wantRunning = false;
            SingleGlassesMode = false;
            SetStatus("st_ready", null);
            if (VddSetup.FilesPresent) VddSetupOffered?.Invoke();
            else VddSetupFailed?.Invoke();
            return;
        }
        // Anything other than Half-SBS in single-glasses mode needs a wide mode on the output, so
        // if ListModes reports none the start is abandoned.
        if (single && _sbsFormatIndex != HalfSbs && !DisplayModes.ListModes(output.DeviceName).Any(m => m.IsWide))
        {
            _wantRunning = false;
            StopPipeline();
            SetStatus("st_need_g3d", null);
            return;
        }
        if (single && _sbsFormatIndex == HalfSbs)
            Log("single-glasses start: Half-SBS output on " + output.Name + " (no wide mode needed)");

        LogSessionContext(output, single);
        SetStatus("st_starting", null);
        GraphicsDevice.EnsureInitialized();
        await PrepareDepthAndRendererAsync();

        // The user's pinned mode is looked up by PersistentKey. When a wide mode is forced, a
        // non-wide pin is dropped so SelectTargetMode can pick a wide one, and format index 1
        // replaces SbsFormatIndex.
        DisplayModes.Mode? pinned = _outputModePrefs.TryGetValue(output.PersistentKey, out var pref) ? pref : null;
        bool forceWide = single && _sbsFormatIndex != HalfSbs;
        if (forceWide && pinned is { IsWide: false }) pinned = null;

        _sessionTargets = VirtualScreenWin.ActiveTargets();
        var targetMode = DisplayModes.SelectTargetMode(output, forceWide ? 1 : SbsFormatIndex, forceWide || IsGlassesEffective(output), pinned);
        var previousMode = DisplayModes.CurrentMode(output.DeviceName);
        if (targetMode is { } mode)
        {
            // Mirroring is sampled before the mode change, so ForceExtend below runs only when the
            // change itself introduced mirroring.
            bool wasMirrored = DisplayManager.Enumerate().Any(d => d.IsMirrored);
            int rc = DisplayModes.ApplyOutputMode(output.DeviceName, mode);
            // The fallback applies only when a pinned mode was refused (nonzero rc) and Auto
            // yields a different mode. The UI selection is then reset to the first option under
            // _suppressSelection, and SelectedOutputMode is raised.
            if (rc != 0 && pinned.HasValue
                && DisplayModes.AutoTargetMode(output, forceWide ? 1 : SbsFormatIndex, forceWide || IsGlassesEffective(output)) is { } auto
                && auto != mode)
            {
                Log($"apply mode: explicit pick {mode} refused (rc={rc}) → retrying with Auto {auto}");
                if (auto != previousMode) DisplayModes.ApplyOutputMode(output.DeviceName, auto);
                else Log("apply mode: Auto equals the current mode — kept");
                _suppressSelection = true;
                _selectedOutputMode = OutputModeOptions.Count > 0 ? OutputModeOptions[0] : null;
                _suppressSelection = false;
                Raise(nameof(SelectedOutputMode));
            }
            // The pre-session mode is remembered so StopPipeline can restore it. This only happens
            // when the previous mode was known, and not on a restart that kept the changed mode.
            if (previousMode.HasValue && _modeChangedDevice == null)
            {
                _modeChangedDevice = output.DeviceName;
                _originalOutputMode = previousMode;
            }
            SetStatus("st_switching", null);
            // The fixed 1.2 s waits let the topology settle before displays are enumerated again.
            await Task.Delay(1200);
            var displays = DisplayManager.Enumerate();
            if (!wasMirrored && displays.Any(d => d.IsMirrored))
            {
                DisplayModes.ForceExtend();
                await Task.Delay(1200);
                displays = DisplayManager.Enumerate();
            }
            // Display records are fetched again by PersistentKey because a mode change can alter
            // bounds and pixel size; the old record is kept if the display is not found. The
            // backing fields are set directly and both properties are raised afterwards.
            output = displays.FirstOrDefault(d => d.PersistentKey == output.PersistentKey) ?? output;
            source = displays.FirstOrDefault(d => d.PersistentKey == source.PersistentKey) ?? source;
            _selectedOutput = output;
            if (!single) _selectedSource = source;
            Raise(nameof(SelectedOutput));
            Raise(nameof(SelectedSource));
        }

        if (single)
        {
            // The virtual screen's working size comes from the target mode, or from the current
            // mode when no target was chosen.
            var (workW, workH) = VirtualScreenWin.WorkingSizeFor(targetMode ?? DisplayModes.CurrentMode(output.DeviceName));
            Log($"virtual screen: working size {workW}×{workH} (from output mode {(targetMode ?? DisplayModes.CurrentMode(output.DeviceName))?.ToString() ?? "?"})");
            // A failed attach, or a virtual screen that does not show up in Displays, both stop
            // the session with the vd_failed error and clear _wantRunning.
            if (await VirtualScreenWin.EnsureAttachedAsync(workW, workH) == null)
            {
                _wantRunning = false;
                StopPipeline();
                SetStatus("st_error", L["vd_failed"]);
                return;
            }
            _virtualActive = true;
            RefreshDisplays();
            var virtualScreen = Displays.FirstOrDefault(d => d.IsOwnVirtual);
            if (virtualScreen == null)
            {
                _wantRunning = false;
                StopPipeline();
                SetStatus("st_error", L["vd_failed"]);
                return;
            }
            source = virtualScreen;
            // Every screen except the output is detached; _panelsWereDetached records this.
            VirtualScreenWin.DetachOtherScreens(output.Name);
            _panelsWereDetached = true;
            await Task.Delay(800);
            RefreshDisplays();
            source = Displays.FirstOrDefault(d => d.IsOwnVirtual) ?? source;
            output = Displays.FirstOrDefault(d => d.PersistentKey == output.PersistentKey) ?? output;
            // Changing the topology can drop the wide mode, so the wanted width×height is
            // re-applied up to 3 times. Only W and H are compared, and each retry waits 1.2 s
            // before display records are fetched again.
            if (targetMode is { } wanted)
            {
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    var current = DisplayModes.CurrentMode(output.DeviceName);
                    if (current is { } cur && cur.W == wanted.W && cur.H == wanted.H) break;
                    Log($"wide mode lost after VDD topology ({current?.W}×{current?.H}) — re-asserting {wanted.W}×{wanted.H}");
                    DisplayModes.ApplyOutputMode(output.DeviceName, wanted);
                    await Task.Delay(1200);
                    RefreshDisplays();
                    source = Displays.FirstOrDefault(d => d.IsOwnVirtual) ?? source;
                    output = Displays.FirstOrDefault(d => d.PersistentKey == output.PersistentKey) ?? output;
                }
            }
            // All windows are moved onto the virtual screen, which is now the capture source.
            WindowMigration.MoveAllTo(source.Bounds, 0);
        }
        else if (_virtualActive || VirtualScreenWin.IsActiveInTopology())
        {
            VirtualScreenWin.Detach();
            _virtualActive = false;
            RefreshDisplays();
            output = Displays.FirstOrDefault(d => d.PersistentKey == output.PersistentKey) ?? output;
            source = Displays.FirstOrDefault(d => d.PersistentKey == source.PersistentKey) ?? source;
        }

        // An aspect ratio of 3.2 or more counts as wide. For example, 3840×1080 gives 3.56 →
        // Full-SBS with 1920 px per eye, while 1920×1080 gives 1.78 → Half-SBS with 960 px per
        // eye. A zero height counts as not wide.
        bool wideOutput = output.PixelHeight > 0 && (double)output.PixelWidth / output.PixelHeight >= 3.2;
        PerEyeText = $"{output.PixelWidth / 2}×{output.PixelHeight} px / eye · " + (wideOutput ? "Full-SBS" : "Half-SBS");
        ApplyCaptureFit(_renderer, output, _captureResIndex == 0);
        // The session's source and output identity, bounds and refresh rate are kept in fields;
        // RenderLoop reads _sessionRefreshHz when pacing without a cap.
        _sessionSourceKey = source.PersistentKey;
        _sessionOutputKey = output.PersistentKey;
        _sessionOutputBounds = output.Bounds;
        _sessionRefreshHz = output.RefreshHz;

        // An output window left over from an earlier session is closed before the new one is
        // created.
        if (_output != null)
        {
            Log("orphan output window at start — closing it (backstop)");
            _output.Close();
        }
        _output = new OutputWindow();
        _output.Show(output.Bounds);
        // Eye size is half the window width by the full height, clamped to at least 1 so a
        // zero-size window gives no zero dimension.
        _renderer.PresentEyeWidth = Math.Max(1, _output.Width / 2);
        _renderer.PresentEyeHeight = Math.Max(1, _output.Height);
        Log($"output window: {output.Bounds.Left},{output.Bounds.Top} {_output.Width}×{_output.Height} on {output.Name}");
        _sessionSource = source;
        // The blankout covers the source only in normal mode; in single-glasses mode the source is
        // the virtual screen.
        if (_blankSourceDuringConvert && !single) ShowBlankout();

        // On failure StartCapture has already stopped the pipeline and set the status, so the
        // method just returns.
        if (!StartCapture(source, EffectiveMaxFps)) return;
        if (_monitorEnabled)
            ResolutionText = $"{_capture.CaptureWidth}×{_capture.CaptureHeight} px";
        // The reported format follows the mode's IsWide flag (target mode, else current mode), not
        // the aspect test above.
        SetSessionFormat((targetMode ?? DisplayModes.CurrentMode(output.DeviceName)) is { IsWide: true } ? "Full-SBS" : "Half-SBS");
        if (single) MouseFence.Engage(source.Bounds);

        // maxFps is captured once so the render thread keeps the value from session start.
        int maxFps = EffectiveMaxFps;
        StartLoops("selrivio.render", gen => RenderLoop(maxFps, gen));
        ResetSlowGpuBanner();
        IsRunning = true;

        Log($"session: {source.Name} → {output.Name} · mode={(single ? "single-glasses" : "normal")} · capture {_capture.CaptureWidth}×{_capture.CaptureHeight} · output {output.PixelWidth}×{output.PixelHeight} @ {output.RefreshHz} Hz {(wideOutput ? "Full-SBS" : "Half-SBS")}");
        ReportOutputDisplay(output.Name, output.PixelWidth, output.PixelHeight, output.RefreshHz, wideOutput ? "full" : "half", single ? "single" : "normal");
        SetStatus("st_running", null);
        MaybeShowStartHint();
        UpdateHalfFallbackBanner();
    }

    /// <summary>Captures the source into the hub (onFrame runs first on each frame); false when
    /// capture can't start, after the session was stopped to wait for the display.</summary>
    private bool StartCapture(DisplayInfo source, int maxFps, Action? onFrame = null)
    {
        // A new CaptureService is created on every call. Each frame runs the optional hook first,
        // then increments the capture counter, then hands the texture to the hub.
        _capture = new CaptureService();
        _capture.OnFrame = (tex, w, h) =>
        {
            onFrame?.Invoke();
            Interlocked.Increment(ref _captureCount);
            _hub.Ingest(tex, w, h);
        };
        _capture.OnStopped = ex => Log($"capture stopped on {source.Name}: {ex?.Message}");
        try
        {
            _capture.Start(source.Hmonitor, maxFps);
            return true;
        }
        catch (Exception ex)
        {
            // _wantRunning is untouched here, so the session remains wanted while the status shows
            // negotiating.
            Log($"capture start failed on {source.Name}: {ex.Message} — waiting");
            StopPipeline();
            SetStatus("st_negotiating", null);
            return false;
        }
    }

    /// <summary>Starts the depth loop and the render thread running renderLoop(generation), with the
    /// fps counters from zero. Shared by the local and the remote pipeline.</summary>
    private void StartLoops(string threadName, Action<int> renderLoop)
    {
        // _estimator must be non-null, which PrepareDepthAndRendererAsync ensures before this is
        // called.
        _depthLoop = new DepthLoop(_estimator!, () => Interlocked.Increment(ref _depthCount));
        _depthLoop.Start();
        _renderRunning = true;
        // The generation is read before the thread starts and passed to renderLoop. Once
        // StopPipeline increments _renderGeneration, RenderAlive(gen) turns false and the loop
        // ends.
        int gen = Volatile.Read(ref _renderGeneration);
        _renderThread = new Thread(() => renderLoop(gen))
        {
            Name = threadName,
            IsBackground = true,
            Priority = ThreadPriority.Highest
        };
        _renderThread.Start();
        // The fps counters are zeroed after both loops have started.
        Interlocked.Exchange(ref _captureCount, 0);
        Interlocked.Exchange(ref _renderCount, 0);
        Interlocked.Exchange(ref _depthCount, 0);
    }

    /// <summary>Loads the depth model once and readies the estimator and renderer for a new
    /// session. Shared by the local and the remote pipeline.</summary>
    private async Task PrepareDepthAndRendererAsync()
    {
        // The model loads only once, on a worker thread via Task.Run. The performance mode is read
        // before the await, so _loadedPerformanceMode reflects the model actually loaded even if
        // the setting changes during the load.
        if (_estimator == null)
        {
            SetStatus("st_loading", null);
            string modelPath = ModelPathForMode();
            int modeAtLoad = _performanceModeIndex;
            _estimator = await Task.Run(() => new DepthEstimator(modelPath));
            _estimator.SkipUnchangedFrames = SkipUnchangedFrames;
            _loadedPerformanceMode = modeAtLoad;
            _hub.Attach(_estimator);
            EngineText = _estimator.Engine;
            Log($"model ready · quality={PerformanceModeName(modeAtLoad)} · {Path.GetFileName(modelPath)} · input {_estimator.InputWidth}×{_estimator.InputHeight} · {_estimator.Engine}");
        }
        _renderer ??= new StereoRenderer();
        _hub.Configure(_renderer);
        // The provider ignores its argument and returns the latest depth texture with the current
        // shift, or null when no depth exists yet.
        _renderer.DepthProvider = _ => _estimator.LatestTexture is { } depth ? (depth, _estimator.CurrentDepthShift) : null;
        _estimator.FrameSource = _renderer.ColorFrame;
        _renderer.LatestDepthSeq = () => _estimator.LatestPublishedSeq;
        ApplyCaptureFit(_renderer, null, false);
        // Temporal depth state, renderer state and auto convergence (0.55) start fresh for each
        // session.
        _estimator.ResetTemporal();
        _renderer.ResetForNewSession();
        _autoConvergenceValue = 0.55f;
        // The estimator keeps its depth map only when a depth dump is requested.
        _estimator.DebugKeepMap = DumpDepthPath != null;
        PushParams();
    }

    private void RenderLoop(int maxFps, int gen)
    {
        // keep the system and the display awake while rendering
        SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED);
        try
        {
            // The shared fields are copied into locals so the loop uses one consistent set; if any
            // is missing, the loop exits at once.
            var window = _output;
            var renderer = _renderer;
            var estimator = _estimator;
            if (window?.Rtv == null || renderer == null || estimator == null) return;

            // For example, with a 10,000,000 Hz Stopwatch and maxFps 60, one frame lasts 166,666
            // ticks. maxFps 0 turns pacing off.
            long frameTicks = maxFps > 0 ? Stopwatch.Frequency / maxFps : 0;
            long nextDue = Stopwatch.GetTimestamp();
            long ticks = 0;
            bool haveLast = false;
            ulong lastColorSeq = 0, lastDepthSeq = 0;
            DepthTexture lastDepth = null;
            long lastDepthGen = 0;
            Vector2 lastShift = default;
            StereoRenderer.RenderParams lastParams = default;
            float lastMotionScale = 0f;
            long lastOsdKey = 0;
            int lastW = 0, lastH = 0;
            bool skipWait = false;

            while (RenderAlive(gen))
            {
                // The wait on the window's frame slot (at most 1000 ms) is skipped on the
                // iteration right after an idle skip.
                if (!skipWait) window.WaitForNextFrameSlot(1000);
                skipWait = false;

                if (frameTicks > 0)
                {
                    long now = Stopwatch.GetTimestamp();
                    if (now < nextDue)
                    {
                        int sleepMs = (int)((nextDue - now) * 1000 / Stopwatch.Frequency);
                        if (sleepMs > 0) Thread.Sleep(sleepMs);
                    }
                    // The deadline advances by one frame but never trails "now" by more than one
                    // frame. After a long stall, at most one catch-up frame follows instead of a
                    // burst.
                    nextDue = Math.Max(nextDue + frameTicks, Stopwatch.GetTimestamp() - frameTicks);
                }

                // Until the renderer holds a captured frame, the loop polls every 8 ms.
                if (!renderer.HasFrame)
                {
                    Thread.Sleep(8);
                    continue;
                }

                if (_autoConvergence)
                {
                    // Auto convergence eases toward min(1, mean depth + 0.15) by 6% of the gap per
                    // frame, ignoring gaps of 0.003 or less. With mean 0.5 and a value of 0.55,
                    // the target is 0.65, the gap 0.1, and the new value 0.556.
                    float delta = Math.Min(1f, estimator.CurrentMeanDepth + 0.15f) - _autoConvergenceValue;
                    if (Math.Abs(delta) > 0.003f) _autoConvergenceValue += 0.06f * delta;
                    var cp = renderer.Params; cp.Convergence = _autoConvergenceValue; renderer.Params = cp;
                }
                renderer.MotionDepthScale = estimator.MotionDepthScale;

                var depth = estimator.LatestTexture;
                long depthGen = depth != null ? Volatile.Read(ref depth.Generation) : 0;
                ulong colorSeq = renderer.NewestSeq;
                // The published depth sequence counts as a change only when MovieSync is on;
                // otherwise it is fixed at 0.
                ulong depthSeq = renderer.Params.MovieSync ? estimator.LatestPublishedSeq : 0;
                var shift = estimator.CurrentDepthShift;
                var prm = renderer.Params;
                float motionScale = renderer.MotionDepthScale;
                long osdKey = renderer.OsdKey;

                // A frame is skipped only if every tracked input matches the last rendered frame:
                // color seq, depth texture reference and generation, depth seq, shift, params,
                // motion scale, OSD key and window size.
                bool unchanged = haveLast && colorSeq == lastColorSeq && ReferenceEquals(depth, lastDepth)
                    && depthGen == lastDepthGen && depthSeq == lastDepthSeq && shift == lastShift
                    && prm.Equals(lastParams) && motionScale == lastMotionScale && osdKey == lastOsdKey
                    && window.Width == lastW && window.Height == lastH;
                if (unchanged)
                {
                    // A skip still counts as a rendered frame for the fps display, adds 1 tick (a
                    // real render adds 2), and avoids the frame-slot wait next time.
                    skipWait = true;
                    Interlocked.Increment(ref _renderCount);
                    Interlocked.Increment(ref _idleSkipped);
                    ticks++;
                    // Without an fps cap, an idle loop sleeps about one refresh interval, assuming
                    // at least 30 Hz. At 60 Hz that is 1000/60 = 16 ms; at 24 Hz it is 33 ms.
                    if (frameTicks <= 0)
                        Thread.Sleep(Math.Max(1, 1000 / Math.Max(_sessionRefreshHz, 30)));
                    continue;
                }

                haveLast = true;
                lastColorSeq = colorSeq;
                lastDepth = depth;
                lastDepthGen = depthGen;
                lastDepthSeq = depthSeq;
                lastShift = shift;
                lastParams = prm;
                lastMotionScale = motionScale;
                lastOsdKey = osdKey;
                lastW = window.Width;
                lastH = window.Height;

                var rtv = window.Rtv;
                // A window that lost its render target ends the loop.
                if (rtv == null) return;
                renderer.Render(depth, shift, rtv, window.Width, window.Height);
                window.Present(1);
                Interlocked.Increment(ref _renderCount);
                ticks += 2;

                // The dumps run once, when ticks pass 150 (about 75 real renders, fewer if skips
                // are mixed in), and are guarded by _dumped.
                if ((DumpFramePath != null || DumpDepthPath != null) && !_dumped && ticks > 150)
                {
                    _dumped = true;
                    if (DumpFramePath != null)
                    {
                        byte[] frame;
                        // The backbuffer readback runs under GraphicsDevice.Lock.
                        lock (GraphicsDevice.Lock) frame = window.ReadBackbuffer();
                        if (frame != null) SavePng(DumpFramePath, frame, window.Width, window.Height);
                    }
                    if (DumpDepthPath != null)
                    {
                        var map = estimator.SnapshotDepth(out int dw, out int dh);
                        if (map != null)
                        {
                            // Depth values are scaled by 255, clamped to 0..255 and written as
                            // opaque gray RGBA pixels.
                            var gray = new byte[dw * dh * 4];
                            for (int i = 0; i < dw * dh; i++)
                            {
                                byte v = (byte)Math.Clamp(map[i] * 255f, 0f, 255f);
                                gray[i * 4] = v;
                                gray[i * 4 + 1] = v;
                                gray[i * 4 + 2] = v;
                                gray[i * 4 + 3] = 255;
                            }
                            SavePng(DumpDepthPath, gray, dw, dh);
                            var input = estimator.SnapshotInput();
                            if (input != null)
                            {
                                // BGRA → RGBA
                                for (int i = 0; i < input.Length; i += 4)
                                    (input[i], input[i + 2]) = (input[i + 2], input[i]);
                                // The model input is saved next to the depth dump at the
                                // estimator's input size.
                                SavePng(DumpDepthPath + ".input.png", input, estimator.InputWidth, estimator.InputHeight);
                            }
                        }
                    }
                }
            }
        }
        finally
        {
            // Only ES_CONTINUOUS is passed here, which drops the keep-awake request on any exit
            // from the loop.
            SetThreadExecutionState(ES_CONTINUOUS);
        }
    }

    public void Stop()
    {
        // Clearing _wantRunning first makes StopPipeline perform the full teardown, including the
        // display-mode restore.
        _wantRunning = false;
        _reportedDisplayKeys.Clear();
        StopPipeline();
    }

    private void StopPipeline()
    {
        // Remote streaming ends with no reason while the session is still wanted, and with
        // "stopped" otherwise.
        _remote?.EndStreaming(_wantRunning ? null : "stopped");
        _straySweepAttempts = 0;
        _antiPoisonAttempts = 0;
        _stageTicks = 0;
        _stageInferMs = 0;
        _stageFrames = 0;
        MouseFence.Release();
        _renderRunning = false;
        // The generation is bumped before capture is stopped so the render loop leaves at its next
        // check. A thread that does not join within 1 s is abandoned.
        Interlocked.Increment(ref _renderGeneration);
        _capture?.Stop();
        _capture = null;
        _depthLoop?.Stop();
        _depthLoop = null;
        if (_renderThread != null && !_renderThread.Join(1000))
            Log("render thread did not stop within 1 s — orphaned (generation bumped)");
        _renderThread = null;
        _output?.Close();
        _output = null;
        _blankout.Close();
        _sessionSource = null;
        // Detached screens are restored before the virtual screen itself is detached.
        if (_virtualActive)
        {
            VirtualScreenWin.RestoreDetachedScreens();
            VirtualScreenWin.Detach();
            _virtualActive = false;
            RefreshDisplays();
        }

        // While the session is still wanted (a restart or a wait), the early return skips the mode
        // restore, VddPower.DisableBlocking, re-extending and AntiPoisonSave. _modeChangedDevice
        // therefore keeps the original mode for the next start.
        if (_wantRunning)
        {
            IsRunning = false;
            UpdateHalfFallbackBanner();
            SetStatus("st_ready", null);
            RenderFpsText = DepthFpsText = Placeholder;
            CaptureFpsText = Placeholder;
            ResolutionText = Placeholder;
            SessionFormatText = Placeholder;
            _parkedSessionFormat = null;
            return;
        }

        // The mode saved at the first session start is restored and the record cleared, so a later
        // session saves a fresh original.
        if (_modeChangedDevice != null && _originalOutputMode is { } original)
        {
            DisplayModes.Restore(_modeChangedDevice, original);
            _modeChangedDevice = null;
            _originalOutputMode = null;
            RefreshDisplays();
        }
        VddPower.DisableBlocking();
        if (ArrangementOwed()) AssertExtended("stop");
        AntiPoisonSave("stop");
        _sessionTargets = new List<string>();
        IsRunning = false;
        UpdateHalfFallbackBanner();
        ResetSlowGpuBanner();
        SetStatus("st_ready", null);
        RenderFpsText = DepthFpsText = Placeholder;
        CaptureFpsText = Placeholder;
        ResolutionText = Placeholder;
        SessionFormatText = Placeholder;
        _parkedSessionFormat = null;
    }
}
