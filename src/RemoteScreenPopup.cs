/*
 * A single shared pairing window, held in Current, is built entirely from static state. Show
 * either reuses the open window or issues a fresh pairing token and PIN through Regenerate, then
 * builds the window. Rebuild swaps in a whole new content tree for the current RemotePhase:
 * waiting, confirm or connected. It runs again on state property changes, on the New QR and
 * download toggles, and on a repeat Show. A one-second DispatcherTimer keeps the countdown text
 * current. Closing the window unsubscribes, stops the timer, resets the static flags and tells the
 * remote host the pairing window is gone.
 */
using System;
using System.ComponentModel;
using System.IO;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Selrivio.Core;
using QRCoder;

namespace Selrivio;

public static class RemoteScreenPopup
{
    /// <summary>
    /// Token text encoded into the pairing QR. It and the PIN are replaced together by Regenerate
    /// and read by PairQrSection on every rebuild.
    /// </summary>
    private static string _qrString = "";
    private static string _pin = "";
    /// <summary>
    /// UTC time the current token was issued. UpdateCountdown measures the 120-second validity from
    /// here.
    /// </summary>
    private static DateTime _tokenIssuedAt = DateTime.MinValue;
    /// <summary>
    /// Whether the download QR is expanded. It survives rebuilds but is reset to false when the
    /// window closes.
    /// </summary>
    private static bool _showProductQr;
    /// <summary>
    /// Points at the countdown TextBlock of the most recent PairQrSection build, so timer ticks
    /// write into whatever is on screen now.
    /// </summary>
    private static TextBlock? _countdownText;

    public static Window? Current { get; private set; }

    /// <summary>
    /// Only sets the flag; the download QR appears at the next Rebuild.
    /// </summary>
    internal static void DebugExpandProductQr() { _showProductQr = true; }

    /// <summary>onClosed runs when the window closes before any phone has connected (the pairing
    /// was given up); a connected, checking or dropped phone keeps the mode.</summary>
    public static void Show(AppState state, Window owner, Action? onClosed = null)
    {
        // A second Show does not open another window or issue a new token. It refreshes the
        // existing one and brings it forward.
        if (Current is { } existing)
        {
            Rebuild(state);
            existing.Activate();
            return;
        }
        // Regenerate must run before Rebuild, which reads _qrString and _pin.
        Regenerate(state);

        Window win = new()
        {
            Title = "Selrivio",
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush.Parse("#120D1B"),
            Topmost = false
        };
        // Set before the first Rebuild, because Rebuild returns early while Current is null.
        Current = win;

        // Only a RemotePhase change or a change of the "L" property triggers a rebuild; other
        // property changes are ignored.
        PropertyChangedEventHandler onStateChanged = (s, e) =>
        {
            if (e.PropertyName is "RemotePhase" or "L")
                Rebuild(state);
        };
        state.PropertyChanged += onStateChanged;

        // Ticks once a second for the window's lifetime. UpdateCountdown does nothing until a
        // countdown TextBlock exists.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => UpdateCountdown();
        timer.Start();

        // The handler detaches from state and stops the timer so a closed window is never rebuilt
        // or updated.
        win.Closed += (_, _) =>
        {
            state.PropertyChanged -= onStateChanged;
            timer.Stop();
            Current = null;
            _showProductQr = false;
            // Read before PairingWindowClosed, which may move the phase on.
            bool unpaired = state.RemotePhase.Kind is RemoteHost.PhaseKind.Off or RemoteHost.PhaseKind.Waiting
                                                   or RemoteHost.PhaseKind.Confirm;
            state.Remote.PairingWindowClosed();
            // onClosed fires only if the phase was Off, Waiting or Confirm at close time.
            if (unpaired) onClosed?.Invoke();
        };

        // Content is filled before Show so the size-to-content window measures real content on its
        // first layout.
        Rebuild(state);
        // A hidden owner cannot parent the popup, so it is then shown unowned.
        if (owner.IsVisible)
            win.Show(owner);
        else
            win.Show();
        CenterOnOwnerScreen(win, owner);
    }

    public static void CloseWindow() => Current?.Close();

    /// <summary>The half-wide glasses notice before streaming.</summary>
    public static void ShowHalfWideNotice(AppState state, Window owner, Action proceed)
        => RemoteHalfNoticePopup.Show(state, owner, proceed);

