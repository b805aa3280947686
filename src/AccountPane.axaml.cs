/*
 * Drives the account tab's three panels from the bound AppState: a login form, an MFA code form
 * and a signed-in account view. The visible panel depends only on AppState.IsLoggedIn and the
 * pending MFA token in _mfaToken. RefreshPanels recomputes visibility and contents, and it runs
 * after every login step and whenever a relevant state property changes. OnLogin sends email and
 * password through BackendClient.Shared; a reply asking for MFA stores its token and switches to
 * the code form, while a full session reply is stored and passed to AppState.OnSignedIn. A shared
 * busy flag stops login and verify requests from overlapping.
 */
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Markup.Xaml;
using Selrivio.Core;

namespace Selrivio;

/// <summary>
/// The Account tab: email+password login panel, MFA double-check
/// panel or account panel. Login and MFA share the main window;
/// state changes auto-switch between the three panels.
/// </summary>
public partial class AccountPane : UserControl
{
    /// <summary>
    /// Plan accent colors; PlanColor picks one, and Solid derives the translucent variants used for
    /// chip background and border.
    /// </summary>
    private static readonly Color Gold = Color.Parse("#E6B859");
    private static readonly Color Blue = Color.Parse("#6B9EF5");
    private static readonly Color Urgent = Color.Parse("#F28C40");
    private static readonly Color Grey = Color.Parse("#BFBFBF");
    private static readonly Color Orange = Color.Parse("#FF9F1A");
    private static readonly Color Green = Color.Parse("#73CC8C");

    /// <summary>
    /// Null until DataContext is an AppState, and most handlers return early while it is null.
    /// </summary>
    private AppState? _state;
    /// <summary>
    /// Set from a login reply that asked for MFA; non-null selects the MFA panel over the login
    /// panel, and it is cleared on success, on expiry or on going back.
    /// </summary>
    private string? _mfaToken;
    /// <summary>
    /// True while a backend call is in flight; OnLogin and OnVerifyMfa return at once when it is
    /// set, so a double click sends only one request.
    /// </summary>
    private bool _busy;

    public AccountPane()
    {
        InitializeComponent();
        // Each DataContext change moves the PropertyChanged subscription to the new state.
        DataContextChanged += (_, _) => Rebind();
        // Editing a field clears its validation error right away, so the red state does not linger
        // while the user corrects it.
        EmailBox.TextChanged += (_, _) => SetFieldError(EmailBorder, EmailError, null);
        PasswordBox.TextChanged += (_, _) => SetFieldError(PasswordBorder, PasswordError, null);
    }

    private void Rebind()
    {
        // Unsubscribe from the old state first so a replaced AppState no longer refreshes this
        // pane.
        if (_state != null) _state.PropertyChanged -= OnStateChanged;
        _state = DataContext as AppState;
        if (_state != null)
        {
            _state.PropertyChanged += OnStateChanged;
            RefreshPanels();
        }
    }

    /// <summary>Reset form + error state when the Account tab is shown again.</summary>
    public void ResetForm()
    {
        PasswordBox.Text = "";
        MfaCodeBox.Text = "";
        _mfaToken = null;
        SetNotice(null);
        SetFieldError(EmailBorder, EmailError, null);
        SetFieldError(PasswordBorder, PasswordError, null);
        RefreshPanels();
    }

