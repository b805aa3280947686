/*
 * Builds the UI for one paired remote device in code, without setting data itself. The name and
 * last-seen texts bind to the row's inherited DataContext, so the caller must give each row its
 * device item. The revoke label instead reads a localized string from the nearest UserControl
 * ancestor's DataContext, and clicks go to the shared OnRemoteRevokeClick handler.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Selrivio.Core;

namespace Selrivio;

public partial class SettingsPane : UserControl
{
    // One paired remote device: separator, icon, name with last-seen time, revoke button
    private Control BuildRemoteDeviceRow()
    {
        var row = new StackPanel();
        row.Children.Add(new Separator
        {
            Background = new ImmutableSolidColorBrush(0x527354B8),
            Height = 1,
            Margin = new Thickness(44, 0, 0, 0)
        });

        // Columns are icon (24), gap, info taking the remaining width, gap, and a revoke button
        // sized to its content.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("24,10,*,10,Auto"),
            Margin = new Thickness(12, 8, 12, 8)
        };
        row.Children.Add(grid);

        var icon = new TextBlock
        {
            Text = "\uE1E0",
            FontSize = 14,
            Foreground = new ImmutableSolidColorBrush(0xFFE6B859),
            VerticalAlignment = VerticalAlignment.Center
        };
        icon.Classes.Add("icon");
        grid.Children.Add(icon);

        var info = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(info, 2);
        var name = new TextBlock();
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.Classes.Add("rowLabel");
        info.Children.Add(name);
        var lastSeen = new TextBlock { FontSize = 10 };
        // Shows the date followed by a 24-hour time, without seconds.
        lastSeen.Bind(TextBlock.TextProperty, new Binding("LastSeen") { StringFormat = "{0:yyyy-MM-dd HH:mm}" });
        lastSeen.Classes.Add("dim");
        info.Children.Add(lastSeen);
        grid.Children.Add(info);

        var revokeLabel = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(0xFFED78A8)
        };
        // The row's own DataContext is the device, so this binding climbs to the enclosing
        // UserControl to reach its L indexer.
        revokeLabel.Bind(TextBlock.TextProperty, new Binding("DataContext.L[remote_revoke]")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        var revoke = new Button { VerticalAlignment = VerticalAlignment.Center, Content = revokeLabel };
        revoke.Classes.Add("revoke");
        revoke.Click += OnRemoteRevokeClick;
        Grid.SetColumn(revoke, 4);
        grid.Children.Add(revoke);

        return row;
    }
}
