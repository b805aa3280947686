/*
 * Manages the licensing side of the shared app state, from the stored license token and account at
 * launch, through device activation and heartbeats, to the per-start conversion permits that gate
 * the Start button. A start passes through local gates (login, EULA, cooldown, display prompts)
 * before RequestGrant asks the server for a signed permit chunk. Each chunk is renewed by a timer
 * shortly before it ends and is stopped by a second timer if no renewal arrives. Session-end and
 * cooldown markers drive the Start/Stop countdown label. The same file also handles EULA
 * acceptance, plan caps on settings, a once-per-run display report and error-code mapping.
 */
using System.IO.Compression;
using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Win32;

namespace Selrivio.Core;

public sealed partial class AppState
{
    // Banner brushes from one accent color: the solid accent, the chip and
    // card gradients, the border gradient, the upgrade button's gradient and
    // its glow.
    private static BannerBrushes MakeBanner(string hex)
    {
        var a = Color.Parse(hex);
        // Keeps the accent's RGB and sets alpha to t scaled to 0–255 and rounded: A(0.95) gives
        // round(242.25) = 242, and A(0.05) gives round(12.75) = 13.
        Color A(double t) => Color.FromArgb((byte)Math.Round(t * 255), a.R, a.G, a.B);
        var linear = new[] { (A(0.95), 0.0), (A(0.55), 1.0) };
        var dark = new[] { (A(0.16), 0.0), (A(0.05), 1.0) };
        // Six brushes built from one parsed color: a solid accent, four two-stop gradients at
        // varying alpha, and a shadow whose text gives x 0, y 1, blur 5, spread 0 and the
        // half-alpha accent.
        return new BannerBrushes(
            new SolidColorBrush(a),
            BLin(true, linear),
            BLin(false, dark),
            BLin(false, new[] { (A(0.60), 0.0), (A(0.22), 1.0) }),
            BLin(true, new[] { (a, 0.0), (A(MinUiScale), 1.0) }),
            BoxShadows.Parse($"0 1 5 0 {A(0.50)}"));
    }

    // Trial: the gold card, then the urgent one once the trial is ending soon.
    private BannerBrushes TrialBrushes => TrialEndingSoon ? UrgentBanner : GoldBanner;
    /// <summary>
    /// All six trial members read through TrialBrushes, so they switch between the gold and urgent
    /// sets together on the same TrialEndingSoon value.
    /// </summary>
    public IBrush TrialAccentBrush => TrialBrushes.Accent;
    public IBrush TrialChipBrush => TrialBrushes.Chip;
    public IBrush TrialBannerBg => TrialBrushes.Bg;
    public IBrush TrialBannerBorder => TrialBrushes.Border;
    public IBrush TrialUpgradeBrush => TrialBrushes.Upgrade;
    public BoxShadows TrialUpgradeShadow => TrialBrushes.UpgradeShadow;

    // Free plan: always the gold banner.
    public IBrush FreeChipBrush => GoldBanner.Chip;
    /// <summary>
    /// These members read GoldBanner directly, so the free-plan card never takes the urgent colors.
    /// </summary>
    public IBrush FreeBannerBg => GoldBanner.Bg;
    public IBrush FreeBannerBorder => GoldBanner.Border;
    public IBrush FreeUpgradeBrush => GoldBanner.Upgrade;
    public BoxShadows FreeUpgradeShadow => GoldBanner.UpgradeShadow;

    // Trial chip glyph: switches together with the card once the trial is ending soon.
    public string TrialBannerIcon => TrialEndingSoon ? "\uE4E2" : "\uE19A";

    // Stop while running, with the session's remaining time; Start with the
    // cooldown's remaining time, or with the remaining session time.
    public string StartStopLabel
    {
        // While running or starting, the label shows Stop with the session countdown. Otherwise a
        // cooldown countdown takes precedence over a session countdown, for example "Start
        // (4:10)". A marker already in the past shows the bare word.
        get
        {
            if (IsRunning || SessionActive)
            {
                var stop = L["stop_button"];
                return _convertExpiresAt is { } end && end > DateTimeOffset.UtcNow
                    ? $"{stop} ({Mmss(end)})" : stop;
            }
            var start = L["start_button"];
            if (InCooldown && _convertCooldownUntil is { } wait)
                return $"{start} ({Mmss(wait)})";
            return _convertExpiresAt is { } target && target > DateTimeOffset.UtcNow
                ? $"{start} ({Mmss(target)})" : start;
        }
    }