    /// <summary>Dev-only (--ratiotest): runs the main window's output-ratio self-test.</summary>
    public static void DebugStartRatioTest()
    {
        // Does nothing unless the app runs with a classic desktop lifetime whose main window is a
        // MainWindow.
        if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime { MainWindow: MainWindow main })
            main.OnRatioTest(null, EventArgs.Empty);
    }

    /// <summary>
    /// Called on first open and by the New QR button. The issue time restarts the countdown at 120
    /// seconds.
    /// </summary>
    private static void Regenerate(AppState state)
    {
        _qrString = state.Remote.NewPairingToken();
        _pin = state.Remote.CurrentPIN;
        _tokenIssuedAt = DateTime.UtcNow;
    }

    /// <summary>Center on the owner's monitor. Runs at Background priority
    /// so the new layout is measured by then.</summary>
    private static void CenterOnOwnerScreen(Window win, Window owner)
    {
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                // Prefers the monitor holding the owner, else the primary one. With neither, the
                // window keeps its position.
                var screen = owner.Screens.ScreenFromWindow(owner) ?? owner.Screens.Primary;
                if (screen is null)
                    return;
                var wa = screen.WorkingArea;
                // ClientSize is in device-independent units and is scaled to pixels. For example,
                // 670×500 at scaling 1.5 is 1005×750. In a 1920×1040 working area at (0,0), that
                // gives x=(1920−1005)/2=457 and y=(1040−750)/2=145.
                var ws = PixelSize.FromSize(win.ClientSize, screen.Scaling);
                win.Position = new PixelPoint(
                    wa.X + (wa.Width - ws.Width) / 2,
                    wa.Y + (wa.Height - ws.Height) / 2);
            }
            catch { }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// The AppState is taken from the window content's DataContext, which Rebuild sets. This lets
    /// the static timer callback run without capturing state.
    /// </summary>
    private static void UpdateCountdown()
    {
        if (_countdownText is null || Current is null)
            return;
        // Rebuild sets DataContext only when the frame is a Panel. Otherwise this returns and the
        // text stays as it was.
        if (((Current.Content as Control)?.DataContext) is not AppState state)
            return;
        // Whole seconds are truncated and the result is clamped at zero. After 45.7 s, 120−45
        // gives 75; after 130 s, −10 becomes 0.
        int left = Math.Max(0, 120 - (int)(DateTime.UtcNow - _tokenIssuedAt).TotalSeconds);
        _countdownText.Text = left > 0
            ? string.Format(state.L["remote_qr_valid"], left)
            : state.L["remote_qr_expired"];
        // White while valid, orange once expired. The expired text stays until New QR issues a
        // fresh token.
        _countdownText.Foreground = left > 0 ? Brushes.White : Brushes.Orange;
    }

    private static void Rebuild(AppState state)
    {
        if (Current is null)
            return;
        var phase = state.RemotePhase;
        // Confirm, Connected and NoGlasses rely on phase.Name being set. Any other kind, including
        // Off, Waiting and Dropped, shows the pairing page.
        Control body = phase.Kind switch
        {
            RemoteHost.PhaseKind.Confirm   => ConfirmBody(state, phase.Name!),
            RemoteHost.PhaseKind.Connected => ConnectedBody(state, phase.Name!, hasGlasses: true),
            RemoteHost.PhaseKind.NoGlasses => ConnectedBody(state, phase.Name!, hasGlasses: false),
            _                              => WaitingBody(state)
        };
        // Connected pages get a fixed 416 width, and the header gets the same width so both line
        // up. The pairing page sizes itself from its grid.
        bool multiStep = phase.Kind is RemoteHost.PhaseKind.Connected
                                     or RemoteHost.PhaseKind.NoGlasses;
        if (multiStep) body.Width = 416;

        Control header = DialogChrome.Header("\uE1E0", "#9E70FA", state.L["remote_wiz_title"]);
        if (multiStep) header.Width = 416;
        Control frame = DialogChrome.Shell(header, body);
        // This DataContext is what UpdateCountdown reads state from.
        if (frame is Panel panel) panel.DataContext = state;
        // Replacing Content drops the previous tree, including any earlier countdown TextBlock and
        // QR images.
        Current.Content = frame;

        // The size-to-content window changes size with its contents on every
        // rebuild; re-center it on the owner's monitor.
        if (Current.Owner is Window owner)
            CenterOnOwnerScreen(Current, owner);
    }

    // ---- Phase bodies -------------------------------------------------------

    private static Control WaitingBody(AppState state)
    {
        // The main column holds the step guide and the pairing QR section.
        var panel = new StackPanel { Spacing = 10 };

        // Step guide above the pairing QR.
        var steps = new StackPanel { Spacing = 10 };
        steps.Children.Add(StepRow(1, state.L["remote_step1"]));
        steps.Children.Add(StepRow(2, state.LW["remote_step2"]));
        steps.Children.Add(StepRow(3, state.LW["remote_step3"]));
        // Panel with the three numbered steps.
        panel.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(10, 8),
            Background = Brush.Parse("#80120D1B"),
            BorderBrush = Brush.Parse("#527354B8"),
            BorderThickness = new Thickness(1),
            Child = steps
        });

        panel.Children.Add(PairQrSection(state));

        // Side column: download QR plus the troubleshooting card.
        var qrSet = new StackPanel { Width = 240, Spacing = 12 };
        // Download toggle first, troubleshooting card below it.
        qrSet.Children.Add(DownloadQrSection(state));
        qrSet.Children.Add(TroubleshootingCard(state));

        // Main column | divider | side column.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("400,14,1,14,240")
        };
        Grid.SetColumn(panel, 0);
        var divider = new Border { Width = 1, Background = Brush.Parse("#527354B8") };
        Grid.SetColumn(divider, 2);
        Grid.SetColumn(qrSet, 4);
        grid.Children.Add(panel);
        grid.Children.Add(divider);
        grid.Children.Add(qrSet);
        var wrap = new StackPanel { Spacing = 12 };
        wrap.Children.Add(grid);

        // The Dropped notice is added only after a phone has disconnected; it shares this page
        // with the plain waiting state.
        if (state.RemotePhase.Kind == RemoteHost.PhaseKind.Dropped)
            wrap.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(10, 8),
                Background = Brush.Parse("#14FF9F1A"),
                BorderBrush = Brush.Parse("#59FF9F1A"),
                BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = state.LW["remote_dropped_body"],
                    FontSize = 11.5,
                    Foreground = Brush.Parse("#E6FF9F1A"),
                    TextWrapping = TextWrapping.Wrap
                }
            });

        var close = DialogChrome.Button(state.L["remote_close"], false);
        // Closing goes through the Closed handler, so an unpaired close still invokes onClosed.
        close.Click += (_, _) => CloseWindow();
        wrap.Children.Add(close);
        return wrap;
    }

    // One numbered step: circle + text.
    private static Control StepRow(int n, string text)
    {
        // Columns are a 20-wide circle, a 9 gap, and the rest for wrapping text. A corner radius
        // of 10 makes the 20×20 border round.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("20,9,*") };
        var circle = new Border
        {
            Width = 20,
            Height = 20,
            CornerRadius = new CornerRadius(10),
            Background = Brush.Parse("#9E70FA"),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = n.ToString(),
                FontSize = 11,
                FontWeight = FontWeight.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        var tb = new TextBlock
        {
            Text = text,
            FontSize = 12,
            Foreground = Brush.Parse("#FFFFFFFF"),
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(circle, 0);
        Grid.SetColumn(tb, 2);
        grid.Children.Add(circle);
        grid.Children.Add(tb);
        return grid;
    }

    /// <summary>Token-QR column: QR on white, IP · PIN, countdown + new-QR.</summary>
    private static Control PairQrSection(AppState state)
    {
        var col = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };

        // If QR generation fails, the image is left out and the IP, PIN and countdown still show.
        if (QrImage(_qrString, 210) is { } img)
            col.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(12),
                Background = Brushes.White,
                Padding = new Thickness(9),
                Child = img
            });

        // Shows the first local IPv4 address, or "-" when none is found.
        string ip = RemoteHost.LocalIPv4s() is { Count: > 0 } ips ? ips[0] : "-";
        col.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(9, 4),
            Background = Brush.Parse("#80120D1B"),
            BorderBrush = Brush.Parse("#527354B8"),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new TextBlock
            {
                Text = "IP: " + ip + "  ·  PIN: " + _pin,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                FontFamily = new FontFamily("Consolas,monospace"),
                Foreground = Brush.Parse("#FFFFFFFF")
            }
        });

        // Overwrites the static field so later ticks update this new TextBlock.
        _countdownText = new TextBlock
        {
            FontSize = 11,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center
        };
        var newQr = CapsuleButton(state.L["remote_new_qr"]);
        // Issues a new token and PIN, then rebuilds, which shows the new QR and restarts the
        // countdown at 120.
        newQr.Click += (_, _) =>
        {
            Regenerate(state);
            Rebuild(state);
        };
        var countdownRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        countdownRow.Children.Add(_countdownText);
        countdownRow.Children.Add(newQr);
        col.Children.Add(countdownRow);

        // Fills the text at once rather than waiting up to a second. On the first build the window
        // has no content yet, so this returns early and the text appears at the first tick.
        UpdateCountdown();
        return col;
    }

    /// <summary>Download-the-app column: Show/Hide capsule and the
    /// app-download QR on white.</summary>
    private static Control DownloadQrSection(AppState state)
    {
        var col = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center,
                                   Margin = new Thickness(0, 1, 0, 0) };
        const string productUrl = "https://www.product-download.example/product";
        // The label reflects the current flag, so it reads Hide while the QR is shown.
        var toggle = CapsuleButton(_showProductQr ? state.L["remote_hide_dl_qr"] : state.L["remote_show_dl_qr"]);
        toggle.HorizontalAlignment = HorizontalAlignment.Center;
        toggle.Click += (_, _) =>
        {
            // Flipping the flag and rebuilding shows or hides the download QR.
            _showProductQr = !_showProductQr;
            Rebuild(state);
        };
        col.Children.Add(toggle);
        // The download QR is drawn smaller (96) than the pairing QR (210) and is skipped if
        // generation fails.
        if (_showProductQr && QrImage(productUrl, 96) is { } img)
            col.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(8),
                Background = Brushes.White,
                Padding = new Thickness(6),
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = img
            });
        return col;
    }

    /// <summary>Pairing troubleshooting card: a title and bulleted remedy rows.</summary>
    private static Control TroubleshootingCard(AppState state)
    {
        // The card has a title row plus five remedy rows.
        var col = new StackPanel { Spacing = 6 };

        var title = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        title.Children.Add(new TextBlock
        {
            Classes = { "icon" },
            Text = "\uE4EA",
            FontSize = 11,
            Foreground = Brush.Parse("#E6B859"),
            VerticalAlignment = VerticalAlignment.Top
        });
        // Wraps instead of overflowing onto the QR next to it.
        title.Children.Add(new TextBlock
        {
            Text = state.LW["remote_ts_title"],
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brush.Parse("#E6B859"),
            MaxWidth = 200,
            TextWrapping = TextWrapping.Wrap
        });
        col.Children.Add(title);

        // Reads keys remote_ts_1 through remote_ts_5 in order.
        for (int i = 1; i <= 5; i++)
            col.Children.Add(RemedyRow(state.LW[$"remote_ts_{i}"]));

        return new Border
        {
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(10, 8),
            Background = Brush.Parse("#80120D1B"),
            BorderBrush = Brush.Parse("#527354B8"),
            BorderThickness = new Thickness(1),
            Child = col
        };
    }

    private static Control RemedyRow(string text)
    {
        // Columns are a 5-wide bullet, a 7 gap, and wrapping text.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("5,7,*") };
        // The 5-px top margin moves the dot down beside the first text line instead of the row's
        // top edge.
        var bullet = new Ellipse
        {
            Width = 5,
            Height = 5,
            Fill = Brush.Parse("#CCE6B859"),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 5, 0, 0)
        };
        var tb = new TextBlock
        {
            Text = text,
            FontSize = 11.5,
            Foreground = Brush.Parse("#FFFFFFFF"),
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(bullet, 0);
        Grid.SetColumn(tb, 2);
        grid.Children.Add(bullet);
        grid.Children.Add(tb);
        return grid;
    }

    // Confirm page: device name box, warning and Deny/Allow.
    private static Control ConfirmBody(AppState state, string name)
    {
        // The page is the title, the phone name box, a warning, then the Deny/Allow row.
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(DialogChrome.Body(state.L["remote_confirm_title"], 12, "#FFFFFFFF"));

        var nameText = new TextBlock
        {
            Text = name,
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center
        };
        var box = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        box.Children.Add(new TextBlock
        {
            Classes = { "icon" },
            Text = "\uE1E0",
            FontSize = 20,
            Foreground = Brush.Parse("#E6B859"),
            VerticalAlignment = VerticalAlignment.Center
        });
        box.Children.Add(nameText);
        panel.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12),
            Background = Brush.Parse("#1D172D"),
            BorderBrush = Brush.Parse("#527354B8"),
            BorderThickness = new Thickness(1),
            Child = box
        });

        panel.Children.Add(DialogChrome.Body(state.LW["remote_confirm_warn"], 11, "#FFFFFFFF"));

        var deny = DialogChrome.Button(state.L["remote_deny"], false);
        // Neither button closes or rebuilds the window directly. Any page change arrives through
        // the RemotePhase change handler set up in Show.
        deny.Click += (_, _) => state.Remote.ConfirmPairing(false);
        var allow = DialogChrome.Button(state.L["remote_allow"], true);
        allow.Click += (_, _) => state.Remote.ConfirmPairing(true);
        panel.Children.Add(DialogChrome.ButtonRow(deny, allow));

        return panel;
    }

    // Connected page: status line + glasses-detected line + Done.
    private static Control ConnectedBody(AppState state, string name, bool hasGlasses)
    {
        // Shared by Connected (hasGlasses true) and NoGlasses (false).
        var panel = new StackPanel { Spacing = 12 };
        var status = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // A lime dot marks glasses found, an orange dot their absence.
        status.Children.Add(new Ellipse
        {
            Width = 9,
            Height = 9,
            Fill = hasGlasses ? Brushes.LimeGreen : Brushes.Orange,
            VerticalAlignment = VerticalAlignment.Center
        });
        status.Children.Add(new TextBlock
        {
            Text = name,
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center
        });
        panel.Children.Add(status);

        // With glasses but no GlassesSize value, neither card is shown, only the name and Done.
        if (hasGlasses && state.Remote.GlassesSize is (int w, int h))
        {
            var msg = new StackPanel { Spacing = 6 };
            // A width of 3000 or more is labelled Full-SBS. For example, 3840×1080 is Full-SBS and
            // 1920×1080 is Half-SBS.
            string layout = $"{w}×{h} ({(w >= 3000 ? "Full-SBS" : "Half-SBS")})";
            msg.Children.Add(DialogChrome.Body(
                string.Format(state.L["remote_glasses_detected"], layout), 12, "#FFFFFFFF"));
            msg.Children.Add(DialogChrome.Body(state.LW["remote_press3d"], 11.5, "#FFFFFFFF"));
            panel.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(10, 8),
                Background = Brush.Parse("#80120D1B"),
                BorderBrush = Brush.Parse("#527354B8"),
                BorderThickness = new Thickness(1),
                Child = msg
            });
        }
        else if (!hasGlasses)
        {
            panel.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(10, 8),
                Background = Brush.Parse("#14FF9F1A"),
                BorderBrush = Brush.Parse("#59FF9F1A"),
                BorderThickness = new Thickness(1),
                Child = DialogChrome.Body(state.LW["remote_no_glasses_body"], 12, "#E6FF9F1A")
            });
        }

        var done = DialogChrome.Button(state.L["remote_done"], true);
        // Closing here happens in a connected phase, so the Closed handler does not invoke
        // onClosed.
        done.Click += (_, _) => CloseWindow();
        panel.Children.Add(done);
        return panel;
    }

    private static Button CapsuleButton(string text) => DialogChrome.Capsule(text);

    /// <summary>QRCoder → Avalonia Bitmap via PNG bytes.</summary>
    private static Image? QrImage(string content, double size)
    {
        try
        {
            using var gen  = new QRCodeGenerator();
            // Uses error-correction level M, then renders 8 pixels per module as PNG bytes that
            // Avalonia's Bitmap decodes from a stream.
            using var data = gen.CreateQrCode(content, QRCodeGenerator.ECCLevel.M);
            var png = new PngByteQRCode(data).GetGraphic(pixelsPerModule: 8);
            // The bitmap is scaled to a square of the requested size whatever its pixel
            // dimensions.
            var img = new Image { Source = new Bitmap(new MemoryStream(png)), Width = size, Height = size };
            // Nearest-neighbour scaling keeps module edges sharp instead of blurring them.
            RenderOptions.SetBitmapInterpolationMode(img, BitmapInterpolationMode.None);
            return img;
        }
        catch { return null; }
    }
}
