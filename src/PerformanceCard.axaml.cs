using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Selrivio;

/// <summary>
/// Performance settings card. It has segmented rows for performance mode,
/// frame-rate cap and capture resolution, plus a motion row with a toggle.
/// All values and enabled states are bound to the data context.
/// </summary>
public partial class PerformanceCard : UserControl
{
    public PerformanceCard()
    {
        // Loads the XAML layout; before this call the card has no child controls or bindings.
        InitializeComponent();
    }
}
