/*
 * Reports splitter drags and a Left-key reopen as ResizeRequested widths for the parent grid's
 * fourth column, and a subscriber applies them.
 */
using CommunityToolkit.WinUI.Controls;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace ZenneDor.App;

public sealed class PreviewGridSplitter : GridSplitter
{
    private double _initialWidth;

    public event Action<double>? ResizeRequested;

    protected override void OnDragStarting() =>
        _initialWidth = ((Grid)Parent).ColumnDefinitions[3].ActualWidth;

    protected override bool OnDragHorizontal(double horizontalChange)
    {
        // Dragging right shrinks the column: from 300, a change of 40 requests 260.
        ResizeRequested?.Invoke(_initialWidth - horizontalChange);
        return true;
    }

    protected override void OnKeyDown(KeyRoutedEventArgs e)
    {
        // A width of 28 or less counts as collapsed.
        if (e.Key == Windows.System.VirtualKey.Left && ((Grid)Parent).ColumnDefinitions[3].ActualWidth <= 28)
        {
            ResizeRequested?.Invoke(300);
            e.Handled = true;
        }
        else
        {
            base.OnKeyDown(e);
        }
    }
}
