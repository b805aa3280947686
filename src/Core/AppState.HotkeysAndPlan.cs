using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;

namespace Selrivio.Core
{
    public sealed partial class AppState : INotifyPropertyChanged
    {
        // ---------- State plumbing ----------

        private void EvaluateFps()
        {
            // Each counter is read and zeroed in one atomic step, so increments from capture,
            // render and depth threads that land during this tick roll into the next tick instead
            // of being lost. Each value is therefore a per-tick count.
            long cap = Interlocked.Exchange(ref _captureCount, 0);
            long rnd = Interlocked.Exchange(ref _renderCount, 0);
            long dep = Interlocked.Exchange(ref _depthCount, 0);

            _ = EffectiveMaxFps;

            // Re-assert the virtual mouse fence against anything that briefly pushed
            // the cursor out (dialogs, RDP reconnects, monitor plug/unplug).
            MouseFence.Reassert();

            // Glasses mode: keep every window on the own virtual display the
            // session captures.
            if (IsRunning && _singleGlassesMode && _sessionSource is { IsOwnVirtual: true })
            {
                WindowMigration.MoveAllTo(_sessionSource.Bounds, _output?.Hwnd ?? System.IntPtr.Zero);
            }

            if (IsRunning)
            {
                // When there is no renderer, shown is 0. The renderer's counter is zeroed here, so
                // this must stay the only reader per tick.
                long shown = _renderer != null ? Interlocked.Exchange(ref _renderer.FreshFrameCount, 0) : 0;
                if (_monitorEnabled)
                {
                    CaptureFpsText = cap == 0 ? L["tile_idle"] : cap.ToString();
                    // Share of captured frames that reached the screen as fresh frames, capped at
                    // 1. For example, cap=60 and shown=45 gives 0.75, so rnd=120 is reported as
                    // 90. With no captures the ratio stays 1.0, which also avoids dividing by
                    // zero.
                    double suppression = cap >= 1 ? Math.Min(1.0, (double)shown / cap) : 1.0;
                    int presented = (int)Math.Round(rnd * suppression);
                    RenderFpsText = presented.ToString();
                    DepthFpsText = dep.ToString();
                }
                var stage = _estimator?.ReadStageTimings() ?? (0.0, 0.0, 0.0, 0);
                // The fallback uses DuckMin 1f so a missing estimator never lowers the running duck
                // minimum below its reset value.
                var skip = _estimator?.ReadSkipStats() ?? (Reused: 0, Cuts: 0, DuckMin: 1f);
                long idleSkip = Interlocked.Exchange(ref _idleSkipped, 0);
                if (_movieSync && _renderer is { } sr)
                {
                    long exact = Interlocked.Exchange(ref sr.SyncExactCount, 0);
                    long fallback = Interlocked.Exchange(ref sr.SyncFallbackCount, 0);
                    // Item4 is the frame count the stage sums cover. The averages are printed only
                    // when it is positive, to avoid dividing by zero.
                    string stageText = stage.Count > 0
                        ? $" stage prep={stage.Prep / stage.Count:0.0} infer={stage.Infer / stage.Count:0.0} post={stage.Post / stage.Count:0.0}ms"
                        : "";
                    Log($"fps capture={cap} shown={shown} present={rnd} depth={dep} reused={skip.Reused} sync exact={exact} fallback={fallback}{stageText}");
                }
                else Log($"fps capture={cap} shown={shown} present={rnd} depth={dep} reused={skip.Reused}");
                MaybeLogRemoteDiag();
                UpdateSlowGpuBanner(shown, stage.Infer, stage.Count);

                // Stage cost tracking — logged only every 30 ticks so a release log
                // stays quiet, but throttling stays visible.
                _stageInferMs += stage.Infer; _stageFrames += stage.Count;
                _stageIdle += idleSkip; _stagePresents += rnd;
                _stageCuts += skip.Cuts; if (skip.DuckMin < _stageDuckMin) _stageDuckMin = skip.DuckMin;
                // Sums build up over 30 ticks and are then logged and reset together.
                // _stageDuckMin goes back to 1f, the same neutral value as the fallback above.
                if (++_stageTicks >= 30)
                {
                    string infer = _stageFrames > 0 ? $"{_stageInferMs / _stageFrames:0.0} ms" : "—";
                    // Integer division by 1048576 gives whole MiB, rounded down.
                    Log($"stage: infer avg={infer} over {_stageFrames} frames · ram={System.Diagnostics.Process.GetCurrentProcess().WorkingSet64 / 1048576} MB · render idle={_stageIdle}/{_stagePresents} ticks · cuts={_stageCuts} · duck min={_stageDuckMin:0.00}");
                    _stageTicks = 0; _stageInferMs = 0; _stageFrames = 0; _stageIdle = 0; _stagePresents = 0; _stageCuts = 0; _stageDuckMin = 1f;
                }

                if (_monitorEnabled && _renderer is { RingWidth: > 0 } r)
                    ResolutionText = $"{r.RingWidth}×{r.RingHeight} px";
            }

            if (_monitorEnabled)
            {
                // Thresholds are in bytes: 2L << 30 is 2 GiB and 4L << 30 is 4 GiB.
                long w = System.Diagnostics.Process.GetCurrentProcess().WorkingSet64;
                RamText = (w / 1048576).ToString();
                // One neutral ram tile on the merged monitor row — color by usage
                // (green under 2 GB · orange under 4 GB · red above).
                RamBrush = w < (2L << 30) ? TileGreen : w < (4L << 30) ? TileOrange : TileRed;
            }
            _ = IsRunning;
            RaiseOnUi(nameof(ConvRightText));
            RaiseOnUi(nameof(SmoothRightText));

            // Piggyback license re-check on the monitor tick (no extra timer).
            LicenseTick();
        }

