/*
 * Code-behind for a card that forwards clicks to the AppState in its DataContext, doing nothing
 * when that context is not an AppState. Row handlers take the clicked row from the sender's
 * DataContext, and the resolution button builds a menu on each click.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Selrivio.Core;

namespace Selrivio;

public partial class OutputCard : UserControl
{
    public OutputCard() => InitializeComponent();

    private AppState? State => DataContext as AppState;

    private void OnOutputRowClick(object? sender, RoutedEventArgs e)
    {
        // Only senders bound to a DisplayRow are handled, and any other click is ignored.
        if (sender is Control { DataContext: AppState.DisplayRow row })
            State?.SelectOutput(row.Display);
    }

    private void OnOverrideClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: AppState.DisplayRow row })
            State?.ToggleGlassesOverride(row.Display.PersistentKey);
    }

    private void OnRemoteManageClick(object? sender, RoutedEventArgs e)
    {
        var st = State;
        if (st == null) return;
        st.GeneralTab = 2;
        st.OpenSettings(1);
    }

    private void OnRemoteQrClick(object? sender, RoutedEventArgs e)
    {
        State?.ShowRemoteWizard();
    }

    private void OnResDropClick(object? sender, RoutedEventArgs e)
    {
        var st = State;
        if (st == null) return;
        // The flyout is rebuilt on every click, so its items and mark show the options and
        // selection at that moment.
        var flyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        foreach (var opt in st.OutputModeOptions)
        {
            var item = new MenuItem { Header = opt.Label };
            if (opt == st.SelectedOutputMode)
                item.Icon = new TextBlock
                {
                    Text = "\uE182",
                    FontFamily = new Avalonia.Media.FontFamily(
                        "avares://Selrivio/Assets/Phosphor.ttf#Phosphor"),
                    FontSize = 12,
                };
            // Each item's handler captures its own opt, so picking it assigns that option.
            item.Click += (_, _) => st.SelectedOutputMode = opt;
            flyout.Items.Add(item);
        }
        flyout.ShowAt(ResButton);
    }
}
