using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;

namespace Selrivio.Core;

/// <summary>Single source of truth for the UI and the engine. INotifyPropertyChanged is fired explicitly by each setter;
/// engine setters funnel through PushParams.</summary>
public sealed partial class AppState : INotifyPropertyChanged
{
    /// <summary>Keeps the "Auto" entry's label current; re-selects it when it was the selected option.</summary>
    private void RefreshAutoModeLabel()
    {
        if (OutputModeOptions.Count == 0) return;
        var label = AutoModeLabel();
        // Leave the entry alone when the label already matches, so the list and the selection are
        // not touched without need.
        if (OutputModeOptions[0].Label == label) return;
        var auto = new OutputModeOption(label, null);
        // Read before slot 0 is replaced, because afterwards the old Auto instance is no longer in
        // the list and could not be recognised.
        var wasAuto = _selectedOutputMode is { Mode: null };
        OutputModeOptions[0] = auto;
        if (!wasAuto) return;
        // Point the selection at the new instance so it still refers to an entry that is in the
        // list.
        _selectedOutputMode = auto;
        Raise(nameof(SelectedOutputMode));
        Raise(nameof(FullSbsHintVisible));
    }

    /// <summary>Rebuilds the output-mode list for the selected display: "Auto" first, then up to 14 distinct modes
    /// (largest area, then highest refresh rate), selecting the saved preference when there is one.</summary>
    private void UpdateOutputModeOptions()
    {
        // Held true for the whole clear-and-refill and lowered only once _selectedOutputMode
        // points into the new list; the Raise calls come after it is lowered.
        _suppressSelection = true;
        OutputModeOptions.Clear();
        OutputModeOptions.Add(new OutputModeOption(AutoModeLabel(), null));
        var output = _selectedOutput;
        if (output != null)
        {
            var seen = new HashSet<string>();
            // The cast to long keeps W*H from overflowing int on very large modes. For the same
            // area, the higher refresh rate sorts first.
            foreach (var mode in DisplayModes.ListModes(output.DeviceName)
                         .OrderByDescending(m => (long)m.W * m.H)
                         .ThenByDescending(m => m.Hz))
            {
                var label = ModeLabel(mode);
                // Entries are deduplicated by label, so when two modes share a label only the
                // first in sort order is kept (the larger, faster one).
                if (seen.Add(label)) OutputModeOptions.Add(new OutputModeOption(label, mode));
                // 15 means Auto plus 14 real modes.
                if (OutputModeOptions.Count >= 15) break;
            }
            // A saved mode that is no longer in the trimmed list, or a display with no saved mode,
            // falls back to Auto at index 0.
            _selectedOutputMode = (_outputModePrefs.TryGetValue(output.PersistentKey, out var pref)
                ? OutputModeOptions.FirstOrDefault(o => o.Mode.HasValue && o.Mode.Value == pref)
                : null) ?? OutputModeOptions[0];
        }
        else
        {
            _selectedOutputMode = OutputModeOptions[0];
        }
        _suppressSelection = false;
        Raise(nameof(SelectedOutputMode));
        Raise(nameof(FullSbsHintVisible));
    }

    public string PerEyeText
    {
        get => _perEyeText;
        private set { _perEyeText = value; RaiseOnUi(nameof(PerEyeText)); }
    }

    private void UpdatePerEye()
    {
        var output = _selectedOutput;
        if (output == null)
        {
            // With no display selected, the text falls back to the same "—" placeholder the other
            // readouts use.
            PerEyeText = Placeholder;
            return;
        }
        int w = output.PixelWidth, h = output.PixelHeight;
        // A saved output mode for this display replaces the native size shown here.
        if (_outputModePrefs.TryGetValue(output.PersistentKey, out var mode))
        {
            w = mode.W;
            h = mode.H;
        }
        // The h > 0 check avoids dividing by zero. For example, 3840×1080 has a ratio of 3.56, so
        // it counts as Full-SBS, while 1920×1080 has a ratio of 1.78, so it counts as Half-SBS.
        var full = h > 0 && (double)w / h >= 3.2;
        PerEyeText = $"{w / 2}×{h} px / eye · {(full ? "Full-SBS" : "Half-SBS")}";
    }

