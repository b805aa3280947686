/*
 * Card control that, on a source-row click, hands that row's display value to the AppState found
 * in its DataContext.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Selrivio.Core;

namespace Selrivio;

public partial class SourceCard : UserControl
{
    public SourceCard()
    {
        InitializeComponent();
    }

    private AppState? State => DataContext as AppState;

    private void OnSourceRowClick(object? sender, RoutedEventArgs e)
    {
        var control = sender as Control;
        // The row comes from the clicked control's DataContext; clicks on anything not bound to a
        // DisplayRow, or with no AppState, do nothing.
        var row = control?.DataContext as AppState.DisplayRow;
        if (row is not null)
        {
            State?.SelectSource(row.Display);
        }
    }
}
