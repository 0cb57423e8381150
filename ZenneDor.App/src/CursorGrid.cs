/*
 * Gives a grid a base mouse cursor that a per-control cursor overrides as the pointer moves; the
 * canvas only sets a cursor directly. The pointer handler and SetCursor share the base and
 * last-shown shapes and both apply them through ShowCursor.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace ZenneDor.App;

/// <remarks>
/// The base cursor is set via <see cref="SetCursor"/>. The nearest specific descendant the pointer is over
/// overrules the base on pointer-move (a disabled control gets
/// <see cref="InputSystemCursorShape.Arrow"/>).
/// </remarks>
public sealed class CursorGrid : Grid
{
    private InputSystemCursorShape? _shown;

    private InputSystemCursorShape _baseCursor
        = InputSystemCursorShape.Arrow;

    public CursorGrid()
    {
        // handledEventsToo keeps moves arriving after a child control has already handled them.
        AddHandler(
            PointerMovedEvent,
            new PointerEventHandler(
                (_, e) =>
                {
                    var cursor = _baseCursor;

                    // Walks up from the element under the pointer, so the nearest match wins: over
                    // a TextBlock inside a Button, the TextBlock is skipped and Hand is shown.
                    for (
                        var node = e.OriginalSource as DependencyObject;
                        node is not null && node != this;
                        node = VisualTreeHelper.GetParent(node)
                    )
                    {
                        // Tested first, so a disabled TextBox or Button shows Arrow.
                        if (node is Control { IsEnabled: false })
                            cursor = InputSystemCursorShape.Arrow;
                        else if (node is TextBox or PasswordBox)
                            cursor = InputSystemCursorShape.IBeam;
                        else if (node is ButtonBase or ComboBox or MenuFlyoutItem)
                            cursor = InputSystemCursorShape.Hand;
                        else
                            continue;
                        break;
                    }

                    ShowCursor(cursor);
                }
            ),
            handledEventsToo: true
        );
    }

    public void SetCursor(InputSystemCursorShape shape)
    {
        _baseCursor = shape;
        // Shown at once, until the next pointer move reapplies any override.
        ShowCursor(shape);
    }

    private void ShowCursor(InputSystemCursorShape shape)
    {
        // Skips recreating the system cursor when the shape is unchanged.
        if (_shown == shape) return;
        _shown = shape;
        ProtectedCursor = InputSystemCursor.Create(shape);
    }
}

public sealed class CursorCanvas : Canvas
{
    public void SetCursor(InputSystemCursorShape shape)
        => ProtectedCursor = InputSystemCursor.Create(shape);
}
