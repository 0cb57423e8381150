/*
 * Small members of the main window shared by its rename, delete, new-item and label dialogs: the
 * rename dialog's limits and delays, its option text fixes and column grid, a dialog frame with
 * its own buttons, recycling one path with an undo record, and the name checks and suggestions
 * the dialogs read.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;
using ZenneDor.Core;

namespace ZenneDor.App;

public sealed partial class MainWindow
{
    // RenamePlan numbers with two or three digits, and keeps names within 250 characters.
    private const int RenameDigitsTwo = 2;
    private const int RenameDigitsThree = 3;
    private const int RenameFirstNumberLength = 1;
    private const int MaximumNameLength = 250;
    private const string NumberingFormatMessage = "Начальный номер должен быть целым числом от 0 до 1 000 000 000";
    private static readonly TimeSpan RenameCountDebounce = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan RenameRewriteTimeout = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan RenameApplyCloseDelay = TimeSpan.FromMilliseconds(1500);
    private static readonly TimeSpan RenameProgressPollDelay = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// Returns null for a whole number in 0–1 000 000 000, the range the start box accepts, and
    /// otherwise the text of the number 1 that replaces it.
    /// </summary>
    private static string? GetInvalidNumberFallback(string text)
        => int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var number) && number <= 1000000000 ? null : FormatNumberFallback(1);

    private static string FormatNumberFallback(int number) => number.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Text that is not a whole number becomes the minimum; a number is clamped into the range, so
    /// "0" with minimum 1 becomes "1" and "300" with maximum 250 becomes "250".
    /// </summary>
    private static string AutoCorrectLength(string text, int minimum, int maximum)
        => (int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var length) ? Math.Clamp(length, minimum, maximum) : minimum).ToString(CultureInfo.InvariantCulture);

    /// <summary>Two equal columns: the old name on the left and the new name on the right.</summary>
    private static Grid RenameColumns()
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        return grid;
    }

    private static T Col<T>(T element, int column) where T : FrameworkElement
    {
        Grid.SetColumn(element, column);
        return element;
    }

    /// <summary>
    /// The dialog has no built-in buttons: the caller's buttons sit under the content and close it
    /// themselves.
    /// </summary>
    private ContentDialog CreateDialog(string title, UIElement content, UIElement buttons)
    {
        var dialog = new ContentDialog { Title = title, Content = new StackPanel { Spacing = 16, Children = { content, buttons } }, XamlRoot = Root.XamlRoot };
        StyleFmDialog(dialog);
        return dialog;
    }

    /// <summary>
    /// Returns null, after saying why, for a path without a local Recycle Bin: this action only
    /// recycles. Otherwise the item goes to the bin and its undo record (null when Windows did not
    /// name the recycled copy) comes back with the label for the history.
    /// </summary>
    private (FileUndoItem? Item, string Message)? RecycleWithUndo(string path)
    {
        if (FileDeletionPolicy.RequiresPermanentDelete(path))
        {
            ShowOperationFeedback("В этом расположении нет локальной Корзины: " + System.IO.Path.GetFileName(path));
            return null;
        }
        return (ShellRecycle.Delete(path, Directory.Exists(path), WindowNative.GetWindowHandle(this)), "удаление");
    }

    /// <summary>True when the file or folder, or the folder holding it, no longer exists.</summary>
    private static bool IsAlreadyGone(IOException exception)
        => exception is FileNotFoundException or DirectoryNotFoundException || exception.HResult is unchecked((int)0x80070002) or unchecked((int)0x80070003);

    private static string DescribeRenameFailure(Exception exception) => exception switch
    {
        IOException io when IsAlreadyGone(io) => "Объект уже отсутствует. Список обновлён.",
        UnauthorizedAccessException => "Нет доступа для переименования: " + exception.Message,
        _ => "Не удалось переименовать: " + exception.Message,
    };

    private static bool ItemExists(string path) => File.Exists(path) || Directory.Exists(path);

    private IReadOnlyList<string> FolderLabelSuggestions(string text) => _services.FolderLabels.Suggest(text);
}
