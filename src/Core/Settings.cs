using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selrivio.Core;

/// <summary>
/// User settings, persisted as JSON in %LocalAppData%\Selrivio\settings.json
/// (per-user). Everything is nullable: anything unset means "the default
/// decides at runtime". A set value is a deliberate user override.
/// </summary>
public sealed class Settings
{
    public double? DepthStrength { get; set; }            // overall 3D depth strength (null=auto)
    public double? Convergence { get; set; }              // stereo convergence / zero parallax (null=auto)
    /// <summary>
    /// This is a one-time marker, so the old-default rewrite is not applied again on later loads.
    /// </summary>
    public bool? ConvergenceDefault10Migrated { get; set; } // one-time: old 0.20 default → 10
    public double? Smoothing { get; set; }                // depth edge smoothing — 0..100, 0 = OFF (null=auto)
    public bool? InvertDepth { get; set; }                // invert near/far
    public double? ForegroundEmphasis { get; set; }       // gentle near-pop
    public int? EdgeRefinement { get; set; }              // 0..2, default 0 = OFF
    public int? SbsFormat { get; set; }                   // 0 = HSBS, 1 = FSBS, 2 = Frame Packing
    public int? OutputRatio { get; set; }                 // 0=16:9, 1=21:9, 2=32:9, 3=SourceAspect
    public int? RatioBeforeHalf { get; set; }             // ratio remembered across HalfSbs
    public bool? SwapEyes { get; set; }                   // output L/R order
    public System.Collections.Generic.List<string>? GlassesOverrides { get; set; } // remember override picks by preference key
    public System.Collections.Generic.Dictionary<string, int[]>? OutputModePrefs { get; set; } // per-headset output modes [w,h,hz]
    public bool? AutoConvergence { get; set; }            // live scene-depth-guided convergence
    public bool? AutoSmoothing { get; set; }              // live scene-gradient-guided smoothing
    public bool? MovieSync { get; set; }                  // lock rate to video fps
    public int? MaxFps { get; set; }                      // user cap, 0 = no cap
    // 0 = Full3D, 1 = LowLatency, 2 = Cinematic.
    public int? PerformanceMode { get; set; }

    // Capture resolution: 0=Auto (desktop res), 1-3 = fixed
    // 2K/4K/8K short side.
    public int? CaptureResPref { get; set; }
    public bool? LanguageThai { get; set; }                // UI language: true=Thai, null/false=English

    // Source/output capture selection. Null=Auto.
    public string? SourceKey { get; set; }
    public string? OutputKey { get; set; }
    public bool? MonitorEnabled { get; set; }
    public bool? SingleGlassesMode { get; set; }          // curated claimed-glasses picker vs full library
    public int? PanelMode { get; set; }                     // 0=Hidden, 1=Compact, 2=Expanded
    public bool? GuideDialog { get; set; }                  // Quick Tips dialog
    public bool? SidebarHorizontal { get; set; }            // sidebar accordion axis (false = vertical)
    public double? UiScale { get; set; }                    // UI sizing
    public bool? LaunchReminderSuppressed { get; set; }     // "don't show this here again"
    public bool? AutoStart { get; set; }                    // start at Windows login
    public bool? HotkeysEnabled { get; set; }
    public int? HotkeyStartHintShown { get; set; }          // 0=never,1=shown once,2=hint gave up
    public int? RemoteBitrate { get; set; }                 // Mbps
    public bool? RemoteHalfNoticeSuppressed { get; set; }   // don't repeat the capped-by-Half notice
    public int? FormatBeforeRemote { get; set; }            // remembered pre-Remote capture format, restored when Remote ends
    public int? MaxFpsBeforeRemote { get; set; }            // remembered pre-Remote capture-rate cap
    public int? CaptureResBeforeRemote { get; set; }        // remembered pre-Remote capture res
    /// <summary>
    /// Nulls are left out of the file, so an unset value stays unset on reload and the runtime
    /// default keeps deciding. Load does not use these options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// This is a per-user folder under LocalApplicationData, so each Windows account keeps its own
    /// settings.
    /// </summary>
    private static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Selrivio");

    private static string FilePath => Path.Combine(Dir, "settings.json");

    /// <summary>Load: missing/corrupt file → all defaults.</summary>
    public static Settings Load()
    {
        // Any read or parse error is logged and yields all defaults, so a corrupt file never stops
        // startup.
        try
        {
            // A missing file gives defaults. A file holding only "null" also gives a fresh
            // instance through the ?? fallback.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings();
        }
        catch (Exception e) { AppState.Log($"settings load failed: {e.Message}"); }
        return new Settings();
    }

    /// <summary>Save ALL settings (small file; called on explicit user changes).</summary>
    public void Save()
    {
        try
        {
            // The folder may not exist on the first save of a new profile. CreateDirectory does
            // nothing if it is already there.
            Directory.CreateDirectory(Dir);
            // The whole file is rewritten each time. A failure is only logged, so the in-memory
            // values stay as set but may not persist.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOpts));
        }
        catch (Exception e) { AppState.Log($"settings save failed: {e.Message}"); }
    }
}
