/*
 * Flows visible children left to right with a 6-pixel gap, and wraps to a new row when the next
 * child would pass the width. Measure and arrange run the same Layout pass, so they agree on
 * positions.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace ZenneDor.App;

public sealed class PreviewActionsPanel : Panel
{
    protected override Size MeasureOverride(Size availableSize)
    {
        foreach (var child in Children)
            child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return Layout(availableSize.Width, false);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        Layout(finalSize.Width, true);
        return finalSize;
    }

    private Size Layout(double width, bool arrange)
    {
        double x = 0, y = 0, rowHeight = 0, measured = 0;
        const double gap = 6;
        for (var i = 0; i < Children.Count; i++)
        {
            var child = Children[i];
            if (child.Visibility == Visibility.Collapsed)
                continue;
            var desired = child.DesiredSize;
            // Wrapping only when x > 0 keeps an over-wide child alone on its row rather than
            // leaving an empty one.
            if (x > 0 && x + desired.Width > width)
            {
                measured = Math.Max(measured, x - gap);
                x = 0;
                y += rowHeight + gap;
                rowHeight = 0;
            }
            if (arrange)
                child.Arrange(new Rect(x, y, desired.Width, desired.Height));
            x += desired.Width + gap;
            rowHeight = Math.Max(rowHeight, desired.Height);
        }
        return new Size(Math.Max(measured, Math.Max(0, x - gap)), y + rowHeight);
    }
}