        // ---------- Still-frame dump — PNG of the last presented eye pair. ----------
        public static void SavePngPublic(string path, byte[] bgra, int w, int h) => SavePng(path, bgra, w, h);
        private static void SavePng(string path, byte[] bgra, int w, int h)
        {
            try
            {
                using var wb = new WriteableBitmap(new PixelSize(w, h), new Avalonia.Vector(96, 96),
                    PixelFormat.Bgra8888, AlphaFormat.Opaque);
                using (var fb = wb.Lock())
                {
                    // The copy goes row by row because the locked buffer's RowBytes can be larger
                    // than w*4, while the source is tightly packed at w*4 bytes per row. bgra must
                    // hold at least w*h*4 bytes, or Marshal.Copy throws and the catch below logs
                    // it.
                    for (int y = 0; y < h; y++)
                        System.Runtime.InteropServices.Marshal.Copy(bgra, y * w * 4,
                            fb.Address + y * fb.RowBytes, w * 4);
                }
                // Any failure here is only logged, never rethrown, so a failed dump cannot break
                // the caller.
                wb.Save(path);
                Log("dumped frame → " + path);
            }
            catch (Exception ex) { Log("frame dump failed: " + ex.Message); }
        }

        // ---------- Global hotkeys (Settings ▸ Shortcuts) ----------
        public bool HotkeysEnabled
        {
            get => _hotkeysEnabled;
            set
            {
                // The equality guard avoids registering or unregistering the OS hotkeys again when
                // nothing changed.
                if (_hotkeysEnabled == value) return;
                _hotkeysEnabled = value;
                // Apply runs before the raises so the Failed flags the UI reads already reflect
                // the new registration.
                ApplyHotkeys();
                Raise(nameof(HotkeysEnabled));
                RaiseHotkeyUi();
            }
        }
        public bool HotkeyFailed(HotkeyAction a) => _hotkeyFailures.Contains(a);

        /// <summary>"Show main window" global hotkey (raised off the UI thread).</summary>
        public event System.Action ShowWindowRequested;

        private void InitHotkeys()
        {
            _hotkeys.OnPress = HandleHotkey;
            ApplyHotkeys();
        }

        private void ApplyHotkeys()
        {
            // Clearing first means an earlier attempt's failures never linger. While disabled, the
            // set stays empty.
            _hotkeyFailures.Clear();
            if (_hotkeysEnabled)
                foreach (var a in _hotkeys.Register()) _hotkeyFailures.Add(a);
            else
                _hotkeys.Unregister();
        }

