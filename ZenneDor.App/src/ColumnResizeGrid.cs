/*
 * Uses the protected cursor hook, so any pointer over the grid shows the west-east sizing arrow.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;

namespace ZenneDor.App;
/// <summary>A Grid that shows the double-headed resize cursor.</summary>
public sealed class ColumnResizeGrid : Grid
{
    public ColumnResizeGrid()
        => ProtectedCursor = InputSystemCursor.Create(
            InputSystemCursorShape.SizeWestEast);
}