    private static IBrush Grad(string from, string to)
    {
        // The gradient runs diagonally from the top-left corner to the bottom-right corner.
        // Color.Parse throws on a string it cannot parse.
        var g = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative) };
        g.GradientStops.Add(new GradientStop(Color.Parse(from), 0));
        g.GradientStops.Add(new GradientStop(Color.Parse(to), 1));
        return g;
    }

    /// <summary>Sidebar primary button tracks the same Start/Stop state as the control-tab skin.</summary>
    public IBrush StartButtonBrush => IsRunning ? StopRed : StartPurple;                // background (button path)
    public IBrush StartButtonBorderBrush => IsRunning ? StartBorderRun : StartBorderIdle; // border (button path)
    public BoxShadows StartButtonShadow => IsRunning ? StartShadowRun : StartShadowIdle; // drop shadow (button path)
    public string SidebarStartGlyph => IsRunning ? "\uE46C" : "\uE3D0";                   // PauseCircle / PlayCircle
    public IBrush SidebarStartBrush => IsRunning ? StopRed : StartPurple;                // fill (circle path)
    public IBrush SidebarStartBorderBrush => IsRunning ? GoldBorderRun : SbBorderIdle;    // border (circle path)

    public bool IsRunning
    {
        get => _isRunning;
        private set
        {
            _isRunning = value;
            RaiseOnUi(nameof(IsRunning));
            // These all change when the run state flips.
            RaiseOnUi(nameof(ModeSwitchEnabled));
            RaiseOnUi(nameof(ModeSwitchOpacity));
            RaiseOnUi(nameof(ScreenOffBannerVisible));
            RaiseOnUi(nameof(StartStopLabel));
            RaiseOnUi(nameof(SidebarStartGlyph));
            RaiseOnUi(nameof(SidebarStartBrush));
            RaiseOnUi(nameof(SidebarStartBorderBrush));
            RaiseOnUi(nameof(StartButtonBrush));
            RaiseOnUi(nameof(StartButtonBorderBrush));
            RaiseOnUi(nameof(StartButtonShadow));
            RaiseOnUi(nameof(SidebarStartTip));
            RaiseOnUi(nameof(StartEnabled));
            RaiseOnUi(nameof(StartOpacity));
            RaiseSessionLocks();
        }
    }

    // ---------- Localization (compose status from a code; resource strictly follows language) ----------
    public string LangLabel => L.IsThai ? "EN" : "ไทย";

    public void ToggleLanguage()
    {
        // L must be replaced before the recompose and rebuild calls below, so they read strings in
        // the new language.
        L = new Loc(!L.IsThai);
        LW = new WrappedLoc(L);
        Raise(nameof(L));
        Raise(nameof(LW));
        Raise(nameof(LangLabel));
        Raise(nameof(LangEnBg));
        Raise(nameof(LangEnFg));
        Raise(nameof(LangThBg));
        Raise(nameof(LangThFg));
        Raise(nameof(StartStopLabel));
        Raise(nameof(SidebarStartTip));
        Raise(nameof(EdgeRefinementRightText));
        StatusText = ComposeStatus();
        RaiseStatusBrushes();
        // Rows and output-mode labels hold text that was already built, so they are rebuilt rather
        // than just re-raised. UpdateOutputModeOptions also re-selects from the saved preference.
        RebuildRows();
        UpdateOutputModeOptions();
        RaiseLicenseUi();
        RaiseGuide();
        RaiseAutoStart();
    }

    public void SetLanguage(bool thai)
    {
        // Calling with the current language does nothing.
        if (L.IsThai != thai) ToggleLanguage();
    }

    public bool IsThai
    {
        get => L.IsThai;
        set => SetLanguage(value);
    }

    public IBrush LangEnBg => L.IsThai ? Brushes.Transparent : GoldSolid;
    public IBrush LangEnFg => L.IsThai ? DimText : BlackText;
    public IBrush LangThBg => L.IsThai ? GoldSolid : Brushes.Transparent;
    public IBrush LangThFg => L.IsThai ? BlackText : DimText;
    /// <summary>Sidebar primary tooltip: the stop tip while running, the start tip while idle, with the Start/Stop
    /// shortcut appended when one is available.</summary>
    public string SidebarStartTip => (IsRunning ? L["sb_stop_tip"] : L["sb_start_tip"])
        + (StartStopHotkeyAvailable ? " (" + HotkeyActions.ShortLabel(HotkeyAction.StartStop) + ")" : "");
    /// <summary>Set a localized status code (+ optional arg appended for "st_error"); SessionActive edges re-raise the session locks.</summary>
    private void SetStatus(string key, string? arg = null)
    {
        // SessionActive is captured before the key changes so only a real edge re-raises the
        // session locks.
        var was = SessionActive;
        _statusKey = key;
        _statusArg = arg;
        StatusText = ComposeStatus();
        RaiseStatusBrushes();
        if (was != SessionActive) RaiseSessionLocks();
    }
    private string ComposeStatus() => _statusKey switch
    {
        "st_error" => L[_statusKey]! + ": " + _statusArg,
        "st_ready" when _autoStartWaiting => L["st_autostart_wait"]!,
        "st_ready" when AutoStartEffective => L["st_ready_autostart"]!,
        _ => L[_statusKey]!,
    };

    public static void Log(string message) => AppLog.Write(message);

    public string StatusText
    {
        // A license notice overrides every status. "st_ready" is recomposed on every read because
        // its wording depends on the auto-start flags, which can change without a call to
        // SetStatus.
        get => LicenseNotice ?? (_statusKey == "st_ready" ? ComposeStatus() : _statusText);
        private set
        {
            _statusText = value;
            Log("status: " + value);
            RaiseOnUi(nameof(StatusText));
        }
    }

    /// <summary>Tint color keyed off session status (parallels dot/halo/box, which derive after).</summary>
    private Color StatusAccent => _statusKey switch
    {
        "st_running" => Color.Parse("#4CD97B"),
        "st_loading" or "st_starting" or "st_switching" or "st_vdd_install" => Color.Parse("#E6B859"),
        "st_error" => Color.Parse("#FF5C5C"),
        "st_ready" => Color.Parse("#9898A2"),
        _ => Color.Parse("#F5A623"),
    };
    /// <summary>
    /// Alpha is a * 255 rounded. For example, 0.18 gives 46, 0.09 gives 23, and 0.65 gives 166.
    /// </summary>
    private static Color WithA(Color c, double a) => Color.FromArgb((byte)Math.Round(a * 255), c.R, c.G, c.B);
    public IBrush StatusDotBrush => new SolidColorBrush(StatusAccent);            // bright fill
    public IBrush StatusHaloBrush => new SolidColorBrush(WithA(StatusAccent, 0.18)); // soft outer-glow ring (~18%)
    public BoxShadows StatusDotShadow => BoxShadows.Parse($"0 0 5 0 {WithA(StatusAccent, 0.9)}"); // subtle 5px glow (~90%)
    public IBrush StatusBoxBg => new SolidColorBrush(WithA(StatusAccent, 0.09));  // translucent box fill (~9%)
    public IBrush StatusBoxBorderBrush => new LinearGradientBrush
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),   // border-gradient direction: 90deg (left→right)
        EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
        GradientStops = { new GradientStop(WithA(StatusAccent, 0.65), 0), new GradientStop(WithA(StatusAccent, 0.22), 1) },
    };
    private void RaiseStatusBrushes()
    {
        RaiseOnUi(nameof(StatusDotBrush)); RaiseOnUi(nameof(StatusHaloBrush)); RaiseOnUi(nameof(StatusDotShadow));
        RaiseOnUi(nameof(StatusBoxBg)); RaiseOnUi(nameof(StatusBoxBorderBrush));
    }

    public bool PinOnTop
    {
        get => _pinOnTop;
        set
        {
            _pinOnTop = value;
            Raise(nameof(PinOnTop));
        }
    }

    public bool CompactMode
    {
        get => _compactMode;
        set
        {
            _compactMode = value;
            Raise(nameof(CompactMode));
            Raise(nameof(GuideActive));
        }
    }

    /// <summary>UI zoom factor (clamped to 0.75–1.25).</summary>
    public double UiScale
    {
        get => _uiScale;
        set
        {
            var v = Math.Clamp(value, MinUiScale, MaxUiScale);
            // Changes smaller than 0.0005 after clamping are dropped, so a repeated slider value
            // raises nothing.
            if (Math.Abs(v - _uiScale) < 0.0005) return;
            _uiScale = v;
            Raise(nameof(UiScale));
        }
    }

    // Status-bar readout mirrors.
    public string CaptureFpsText { get => _captureFpsText; private set { _captureFpsText = value; RaiseOnUi(nameof(CaptureFpsText)); RaiseOnUi(nameof(CaptureFpsIdle)); } }
    /// <summary>
    /// The idle check compares against the exact "—" character, so setters must use that same dash
    /// for an empty readout.
    /// </summary>
    public bool CaptureFpsIdle => _captureFpsText == Placeholder;                   // strip label dims while not Live
    public string RenderFpsText { get => _renderFpsText; private set { _renderFpsText = value; RaiseOnUi(nameof(RenderFpsText)); RaiseOnUi(nameof(RenderFpsIdle)); } }
    public bool RenderFpsIdle => _renderFpsText == Placeholder;
    public string DepthFpsText { get => _depthFpsText; private set { _depthFpsText = value; RaiseOnUi(nameof(DepthFpsText)); } }
    public string EngineText { get => _engineText; private set { _engineText = value; RaiseOnUi(nameof(EngineText)); } }
    public string ResolutionText { get => _resolutionText; private set { _resolutionText = value; RaiseOnUi(nameof(ResolutionText)); RaiseOnUi(nameof(ResolutionIdle)); } }
    public bool ResolutionIdle => _resolutionText == Placeholder;
    public string SessionFormatText { get => _sessionFormatText; private set { _sessionFormatText = value; RaiseOnUi(nameof(SessionFormatText)); RaiseOnUi(nameof(SessionFormatIdle)); } }
    public bool SessionFormatIdle => _sessionFormatText == Placeholder;
    public string RamText { get => _ramText; private set { _ramText = value; RaiseOnUi(nameof(RamText)); } }
    public IBrush RamBrush { get => _ramBrush; private set { _ramBrush = value; RaiseOnUi(nameof(RamBrush)); } }
    public double DepthStrength
    {
        get => _depthStrength;
        set
        {
            _depthStrength = value;
            Raise(nameof(DepthStrength));
            Raise(nameof(DepthLevelText));
            Raise(nameof(DepthValueText));
            Raise(nameof(ChipIndex));
            RaisePresetMatch();
            PushParams();
        }
    }

    public string DepthLevelText => _depthStrength.ToString("0.0");
    public IBrush DepthLevelBrush => PresetOn;     // always the preset accent
    public string DepthValueText => _depthStrength.ToString("0.0");
    public int ChipIndex
    {
        get
        {
            for (var i = 0; i < ChipValues.Length; i++)
                if (Math.Abs(_depthStrength - ChipValues[i]) < 0.001) return i;
            return -1;
        }
        set { if (value >= 0 && value < ChipValues.Length) DepthStrength = ChipValues[value]; }
    }

    public bool AutoConvergence
    {
        get => _autoConvergence;
        set { _autoConvergence = value; Raise(nameof(AutoConvergence)); Raise(nameof(ConvRightText)); }
    }
    public string ConvRightText => _autoConvergence            // "Auto · 0.00" shows the value the engine is driving
        ? $"Auto · {_autoConvergenceValue:0.00}" : _convergence.ToString("0.00");
    public string SmoothRightText => _autoSmoothing
        ? $"Auto · {_estimator?.CurrentAutoSmoothing ?? 0f:0.00}" : _smoothing.ToString("0.00");
    public double Smoothing
    {
        get => _smoothing;
        set { _smoothing = value; Raise(nameof(Smoothing)); Raise(nameof(SmoothRightText)); PushParams(); }
    }
    public bool AutoSmoothing
    {
        get => _autoSmoothing;
        set { _autoSmoothing = value; Raise(nameof(AutoSmoothing)); Raise(nameof(SmoothRightText)); PushParams(); }
    }
    public double ForegroundEmphasis { get => _foregroundEmphasis; set { _foregroundEmphasis = value; Raise(nameof(ForegroundEmphasis)); Raise(nameof(FgRightText)); PushParams(); } }
    /// <summary>
    /// There are three format sections: positive, negative and zero. A value that rounds to zero,
    /// such as 0.04 or -0.04, shows as "0.0" without a sign.
    /// </summary>
    public string FgRightText => _foregroundEmphasis.ToString("+0.0;-0.0;0.0");   // explicit sign zone: + / - / 0.0
    public double EdgeRefinement
    {
        get => _edgeRefinement;
        set
        {
            // Math.Round rounds half to even, so 0.5 becomes 0, 1.5 becomes 2 and 2.5 becomes 2.
            // Any value below 0.5 is shown as the off label.
            _edgeRefinement = Math.Round(value);       // whole levels, no 0.5 steps
            Raise(nameof(EdgeRefinement));
            Raise(nameof(EdgeRefinementRightText));
            RaisePresetMatch();
            PushParams();
        }
    }
    public string EdgeRefinementRightText => _edgeRefinement < 0.5 ? L["off_label"]! : ((int)_edgeRefinement).ToString();
    public bool SwapEyes { get => _swapEyes; set { _swapEyes = value; Raise(nameof(SwapEyes)); PushParams(); } }
    public bool InvertDepth { get => _invertDepth; set { _invertDepth = value; Raise(nameof(InvertDepth)); PushParams(); } }

    public bool MovieSync
    {
        get => _movieSync;
        set { _movieSync = value; Raise(nameof(MovieSync)); Raise(nameof(MovieRowBorder)); RaisePresetMatch(); PushParams(); }
    }
    // Movie Sync highlight only while ON and not locked.
    public IBrush MovieRowBorder => (_movieSync && !MovieLocked) ? MovieBorderOn : MovieBorderOff;
    public int PerformanceModeIndex
    {
        get => _performanceModeIndex;
        set
        {
            // Out-of-range indexes and the current value are ignored silently, so nothing is
            // raised and no estimator is dropped.
            if (_performanceModeIndex == value || value < 0 || value > 2) return;
            _performanceModeIndex = value;
            Raise(nameof(PerformanceModeIndex));
            RaisePresetMatch();
            DropEstimatorForModeChange();   // reload the matching model between sessions instead of restarting
        }
    }

    /// <summary>Name of a Performance mode index (0 = maximum, 2 = efficient, otherwise balanced).</summary>
    public static string PerformanceModeName(int index) => index switch { 0 => "maximum", 2 => "efficient", _ => "balanced" };
    private static string ModelFileForMode(int index) => index switch { 0 => "DepthCore.onnx", 2 => "DepthCoreEfficient.onnx", _ => "DepthCoreBalanced.onnx" };
    /// <summary>The model matching the persisted Performance mode (falls back to the default core if that file is missing).</summary>
    private string ModelPathForMode()
    {
        // If the mode's file is missing, the fallback is DepthCore.onnx, and that path is returned
        // without checking that it exists.
        var p = Path.Combine(AppContext.BaseDirectory, ModelFileForMode(_performanceModeIndex));
        if (File.Exists(p)) return p;
        Log("model: " + Path.GetFileName(p) + " missing — using DepthCore.onnx");
        return Path.Combine(AppContext.BaseDirectory, "DepthCore.onnx");
    }

    /// <summary>A model dictates the whole speed profile, so changing the dropdown drops the loaded estimator so the one
    /// matching the new mode is loaded — but only between sessions (never under a live stream).</summary>
    private void DropEstimatorForModeChange()
    {
        // Nothing is dropped when no estimator is loaded or when the loaded one already matches
        // the selected mode.
        if (_estimator == null || _loadedPerformanceMode == _performanceModeIndex) return;
        if (IsRunning || SessionActive) return;   // picked up at the next Start
        Log("model: performance mode → " + PerformanceModeName(_performanceModeIndex) + " — reloading at the next Start");
        var old = _estimator;
        // The field is cleared and the loaded mode reset to -1 before disposal, so the next Start
        // loads a fresh model. A failed dispose is only logged.
        _estimator = null;
        _loadedPerformanceMode = -1;
        try { old.Dispose(); } catch (Exception e) { Log("model: dispose failed: " + e.Message); }
    }

    // Locked while a session is active.
    public bool PerfMaximumEnabled => !SessionActive;
    public bool PerfBalancedEnabled => !SessionActive;
    public bool PerfEfficientEnabled => !SessionActive;
    /// <summary>Capture-rate cap in fps: 0 = uncapped, otherwise 30/60; restarts the session when running.</summary>
    public int MaxFps
    {
        get => _maxFps;
        set
        {
            // The equality guard means setting the same cap never restarts a running session.
            if (_maxFps == value) return;
            _maxFps = value;
            Raise(nameof(MaxFps));
            Raise(nameof(MaxFpsIndex));
            RaisePresetMatch();
            RestartIfRunning();
        }
    }
    public int MaxFpsIndex
    {
        // Any cap other than 30 or 60 shows as index 2 (Unlimited). Setting an index of 2 or
        // higher stores 0.
        get => _maxFps switch { 30 => 0, 60 => 1, _ => 2 };
        set => MaxFps = value switch { 0 => 30, 1 => 60, _ => 0 };     // 30 / 60 fps / Unlimited
    }

    /// <summary>Capture height target (0 = match the output display); applied live to an existing renderer.</summary>
    public int CaptureResIndex
    {
        get => _captureResIndex;
        set
        {
            if (_captureResIndex == value || value < 0) return;
            _captureResIndex = value;
            Raise(nameof(CaptureResIndex));
            RaisePresetMatch();
            // Live switch: the engine retargets mid-session (non-blocking).
            var live = _renderer;
            // When idle, output is passed as null, so Auto uses CaptureResHeights[0] instead of a
            // display's eye canvas.
            if (live != null) ApplyCaptureFit(live, IsRunning ? _selectedOutput : null, log: false);
        }
    }

    /// <summary>Per-eye canvas of an output: Full-SBS widths (aspect ≥ 3.2) split in half, otherwise the whole canvas.</summary>
    private static (int W, int H) EyeCanvas(int width, int height)
        => width <= 0 || height <= 0 ? (0, 0)
           : (double)width / height >= 3.2 ? (width / 2, height)   // Full-SBS: each eye gets half the width
           : (width, height);                                       // Half-SBS: each eye spans the whole canvas

    private void ApplyCaptureFit(StereoRenderer r, DisplayInfo? output, bool log)
    {
        if (_captureResIndex == 0 && output != null)                // Auto = output display's eye canvas
        {
            // For example, a 3840×1080 output gives an eye canvas of 1920×1080, and a 2560×1440
            // output keeps the whole canvas. A zero size gives (0, 0) and drops to the explicit
            // path below.
            var (w, h) = EyeCanvas(output.PixelWidth, output.PixelHeight);
            if (w > 0 && h > 0)
            {
                r.MaxCaptureWidth = w;                              // match the eye canvas width
                r.MaxCaptureHeight = CapCaptureHeight(h);
                if (log) Log($"capture fit: Auto → per-eye canvas {w}×{r.MaxCaptureHeight} (output {output.PixelWidth}×{output.PixelHeight})");
                return;
            }
        }
        // Width is reset to 0 so a width set by an earlier Auto fit does not carry over into an
        // explicit-height choice.
        r.MaxCaptureWidth = 0;                                       // explicit resolution chosen in the dropdown
        r.MaxCaptureHeight = CapCaptureHeight(CaptureResHeights[_captureResIndex]);
    }

    public double Convergence
    {
        get => _convergence;
        set { _convergence = value; Raise(nameof(Convergence)); Raise(nameof(ConvRightText)); PushParams(); }
    }
    public int SbsFormatIndex
    {
        get => _sbsFormatIndex;
        set
        {
            if (_sbsFormatIndex == value || value < 0) return;
            var prev = _sbsFormatIndex;
            _sbsFormatIndex = value;
            Raise(nameof(SbsFormatIndex));
            // The ratio is adjusted before the label, the per-eye text and the restart, so a
            // restarted session sees the final ratio.
            AutoRatioForFormat(prev);
            RefreshAutoModeLabel();
            UpdatePerEye();
            RestartIfRunning();
        }
    }
    /// <summary>0=fit, 1=stretch, 2=true 1:1.</summary>
    public int OutputRatioIndex
    {
        get => _outputRatioIndex;
        set
        {
            if (_outputRatioIndex == value || value < 0) return;
            _outputRatioIndex = value;
            // An auto-switch sets _applyingAutoRatio so this setter keeps the restore memory. Any
            // other change clears it.
            if (!_applyingAutoRatio) _ratioBeforeHalf = null;   // manual change forgets the Half-SBS restore memory
            Raise(nameof(OutputRatioIndex));
            PushParams();
        }
    }

    /// <summary>Remembered OutputRatioIndex for the Half-SBS auto-switch; setting it schedules a persist.</summary>
    internal int? RatioBeforeHalfRaw
    {
        get => _ratioBeforeHalf;
        set { _ratioBeforeHalf = value; SchedulePersist(); }
    }

    /// <summary>Switching TO Half-SBS quietly steps the ratio Fit → Stretch (only from Fit — an explicit ratio choice is left
    /// alone), and leaving Half-SBS restores the remembered ratio.</summary>
    private void AutoRatioForFormat(int oldFormat)
    {
        // Index 2 is Half-SBS.
        if (_sbsFormatIndex == HalfSbs && oldFormat != HalfSbs)
        {
            if (_outputRatioIndex != RatioFit) return;           // already stretch/1:1 — leave the user's choice alone
            // The memory is written before the ratio changes, and the flag keeps the
            // OutputRatioIndex setter from clearing it.
            _ratioBeforeHalf = RatioFit;
            _applyingAutoRatio = true;
            OutputRatioIndex = RatioStretch;
            _applyingAutoRatio = false;
            Log("format: Half-SBS picked → ratio auto-switched Fit → Stretch");
        }
        else if (oldFormat == HalfSbs && _sbsFormatIndex != HalfSbs && _ratioBeforeHalf is int restore)
        {
            // The memory is cleared before the restore so it is used only once. If the saved ratio
            // equals the current one, the setter does nothing.
            _ratioBeforeHalf = null;
            _applyingAutoRatio = true;
            OutputRatioIndex = restore;
            _applyingAutoRatio = false;
            Log("format: left Half-SBS → ratio restored to " + (restore == RatioStretch ? "stretch" : "fit"));
        }
    }

    // Preset state flags (General/Still/Movie/Motion).
    public bool PresetGeneralActive { get; private set; }
    public bool PresetStillActive { get; private set; }
    public bool PresetMovieActive { get; private set; }
    public bool PresetMotionActive { get; private set; }

    /// <summary>Applies the preset named by the command parameter (tray menu and preset buttons).</summary>
    public System.Windows.Input.ICommand ApplyPresetCommand => _applyPresetCommand ??= new PresetCommand(this);
    private PresetCommand? _applyPresetCommand;

    private sealed class PresetCommand(AppState state) : System.Windows.Input.ICommand
    {
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => state.ApplyPreset(parameter as string ?? "");
    }

    public void ApplyPreset(string name)
    {
        // An unknown name gets the General values.
        var (depth, edge, movie) = name switch
        {
            "still" => (1.5, 0, false),
            "movie" => (1.5, 1, false),
            "motion" => (2.0, 2, true),
            _ => (1.0, 0, false),
        };
        // Fields are written directly so each knob does not fire its own Raise and PushParams.
        // Observers only see the finished set in the sweep below.
        _movieSync = movie;                       // no Raise/PushParams: one sweep below
        _depthStrength = depth;
        _foregroundEmphasis = 0;
        _edgeRefinement = edge;
        _convergence = 1.0;
        _autoConvergence = false;
        _smoothing = 0;
        _autoSmoothing = false;
        // This goes through the setter so a live renderer is refitted to Auto capture.
        CaptureResIndex = 0;
        if (_performanceModeIndex != 1)           // presets run Balanced
        {
            // This is set directly, which skips the setter's early RaisePresetMatch. The estimator
            // is still dropped so a Balanced model loads at the next Start.
            _performanceModeIndex = 1;
            Raise(nameof(PerformanceModeIndex));
            DropEstimatorForModeChange();
        }
        // Clamping runs after every knob is set and before anything is raised or pushed, so the
        // engine never receives values above the caps.
        ClampKnobsToCaps();
        // Single full sweep: one consistent snapshot at the end, then one preset re-evaluation.
        Raise(nameof(MovieSync));
        Raise(nameof(Convergence)); Raise(nameof(AutoConvergence)); Raise(nameof(ConvRightText));
        Raise(nameof(Smoothing)); Raise(nameof(AutoSmoothing)); Raise(nameof(SmoothRightText));
        Raise(nameof(ForegroundEmphasis)); Raise(nameof(FgRightText));
        Raise(nameof(EdgeRefinement)); Raise(nameof(EdgeRefinementRightText));
        Raise(nameof(DepthStrength)); Raise(nameof(DepthValueText)); Raise(nameof(DepthLevelText)); Raise(nameof(ChipIndex));
        PushParams();
        MaxFps = 60;                              // last: capture restart (if running) now reads the consolidated preset snapshot
        // This is needed here because the MaxFps setter returns early, without re-evaluating, when
        // the cap is already 60.
        RaisePresetMatch();
    }

    private void RaisePresetMatch()
    {
        PresetGeneralActive = MatchesPreset(movie: false, depth: 1.0, edge: 0);
        PresetStillActive = MatchesPreset(movie: false, depth: 1.5, edge: 0);
        PresetMovieActive = MatchesPreset(movie: false, depth: 1.5, edge: 1);
        PresetMotionActive = MatchesPreset(movie: true, depth: 2.0, edge: 2);
        foreach (var n in new[] { nameof(PresetGeneralActive), nameof(PresetStillActive), nameof(PresetMovieActive), nameof(PresetMotionActive),
            nameof(PresetGeneralBrush), nameof(PresetStillBrush), nameof(PresetMovieBrush), nameof(PresetMotionBrush),
            nameof(PresetGeneralFg), nameof(PresetStillFg), nameof(PresetMovieFg), nameof(PresetMotionFg) })
            RaiseOnUi(n);
    }

    // Active-state brushes (highlight swap; -Fg flips glyph/circle/text colors for contrast against the brighter fill).

    private bool MatchesPreset(bool movie, double depth, double edge)
        => _maxFps == 60 && _movieSync == movie && _captureResIndex == 0
        && _performanceModeIndex == 1 && Math.Abs(_depthStrength - depth) < 0.001 && Math.Abs(_edgeRefinement - edge) < 0.001;

    public IBrush PresetGeneralBrush => PresetGeneralActive ? PresetOn : PresetOff;
    public IBrush PresetStillBrush => PresetStillActive ? PresetOn : PresetOff;
    public IBrush PresetMovieBrush => PresetMovieActive ? PresetOn : PresetOff;
    public IBrush PresetMotionBrush => PresetMotionActive ? PresetOn : PresetOff;
    public IBrush PresetGeneralFg => PresetGeneralActive ? PresetOnFg : PresetOffFg;
    public IBrush PresetStillFg => PresetStillActive ? PresetOnFg : PresetOffFg;
    public IBrush PresetMovieFg => PresetMovieActive ? PresetOnFg : PresetOffFg;
    public IBrush PresetMotionFg => PresetMotionActive ? PresetOnFg : PresetOffFg;

    /// <summary>
    /// A render loop from an earlier session sees a newer generation and stops counting as alive.
    /// Volatile.Read keeps a cross-thread bump from being missed by a cached read.
    /// </summary>
    private bool RenderAlive(int gen) => _renderRunning && gen == Volatile.Read(ref _renderGeneration);
}