        private void RaiseHotkeyUi()
        {
            // Chips bind directly to Depth/Pin — their Failed flags need raising too.
            // SidebarStartTip too — it embeds the live key label, which localizes.
            foreach (var p in new[] { nameof(StartStopHotkeyAvailable), nameof(StartChipVisible), nameof(HotkeyRowsOpacity),
                nameof(HotkeyStartStopFailed), nameof(HotkeyDepthUpFailed), nameof(HotkeyDepthDownFailed),
                nameof(HotkeyDepthResetFailed), nameof(HotkeyPinFailed), nameof(HotkeyShowWindowFailed),
                nameof(StartTipText), nameof(PinTipText), nameof(SidebarStartTip) })
                RaiseOnUi(p);
        }

        // Sidebar chips — fed from the shortcut registry, so rebinding
        // Settings ▸ Shortcuts keeps them in step.
        public bool StartChipVisible => StartStopHotkeyAvailable;
        public string StartChipText => HotkeyActions.LongLabel(HotkeyAction.StartStop);
        /// <summary>
        /// The key hint is added only while the pin chord is enabled and actually registered.
        /// </summary>
        public string PinTipText => L["pin_tip"] + (_hotkeysEnabled && !_hotkeyFailures.Contains(HotkeyAction.PinOnTop)
            ? " (" + HotkeyActions.ShortLabel(HotkeyAction.PinOnTop) + ")" : "");
        /// <summary>The tray's key hint, " (Ctrl+Alt+S)", empty while hotkeys are off or the key failed to register.</summary>
        public string HintSuffixFor(HotkeyAction action) => _hotkeysEnabled && !_hotkeyFailures.Contains(action)
            ? " (" + HotkeyActions.ShortLabel(action) + ")" : "";
        public string StartTipText => SidebarStartTip;
        public double HotkeyRowsOpacity => _hotkeysEnabled ? 1.0 : 0.45;
        /// <summary>
        /// A failure shows only while hotkeys are enabled; disabled rows are dimmed instead.
        /// </summary>
        public bool HotkeyStartStopFailed => _hotkeysEnabled && _hotkeyFailures.Contains(HotkeyAction.StartStop);
        public bool HotkeyDepthUpFailed => _hotkeysEnabled && _hotkeyFailures.Contains(HotkeyAction.DepthUp);
        public bool HotkeyDepthDownFailed => _hotkeysEnabled && _hotkeyFailures.Contains(HotkeyAction.DepthDown);
        public bool HotkeyDepthResetFailed => _hotkeysEnabled && _hotkeyFailures.Contains(HotkeyAction.DepthReset);
        public bool HotkeyPinFailed => _hotkeysEnabled && _hotkeyFailures.Contains(HotkeyAction.PinOnTop);
        public bool HotkeyShowWindowFailed => _hotkeysEnabled && _hotkeyFailures.Contains(HotkeyAction.ShowWindow);

