/*
 * Deletes the selected files and folders after a confirmation dialog, edits a folder's label, and
 * resolves entries to shell storage items. DeleteFilesAsync first splits the entries into a set to
 * delete for good and a remainder to recycle. It builds the dialog text from that split. On
 * confirmation it deletes each entry through ShellRecycle or StorageItem.DeleteAsync, collecting
 * undo items from the recycled ones. A shared _deleteInProgress flag blocks overlapping runs.
 * After deleting it invalidates folder sizes, records history, refreshes the sidebar and reloads,
 * in that order. EditFolderLabelAsync shows a dialog with suggestions and passes the result to
 * FolderLabels.Set.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Windows.Storage;
using Windows.Storage.Pickers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using System.Text.Json;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Input;
using Microsoft.Windows.ApplicationModel.Resources;
using WinRT.Interop;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Windows.UI.Core;
using ZenneDor.Core;
using ZenneDor.Index;
using ZenneDor.Metadata;
using ZenneDor.Preview;
using SkiaSharp;
using Windows.Media.Core;
using Windows.Media.Playback;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Win32;
using WinColor = Windows.UI.Color;
using CommunityToolkit.WinUI.Controls;
using Microsoft.Win32.SafeHandles;

namespace ZenneDor.App;

public sealed partial class MainWindow
{
    /// <summary>
    /// Looks up each entry by full path as a StorageFolder or StorageFile, one await at a time and
    /// in input order; a failing lookup throws, so no partial list is returned.
    /// </summary>
    private static async Task<List<IStorageItem>> GetStorageItemsAsync(FileEntry[] entries)
    {
        var items = new List<IStorageItem>();
        foreach (var entry in entries)
        {
            items.Add(entry.IsFolder
                ? await StorageFolder.GetFolderFromPathAsync(entry.FullName)
                : await StorageFile.GetFileFromPathAsync(entry.FullName));
        }
        return items;
    }

    private async Task DeleteFilesAsync(FileEntry[] entries, bool permanently = false)
    {
        // An empty selection, or a second call while an earlier one is still awaiting its dialog
        // or deletions, returns at once without showing anything.
        if (entries.Length == 0 || _deleteInProgress)
        {
            return;
        }

        _deleteInProgress = true;
        try
        {
            // An entry goes into the permanent set when the caller asked for permanent deletion or
            // when CanRecycle is false for its path. For example, if three entries are selected
            // and one has no Recycle Bin, the set holds one path and hasPermanent is true. Paths
            // are compared case-insensitively.
            var permanentPaths = entries
                .Where(entry => permanently || FileDeletionPolicy.RequiresPermanentDelete(entry.FullName))
                .Select(entry => entry.FullName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var hasPermanent = permanentPaths.Count > 0;

            string details;
            if (!hasPermanent)
            {
                details = "\n\nВыбранные файлы и папки со всем содержимым будут перемещены в Корзину.";
            }
            else if (permanently)
            {
                details = "\n\nВсе выбранные объекты будут удалены безвозвратно, минуя Корзину. Отменить удаление и восстановить их средствами FT нельзя.";
            }
            else
            {
                // Lists at most five of the permanent names and counts the rest, so eight
                // permanent entries give five names plus "…и ещё 3". The remark that other objects
                // go to the Recycle Bin is added only when some entry is outside the set.
                details = "\n\nВ расположении следующих объектов нет локальной Корзины. Они будут удалены безвозвратно:\n"
                    + string.Join("\n", entries.Where(entry => permanentPaths.Contains(entry.FullName)).Take(5).Select(entry => entry.Name))
                    + (permanentPaths.Count > 5 ? $"\n…и ещё {permanentPaths.Count - 5}" : "")
                    + "\n\nОтменить удаление и восстановить эти объекты средствами FT нельзя."
                    + (entries.Any(entry => !permanentPaths.Contains(entry.FullName)) ? " Остальные объекты будут перемещены в Корзину." : "");
            }

            // Any permanent entry switches both the title and the primary button to the permanent
            // wording. Otherwise the title depends on the entry count and on whether a single
            // entry is a folder. The content always shows the first five names of all entries, and
            // Close is the default button.
            var dialog = new ContentDialog
            {
                Title = hasPermanent
                    ? "Удалить безвозвратно?"
                    : entries.Length == 1
                        ? entries[0].IsFolder ? "Удалить папку?" : "Удалить файл?"
                        : $"Удалить объекты ({entries.Length})?",
                Content = string.Join("\n", entries.Take(5).Select(entry => entry.Name)) + details,
                PrimaryButtonText = hasPermanent ? "Удалить безвозвратно" : "Удалить",
                CloseButtonText = "Отмена",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = Root.XamlRoot
            };
            StyleFmDialog(dialog);

            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            {
                return;
            }

            // Logged only after confirmation, with the requested paths serialized as a JSON array.
            App.Log($"file-delete confirmed: permanent={permanently}; permanentCount={permanentPaths.Count}; paths="
                + JsonSerializer.Serialize(entries.Select(entry => entry.FullName)));

            var deleted = 0;
            var undoItems = new List<FileUndoItem>();
            try
            {
                try
                {
                    // Entries are handled in order. The first exception ends the loop, so later
                    // entries stay untouched and deleted counts only the entries that finished.
                    foreach (var entry in entries)
                    {
                        if (!permanentPaths.Contains(entry.FullName))
                        {
                            // The undo list gains an item only when ShellRecycle.Delete returns
                            // one; the window handle comes from this window.
                            var undoItem = ShellRecycle.Delete(entry.FullName, entry.IsFolder, WindowNative.GetWindowHandle(this));
                            if (undoItem != null)
                            {
                                undoItems.Add(undoItem);
                            }
                        }
                        else
                        {
                            IStorageItem item = entry.IsFolder
                                ? await StorageFolder.GetFolderFromPathAsync(entry.FullName)
                                : await StorageFile.GetFileFromPathAsync(entry.FullName);
                            await item.DeleteAsync(StorageDeleteOption.PermanentDelete);
                            // Only permanently deleted paths lose their favorite status, and only
                            // if they are currently favorites; recycled entries keep it.
                            if (_services.Favorites.IsFavorite(entry.FullName))
                            {
                                _services.Favorites.Toggle(entry.FullName);
                            }
                        }
                        deleted++;
                    }

                    StatusText.Text = $"Удалено объектов: {deleted}";
                }
                catch (Exception ex)
                {
                    var errorDialog = new ContentDialog
                    {
                        Title = "Не удалось удалить все объекты",
                        Content = $"Удалено: {deleted}. {ex.Message}",
                        CloseButtonText = "Закрыть",
                        XamlRoot = Root.XamlRoot
                    };
                    await errorDialog.ShowAsync();
                }
            }
            finally
            {
                // Runs after success or after an error, but not after a cancel, which returns
                // before this try. Sizes are invalidated for every requested path, including ones
                // that were not deleted. History records whatever undo items were gathered,
                // possibly none.
                MainViewModel.InvalidateFolderSizes(entries.Select(entry => entry.FullName).ToArray());
                App.Log($"file-delete finished: deleted={deleted}; requested={entries.Length}");
                _services.FileHistory.Record("удаление", undoItems);
                _vm.RefreshSidebar();
                _vm.Reload();
            }
        }
        finally
        {
            // Clears the flag on every exit, including a cancel and an exception thrown while the
            // confirmation dialog is shown.
            _deleteInProgress = false;
        }
    }

    /// <summary>
    /// Prefills the box with the stored label, or with empty text when none exists; only Save
    /// writes anything.
    /// </summary>
    private async Task EditFolderLabelAsync(string folderPath)
    {
        // Limits typed input to 64 characters through a style on the inner TextBox.
        var textBoxStyle = new Style(typeof(TextBox));
        textBoxStyle.Setters.Add(new Setter(TextBox.MaxLengthProperty, 64));

        var input = new AutoSuggestBox
        {
            Header = "Метка папки",
            PlaceholderText = "Например: Иван Иванов",
            Text = _services.FolderLabels.Get(folderPath) ?? "",
            TextBoxStyle = textBoxStyle
        };
        // Suggestions are requeried on focus and on user typing only, so setting Text from a
        // chosen suggestion does not trigger a new query.
        input.GotFocus += (_, _) => input.ItemsSource = FolderLabelSuggestions(input.Text);
        input.TextChanged += (sender, args) =>
        {
            if (args.Reason == AutoSuggestionBoxTextChangeReason.UserInput)
            {
                sender.ItemsSource = FolderLabelSuggestions(sender.Text);
            }
        };
        // A chosen suggestion replaces the text; a null selection keeps the current text.
        input.SuggestionChosen += (sender, args) => sender.Text = args.SelectedItem?.ToString() ?? sender.Text;

        var dialog = new ContentDialog
        {
            Title = "Метка проекта",
            Content = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    input,
                    new TextBlock
                    {
                        Text = "Поиск #метка находит папки с этой меткой. Метки локальные. Пустое поле удаляет метку.",
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = (Brush)Application.Current.Resources["ZennedorTextDimBrush"]
                    }
                }
            },
            PrimaryButtonText = "Сохранить",
            CloseButtonText = "Отмена",
            XamlRoot = Root.XamlRoot
        };
        StyleFmDialog(dialog);

        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            // The text is passed exactly as typed, empty text included; the dialog hint tells the
            // user an empty field removes the label. The reload then shows the change.
            _services.FolderLabels.Set(folderPath, input.Text);
            _vm.Reload();
        }
    }
}