    // The panel follows the login, plan, notice, device-switch and language
    // state; the refresh is posted to the UI thread.
    private void OnStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Post queues the refresh on the UI thread whichever thread raised the event; "L" is
        // matched as a plain property name string.
        if (e.PropertyName is nameof(AppState.IsLoggedIn) or nameof(AppState.PlanBadge)
            or nameof(AppState.LicenseNotice) or nameof(AppState.DeviceSwitchOffered)
            or "L")
            Dispatcher.UIThread.Post(RefreshPanels);
    }

    /// <summary>
    /// Signed in but with no plan; this chooses the device-management link and shows the activation
    /// card.
    /// </summary>
    private bool NotActivated =>
        _state is { IsLoggedIn: true } && _state.Entitlement.Plan == Plan.None;

    /// <summary>
    /// Alpha is a scaled to 0..255 and rounded, e.g. a = 0.14 gives Math.Round(35.7) = 36 and a =
    /// 0.5 gives 128.
    /// </summary>
    private static IBrush Solid(Color c, double a = 1) =>
        new SolidColorBrush(Color.FromArgb((byte)Math.Round(a * 255), c.R, c.G, c.B));

    private Color PlanColor(AppState s)
    {
        switch (s.Entitlement.Plan)
        {
            case Plan.Paid: return Gold;
            // A trial near its end gets the urgent orange instead of the normal trial blue.
            case Plan.Trial: return s.TrialEndingSoon ? Urgent : Blue;
            case Plan.Free: return Grey;
            // Plan.None and any other value fall through to orange, matching the not-activated
            // name in PlanName.
            default: return Orange;
        }
    }

    private string PlanName(AppState s)
    {
        var L = s.L;
        switch (s.Entitlement.Plan)
        {
            case Plan.Paid: return L["plan_paid"];
            case Plan.Trial: return L["plan_trial_name"];
            case Plan.Free: return L["plan_free"];
            default: return L["plan_not_activated"];
        }
    }

    private void RefreshPanels()
    {
        var s = _state;
        if (s == null) return;
        var L = s.L;
        var loggedIn = s.IsLoggedIn;

        // Exactly one panel is visible: account when logged in, otherwise MFA if a token is
        // pending, otherwise login.
        AccountPanel.IsVisible = loggedIn;
        MfaPanel.IsVisible = !loggedIn && _mfaToken != null;
        LoginPanel.IsVisible = !loggedIn && _mfaToken == null;

        ManageLabel.Text = NotActivated
            ? L["login_manage_devices"]
            : L["login_manage"];

        // ---- Logged-in account panel.
        if (loggedIn)
        {
            var email = s.Account ?? "";
            AccountEmail.Text = email;
            // Avatar shows the upper-cased first character, or "?" when there is no account email.
            AvatarLetter.Text = email.Length > 0 ? email[..1].ToUpperInvariant() : "?";

            var accent = PlanColor(s);
            PlanBadgeText.Text = s.PlanBadge;
            PlanBadgeText.Foreground = Solid(accent);
            PlanChip.Background = Solid(accent, 0.14);
            PlanChip.BorderBrush = Solid(accent, 0.5);
            PlanNameText.Text = PlanName(s);
            PlanNameText.Foreground = Solid(accent);

            var endText = s.TrialEndText;
            var trial = s.Entitlement.Plan == Plan.Trial && endText != null;
            TrialRow.IsVisible = trial;
            if (trial)
            {
                TrialEndLine.Text = endText;
                TrialEndLine.Foreground = s.TrialEndingSoon ? Solid(accent) : Brushes.White;
                // The bar measures a seven-day span: 3 days left gives 3/7 ≈ 0.43, so about 47 of
                // 110 pixels; more than 7 days clamps to full, and a null count gives an empty
                // bar.
                var left = s.TrialDaysLeft ?? 0;
                var frac = Math.Clamp(left / 7.0, 0, 1);
                TrialBarFill.Width = 110 * frac;
                TrialBarFill.Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(Color.FromArgb(0xB3, accent.R, accent.G, accent.B), 0),
                        new GradientStop(accent, 1),
                    },
                };
            }

            // Any plan other than None counts as activated and turns the device chip, dot and glow
            // green; otherwise they are orange.
            var activated = s.Entitlement.Plan != Plan.None;
            var devAccent = activated ? Green : Orange;
            ComputerChip.Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(devAccent, 0),
                    new GradientStop(Color.FromArgb(0xA6, devAccent.R, devAccent.G, devAccent.B), 1),
                },
            };
            ActivatedDot.Background = Solid(devAccent);
            ActivatedDot.BoxShadow = BoxShadows.Parse($"0 0 4 0 {Color.FromArgb(0xCC, devAccent.R, devAccent.G, devAccent.B)}");
            ActivatedText.Text = activated ? L["acct_activated"] : L["acct_not_activated"];

            // Notice card — shown for any license message.
            AccountNoticeBox.IsVisible = s.LicenseNotice != null;
            AccountNotice.Text = s.LicenseNotice ?? "";

            ActivationCard.IsVisible = NotActivated;
            // When a device switch is offered, the card text and button switch to the confirmation
            // wording; OnActivate passes the same flag.
            ActivationText.Text = s.DeviceSwitchOffered
                ? L.Wrapped("lic_switch_confirm")
                : L.Wrapped("acct_activate_hint");
            ActivateButton.Content = s.DeviceSwitchOffered ? L["lic_use_device"] : L["lic_activate_device"];
            // Returning here keeps the login-panel code below from touching the email box or login
            // notice while signed in.
            return;
        }

        // ---- Logged-out login panel.
        if (s.LicenseNotice != null)
            SetNotice(s.LicenseNotice);
        // Prefill only an empty box so it never overwrites what the user typed.
        if (string.IsNullOrEmpty(EmailBox.Text))
        {
            var pre = s.PrefillEmail;
            if (pre != null) EmailBox.Text = pre;
        }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        LoginButton.IsEnabled = !busy;
        MfaVerifyButton.IsEnabled = !busy;
    }

    /// <summary>Notice text to the active panel's notice box; hide both when empty.</summary>
    private void SetNotice(string? text)
    {
        // Only the box of the panel selected by _mfaToken becomes visible; a null text hides both.
        LoginNoticeBox.IsVisible = text != null && _mfaToken == null;
        LoginNotice.Text = text ?? "";
        MfaNoticeBox.IsVisible = text != null && _mfaToken != null;
        MfaNotice.Text = text ?? "";
    }

    private static void SetFieldError(Border border, TextBlock label, string? error)
    {
        label.IsVisible = error != null;
        label.Text = error ?? "";
        // The fieldBad style class is toggled so the border shows the error state.
        border.Classes.Set("fieldBad", error != null);
    }

    internal static bool IsValidEmail(string s) =>
        Regex.IsMatch(s, @"^[^@\s]+@[^@\s]+\.[^@\s]{2,}$");

    private async void OnLogin(object sender, RoutedEventArgs e)
    {
        var s = _state;
        if (s == null || _busy) return;
        SetNotice(null);
        // Clearing the state's notice too stops RefreshPanels from putting an old license notice
        // back into the login box.
        s.LicenseNotice = null;

        // Email is trimmed and lower-cased before it is validated and sent; the password is sent
        // exactly as typed.
        var email = (EmailBox.Text ?? "").Trim().ToLowerInvariant();
        var password = PasswordBox.Text ?? "";
        var L = s.L;
        SetFieldError(EmailBorder, EmailError, email.Length == 0 || !IsValidEmail(email) ? L["login_err_email"] : null);
        SetFieldError(PasswordBorder, PasswordError, password.Length == 0 ? L["login_err_password"] : null);
        // Both fields are validated before this check so both errors can appear together; the
        // error labels' visibility is the test.
        if (EmailError.IsVisible || PasswordError.IsVisible) return;

        SetBusy(true);
        try
        {
            var r = await BackendClient.Shared.Login(email, password);

            // MFA step: keep the token, clear the code box, switch to the MFA panel and focus the
            // code box.
            if (r.MfaRequired == true && r.MfaToken is { } token)
            {
                _mfaToken = token;
                MfaCodeBox.Text = "";
                RefreshPanels();
                MfaCodeBox.Focus();
                return;
            }

            // Success needs access token, refresh token and user all present; any other reply
            // shape falls through to the unexpected-reply notice.
            if (r.AccessToken is { } access && r.RefreshToken is { } refresh && r.User is { } user)
            {
                BackendClient.Shared.StoreSession(access, refresh, user.Email);
                s.OnSignedIn(user.Email);
                RefreshPanels();
                return;
            }

            SetNotice(L["login_unexpected"]);
        }
        catch (BackendException ex)
        {
            SetNotice(s.MapError(ex));
        }
        catch
        {
            SetNotice(L["lic_generic_error"]);
        }
        finally
        {
            // Runs on every path, including the early MFA return, so the buttons are always
            // re-enabled.
            SetBusy(false);
        }
    }

    private async void OnVerifyMfa(object? sender, RoutedEventArgs? e)
    {
        var s = _state;
        if (s == null || _busy) return;
        SetNotice(null);

        var code = (MfaCodeBox.Text ?? "").Trim();
        // Codes shorter than six characters and a missing token are ignored without a message.
        if (code.Length < 6 || _mfaToken is not { } token) return;

        SetBusy(true);
        try
        {
            var user = await BackendClient.Shared.VerifyMfa(token, code);
            _mfaToken = null;
            MfaCodeBox.Text = "";
            s.OnSignedIn(user.Email);
            RefreshPanels();
        }
        catch (BackendException ex) when (ex.Code is "TOKEN_INVALID" or "TOKEN_EXPIRED")
        {
            // An invalid or expired token drops back to the login panel; the notice is set after
            // RefreshPanels so it lands in the login box and is not replaced by any license notice
            // that RefreshPanels shows.
            _mfaToken = null;
            MfaCodeBox.Text = "";
            RefreshPanels();
            SetNotice(s.L["mfa_expired"]);
        }
        catch (BackendException ex)
        {
            // Other backend errors keep the token so the user can retry the code.
            SetNotice(s.MapError(ex));
        }
        catch
        {
            SetNotice(s.L["lic_generic_error"]);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void OnMfaBack(object? sender, RoutedEventArgs? e)
    {
        _mfaToken = null;
        MfaCodeBox.Text = "";
        SetNotice(null);
        RefreshPanels();
    }

    private void OnTogglePassword(object? sender, RoutedEventArgs e)
    {
        // A PasswordChar of '\0' means the text is visible; the "on" class marks the button while
        // it is visible.
        var show = PasswordBox.PasswordChar != '\0';
        PasswordBox.PasswordChar = show ? '\0' : '●';
        ShowPassButton.Classes.Set("on", show);
    }

    private void OnSignOut(object? sender, RoutedEventArgs? e)
    {
        var s = _state;
        // A Window root is needed to own the confirmation popup.
        if (s == null || VisualRoot is not Window win) return;
        var L = s.L;
        ConfirmPopup.Show(s, win, "\uE4C2", "#E65259", L["signout_title"], L.Wrapped("signout_body"),
            L["cancel"], L["login_signout"], true, () =>
            {
                // Signing out and refreshing brings the login panel back.
                s.SignOut();
                RefreshPanels();
            });
    }

    private void OnActivate(object? sender, RoutedEventArgs? e)
    {
        // Passes the same flag that chose the card wording and button label.
        _state?.ActivateDevice(_state.DeviceSwitchOffered);
    }

    private void ConfirmWeb(string name, string path)
    {
        // Both a bound state and a Window root are needed to show the web confirmation popup.
        if (_state is not { } s || VisualRoot is not Window win) return;
        WebConfirmPopup.Show(s, win, name, path);
    }

    private void OnRegister(object? sender, RoutedEventArgs? e)
        => ConfirmWeb(_state?.L["login_register"] ?? "Register", "/register");

    private void OnForgot(object? sender, RoutedEventArgs? e)
        => ConfirmWeb(_state?.L["login_forgot"] ?? "Forgot Password", "/forgot-password");

    /// <summary>
    /// The target follows NotActivated, like ManageLabel: the device list when signed in without a
    /// plan, the profile page otherwise.
    /// </summary>
    private void OnManage(object? sender, RoutedEventArgs? e)
        => ConfirmWeb(NotActivated
                ? _state?.L["login_manage_devices"] ?? ""
                : _state?.L["web_name_manage"] ?? "",
            NotActivated ? "/profile/devices" : "/profile");
}
