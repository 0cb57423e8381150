/*
 * Stand-in for CommunityToolkit.WinUI's GridSplitter, which is not served here: a thin transparent
 * strip with the sizing cursor that turns a pointer drag and the Left/Right keys into the
 * OnDragStarting / OnDragHorizontal calls a subclass overrides. It resizes nothing itself.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace CommunityToolkit.WinUI.Controls;

public class GridSplitter : UserControl
{
    /// <summary>Pointer x (in the window) where the drag began; null when no drag runs.</summary>
    private double? _start;

    public GridSplitter()
    {
        Width = 8;
        IsTabStop = true;
        Content = new Grid { Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
        ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.SizeWestEast);
        PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed || !CapturePointer(e.Pointer)) return;
            _start = e.GetCurrentPoint(null).Position.X;
            OnDragStarting();
            e.Handled = true;
        };
        // Changes are measured from the press point, as the toolkit's splitter reports them.
        PointerMoved += (_, e) =>
        {
            if (_start is { } start) e.Handled = OnDragHorizontal(e.GetCurrentPoint(null).Position.X - start);
        };
        PointerReleased += (_, _) => { _start = null; ReleasePointerCaptures(); };
        PointerCaptureLost += (_, _) => _start = null;
    }

    protected virtual void OnDragStarting() { }

    /// <summary>Returns true when the change was applied.</summary>
    protected virtual bool OnDragHorizontal(double horizontalChange) => false;

    /// <summary>Left and Right move the splitter by 8 units.</summary>
    protected override void OnKeyDown(KeyRoutedEventArgs e)
    {
        if (e.Key is not (Windows.System.VirtualKey.Left or Windows.System.VirtualKey.Right)) { base.OnKeyDown(e); return; }
        OnDragStarting();
        e.Handled = OnDragHorizontal(e.Key == Windows.System.VirtualKey.Left ? -8 : 8);
    }
}