    private static string Mmss(DateTimeOffset until)
    {
        // Rounds to the nearest whole second and clamps past times to 0. For example, 95.4 s left
        // becomes 95, and a time already gone becomes 0.
        var remaining = (int)Math.Max(0, Math.Round((until - DateTimeOffset.UtcNow).TotalSeconds));
        // Minutes are not padded and seconds always take two digits: 95 gives "1:35", 3725 gives
        // "62:05" and 0 gives "0:00".
        return $"{remaining / 60}:{remaining % 60:00}";
    }

    // Refreshes the countdown label while a session or cooldown runs, and
    // clears a cooldown that has elapsed.
    private void LicenseTick()
    {
        // The label is re-raised only while a countdown marker exists, so idle ticks raise
        // nothing.
        if (_convertCooldownUntil is not null || _convertExpiresAt is not null)
            RaiseOnUi(nameof(StartStopLabel));

        // This check runs on the ticking thread. The posted block checks again because the
        // cooldown may have been cleared or replaced before the UI thread runs it.
        if (_convertCooldownUntil is { } cooldown && DateTimeOffset.UtcNow >= cooldown)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (_convertCooldownUntil is { } u && DateTimeOffset.UtcNow >= u)
                {
                    // The session marker is cleared only together with an elapsed cooldown, so
                    // while a cooldown runs the label's countdown still governs.
                    SetCooldown(null);
                    // Once the cooldown is over, drop an elapsed session marker too.
                    if (_convertExpiresAt is { } sessionEnd && DateTimeOffset.UtcNow >= sessionEnd)
                        SetConvertExpiresAt(null);
                }
            });
        }
    }

    // ========================================================================
    // Account session (login → device authorization → license)
    // ========================================================================

    /// <summary>Restore a stored license + session on launch: the cached
    /// license token, the clock skew, the session and cooldown markers —
    /// then a launch heartbeat and the 5-minute heartbeat.</summary>
    private void RestoreSession()
    {
        // A stored license token is verified locally; a token that fails EntitlementFrom leaves
        // the current entitlement untouched.
        _account = TokenStore.Get("email");
        if (TokenStore.Get("license") is { } lt && LicenseVerifier.EntitlementFrom(lt) is { } ent)
        {
            _entitlement = ent;
            // Restored caps apply to the settings knobs at once, before any server contact.
            ClampKnobsToCaps();
        }
        // When signed out, the license UI is refreshed but no skew, markers or heartbeats are set
        // up.
        if (!IsLoggedIn) { RaiseLicenseUi(); return; }

        // Skew is stored as seconds in invariant-culture text; unparseable or missing text leaves
        // _clockSkew as it was.
        if (double.TryParse(TokenStore.Get("clock_skew"), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var skew))
            _clockSkew = TimeSpan.FromSeconds(skew);

        // Drop markers already in the past.
        if (!_entitlement.IsUnlimited)
        {
            // Markers are restored only for limited plans and only when still in the future.
            if (LicenseVerifier.ParseIso(TokenStore.Get("session_end")) is { } end
                && DateTimeOffset.UtcNow < end)
                _convertExpiresAt = end;
            if (LicenseVerifier.ParseIso(TokenStore.Get("cooldown")) is { } cool
                && DateTimeOffset.UtcNow < cool)
                _convertCooldownUntil = cool;
        }

        RaiseLicenseUi();
        // Fire-and-forget: Heartbeat swallows its own failures except a revocation, which it
        // handles itself.
        _ = Heartbeat("launch");
        StartHeartbeat();
    }

    /// <summary>On a successful sign-in: store the account, then authorize
    /// this device (which fetches the license).</summary>
    public void OnSignedIn(string email)
    {
        _account = email;
        RaiseLicenseUi();
        // Fire-and-forget; ActivateDevice catches every exception and reports through
        // LicenseNotice.
        _ = ActivateDevice(false);
    }

    /// <summary>Authorize this machine against the account's plan and fetch the
    /// license. Sets <see cref="DeviceSwitchOffered"/> when the device limit is
    /// hit.</summary>
    public async Task ActivateDevice(bool takeover = false)
    {
        // Cleared up front so a device-switch offer from an earlier attempt does not outlive this
        // one.
        DeviceSwitchOffered = false;
        LicenseNotice = L["lic_activating"];
        try
        {
            var txt = await BackendClient.Shared.Activate(Fingerprint, takeover);
            TokenStore.Set(txt.LicenseToken, "license");
            // On a verification failure the entitlement, heartbeat and login window are left as
            // they were, and only the notice changes.
            if (LicenseVerifier.EntitlementFrom(txt.LicenseToken) is not { } ent)
            {
                Log("license: activate token FAILED ES256 verification");
                LicenseNotice = L["lic_verify_failed"];
                return;
            }
            Log($"license: activated, plan={ent.Plan} trial_end={ent.TrialEnd:o}");
            ApplyEntitlement(ent);
            NoteEula(txt.Eula);
            LicenseNotice = null;
            // The login window closes only after a verified activation, and the heartbeat timer
            // restarts with the new license.
            LoginShouldClose?.Invoke();
            StartHeartbeat();
        }
        catch (BackendException e) when (e.Code == "SESSION_EXPIRED")
        {
            // This filtered catch must stay ahead of the general BackendException catch, which
            // would otherwise take SESSION_EXPIRED too.
            HandleSessionExpired();
        }
        catch (BackendException e)
        {
            // Only DEVICE_LIMIT raises the switch offer; every backend code also becomes a
            // user-facing notice through MapError.
            if (e.Code == "DEVICE_LIMIT") DeviceSwitchOffered = true;
            LicenseNotice = MapError(e);
        }
        catch
        {
            LicenseNotice = L["lic_generic_error"];
        }
    }

    public void StartHeartbeat()
    {
        // Stopping the old timer first keeps repeated calls from stacking timers; 300 s is the
        // five-minute beat.
        _heartbeatTimer?.Stop();
        _heartbeatTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(300) };
        // An async lambda on the tick; Heartbeat catches its own exceptions, so none escape the
        // dispatcher.
        _heartbeatTimer.Tick += async (_, _) => await Heartbeat("periodic");
        _heartbeatTimer.Start();
    }

    /// <summary>Silent license refresh: swaps in a freshly-signed token. In
    /// remote-screen mode it requests a grant instead.</summary>
    public async Task Heartbeat(string reason)
    {
        // Without a stored license there is nothing to refresh.
        if (TokenStore.Get("license") is not { } lt) return;
        if (_remoteScreenMode)
        {
            // MaybeShowRemoteHalfNotice receives the grant request as a callback; when it returns
            // false, the request is sent here instead.
            if (!MaybeShowRemoteHalfNotice(() => _ = RequestGrant(lt, true)))
                _ = RequestGrant(lt, true);
            return;
        }
        try
        {
            var txt = await BackendClient.Shared.Check(lt, Fingerprint, reason);
            TokenStore.Set(txt.LicenseToken, "license");
            // A refreshed token that fails verification is still stored, but the previous
            // entitlement stays in effect.
            if (LicenseVerifier.EntitlementFrom(txt.LicenseToken) is { } ent)
            {
                Log($"license: heartbeat({reason}) ok, plan={ent.Plan}");
                ApplyEntitlement(ent);
                NoteEula(txt.Eula);
            }
        }
        catch (BackendException e) when (e.Code == "LICENSE_REVOKED")
        {
            Log($"license: heartbeat({reason}) → REVOKED");
            HandleRevoked();
        }
        catch { /* transient network/5xx: try again on the next beat */ }
    }

    // ========================================================================
    // License runtime: Start/Stop pipeline (EULA gate, window grant, trial)
    // ========================================================================

    /// <summary>A revoked account: stop, drop the local license, show the
    /// notice.</summary>
    private void HandleRevoked()
    {
        // Stops conversion before the local license and markers are dropped.
        Stop();
        TokenStore.Set(null, "license");
        _entitlement = Selrivio.Core.Entitlement.Locked;
        _grantChunkExpiresAt = null;
        SetConvertExpiresAt(null);
        SetCooldown(null);
        // Cancelling the chunk timers keeps a pending renewal from asking for a grant after
        // revocation.
        CancelChunkTimers();
        LicenseNotice = L["lic_revoked"];
        RaiseLicenseUi();
    }

    public void Start() => StartRequested();

    /// <summary>Start/Stop button: Stop while running; otherwise the login
    /// prompt, the EULA gate, the cooldown notice and the display prompts come
    /// first — the server grant comes last.</summary>
    public void StartRequested()
    {
        // The gates run in a fixed order: stop, busy, login, EULA, cooldown, then the display
        // prompts. Each prompt returns early and resumes from its callback.
        if (IsRunning)
        {
            Stop();
            return;
        }
        // A session still starting counts as active but not running; ignoring the press avoids a
        // second grant request.
        if (SessionActive)
        {
            Log("start ignored: a session is already starting");
            return;
        }
        // Not signed in or no license → the login window.
        if (!IsLoggedIn || _entitlement.Plan == Core.Plan.NotLoggedIn)
        {
            LicenseNotice = null;
            LoginRequested?.Invoke();
            return;
        }
        if (_eulaPending is not null)
        {
            EulaAcceptRequested?.Invoke();
            return;
        }
        if (InCooldown)
        {
            LicenseNotice = L["lic_wait_cooldown"];
            return;
        }
        // With no stored license the press does nothing, and no notice is set.
        if (TokenStore.Get("license") is not { } lt) return;
        // Ask once per display whether it is a pair of glasses; a "no" is
        // remembered for this run only.
        if (!_remoteScreenMode
            && _selectedOutput is { } askOut && !IsGlassesEffective(askOut) && !askOut.IsOwnVirtual
            && !_glassesAskDeclinedThisRun.Contains(askOut.PersistentKey)
            && GlassesAskRequested is { } ask)
        {
            // A "yes" sets the glasses override so IsGlassesEffective holds next time. A "no"
            // joins the declined set. Either way, the re-entry below does not ask again for this
            // display.
            ask(askOut, yes =>
            {
                if (yes)
                {
                    Log("glasses ask (start): " + askOut.Name + " → marked as glasses by the user");
                    // ToggleGlassesOverride flips the key, so it is called only when the key is
                    // not already set.
                    if (!_glassesOverrides.Contains(askOut.PersistentKey))
                        ToggleGlassesOverride(askOut.PersistentKey);
                }
                else
                {
                    Log("glasses ask (start): " + askOut.Name + " → not glasses (this run)");
                    _glassesAskDeclinedThisRun.Add(askOut.PersistentKey);
                }
                StartRequested(); // re-evaluate the whole flow now
            });
            return;
        }
        // Single-glasses mode on a display with no wide mode: offer Half-SBS.
        if (_singleGlassesMode && _sbsFormatIndex != 2
            && _selectedOutput is { } nwOut && !IsGlassesEffective(nwOut)
            && !HasWideMode(nwOut) && Glasses3DNoWideRequested is { } ask2)
        {
            ask2(useHalf =>
            {
                // Declining leaves the start abandoned, with no notice.
                if (!useHalf)
                    return;
                SbsFormatIndex = 2;
                Log("preflight: user chose Half-SBS for " + nwOut.Name + " (no wide mode, single-glasses)");
                // This callback and the later ones call RequestGrant directly and do not re-enter
                // the gate chain.
                _ = RequestGrant(lt, true);
            });
            return;
        }
        if (SingleHalfMode && Glasses3DSingleHalfRequested is { } ask3)
        {
            ask3(proceed =>
            {
                if (proceed)
                    _ = RequestGrant(lt, true);
            });
            return;
        }
        // Single-glasses mode: wait for the user to switch the display to a
        // wide mode before converting.
        if (NeedsGlasses3DWarning && _singleGlassesMode
            && Glasses3DArmedRequested is { } gmArmed)
        {
            // The prompt receives a check for whether the display now has a wide mode, an action
            // that requests the grant, and an empty third action.
            gmArmed(
                () => _selectedOutput is { } o && HasWideMode(o),
                () =>
                {
                    _ = RequestGrant(lt, true);
                },
                () => { });
            return;
        }
        if (NeedsGlasses3DWarning && Glasses3DCheckRequested is { } gm)
        {
            ArmAutoStartWaitIfTriggered();
            gm(proceed =>
            {
                if (proceed) _ = RequestGrant(lt, true);
            });
            return;
        }
        // Reached only when no prompt applies.
        _ = RequestGrant(lt, true);
    }

    /// <summary>Requests a conversion permit from the server. Unlimited plans
    /// start straight away; otherwise the signed permit sets the chunk end,
    /// the session end and the cooldown, and a renewal is scheduled.</summary>
    public async Task RequestGrant(string lt, bool initial)
    {
        // Prompt callbacks can run long after the gates; a heartbeat may have raised a new EULA
        // meanwhile, so initial requests check again.
        if (initial && _eulaPending is not null)
        {
            Log("start refused: EULA acceptance pending");
            EulaAcceptRequested?.Invoke();
            return;
        }
        try
        {
            var grant = await BackendClient.Shared.Grant(lt, Fingerprint);
            // The server reports unlimited but the local entitlement does not yet, so a heartbeat
            // fetches the new license before the check below.
            if (grant.Unlimited && !_entitlement.IsUnlimited)
                await Heartbeat("periodic");
            // Unlimited plans carry no chunk, session or cooldown: markers and timers are cleared,
            // and no renewal is scheduled.
            if (_entitlement.IsUnlimited)
            {
                SetConvertExpiresAt(null);
                SetCooldown(null);
                _grantChunkExpiresAt = null;
                CancelChunkTimers();
                if (initial)
                    await StartGatedPipeline();
                LicenseNotice = null;
                return;
            }
            // The permit must have a token that passes VerifyGrant and a parseable expiry;
            // otherwise conversion stops with a notice.
            if (grant.GrantToken is not { } token || LicenseVerifier.VerifyGrant(token) == null
                || LicenseVerifier.ParseIso(grant.ExpiresAt) is not { } serverExpiry)
            {
                FailConvert(L["lic_grant_verify_failed"]);
                return;
            }
            UpdateClockSkew(grant.ServerTime);
            // The server expiry is moved to the local clock: expiry 12:00:00 with a +4 s skew
            // gives a local chunk end of 12:00:04.
            var chunkEnd = serverExpiry + _clockSkew;
            // A field the server leaves out parses to null, which clears that marker.
            SetConvertExpiresAt(ServerToLocal(LicenseVerifier.ParseIso(grant.SessionEndsAt)));
            SetCooldown(ServerToLocal(LicenseVerifier.ParseIso(grant.CooldownUntil)));
            _grantChunkExpiresAt = chunkEnd;
            Log($"license: grant chunk until {chunkEnd:HH:mm:ss} "
                + $"budget_end={_convertExpiresAt:HH:mm:ss} initial={initial}");
            // The pipeline starts before the renewal is scheduled, and only on the first grant;
            // renewals just extend the chunk.
            if (initial)
                await StartGatedPipeline();
            ScheduleChunkRenewal(lt);
            LicenseNotice = null;
        }
        catch (BackendException e) when (e.Code == "LICENSE_REVOKED")
        {
            HandleRevoked();
        }
        catch (BackendException e) when (e.Code == "COOLDOWN_ACTIVE")
        {
            // The server refused for cooldown: adopt its clock, stop, and show the cooldown it
            // reports.
            UpdateClockSkew(e.Details?.ServerTime);
            FinishFreeSession(ServerToLocal(LicenseVerifier.ParseIso(e.Details?.CooldownUntil)));
        }
        catch (BackendException e)
        {
            // A failed first request only sets a notice, since nothing runs yet. A failed renewal
            // stops the running conversion.
            if (initial)
            {
                LicenseNotice = MapError(e);
                return;
            }
            FailConvert(MapError(e));
        }
        catch
        {
            if (initial)
            {
                LicenseNotice = L["lic_start_failed"];
                return;
            }
            FailConvert(L["lic_lost_connection"]);
        }
    }

    // Renew 10 s before the chunk ends; stop hard 3 s after it if no renewal arrived.
    private void ScheduleChunkRenewal(string lt)
    {
        CancelChunkTimers();
        if (_grantChunkExpiresAt is not { } chunkEnd) return;

        // With 120 s left, renewal fires at 110 s and the hard stop at 123 s. With 5 s left,
        // renewal fires after the 1 s floor.
        var renewIn = Math.Max(1.0, (chunkEnd - DateTimeOffset.UtcNow).TotalSeconds - 10);
        _grantRenewTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(renewIn) };
        _grantRenewTimer.Tick += async (_, _) =>
        {
            _grantRenewTimer?.Stop();
            // A conversion stopped meanwhile gets no renewal request.
            if (!IsRunning) return;
            await RequestGrant(lt, false);
        };
        _grantRenewTimer.Start();

        var stopIn = Math.Max(1.0, (chunkEnd - DateTimeOffset.UtcNow).TotalSeconds + 3);
        _grantHardStopTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(stopIn) };
        _grantHardStopTimer.Tick += (_, _) =>
        {
            _grantHardStopTimer?.Stop();
            // A successful renewal cancels this timer and moves the chunk end, so the stop fires
            // only when the current chunk has truly lapsed.
            if (IsRunning && _grantChunkExpiresAt is { } end && DateTimeOffset.UtcNow >= end)
                FailConvert(L["lic_permit_expired"]);
        };
        _grantHardStopTimer.Start();
    }

    private void CancelChunkTimers()
    {
        _grantRenewTimer?.Stop();
        _grantRenewTimer = null;
        _grantHardStopTimer?.Stop();
        _grantHardStopTimer = null;
    }

    private void FailConvert(string? notice)
    {
        // Clears the chunk and session end but keeps any cooldown; a null notice leaves the
        // current notice showing.
        CancelChunkTimers();
        _grantChunkExpiresAt = null;
        SetConvertExpiresAt(null);
        Stop();
        if (notice is not null)
            LicenseNotice = notice;
    }

    /// <summary>
    /// Ends a free session at the server's say; a null cooldown leaves any existing cooldown marker
    /// in place.
    /// </summary>
    private void FinishFreeSession(DateTimeOffset? cooldownUntil)
    {
        Log($"license: free session ended, cooldown until {cooldownUntil:HH:mm:ss}");
        CancelChunkTimers();
        _grantChunkExpiresAt = null;
        SetConvertExpiresAt(null);
        Stop();
        if (cooldownUntil is { } until)
            SetCooldown(until);
        LicenseNotice = L["lic_free_session_ended"];
    }

    public void SignOut()
    {
        Log("license: signed out");
        // Local state is dropped first, so the UI is signed out before the backend logout runs.
        DropSessionLocally();
        LicenseNotice = null;
        RaiseLicenseUi();
        BackendClient.Shared.Logout();
    }

    private void HandleSessionExpired()
    {
        Log("license: session expired (refresh token dead) → signed out locally");
        // The account is copied for the login form before DropSessionLocally sets it to null.
        PrefillEmail = _account;
        DropSessionLocally();
        // Unlike SignOut, this clears the token store directly, including the stored license.
        TokenStore.Clear();
        LicenseNotice = L["lic_session_expired"];
        RaiseLicenseUi();
    }

    /// <summary>
    /// Also resets the EULA gate and closes its dialog, so a new sign-in starts without a pending
    /// acceptance.
    /// </summary>
    private void DropSessionLocally()
    {
        Stop();
        _heartbeatTimer?.Stop();
        _heartbeatTimer = null;
        CancelChunkTimers();
        _grantChunkExpiresAt = null;
        SetConvertExpiresAt(null);
        SetCooldown(null);
        _entitlement = Selrivio.Core.Entitlement.Locked;
        _account = null;
        DeviceSwitchOffered = false;
        _eulaPending = null;
        _eulaError = null;
        Raise(nameof(EulaPending));
        Raise(nameof(EulaError));
        EulaShouldClose?.Invoke();
    }

    // ========================================================================
    // Display settings report
    // ========================================================================

    private static string PerformanceModeWireName(int index) => index switch
    {
        0 => "high",
        2 => "fast",
        _ => "balanced",
    };

    private Dictionary<string, object> CurrentDisplaySettings()
    {
        // Midpoint rounding away from zero makes 0.125 give 0.13, not the banker's 0.12.
        static double R2(double x) => Math.Round(x, 2, MidpointRounding.AwayFromZero);
        // Clamped so an out-of-range index still picks a valid wire name.
        var captureIndex = Math.Clamp(CaptureResIndex, 0, CaptureResWireNames.Length - 1);
        return new Dictionary<string, object>
        {
            ["performance_mode"] = PerformanceModeWireName(PerformanceModeIndex),
            ["max_fps"] = MaxFps,
            ["capture_res"] = CaptureResWireNames[captureIndex],
            ["motion_enhancement"] = MovieSync,
            ["depth"] = R2(DepthStrength),
            ["foreground_emphasis"] = R2(ForegroundEmphasis),
            ["convergence"] = R2(Convergence),
            ["convergence_auto"] = AutoConvergence,
            ["edge_refinement"] = (int)Math.Round(EdgeRefinement),
            ["anti_flicker"] = R2(Smoothing),
            ["anti_flicker_auto"] = AutoSmoothing,
            ["swap_eyes"] = SwapEyes,
            ["invert_depth"] = InvertDepth,
        };
    }

    private static string CanonicalDisplaySettings(Dictionary<string, object> s)
    {
        // Parts follow DisplaySettingsKeys order, not dictionary order, so equal settings always
        // give the same text. Every key must be present in the dictionary.
        var parts = new string[DisplaySettingsKeys.Length];
        for (var i = 0; i < DisplaySettingsKeys.Length; i++)
        {
            // Doubles print with two decimals (0.5 becomes "0.50"), ints in invariant form and
            // bools as "True" or "False".
            parts[i] = s[DisplaySettingsKeys[i]] switch
            {
                double d => d.ToString("F2", CultureInfo.InvariantCulture),
                int n => n.ToString(CultureInfo.InvariantCulture),
                bool b => b.ToString(),
                var v => System.Convert.ToString(v, CultureInfo.InvariantCulture) ?? "",
            };
        }
        return string.Join("|", parts);
    }

    // Reports each distinct display + settings combination once per run.
    private void ReportOutputDisplay(string name, int width, int height, int hz, string format, string mode)
    {
        var settings = CurrentDisplaySettings();
        // Refresh rate and format are left out of the key, so the same display and settings
        // reported at another rate count as already sent.
        var key = $"{name}|{width}x{height}|{mode}|{CanonicalDisplaySettings(settings)}";
        if (_reportedDisplayKeys.Contains(key)) return;
        // Without a license the key is not recorded, so a later call can still report it.
        if (TokenStore.Get("license") is not { } lt) return;
        // The key is recorded before sending, so a failed send is not retried this run.
        _reportedDisplayKeys.Add(key);
        var fp = Fingerprint;
        // Depth is shown with at most two decimals in the log text: 0.5 becomes "0.5".
        var settingsDesc = $"{settings["performance_mode"]}/{settings["max_fps"]}fps/depth "
            + ((double)settings["depth"]).ToString("0.##", CultureInfo.InvariantCulture);
        // Sent in the background; failures are only logged and never reach the UI.
        Task.Run(async () =>
        {
            try
            {
                await BackendClient.Shared.ReportDisplay(lt, fp, name, width, height, hz, format, mode, settings);
                Log($"display record: {name} {width}×{height} @ {hz} Hz {format} {mode} [{settingsDesc}] → recorded");
            }
            catch (BackendException e)
            {
                Log("display record: not sent (" + e.Code + ")");
            }
            catch (Exception e)
            {
                Log("display record: not sent (" + e.Message + ")");
            }
        });
    }

    // ========================================================================
    // EULA gate
    // ========================================================================

    /// <summary>The server keeps the accepted EULA: with a stored licence the launch heartbeat brings a
    /// newer one (NoteEula); --test-eula ignores the licence for this run.</summary>
    public static bool EulaAcceptedOnDisk() => !EulaTestMode && TokenStore.Get("license") is not null;

    /// <summary>Stored sign-in tokens, so the deferred sign-in can run at launch.</summary>
    public bool HasCredentials => TokenStore.Get("refresh") is not null;

    public string? EulaPending => _eulaPending;
    public bool EulaBusy => _eulaBusy;
    public string? EulaError => _eulaError;

    public event Action? EulaAcceptRequested;
    public event Action? EulaShouldClose;

    private void NoteEula(EulaPair? serverPair)
    {
        // A reply without a EULA pair leaves the gate unchanged.
        if (serverPair is not { } pair) return;
        var accepted = pair.AcceptedVersion;
        // In test mode the accepted version counts as none until one acceptance succeeds this run.
        if (EulaTestMode && !_eulaTestDone)
            accepted = null;
        if (accepted == pair.CurrentVersion)
        {
            if (_eulaPending is not null)
            {
                Log("eula: " + pair.CurrentVersion + " already accepted (elsewhere) — gate cleared");
                _eulaPending = null;
                Raise(nameof(EulaPending));
                EulaShouldClose?.Invoke();
            }
            return;
        }
        // The same version already pending is not raised or prompted again.
        if (_eulaPending == pair.CurrentVersion) return;
        Log($"eula: current={pair.CurrentVersion} accepted={accepted ?? "none"} → accept required");
        _eulaPending = pair.CurrentVersion;
        _eulaError = null;
        Raise(nameof(EulaPending));
        Raise(nameof(EulaError));
        Dispatcher.UIThread.Post(() =>
        {
            // Checked again on the UI thread; the prompt is withheld while converting, and the
            // gate then blocks the next start.
            if (_eulaPending is not null && !IsRunning)
                EulaAcceptRequested?.Invoke();
        });
    }

    public async Task AcceptEula()
    {
        // _eulaBusy blocks a second accept while one is in flight.
        if (_eulaPending is not { } version || _eulaBusy) return;
        _eulaBusy = true;
        _eulaError = null;
        Raise(nameof(EulaBusy));
        Raise(nameof(EulaError));
        try
        {
            var result = await BackendClient.Shared.AcceptEula(version);
            Log("eula: accepted " + result.Accepted);
            // Marks test mode as satisfied, so later NoteEula calls honour the server's accepted
            // version.
            _eulaTestDone = true;
            _eulaPending = null;
            Raise(nameof(EulaPending));
            EulaShouldClose?.Invoke();
        }
        catch (BackendException e) when (e.Code == "SESSION_EXPIRED")
        {
            HandleSessionExpired();
        }
        catch (BackendException e) when (e.Code == "EULA_VERSION_MISMATCH")
        {
            // Adopts the server's current version so a retry sends that version; without details
            // the old version stays pending.
            if (e.Details?.EulaVersion is { } current)
                _eulaPending = current;
            Log("eula: version mismatch → now " + (_eulaPending ?? "?"));
            _eulaError = L["eula_mismatch"];
            Raise(nameof(EulaPending));
            Raise(nameof(EulaError));
        }
        catch (BackendException e)
        {
            Log("eula: accept failed (" + e.Code + ")");
            _eulaError = MapError(e);
            Raise(nameof(EulaError));
        }
        catch
        {
            _eulaError = L["lic_generic_error"];
            Raise(nameof(EulaError));
        }
        finally
        {
            // Runs on every path, so the busy flag never stays set after a failure.
            _eulaBusy = false;
            Raise(nameof(EulaBusy));
        }
    }

    public void DeclineEula()
    {
        Log("eula: declined → quitting");
        EulaShouldClose?.Invoke();
        Dispatcher.UIThread.Post(() =>
        {
            // Stops conversion, including one still starting, before the application shuts down.
            if (IsRunning || _wantRunning)
                Stop();
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.Shutdown(0);
                return;
            }
            // Used when there is no classic desktop lifetime to shut down.
            Environment.Exit(0);
        });
    }

    // ========================================================================
    // Entitlement and plan limits
    // ========================================================================

    public void ApplyEntitlement(Entitlement e)
    {
        _entitlement = e;
        RaiseAutoStart();
        if (e.IsUnlimited)
        {
            CancelChunkTimers();
            _grantChunkExpiresAt = null;
            SetConvertExpiresAt(null);
            SetCooldown(null);
        }
        else if (IsRunning && _grantChunkExpiresAt is null)
        {
            Stop();
            LicenseNotice = L["lic_trial_ended"];
        }
        ClampKnobsToCaps();
        RaiseLicenseUi();
    }

    public void ClampKnobsToCaps()
    {
        var limits = _entitlement.Limits;
        if (limits.DepthMax is { } depthMax && _depthStrength > depthMax)
            DepthStrength = depthMax;
        // A zero fps value is treated as uncapped and set to the cap.
        if (limits.FpsMax is { } fpsMax && (_maxFps == 0 || _maxFps > fpsMax))
            MaxFps = fpsMax;
        if (limits.CaptureMaxH is { } captureMax)
        {
            var height = CaptureResHeights[_captureResIndex];
            // A zero height is treated as above any cap, so it is replaced by the index that
            // IndexForMaxHeight picks.
            if (height == 0 || height > captureMax)
                CaptureResIndex = IndexForMaxHeight(captureMax);
        }
        if (MovieLocked && _movieSync)
            MovieSync = false;
        if (EdgeRefinementLocked && _edgeRefinement > 0)
            EdgeRefinement = 0;
    }

    /// <summary>
    /// Cap 2160 gives 1, 1440 gives 2, 1080 gives 3, 720 gives 4 and anything below 720 gives 5;
    /// index 0 is never returned.
    /// </summary>
    private static int IndexForMaxHeight(int h) => h switch
    {
        > 1440 => 1,
        > 1080 => 2,
        > 720 => 3,
        720 => 4,
        _ => 5,
    };

    /// <summary>
    /// Unknown codes fall back to the exception's own message.
    /// </summary>
    public string MapError(BackendException e) => e.Code switch
    {
        "INVALID_CREDENTIALS" => L["err_invalid_credentials"],
        "EMAIL_NOT_VERIFIED" => L["err_email_not_verified"],
        "MFA_INVALID_CODE" => L["err_mfa_invalid"],
        "DEVICE_LIMIT" => L["err_device_limit"],
        "COOLDOWN_ACTIVE" => L["err_cooldown"],
        "RATE_LIMITED" => L["err_rate_limited"],
        "OFFLINE" => L["err_offline"],
        "SESSION_EXPIRED" => L["lic_session_expired"],
        _ => e.Message,
    };
}