        /// <summary>General → เวิร์กสเปซย่อย (0 แอพ / 1 ปุ่มลัด / 2 รีโมท) — packs the
        /// least-used settings behind secondary tabs.</summary>
        public int GeneralTab
        {
            get => _generalTab;
            set
            {
                if (_generalTab == value) return;
                _generalTab = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GeneralTab)));
                foreach (var p in new[] { nameof(GeneralTabIsApp), nameof(GeneralTabIsShortcuts), nameof(GeneralTabIsRemote) })
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
            }
        }
        /// <summary>
        /// Any value outside 0–2 leaves all three tab flags false.
        /// </summary>
        public bool GeneralTabIsApp => _generalTab == 0;
        public bool GeneralTabIsShortcuts => _generalTab == 1;
        public bool GeneralTabIsRemote => _generalTab == 2;

        /// <summary>Global-hotkey dispatch → the same toggles as the controls.
        /// Runs on the dedicated hotkey thread.
        /// Depth hotkeys respect the Free-plan lock (AppState.DepthLocked) — beep +
        /// on-frame message instead of silently changing depth.</summary>
        private void HandleHotkey(HotkeyAction action)
        {
            switch (action)
            {
                case HotkeyAction.StartStop:
                    // A Start popup open means a key was just pressed IN it (grab/
                    // clear mode): that chord targets the popup, not Start/Stop.
                    if (_glassesPopupOpen)
                    {
                        Log("hotkey: start/stop ignored — a Start popup is open (any key starts there)");
                        break;
                    }
                    // Stop also covers the starting, loading and switching phases counted by
                    // SessionActive, not only a running session.
                    if (IsRunning || SessionActive)
                    {
                        Log("hotkey: stop");
                        Stop();
                        break;
                    }
                    // Checks run in this order and only the first matching reason is reported.
                    string? why = !IsLoggedIn ? "not signed in"
                        : _entitlement.Plan == Plan.Locked ? "no plan"
                        : _eulaPending != null ? "EULA pending"
                        : InCooldown ? "cooldown"
                        : !StartEnabled ? "selection not ready" : null;
                    if (why != null)
                    {
                        // Feedback must survive a closed window — status text is not
                        // observable then, so a chord press would otherwise just vanish.
                        Log("hotkey: start blocked — " + why);
                        HotkeyManager.MessageBeep(0xFFFFFFFF);
                        RaiseMainWindow();
                        // Only "selection not ready" ends here. Every other blocked reason still
                        // falls through to StartRequested after the beep and window raise. The
                        // literal must match the one assigned above.
                        if (why == "selection not ready") break;   // nothing to start at all
                    }
                    else Log("hotkey: start");
                    // The start path opens the login, EULA and display dialogs, which live on the UI thread.
                    Dispatcher.UIThread.Post(StartRequested);
                    break;

                case HotkeyAction.DepthUp: StepDepth(+1); break;
                case HotkeyAction.DepthDown: StepDepth(-1); break;
                case HotkeyAction.DepthReset:
                    if (DepthLocked) { DepthLockedFeedback(); break; }
                    DepthStrength = 1.0;
                    Log("hotkey: depth reset → 1.0");
                    // The 0.2 bar level is 1.0 / 5.0, the same scale StepDepth uses.
                    Osd(L.IsThai ? "ความลึก 1.0" : "Depth 1.0", 0.2);
                    break;
                case HotkeyAction.PinOnTop:
                    PinOnTop = !PinOnTop;
                    Log($"hotkey: pin on top → {PinOnTop}");
                    Osd(PinOnTop ? (L.IsThai ? "ปักหมุดบนสุด: เปิด" : "Pin on top: On")
                                 : (L.IsThai ? "ปักหมุดบนสุด: ปิด" : "Pin on top: Off"));
                    break;
                case HotkeyAction.ShowWindow:
                    Log("hotkey: show window");
                    RaiseMainWindow();   // works while minimized to tray too
                    break;
            }
        }

        /// <summary>±0.5 depth steps in the DepthSlider wording (0.0–5.0) — clamped,
        /// and at the limit a distinct "already max/min" message replaces the level
        /// bar.</summary>
        private void StepDepth(int dir)
        {
            if (DepthLocked) { DepthLockedFeedback(); return; }
            double cur = DepthStrength;
            // Next step strictly beyond the current value (FP-safe on both sides):
            // 5.2 steps down to 5.0, never back up to 5.5.
            double target = dir > 0
                ? (Math.Floor(cur / 0.5 + 1e-6) + 1) * 0.5
                : (Math.Ceiling(cur / 0.5 - 1e-6) - 1) * 0.5;
            // Rounding to one decimal removes float residue before the clamp. Going up from 5.0
            // gives 5.5, which clamps back to 5.0. That equals cur, so the "already at the max"
            // branch runs.
            target = Math.Min(5.0, Math.Max(0.0, Math.Round(target * 10.0) / 10.0));
            string level = target.ToString("0.0", CultureInfo.InvariantCulture);
            string msg = L.IsThai ? "ความลึก " + level : "Depth " + level;
            if (Math.Abs(target - cur) < 1e-6)
            {
                Log($"hotkey: depth {(dir > 0 ? "up" : "down")} — already at the {(dir > 0 ? "max" : "min")} ({level})");
                // target / 5.0 maps the 0–5 depth range onto the 0–1 bar.
                Osd(msg, target / 5.0);    // bar stays full — "you're at the edge"
                return;
            }
            DepthStrength = target;
            Log("hotkey: depth " + (dir > 0 ? "up" : "down") + " → " + level);
            Osd(msg, target / 5.0);
        }

        /// <summary>Free-plan lock feedback for hotkey depth changes: a visible
        /// on-frame cue when a session is live, or a beep when idle.</summary>
        private void DepthLockedFeedback()
        {
            Log("hotkey: depth change refused — locked by the plan (free tier)");
            // The on-frame cue needs a live session. Otherwise a beep is the only feedback.
            if (IsRunning)
            {
                ShowOsd(L.IsThai ? "ปรับความลึกไม่ได้ในโหมดฟรี" : "Depth is locked in Free mode", OsdStyle.Locked);
                return;
            }
            HotkeyManager.MessageBeep(0xFFFFFFFF);
        }

        /// <summary>Brief on-frame message (live session only): ⚙ Depth 2.0  ████░.</summary>
        private void Osd(string text, double? level = null)
        {
            // ShowOsd does not check IsRunning itself. Callers that skip Osd must make sure a
            // session is live.
            if (!IsRunning) return;
            ShowOsd(text, OsdStyle.Status, level);
        }

        /// <summary>On-frame message with an explicit style (Osd() = status, depth-
        /// locked notice = lock), drawn by the renderer on the UI thread.</summary>
        private void ShowOsd(string text, OsdStyle style, double? level = null)
        {
            var r = _renderer;
            if (r == null) return;
            int eyeH = r.LastTargetHeight;
            // In remote screen mode, 1080 stands in before the first pair reports a height, so the
            // message is not dropped. Otherwise nothing is shown until a pair has been presented.
            if (eyeH <= 0 && _remoteScreenMode) eyeH = 1080;
            if (eyeH <= 0) return;                           // no pair presented yet
            // r and eyeH are captured now, so a posted call still uses this renderer even if
            // _renderer changes before it runs.
            if (Dispatcher.UIThread.CheckAccess()) r.ShowOsd(text, style, level, eyeH);
            else Dispatcher.UIThread.Post(() => r.ShowOsd(text, style, level, eyeH));
        }

        /// <summary>Session just started: once-per-play on-frame reminder of the
        /// Start/Stop chord, so an accidental start has an instant visible brake.
        /// Waits for the first rendered pair; quietly skipped if no hotkey is bound.</summary>
        private void MaybeShowStartHint()
        {
            // The flag is cleared before any other check, so the hint is tried at most once per
            // arming, even when no hotkey is bound.
            if (!_startHintArmed) return;
            _startHintArmed = false;
            if (!StartStopHotkeyAvailable) return;
            Dispatcher.UIThread.Post(async () =>
            {
                // Polls for up to 50 × 100 ms = 5 s for the first rendered pair, and stops early
                // if the session ends.
                for (int i = 0; i < 50 && IsRunning; i++)
                {
                    await Task.Delay(100);
                    if (_renderer is { LastTargetHeight: > 0 }) break;
                }
                // Checked again after the wait, because the loop also exits on timeout or on stop.
                if (!IsRunning || _renderer is not { LastTargetHeight: > 0 }) return;
                string key = HotkeyActions.LongLabel(HotkeyAction.StartStop);
                ShowOsd(L.IsThai ? "กด " + key + " เพื่อหยุดแปลง" : "Press " + key + " to stop",
                        OsdStyle.Hint);
                Log("hotkey: start hint shown");
            });
        }

        /// <summary>Brings the main window up from the tray/minimized state.</summary>
        private void RaiseMainWindow()
        {
            // The handler is copied to a local so an unsubscribe between the null check and the
            // call cannot cause a null invoke.
            var handler = ShowWindowRequested;
            if (handler == null) return;
            if (Dispatcher.UIThread.CheckAccess()) handler();
            else Dispatcher.UIThread.Post(handler);
        }
        // ---------- Licensing (first-run login gate + plan state) ----------

        /// <summary>Hardware fingerprint shown on the login page (recovery material
        /// when a license dispute needs operator help).</summary>
        public string Fingerprint => DeviceFingerprint.Compute();

        public static string AppVersion => UpdateCheck.AppVersion;

        public Entitlement Entitlement => _entitlement;

        /// <summary>Signed-in account, or null when logged out.</summary>
        public string Account
        {
            get => _account;
            private set => _account = value;
        }

        public bool IsLoggedIn => _account != null;

        /// <summary>Last successfully-used account email — pre-fills the login
        /// form.</summary>
        public string PrefillEmail { get; private set; }

        /// <summary>Human-readable branded notice shown in the main window
        /// (revocations, expiry, etc.). Null when nothing to say.</summary>
        public string LicenseNotice
        {
            get => _licenseNotice;
            set
            {
                // Every assignment raises, even with an unchanged value. Null clears the notice
                // and is not logged.
                _licenseNotice = value;
                // Note in the log too — triage otherwise can't tell "you lost your
                // license" from "you never had one".
                if (value != null) Log("license notice: " + value);
                RaiseOnUi(nameof(LicenseNotice));
                RaiseOnUi(nameof(LicenseNoticeVisible));
                RaiseOnUi(nameof(StatusText));
            }
        }
        public bool LicenseNoticeVisible => _licenseNotice != null;

        /// <summary>This account was last active on ANOTHER device — an info strip with
        /// a "เปิดที่เครื่องนี้" button moves the license here.</summary>
        public bool DeviceSwitchOffered
        {
            get => _deviceSwitchOffered;
            private set { _deviceSwitchOffered = value; RaiseOnUi(nameof(DeviceSwitchOffered)); }
        }

        /// <summary>Maps a server-reported time onto this machine's clock via the
        /// skew measured at verify time. Null in, null out.</summary>
        private DateTimeOffset? ServerToLocal(DateTimeOffset? serverTime) => serverTime is { } st ? st + _clockSkew : null;

        /// <summary>Remembers how far this clock runs ahead of the server's (standard
        /// date-header algorithm). Persisted — a fresh launch has no fresh verify.</summary>
        private void UpdateClockSkew(string serverTime)
        {
            var st = LicenseVerifier.ParseIso(serverTime);
            if (st is not { } server) return;
            // Positive when the local clock is ahead. For example, local 12:00:10 against server
            // 12:00:00 gives +10 s, which ServerToLocal adds back.
            TimeSpan skew = DateTimeOffset.UtcNow - server;
            // Changes under 3 s are ignored so each verify does not rewrite the stored skew.
            if (Math.Abs((skew - _clockSkew).TotalSeconds) < 3) return;   // ignore vs-signing-moment jitter
            _clockSkew = skew;
            // Stored as whole seconds in invariant culture.
            TokenStore.Set(skew.TotalSeconds.ToString("0", CultureInfo.InvariantCulture), "clock_skew");
            Log($"license: clock skew vs server = {skew.TotalSeconds:0}s");
        }

        internal void DebugFakePlan(string plan)
        {
            if (_account == null) _account = "preview@example.com";
            _entitlement = plan switch
            {
                "trial" => new Entitlement(Plan.Trial, PlanLimits.Unlimited, DateTimeOffset.UtcNow.AddDays(5)),
                "trial1" => new Entitlement(Plan.Trial, PlanLimits.Unlimited, DateTimeOffset.UtcNow.AddDays(1)),
                "free" => new Entitlement(Plan.Free, new PlanLimits { DepthMax = 0.5, FpsMax = 30, CaptureMaxH = 1080, ConvertSeconds = 300, CooldownSeconds = 600 }, null),
                "paid" => new Entitlement(Plan.Paid, PlanLimits.Unlimited, null),
                _ => Entitlement.Locked,
            };
            Log($"debug: fake plan → {_entitlement.Plan}");
            // Knobs are clamped to the new caps before the UI raises, so bound controls never show
            // an out-of-plan value.
            ClampKnobsToCaps();
            RaiseLicenseUi();
            RaiseSessionLocks();
            RaiseAutoStart();
        }

        /// <summary>Raised when the window should switch to the login view.</summary>
        public event Action LoginRequested;

        /// <summary>Raised when the current login succeeded and the window must close.</summary>
        public event Action LoginShouldClose;

        private void SetConvertExpiresAt(DateTimeOffset? v)
        {
            _convertExpiresAt = v;
            // Only a moment still in the future is persisted. A past or null value stores null.
            string stored = v is { } e && DateTimeOffset.UtcNow < e ? e.ToString("o") : null;
            TokenStore.Set(stored, "session_end");
            RaiseOnUi(nameof(StartStopLabel));   // Start ▸ Stop timer
        }

        private void SetCooldown(DateTimeOffset? v)
        {
            _convertCooldownUntil = v;
            // Same rule as the session end: a cooldown that has already passed stores null.
            string stored = v is { } c && DateTimeOffset.UtcNow < c ? c.ToString("o") : null;
            TokenStore.Set(stored, "cooldown");
            RaiseOnUi(nameof(StartStopLabel));
            RaiseOnUi(nameof(StartEnabled));
        }

        /// <summary>Effective depth strength — clamped by the plan lock so license
        /// changes take effect on the next session tick without touching the slider.</summary>
        public double EffectiveDepthStrength =>
            _entitlement.Limits.DepthMax is { } max ? Math.Min(_depthStrength, max) : _depthStrength;

        /// <summary>Effective stream FPS cap — the lower of user choice and plan,
        /// with 0 (unlimited) replaced by the plan's max when the plan restricts.</summary>
        public int EffectiveMaxFps => _entitlement.Limits.FpsMax is { } cap
            ? (_maxFps == 0 ? cap : Math.Min(_maxFps, cap))
            : _maxFps;

        /// <summary>Capture height the plan allows for converting (0 = unlimited).</summary>
        public int CapCaptureHeight(int h) => _entitlement.Limits.CaptureMaxH is { } max
            ? (h == 0 ? max : Math.Min(h, max)) : h;

        /// <summary>
        /// A DepthMax limit is the only marker of the restricted plan here. The preset, movie and
        /// edge locks all follow it.
        /// </summary>
        public bool DepthLocked => _entitlement.Limits.DepthMax.HasValue;
        public bool PresetLocked => DepthLocked;      // mirrors the Pro-only controls (depth max ⇒ Free)
        public bool MovieLocked => DepthLocked;
        public bool EdgeRefinementLocked => DepthLocked;

        public bool DepthControlsEnabled => !DepthLocked;

        /// <summary>
        /// These status keys are string literals and must match the keys used where status is set.
        /// </summary>
        public bool SessionActive => IsRunning || _statusKey == "st_starting" || _statusKey == "st_loading" || _statusKey == "st_switching";
        public bool PresetsEnabled => !PresetLocked && !SessionActive;
        public bool MovieEnabled => !MovieLocked && !SessionActive;
        public bool FpsOptionEnabled(int value)
        {
            if (SessionActive) return false;
            // Under a cap, 0 (unlimited) and any value above the cap are disabled. With a cap of
            // 30, the 30 option is on while 60 and unlimited are off.
            return _entitlement.Limits.FpsMax is not { } cap || (value != 0 && value <= cap);
        }
        public bool CaptureOptionEnabled(int index)
        {
            if (SessionActive) return false;
            if (_entitlement.Limits.CaptureMaxH is not { } cap) return true;
            // The uint cast folds indexes 0 and 1 into one test. Any higher index must be valid
            // for CaptureResHeights.
            if ((uint)index <= 1) return false;        // Auto/Native disabled under a cap
            return CaptureResHeights[index] <= cap;
        }
        public bool Fps30Enabled => FpsOptionEnabled(30);
        public bool Fps60Enabled => FpsOptionEnabled(60);
        public bool FpsUnlimitedEnabled => FpsOptionEnabled(0);
        public bool CapAutoEnabled => CaptureOptionEnabled(0);
        public bool CapNativeEnabled => CaptureOptionEnabled(1);
        public bool Cap1440Enabled => CaptureOptionEnabled(2);
        public bool Cap1080Enabled => CaptureOptionEnabled(3);
        public bool Cap720Enabled => CaptureOptionEnabled(4);
        public bool Cap480Enabled => CaptureOptionEnabled(5);
        /// <summary>Format options are editable only while no session is active.</summary>
        public bool FormatOptionEnabled => !SessionActive;

        private void RaiseSessionLocks()
        {
            foreach (var p in new[] { nameof(SessionActive), nameof(PresetsEnabled), nameof(MovieEnabled),
                nameof(FormatOptionEnabled), nameof(FullSbsHintVisible), nameof(PerfMaximumEnabled), nameof(PerfBalancedEnabled), nameof(PerfEfficientEnabled),
                nameof(Fps30Enabled), nameof(Fps60Enabled), nameof(FpsUnlimitedEnabled),
                nameof(CapAutoEnabled), nameof(CapNativeEnabled), nameof(Cap1440Enabled),
                nameof(Cap1080Enabled), nameof(Cap720Enabled), nameof(Cap480Enabled) })
                RaiseOnUi(p);
            RaiseAutoStart();
        }

        // Preset and movie glyphs swap to the lock glyph while the plan locks them.
        public string PresetGeneralIcon => PresetLocked ? "\uE2FA" : "\uE2C2";
        public string PresetStillIcon => PresetLocked ? "\uE2FA" : "\uE2CC";
        public string PresetMovieIcon => PresetLocked ? "\uE2FA" : "\uE8C2";
        public string PresetMotionIcon => PresetLocked ? "\uE2FA" : "\uE73A";
        public double MovieRowOpacity => MovieLocked ? 0.7 : 1.0;
        public string MovieRowIcon => MovieLocked ? "\uE2FA" : "\uE792";

        /// <summary>
        /// While a convert window is still open, the cooldown does not apply even if its end time
        /// is already set.
        /// </summary>
        public bool InCooldown => _convertCooldownUntil is { } c
            && !(_convertExpiresAt is { } e && DateTimeOffset.UtcNow < e)
            && DateTimeOffset.UtcNow < c;

        /// <summary>
        /// Always true while running, so the same button can stop the session.
        /// </summary>
        public bool StartEnabled => IsRunning ||
            (!_remoteScreenMode
                ? (_selectedSource != null || _singleGlassesMode) && _selectedOutput != null && !InCooldown
                : _selectedSource != null && RemoteReadyToStart && !InCooldown);

        public double StartOpacity => StartEnabled ? 1.0 : FitMinUiScale;

        /// <summary>
        /// Partial days round up, so 1.2 days left shows 2. Past the end, Max keeps it at 0 rather
        /// than going negative.
        /// </summary>
        public int? TrialDaysLeft => _entitlement.Plan == Plan.Trial && _entitlement.TrialEnd is { } t
            ? Math.Max(0, (int)Math.Ceiling((t - DateTimeOffset.UtcNow).TotalDays)) : null;

        /// <summary>Localized calendar date the trial ends (local timezone).</summary>
        public string? TrialEndText => _entitlement.Plan == Plan.Trial && _entitlement.TrialEnd is { } t
            ? t.ToLocalTime().ToString("d MMM yyyy", new CultureInfo(L.IsThai ? "th-TH" : "en-US"))
            : null;

        /// <summary>
        /// The last two days, including the final day at 0, count as ending soon.
        /// </summary>
        public bool TrialEndingSoon => TrialDaysLeft is int d && d <= 2;

        /// <summary>Short plan pill shown in the idle action card.</summary>
        public string PlanBadge => _entitlement.Plan switch
        {
            Plan.Trial => TrialDaysLeft is int d
                ? string.Format(L["plan_trial_days"], d) : L["plan_trial"],
            Plan.Paid => L["plan_paid"],
            Plan.Free => L["plan_free"],
            _ => IsLoggedIn ? L["plan_not_activated"] : L["plan_none"],
        };

        /// <summary>Trial banner visibility: only while still in trial with a known end.</summary>
        public bool TrialBannerVisible => _entitlement.Plan == Plan.Trial
            && TrialDaysLeft is not null && TrialEndText is not null;

        /// <summary>Free-plan banner visibility.</summary>
        public bool FreeBannerVisible => _entitlement.Plan == Plan.Free;

        /// <summary>Two-line banner text.</summary>
        public string TrialBannerTitle
        {
            get
            {
                int d = TrialDaysLeft ?? 0;
                if (d == 0) return L["banner_trial_today"];
                // The plural "s" is used only in English, and only when d is not 1.
                return string.Format(L["banner_trial_days"], d, L.IsThai || d == 1 ? "" : "s");
            }
        }
        public string TrialBannerSub => string.Format(L["banner_trial_sub"], TrialEndText ?? "");

        /// <summary>Remaining-days ring: 7-day trial window mapped to a 0–360° sweep.</summary>
        public double TrialRingSweep => Math.Clamp((TrialDaysLeft ?? 0) / 7.0, 0, 1) * 360.0;

        public IBrush TrialRingTrackBrush => TrialEndingSoon ? RingTrackUrgent : RingTrackGold;

        /// <summary>
        /// Stops are added in the order given. The brush runs left to right, or top to bottom when
        /// vertical is set.
        /// </summary>
        private static LinearGradientBrush BLin(bool vertical, params (Color c, double o)[] stops)
        {
            var b = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = vertical ? new RelativePoint(0, 1, RelativeUnit.Relative) : new RelativePoint(1, 0, RelativeUnit.Relative),
            };
            foreach (var (c, o) in stops) b.GradientStops.Add(new GradientStop(c, o));
            return b;
        }
    }
}
