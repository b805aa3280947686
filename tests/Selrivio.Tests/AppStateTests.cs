using Avalonia.Headless.XUnit;
using Selrivio.Core;

namespace Selrivio.Tests;

/// <summary>
/// The rules AppState keeps, through AppState built as the program builds it. One class, so its tests
/// take turns on the shared settings.json; each starts from no file (all defaults).
/// </summary>
public class AppStateTests
{
    private static readonly string SettingsPath = Path.Combine(TestEnvironment.DataHome, "Selrivio", "settings.json");

    public AppStateTests()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.Delete(SettingsPath);
    }

    private static bool[] ActivePresets(AppState s) =>
        [s.PresetGeneralActive, s.PresetStillActive, s.PresetMovieActive, s.PresetMotionActive];

    [AvaloniaTheory]
    [InlineData("general", 0, 1.0, 0, false)]
    [InlineData("still", 1, 1.5, 0, false)]
    [InlineData("movie", 2, 1.5, 1, false)]
    [InlineData("motion", 3, 2.0, 2, true)]
    public void PresetSetsItsKnobsAndOnlyItMatches(string name, int active, double depth, int edge, bool movie)
    {
        var state = new AppState { PanelModeIndex = 1, MaxFps = 0, CaptureResIndex = 2, PerformanceModeIndex = 0, Convergence = 0.3 };
        state.ApplyPresetCommand.Execute(name);
        Assert.Equal((depth, edge, movie, 60, 0, 1, 1.0), (state.DepthStrength, (int)state.EdgeRefinement, state.MovieSync,
            state.MaxFps, state.CaptureResIndex, state.PerformanceModeIndex, state.Convergence));
        Assert.Equal(Enumerable.Range(0, 4).Select(i => i == active), ActivePresets(state));
        // Any knob a preset fixes breaks the match; setting it back restores it.
        state.CaptureResIndex = 3;
        Assert.DoesNotContain(true, ActivePresets(state));
        state.CaptureResIndex = 0;
        Assert.True(ActivePresets(state)[active]);
    }

    [AvaloniaFact]
    public void BasicModeLandsOnGeneralOnlyWhenNoPresetMatches()
    {
        var state = new AppState { PanelModeIndex = 1 };
        state.ApplyPreset("motion");
        state.PanelModeIndex = 0;
        Assert.True(state.PresetMotionActive);
        state.PanelModeIndex = 1;
        state.DepthStrength = 1.7;
        state.PanelModeIndex = 0;
        Assert.Equal((true, 1.0), (state.PresetGeneralActive, state.DepthStrength));
    }

    /// <summary>The steps of MainWindow's --ratiotest: Half-SBS steps Fit to Stretch and leaving it restores Fit,
    /// unless the user picked a ratio.</summary>
    [AvaloniaFact]
    public void HalfSbsStretchesFromFitAndLeavingRestoresIt()
    {
        var state = new AppState();
        Assert.Equal((0, 0), (state.SbsFormatIndex, state.OutputRatioIndex));
        state.SbsFormatIndex = 2;
        Assert.Equal(1, state.OutputRatioIndex);
        state.SbsFormatIndex = 0;
        Assert.Equal(0, state.OutputRatioIndex);
        // A ratio picked while in Half stays after leaving it.
        state.SbsFormatIndex = 2;
        state.OutputRatioIndex = 0;
        state.SbsFormatIndex = 1;
        Assert.Equal(0, state.OutputRatioIndex);
        // Stretch chosen before Half is left alone both ways.
        state.OutputRatioIndex = 1;
        state.SbsFormatIndex = 2;
        state.SbsFormatIndex = 1;
        Assert.Equal(1, state.OutputRatioIndex);
        // The cable-warning fallback goes to Half the same way.
        state.OutputRatioIndex = 0;
        state.ChooseHalfSbsFallback();
        Assert.Equal((2, 1), (state.SbsFormatIndex, state.OutputRatioIndex));
        state.SbsFormatIndex = 0;
        Assert.Equal(0, state.OutputRatioIndex);
    }

    /// <summary>Knobs start above every cap (depth 2, uncapped fps, native capture, movie sync, edge 2).</summary>
    [AvaloniaTheory]
    [InlineData(0.5, 30, 1080, 0.5, 30, 3, false, 0)]
    [InlineData(null, 60, 720, 2.0, 60, 4, true, 2)]
    [InlineData(null, null, 600, 2.0, 0, 5, true, 2)]
    [InlineData(1.0, null, 1440, 1.0, 0, 2, false, 0)]
    [InlineData(null, null, null, 2.0, 0, 1, true, 2)]
    public void PlanCapsClampTheKnobs(double? depthMax, int? fpsMax, int? heightMax, double depth, int fps, int capture, bool movie, int edge)
    {
        var state = new AppState { PanelModeIndex = 1, DepthStrength = 2.0, MaxFps = 0, CaptureResIndex = 1, MovieSync = true, EdgeRefinement = 2 };
        state.ApplyEntitlement(new Entitlement(Plan.Free, new PlanLimits { DepthMax = depthMax, FpsMax = fpsMax, CaptureMaxH = heightMax }, null));
        Assert.Equal((depth, fps, capture, movie, edge),
            (state.DepthStrength, state.MaxFps, state.CaptureResIndex, state.MovieSync, (int)state.EdgeRefinement));
    }

    [AvaloniaFact]
    public async Task SettingsComeBackInTheNextAppState()
    {
        var first = new AppState { PanelModeIndex = 1, DepthStrength = 1.7, Convergence = 0.3, SwapEyes = true, MaxFps = 30,
            PerformanceModeIndex = 2, CaptureResIndex = 4, IsThai = true };
        first.SbsFormatIndex = 2;
        // The save is debounced by 0.5 s; only this state is Thai.
        for (var i = 0; i < 50 && Settings.Load().LanguageThai != true; i++) await Task.Delay(100);

        var next = new AppState();
        Assert.Equal((1, 1.7, 0.3, true, 30, 2, 4, true, 2, 1),
            (next.PanelModeIndex, next.DepthStrength, next.Convergence, next.SwapEyes, next.MaxFps,
             next.PerformanceModeIndex, next.CaptureResIndex, next.IsThai, next.SbsFormatIndex, next.OutputRatioIndex));
        // The Fit remembered before Half came back with the file.
        next.SbsFormatIndex = 0;
        Assert.Equal(0, next.OutputRatioIndex);
    }

    [AvaloniaTheory]
    [InlineData("""{"Convergence":0.5,"PanelMode":1}""", 1.0)]
    [InlineData("""{"Convergence":0.5,"ConvergenceDefault10Migrated":true,"PanelMode":1}""", 0.5)]
    [InlineData("""{"Convergence":0.7,"PanelMode":1}""", 0.7)]
    public void RetiredConvergenceDefaultIsMigratedOnce(string stored, double convergence)
    {
        File.WriteAllText(SettingsPath, stored);
        Assert.Equal(convergence, new AppState().Convergence);
        // The marker is saved at once, so a 0.5 the user picks later is kept.
        Assert.Equal((true, convergence), (Settings.Load().ConvergenceDefault10Migrated, Settings.Load().Convergence));
    }
}
