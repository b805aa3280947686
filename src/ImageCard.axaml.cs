/*
 * Resets the card's adjustment settings to fixed defaults on the AppState held in DataContext: 1.0
 * for depth strength and convergence, 0.0 for smoothing, foreground emphasis and edge refinement.
 * Double-tapping a slider or tapping a row handler triggers the same reset, and each reset does
 * nothing when DataContext is not an AppState.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Selrivio.Core;

namespace Selrivio;

public partial class ImageCard : UserControl
{
    public ImageCard()
    {
        InitializeComponent();
        // InitializeComponent must run first so the named sliders exist before handlers attach.
        WireSliderReset(DepthSlider, () => { if (State != null) State.DepthStrength = 1.0; });
        WireSliderReset(ConvSlider, () => { if (State != null) State.Convergence = 1.0; });
        WireSliderReset(SmoothSlider, () => { if (State != null) State.Smoothing = 0.0; });
        WireSliderReset(FgSlider, () => { if (State != null) State.ForegroundEmphasis = 0.0; });
        WireSliderReset(EdgeRefinementSlider, () => { if (State != null) State.EdgeRefinement = 0.0; });
    }

    private AppState? State => DataContext as AppState;

    private static void WireSliderReset(Avalonia.Controls.Slider slider, System.Action reset)
    {
        // handledEventsToo lets the reset fire even if the slider already handled the double tap.
        slider.AddHandler(InputElement.DoubleTappedEvent, (_, e) =>
        {
            reset();
            e.Handled = true;
        }, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    /// <summary>
    /// Row taps apply the same defaults as the matching slider double-tap.
    /// </summary>
    private void OnDepthRowTapped(object sender, TappedEventArgs e) { if (State != null) State.DepthStrength = 1.0; }
    private void OnConvRowTapped(object sender, TappedEventArgs e) { if (State != null) State.Convergence = 1.0; }
    private void OnSmoothRowTapped(object sender, TappedEventArgs e) { if (State != null) State.Smoothing = 0.0; }
    private void OnFgRowTapped(object sender, TappedEventArgs e) { if (State != null) State.ForegroundEmphasis = 0.0; }
    private void OnEdgeRefinementRowTapped(object sender, TappedEventArgs e) { if (State != null) State.EdgeRefinement = 0.0; }
}
