/*
 * Creates the desktop main window, takes the AppState it exposes, and puts a system tray icon in
 * front of that state. The tray menu is a snapshot: BuildTrayMenu reads the current state values
 * into checked and enabled flags. Each item writes straight back to AppState when clicked.
 * Property and display-list changes restart a shared DispatcherTimer, and its tick swaps in a
 * freshly built menu. While running, the tooltip follows the render fps. Start/stop clicks are
 * held by WhenReady until the main window has loaded.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Threading;
using Selrivio.Core;

namespace Selrivio;

public partial class App : Application
{
    /// <summary>
    /// Set only under the classic desktop lifetime; when it is null, WhenReady and ShowMainWindow
    /// return without doing anything.
    /// </summary>
    private MainWindow? _main;
    /// <summary>
    /// The main window owns this state object; the tray reads it and assigns its properties
    /// directly, with no copy in between.
    /// </summary>
    private AppState? _state;
    private TrayIcon? _tray;
    /// <summary>
    /// Shared by the property handler and the Displays handler, so both kinds of change feed the
    /// same single pending rebuild.
    /// </summary>
    private DispatcherTimer? _trayRebuildDebounce;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The window must exist first because its State becomes _state, and SetupTray returns
            // early without it.
            _main = new MainWindow();
            _state = _main.State;
            desktop.MainWindow = _main;

            // Closing the main window ends the process, so the tray Quit item also closes that
            // window after requesting shutdown.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            SetupTray(desktop);
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void SetupTray(IClassicDesktopStyleApplicationLifetime desktop)
    {
        if (_state is null) return;

        // The first menu is built immediately from the state at startup; later menus replace it
        // through the debounce tick.
        _tray = new TrayIcon
        {
            Icon = new WindowIcon(AssetLoader.Open(
                new Uri("avares://Selrivio/Assets/app.ico"))),
            ToolTipText = "Selrivio",
            Menu = BuildTrayMenu(desktop),
        };
        // A left click on the icon restores and focuses the window, the same as the "open" menu
        // item.
        _tray.Clicked += (_, _) => ShowMainWindow();
        TrayIcon.SetIcons(this, new TrayIcons { _tray });

        // The menu is rebuilt whenever relevant state changes. Rebuilds are debounced to
        // at most once per 300ms so rapid state changes don't rebuild the menu repeatedly.
        _trayRebuildDebounce = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(300),
        };
        _trayRebuildDebounce.Tick += (_, _) =>
        {
            // Stopping in the tick makes it one-shot: each burst of restarts produces exactly one
            // rebuild.
            _trayRebuildDebounce.Stop();
            if (_tray is not null)
                _tray.Menu = BuildTrayMenu(desktop);
        };

        // This handler does two independent jobs: it refreshes the tooltip, then it schedules a
        // menu rebuild unless the property is in TraySkipProps.
        _state.PropertyChanged += (_, e) =>
        {
            // RenderFpsText is in TraySkipProps, so fps updates change only the tooltip, while
            // IsRunning changes also rebuild the menu.
            if (e.PropertyName is nameof(AppState.RenderFpsText) or nameof(AppState.IsRunning))
                Dispatcher.UIThread.Post(() =>
                {
                    // Example: running with RenderFpsText "59.8" gives "Selrivio — 59.8 fps";
                    // stopped gives plain "Selrivio".
                    if (_tray is not null)
                        _tray.ToolTipText = _state.IsRunning
                            ? $"Selrivio — {_state.RenderFpsText} fps"
                            : "Selrivio";
                });

            // Rebuilding must never run reentrantly while Avalonia is mid-update —
            // post each rebuild request through the UI dispatcher.
            if (e.PropertyName is not null && TraySkipProps.Contains(e.PropertyName))
                return;
            Dispatcher.UIThread.Post(() =>
            {
                // Stop then Start resets the 300ms countdown, so a steady stream of changes keeps
                // pushing the rebuild back until 300ms after the last one.
                _trayRebuildDebounce.Stop();
                _trayRebuildDebounce.Start();
            });
        };

        // Display list changed (added/removed) but SelectedSource/Output may not have —
        // those observable-property notifications never fire when the collection itself
        // mutates, so watch it directly, same debounce.
        _state.Displays.CollectionChanged += (_, _) =>
            Dispatcher.UIThread.Post(() =>
            {
                // The same restart as for property changes, so a display hot-plug that also
                // changes selections still yields one rebuild.
                _trayRebuildDebounce.Stop();
                _trayRebuildDebounce.Start();
            });
    }

    // Tray actions run once the main window has loaded, since the start gates open popups it owns.
    private void WhenReady(Action action)
    {
        // Without a main window the action is dropped rather than queued.
        if (_main is null) return;
        if (_main.IsLoaded)
        {
            action();
            return;
        }
        // Each pending call attaches its own handler, so two clicks before load both run once load
        // fires, in attach order.
        _main.Loaded += OnLoaded;

        void OnLoaded(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Unsubscribing first keeps the action one-shot even if Loaded is raised again later.
            _main.Loaded -= OnLoaded;
            action();
        }
    }

    private void ShowMainWindow()
    {
        if (_main is null) return;
        // Show alone leaves a minimized window minimized, so the state is reset before Activate
        // brings it forward.
        _main.Show();
        if (_main.WindowState == WindowState.Minimized)
            _main.WindowState = WindowState.Normal;
        _main.Activate();
    }

    private NativeMenu BuildTrayMenu(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // The null-forgiving access holds because the only callers are SetupTray, after its null
        // check, and the timer tick it sets up.
        var s = _state!;
        var L = s.L;
        var menu = new NativeMenu();

        // ── top ──
        menu.Add(new NativeMenuItem(s.StatusText) { IsEnabled = false });
        menu.Add(new NativeMenuItemSeparator());

        // KeyHint appends the bound hotkey text, or nothing when the action has no key.
        var startStop = new NativeMenuItem((s.IsRunning ? L["tray_stop"] : L["tray_start"])
            + KeyHint(HotkeyAction.StartStop))
        {
            // Stopping is always possible; starting needs a resolved source + output.
            IsEnabled = s.IsRunning || (s.SelectedSource is not null && s.SelectedOutput is not null),
        };
        // Only start/stop goes through WhenReady; the other items write state at once.
        startStop.Click += (_, _) => WhenReady(() =>
        {
            // The branch reads IsRunning at click time, not the value captured when the menu was
            // built.
            if (s.IsRunning) s.Stop(); else s.Start();
        });
        menu.Add(startStop);

        // ── preset & outputs ──
        var preset = new NativeMenuItem(L["tray_preset"]) { Menu = new NativeMenu() };
        // Each tuple holds the command argument, the localization key, and the checked flag read
        // now.
        foreach (var (key, label, active) in new[]
        {
            ("general", "preset_general", s.PresetGeneralActive),
            ("still", "preset_still", s.PresetStillActive),
            ("movie", "preset_movie", s.PresetMovieActive),
            ("motion", "preset_motion", s.PresetMotionActive),
        })
        {
            // Newlines in the localized preset names are flattened because a menu item shows a
            // single line.
            var item = new NativeMenuItem(L[label].Replace("\n", " "))
            {
                ToggleType = NativeMenuItemToggleType.CheckBox,
                IsChecked = active,
                IsEnabled = s.PresetsEnabled,
            };
            // If ApplyPresetCommand is null, clicking the item does nothing.
            item.Click += (_, _) => s.ApplyPresetCommand?.Execute(key);
            preset.Menu!.Add(item);
        }
        menu.Add(preset);
        menu.Add(new NativeMenuItemSeparator());

        // Rebuilt on state changes, so the lists below reflect what's connected now.
        var source = new NativeMenuItem(L["tray_source"]) { Menu = new NativeMenu() };
        // ToList builds the submenu from a copy, so changes to the collection during the loop do
        // not affect it.
        foreach (var d in s.SourceChoices.ToList())
        {
            var item = new NativeMenuItem(d.Name)
            {
                ToggleType = NativeMenuItemToggleType.Radio,
                IsChecked = d.PersistentKey == s.SelectedSource?.PersistentKey,
            };
            item.Click += (_, _) => s.SelectedSource = d;
            source.Menu!.Add(item);
        }
        menu.Add(source);

        var output = new NativeMenuItem(L["tray_output"]) { Menu = new NativeMenu() };
        foreach (var d in s.OutputChoices.ToList())
        {
            var item = new NativeMenuItem(d.Name)
            {
                ToggleType = NativeMenuItemToggleType.Radio,
                IsChecked = d.PersistentKey == s.SelectedOutput?.PersistentKey,
            };
            item.Click += (_, _) => s.SelectedOutput = d;
            output.Menu!.Add(item);
        }
        menu.Add(output);

        // Toggle writes the negation of the value captured here, not of the live value.
        menu.Add(Toggle(L["tray_blank"], s.BlankSourceDuringConvert,
            v => s.BlankSourceDuringConvert = v));
        menu.Add(Toggle(L["tray_remote"], s.RemoteScreenMode, v => s.RemoteScreenMode = v));
        // The status row is informational only: it is disabled, indented two spaces, and present
        // only while remote mode is on.
        if (s.RemoteScreenMode)
            menu.Add(new NativeMenuItem("  " + s.RemoteRowStatusText) { IsEnabled = false });

        // SBS format: Auto / Full / Half, then the output resolution.
        var format = RadioPicker(L["format_label"],
            [L["auto_mode"], "Full-SBS", "Half-SBS"],
            s.SbsFormatIndex, v => s.SbsFormatIndex = v);
        // Only the three choices are disabled; the Format submenu itself stays enabled and can
        // still be opened.
        foreach (var item in format.Menu!.Items.OfType<NativeMenuItem>())
            item.IsEnabled = s.FormatOptionEnabled;
        menu.Add(format);

        var res = new NativeMenuItem(L["res_label"]) { Menu = new NativeMenu() };
        foreach (var o in s.OutputModeOptions.ToList())
        {
            var item = new NativeMenuItem(o.Label)
            {
                ToggleType = NativeMenuItemToggleType.Radio,
                IsChecked = o == s.SelectedOutputMode,
            };
            item.Click += (_, _) => s.SelectedOutputMode = o;
            res.Menu!.Add(item);
        }
        menu.Add(res);

        menu.Add(RadioPicker(L["ratio_label"],
            [L["ratio_fit"], L["ratio_stretch"]],
            s.OutputRatioIndex, v => s.OutputRatioIndex = v));
        menu.Add(new NativeMenuItemSeparator());

        // ── image ──
        var image2d = new NativeMenuItem(L["tray_image"]) { Menu = new NativeMenu() };
        // When DepthLocked is set, both the Depth submenu and all its choices are disabled.
        image2d.Menu!.Add(ValuePicker(L["depth_label"],
            [("Soft (0.5x)", 0.5), ("Natural (1x)", 1.0), ("Boost (1.5x)", 1.5),
             ("Deep (2x)", 2.0), ("Extreme (3x)", 3.0)],
            s.DepthStrength, v => s.DepthStrength = v,
            enabled: !s.DepthLocked));
        image2d.Menu.Add(Toggle(L["tray_auto_conv"], s.AutoConvergence,
            v => s.AutoConvergence = v));
        image2d.Menu.Add(ValuePicker(L["conv_label"],
            [("0", 0.0), ("0.25", 0.25), ("0.5", 0.5), ("0.75", 0.75), ("1", 1.0)],
            s.Convergence, v => s.Convergence = v));
        image2d.Menu.Add(Toggle(L["tray_auto_smooth"], s.AutoSmoothing,
            v => s.AutoSmoothing = v));
        image2d.Menu.Add(ValuePicker(L["tray_smooth"],
            [("0", 0.0), ("0.3", 0.3), ("0.6", 0.6), ("0.9", 0.9)],
            s.Smoothing, v => s.Smoothing = v));
        image2d.Menu.Add(new NativeMenuItemSeparator());
        image2d.Menu.Add(Toggle(L["swap_lr"], s.SwapEyes, v => s.SwapEyes = v));
        image2d.Menu.Add(Toggle(L["invert_depth"], s.InvertDepth, v => s.InvertDepth = v));
        menu.Add(image2d);

        // ── performance · capture pacing ──
        var perf = new NativeMenuItem(L["perf_title"]) { Menu = new NativeMenu() };
        var mode = new NativeMenuItem(L["perfmode_label"]) { Menu = new NativeMenu() };
        string[] modeLabels = [L["perfmode_max"], L["perfmode_balanced"], L["perfmode_efficient"]];
        for (var i = 0; i < modeLabels.Length; i++)
        {
            // C# for-loops share one i across iterations, so without this copy every handler would
            // see i after the loop, 3, and set an invalid index.
            var idx = i;
            var item = new NativeMenuItem(modeLabels[i])
            {
                ToggleType = NativeMenuItemToggleType.Radio,
                IsChecked = s.PerformanceModeIndex == i,
                IsEnabled = !s.SessionActive,
            };
            item.Click += (_, _) => s.PerformanceModeIndex = idx;
            mode.Menu!.Add(item);
        }
        perf.Menu!.Add(mode);
        var fps = new NativeMenuItem(L["fps_label"]) { Menu = new NativeMenu() };
        // 0 is the value for the "max" label, so MaxFps == 0 checks that item.
        foreach (var (label, v, enabled) in new[]
        {
            ("30", 30, s.FpsOptionEnabled(30)),
            ("60", 60, s.FpsOptionEnabled(60)),
            (L["fps_max"], 0, s.FpsOptionEnabled(0)),
        })
        {
            var item = new NativeMenuItem(label)
            {
                ToggleType = NativeMenuItemToggleType.Radio,
                IsChecked = s.MaxFps == v,
                IsEnabled = enabled,
            };
            item.Click += (_, _) => s.MaxFps = v;
            fps.Menu!.Add(item);
        }
        perf.Menu.Add(fps);

        // Capture resolution.
        var capRes = new NativeMenuItem(L["capres_label"]) { Menu = new NativeMenu() };
        // The array position is the CaptureResIndex value; for example "1080p" is index 3, and
        // CaptureOptionEnabled(3) decides whether it is enabled.
        string[] capLabels = ["Auto", "Native", "1440p", "1080p", "720p", "480p"];
        for (var i = 0; i < capLabels.Length; i++)
        {
            var idx = i;
            var item = new NativeMenuItem(capLabels[i])
            {
                ToggleType = NativeMenuItemToggleType.Radio,
                IsChecked = s.CaptureResIndex == i,
                IsEnabled = s.CaptureOptionEnabled(i),
            };
            item.Click += (_, _) => s.CaptureResIndex = idx;
            capRes.Menu!.Add(item);
        }
        perf.Menu.Add(capRes);

        // The fourth argument makes Movie sync depend on MovieEnabled instead of the default
        // enabled = true.
        perf.Menu.Add(Toggle(L["tray_movie"], s.MovieSync, v => s.MovieSync = v, s.MovieEnabled));
        menu.Add(perf);
        menu.Add(new NativeMenuItemSeparator());

        // ── language · pin · links · quit ──
        var lang = new NativeMenuItem(L["tray_lang"]) { Menu = new NativeMenu() };
        // The checked state reads s.L.IsThai, but a click writes s.IsThai; the rebuild that
        // follows shows the result.
        foreach (var (label, isThai) in new[] { ("English", false), ("ไทย", true) })
        {
            var item = new NativeMenuItem(label)
            {
                ToggleType = NativeMenuItemToggleType.Radio,
                IsChecked = s.L.IsThai == isThai,
            };
            item.Click += (_, _) => s.IsThai = isThai;
            lang.Menu!.Add(item);
        }
        menu.Add(lang);

        // Only the text before the first " — " in pin_tip is used as the label; the rest of the
        // tip is dropped.
        menu.Add(Toggle(L["pin_tip"].Split(" — ")[0] + KeyHint(HotkeyAction.PinOnTop),
            s.PinOnTop, v => s.PinOnTop = v));
        menu.Add(new NativeMenuItemSeparator());

        foreach (var (key, path) in new[]
        {
            ("about_guide", "/guide"),
            ("about_terms", "/legal/terms"),
            ("about_privacy", "/legal/privacy"),
            ("about_website", "/"),
        })
        {
            var item = new NativeMenuItem(L[key]);
            // Each item passes a site-relative path to WebLinks.Open, which receives only the
            // path.
            item.Click += (_, _) => WebLinks.Open(path);
            menu.Add(item);
        }
        menu.Add(new NativeMenuItemSeparator());

        var show = new NativeMenuItem(L["tray_open"] + KeyHint(HotkeyAction.ShowWindow));
        show.Click += (_, _) => ShowMainWindow();
        menu.Add(show);
        var quit = new NativeMenuItem(L["tray_quit"]);
        quit.Click += (_, _) =>
        {
            // Shutdown is requested first, and the main window is then closed if one is set.
            desktop.Shutdown();
            desktop.MainWindow?.Close();
        };
        menu.Add(quit);
        return menu;
    }

    // Properties that change often without affecting the menu; they don't trigger a rebuild.
    private static readonly HashSet<string> TraySkipProps =
    [
        nameof(AppState.CaptureFpsText), nameof(AppState.RenderFpsText),
        nameof(AppState.DepthFpsText), nameof(AppState.RamText), nameof(AppState.RamBrush),
        nameof(AppState.ConvRightText), nameof(AppState.SmoothRightText),
        nameof(AppState.DepthLevelText), nameof(AppState.DepthLevelBrush),
        nameof(AppState.ResolutionText), nameof(AppState.StartStopLabel),
        nameof(AppState.StartOpacity), nameof(AppState.PerEyeText), nameof(AppState.UiScale),
    ];

    /// <summary>Trailing hotkey hint, empty when unbound.</summary>
    private string KeyHint(HotkeyAction action)
        => _state!.HintSuffixFor(action);

    /// <summary>
    /// Builds a checkbox whose click sets the opposite of isOn as it was at build time. A second
    /// click flips correctly only after the menu has been rebuilt with the new value.
    /// </summary>
    private static NativeMenuItem Toggle(string label, bool isOn, Action<bool> set,
        bool enabled = true)
    {
        var item = new NativeMenuItem(label)
        {
            ToggleType = NativeMenuItemToggleType.CheckBox,
            IsChecked = isOn,
            IsEnabled = enabled,
        };
        item.Click += (_, _) => set(!isOn);
        return item;
    }

    /// <summary>
    /// Picks by index: the item whose position equals selected is checked, and a click sets its
    /// index. An out-of-range selected leaves no item checked.
    /// </summary>
    private static NativeMenuItem RadioPicker(string title, string[] labels, int selected, Action<int> set)
    {
        var root = new NativeMenuItem(title) { Menu = new NativeMenu() };
        for (var i = 0; i < labels.Length; i++)
        {
            var idx = i;
            var item = new NativeMenuItem(labels[i])
            {
                ToggleType = NativeMenuItemToggleType.Radio,
                IsChecked = selected == i,
            };
            item.Click += (_, _) => set(idx);
            root.Menu!.Add(item);
        }
        return root;
    }

    /// <summary>
    /// Radio items for fixed double values, checked when current is within 0.001. For example,
    /// 0.9995 checks the 1.0 option, while 0.8 checks none. The enabled flag applies to the submenu
    /// and to every item.
    /// </summary>
    private static NativeMenuItem ValuePicker(string title, (string Label, double Value)[] options,
        double current, Action<double> set, bool enabled = true)
    {
        var root = new NativeMenuItem(title) { Menu = new NativeMenu(), IsEnabled = enabled };
        foreach (var (label, value) in options)
        {
            var item = new NativeMenuItem(label)
            {
                ToggleType = NativeMenuItemToggleType.Radio,
                IsChecked = Math.Abs(current - value) < 0.001,
                IsEnabled = enabled,
            };
            // A click writes the exact listed value, which snaps a value between options to a
            // listed one.
            item.Click += (_, _) => set(value);
            root.Menu!.Add(item);
        }
        return root;
    }
}
