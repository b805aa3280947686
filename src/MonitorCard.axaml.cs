using Avalonia.Controls;
using Avalonia.Media;

namespace Selrivio;

// Monitor card — enable toggle plus a strip of live stats. Markup
// comes from MonitorCard.axaml (compiled at build time).
public partial class MonitorCard : UserControl
{
    public MonitorCard()
    {
        // Builds the child controls from the compiled markup; without it the card stays empty.
        InitializeComponent();
    }
}
