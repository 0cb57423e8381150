/*
 * Builds the file tiles of the grid view in code and joins each to the tile binding class in
 * MainWindow.TileBinding.cs, as the XAML runtime would for the template: the elements are created,
 * handed to Connect under their connection ids (Border 146 › StackPanel 147 › thumbnail area with
 * Image 153 and badge Border 154 › TextBlock 155, then TextBlocks 152, 148–151), and every
 * realized container gets one ProcessBindings pass with its FileItemViewModel. A container going
 * to the recycle queue drops its item's PropertyChanged subscription through Recycle.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;

namespace ZenneDor.App;

public sealed partial class MainWindow : Window
{
    private void FileGrid_ContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        // A tile already on the container keeps its binding object, found through the root Border.
        var tile = args.ItemContainer.Content as Border;
        var bindings = tile == null ? null : XamlBindingHelper.GetDataTemplateComponent(tile) as MainWindow_obj146_Bindings;
        if (args.InRecycleQueue)
        {
            bindings?.Recycle();
            return;
        }
        if (args.Item is not FileItemViewModel)
            return;
        if (bindings == null)
        {
            bindings = new MainWindow_obj146_Bindings();
            args.ItemContainer.Content = CreateFileTile(bindings);
        }
        // Phase 0 sets the data root, fills every element and hooks the item's PropertyChanged;
        // the class never asks for a later phase. Handled keeps the list from showing the item's
        // default content.
        bindings.ProcessBindings(args);
        args.Handled = true;
    }

    /// <summary>
    /// Creates one tile's elements and connects them to bindings by connection id. Only layout is
    /// set here; every bound value (text, visibility, image source and size, panel width, name
    /// lines, wrapping, foreground, tooltips) comes from the binding passes.
    /// </summary>
    private static Border CreateFileTile(MainWindow_obj146_Bindings bindings)
    {
        var tile = new Border { Padding = new Thickness(6) };
        var panel = new StackPanel();
        var thumbnail = new Image { Stretch = Stretch.Uniform };
        var badgeText = new TextBlock { FontSize = 10 };
        var badge = new Border
        {
            Child = badgeText,
            Padding = new Thickness(4, 1, 4, 1),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        var thumbArea = new Grid();
        thumbArea.Children.Add(thumbnail);
        thumbArea.Children.Add(badge);
        var name = new TextBlock { Name = "FileNameLabel", TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        var folderLabel = new TextBlock { FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };
        var metadata = new TextBlock { FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };
        var searchPath = new TextBlock { FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };
        var subtitle = new TextBlock { FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };
        panel.Children.Add(thumbArea);
        panel.Children.Add(name);
        panel.Children.Add(folderLabel);
        panel.Children.Add(metadata);
        panel.Children.Add(searchPath);
        panel.Children.Add(subtitle);
        tile.Child = panel;

        bindings.Connect(146, tile);
        bindings.Connect(147, panel);
        bindings.Connect(148, folderLabel);
        bindings.Connect(149, metadata);
        bindings.Connect(150, searchPath);
        bindings.Connect(151, subtitle);
        bindings.Connect(152, name);
        bindings.Connect(153, thumbnail);
        bindings.Connect(154, badge);
        bindings.Connect(155, badgeText);
        // As for a loaded template: the root carries its binding object, and its DataContext
        // drives a full Update until the first ProcessBindings pass removes that handler.
        XamlBindingHelper.SetDataTemplateComponent(tile, bindings);
        tile.DataContextChanged += bindings.DataContextChangedHandler;
        return tile;
    }
}
