/*
 * Drives MainWindow on the headless Avalonia platform and checks how its layout follows AppState.
 * The tests cover panel width, which column and preset host are used in each panel mode, the
 * window decorations in compact mode, the guide topic on hover, and the fit-to-screen UI scale.
 * Each state change is followed by running the dispatcher's queued jobs, so the window has reacted
 * before anything is asserted.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

namespace Selrivio.Tests;

public class MainWindowTests
{
    private static T Named<T>(Window w, string name) where T : Control => w.FindControl<T>(name)!;

    /// <summary>
    /// Raises the click routed event directly, without a pointer. It then runs the dispatcher, so
    /// that work the handler posts to the UI thread has finished when the caller asserts.
    /// </summary>
    private static void Click(Window w, string name)
    {
        Named<Button>(w, name).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void PanelModeLaysOutTheCardGridAndMovesThePresets()
    {
        var w = new MainWindow();
        w.State.GuideDialogEnabled = true;
        w.State.PanelModeIndex = 1;
        Dispatcher.UIThread.RunJobs();
        // Panel mode 1 with the guide enabled gives a width of 1216 plus 332.
        Assert.Equal(1216 + 332, Named<Border>(w, "FullPanel").Width);
        Assert.True(Named<Control>(w, "GuideColumn").IsVisible);
        // The single preset card control moves between the advanced and basic hosts as the mode
        // changes, and the mirror banner changes grid row with it.
        Assert.Same(Named<Control>(w, "PresetCardControl"), Named<ContentControl>(w, "PresetHostAdv").Content);
        Assert.Equal(0, Grid.GetRow(Named<Button>(w, "MirrorBannerButton")));

        w.State.PanelModeIndex = 0;
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(400, Named<Border>(w, "FullPanel").Width);
        Assert.False(Named<Control>(w, "ImageColumn").IsVisible);
        Assert.Same(Named<Control>(w, "PresetCardControl"), Named<ContentControl>(w, "PresetHostBasic").Content);
        Assert.Equal(1, Grid.GetRow(Named<Button>(w, "MirrorBannerButton")));
    }

    [AvaloniaFact]
    public void CompactCollapsesToTheSidebarAndExpandsBack()
    {
        var w = new MainWindow();
        w.Show();
        // The same button both collapses and expands, and compact mode also removes the system
        // decorations.
        Click(w, "SideCompactButton");
        Assert.True(w.State.CompactMode);
        Assert.False(Named<Border>(w, "FullPanel").IsVisible);
        Assert.Equal(SystemDecorations.None, w.SystemDecorations);

        Click(w, "SideCompactButton");
        Assert.False(w.State.CompactMode);
        Assert.True(Named<Border>(w, "FullPanel").IsVisible);
        Assert.Equal(SystemDecorations.Full, w.SystemDecorations);
        w.Close();
    }

    [AvaloniaFact]
    public void HoveringAControlShowsItsTopicInTheGuide()
    {
        var w = new MainWindow();
        w.Show();
        Dispatcher.UIThread.RunJobs();
        var pin = Named<Control>(w, "SidePinButton");
        // The pointer moves to a point 10,10 inside the pin button, translated into window
        // coordinates, and hovering alone is expected to set the guide topic.
        w.MouseMove(pin.TranslatePoint(new Point(10, 10), w)!.Value);
        Assert.Equal("pin", w.State.GuideTopic);
        w.Close();
    }

    [AvaloniaFact]
    public void ZoomShrinksToFitTheScreenButNeverGrows()
    {
        var w = new MainWindow();
        w.State.GuideDialogEnabled = true;
        w.State.PanelModeIndex = 1;
        w.State.UiScale = 1.0;
        Dispatcher.UIThread.RunJobs();
        w.Show();
        Dispatcher.UIThread.RunJobs();
        // The scale actually applied is read from the root's layout transform, because it can
        // differ from the requested UiScale.
        double Scale() => ((ScaleTransform)Named<LayoutTransformControl>(w, "ScaleRoot").LayoutTransform!).ScaleX;

        // The advanced panel with the guide is about 1650 wide: at 1.25 it would pass the 1920 screen.
        w.State.UiScale = 1.25;
        Dispatcher.UIThread.RunJobs();
        // The applied scale is clamped below the requested 1.25 but must stay at least
        // AppState.FitMinUiScale.
        Assert.InRange(Scale(), Core.AppState.FitMinUiScale, 1.2);

        w.State.UiScale = 0.9;
        Dispatcher.UIThread.RunJobs();
        // 0.9 fits the screen, so it is applied unchanged, compared to three decimal places.
        Assert.Equal(0.9, Scale(), 3);
        w.Close();
    }
}
