using System;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Selrivio.Core;

namespace Selrivio;

/// <summary>
/// Settings ▸ Report a Problem: an email for the reply, the details and, when ticked, the tail of
/// the diagnostic log, sent to the support endpoint. The outcome (sent, rate-limited, failed)
/// shows in the notice box under the form.
/// </summary>
public partial class ReportPane : UserControl
{
    private bool _busy;

    public ReportPane()
    {
        InitializeComponent();
        EmailBox.TextChanged += (_, _) => SetEmailError(false);
        // Nothing to send until some details are typed.
        DetailsBox.TextChanged += (_, _) => SetBusy(_busy);
    }

    private void SetEmailError(bool bad)
    {
        EmailError.IsVisible = bad;
        EmailBorder.Classes.Set("fieldBad", bad);
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        SendButton.IsEnabled = !busy && !string.IsNullOrWhiteSpace(DetailsBox.Text);
        SendLabel.IsVisible = !busy;
        SendingLabel.IsVisible = busy;
    }

    /// <summary>Shows the outcome; the text stays bound, so it follows a language switch.</summary>
    private void ShowResult(string key)
    {
        (ResultIcon.Text, ResultIcon.Foreground) = key switch
        {
            "report_sent" => ("\uE184", Brush.Parse("#73CC8C")),
            "report_rate_limited" => ("\uE4E0", Brush.Parse("#FF9F1A")),
            _ => ("\uE4F8", Brush.Parse("#FF5C5C")),
        };
        ResultText.Bind(TextBlock.TextProperty, new Binding($"L[{key}]"));
        ResultBox.IsVisible = true;
    }

    private async void OnSend(object? sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var email = (EmailBox.Text ?? "").Trim();
        if (!AccountPane.IsValidEmail(email))
        {
            SetEmailError(true);
            return;
        }

        SetBusy(true);
        ResultBox.IsVisible = false;
        string key;
        try
        {
            // Without the tick, or with no readable log, the report goes without one.
            var log = AttachBox.IsChecked == true ? AppLog.GzippedTail() : null;
            await BackendClient.Shared.SubmitSupportReport(email, (DetailsBox.Text ?? "").Trim(), log);
            key = "report_sent";
            AppState.Log($"support report sent (log {(log == null ? "not attached" : log.Length + " bytes gz")})");
            DetailsBox.Text = "";
        }
        catch (BackendException ex) when (ex.Status == 429 || ex.Code == "RATE_LIMITED")
        {
            key = "report_rate_limited";
            AppState.Log("support report refused: rate limited");
        }
        catch (Exception ex)
        {
            key = "report_failed";
            AppState.Log("support report failed: " + ex.Message);
        }
        SetBusy(false);
        ShowResult(key);
    }

    private void OnShowLog(object? sender, RoutedEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AppLog.FilePath) { UseShellExecute = true });
        }
        catch (Exception ex) { AppState.Log("open log failed: " + ex.Message); }
    }

    /// <summary>For the settings dump: a filled form with the sent or the failed notice.</summary>
    public void PreviewForDump(bool failVariant)
    {
        EmailBox.Text = "you@example.com";
        ShowResult(failVariant ? "report_failed" : "report_sent");
    }
}
