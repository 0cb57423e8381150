/*
 * Shows a modal dialog that collects a name, and for shortcuts a target or for folders an optional
 * label, then creates the chosen item in the current folder. A local Refresh function rebuilds the
 * final file name in datedName, and the primary-button handler reuses it to validate and to fix
 * the path. Creation runs only after a successful primary result. The new item is then recorded in
 * the undo history and revealed. Any exception during creation or recording ends in one error
 * message.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using ZenneDor.Core;
using ZenneDor.Preview;
using Windows.ApplicationModel.DataTransfer;
using Windows.Data.Json;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace ZenneDor.App;

public sealed partial class MainWindow : Window
{
    private async Task CreateNewItemAsync(string kind, string label)
    {
        bool folder = kind == "folder";
        var directory = _vm.CurrentPath;
        // A folder starts with an empty name and a placeholder. A file starts with a name that
        // already ends in the kind's extension.
        var name = new TextBox
        {
            Header = "Название",
            Text = folder ? "" : "Новый файл" + kind,
            PlaceholderText = (folder ? "Новая папка" : ""),
            MinWidth = 380
        };
        var target = new TextBox
        {
            Header = "Цель ярлыка",
            Visibility = kind == ".lnk" ? Visibility.Visible : Visibility.Collapsed
        };
        var folderLabel = new AutoSuggestBox
        {
            Header = "Метка папки (необязательно)",
            PlaceholderText = "Например: Иван Иванов",
            TextBoxStyle = new Style(typeof(TextBox)) { Setters = { new Setter(TextBox.MaxLengthProperty, 64) } }
        };
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var ext = folder ? "" : kind;
        // The date is taken once when the dialog opens, so the check box caption and the name
        // prefix always show the same day.
        var date = DateOnly.FromDateTime(DateTime.Today);
        var includeDate = new CheckBox { Content = $"Добавить дату {date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)}" };
        var datedName = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Visibility = Visibility.Collapsed };
        void Refresh()
        {
            // Builds the final name as an optional "yyyy-MM-dd_" prefix, then the trimmed and
            // cleaned name, then ext unless the name already ends in it. For example, kind ".txt"
            // gives "Report.txt" for "Report" and for "Report.txt" unchecked, and a date-prefixed
            // form checked.
            var typed = DocumentFileNameSanitizer.Clean(name.Text.Trim());
            datedName.Text = (includeDate.IsChecked == true ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "_" : "") + (typed.EndsWith(ext, StringComparison.OrdinalIgnoreCase) ? typed : typed + ext);
            // The preview line appears only when the date box is checked and the built name has an
            // extension.
            datedName.Visibility = includeDate.IsChecked == true && Path.HasExtension(datedName.Text) ? Visibility.Visible : Visibility.Collapsed;
        }
        includeDate.Checked += (_, _) => Refresh(); includeDate.Unchecked += (_, _) => Refresh(); name.TextChanged += (_, _) => Refresh();
        var panel = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = "Папка: " + directory, TextWrapping = TextWrapping.Wrap, FontSize = 12 },
                name, includeDate, datedName, target, error
            }
        };

        if (folder)
        {
            // Inserts the label box before the last child, so it sits just above the error text.
            panel.Children.Insert(panel.Children.Count - 1, folderLabel);
            var labelSuggestions = new List<string>();
            folderLabel.TextChanged += (sender, args) =>
            {
                // Only typing re-filters the list. Text set from a chosen suggestion does not
                // start a new query.
                if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput) return;
                // The typed text and each stored label go through the same normalizer, then a
                // case-insensitive prefix match keeps at most eight labels.
                var prefix = TextSearchTokenizer.Normalize(sender.Text);
                labelSuggestions = _services.FolderLabels.Suggest("")
                    .Where(v => TextSearchTokenizer.Normalize(v).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    .Take(8).ToList();
                sender.ItemsSource = labelSuggestions;
            };
            folderLabel.SuggestionChosen += (_, args) => folderLabel.Text = args.SelectedItem?.ToString() ?? "";
        }

        var dialogTitle = kind switch
        {
            "folder" => "Новая папка",
            ".docx" => "Новый документ Word",
            ".xlsx" => "Новая таблица Excel",
            ".pptx" => "Новая презентация PowerPoint",
            ".txt" => "Новый текстовый документ",
            ".zip" => "Новый ZIP-архив",
            ".rar" => "Новый RAR-архив",
            ".lnk" => "Новый ярлык",
            _ => $"Создать: {label}",
        };
        var dialog = new ContentDialog
        {
            Title = dialogTitle,
            Content = panel,
            PrimaryButtonText = "Создать",
            CloseButtonText = "Отмена",
            XamlRoot = Root.XamlRoot
        };
        StyleFmDialog(dialog);

        var path = "";
        dialog.PrimaryButtonClick += (_, args) =>
        {
            // Rebuilds datedName first, so the validated name matches the current check box and
            // text.
            Refresh();
            var clean = DocumentFileNameSanitizer.Clean(datedName.Text);
            target.Text = target.Text.Trim();
            // The extension is stripped before the blank test, so a name holding only an extension
            // counts as missing.
            var missing = string.IsNullOrWhiteSpace(DocumentFileNameSanitizer.StripExtension(name.Text));
            var invalid = !DocumentFileNameSanitizer.IsValidFileName(clean);
            // For shortcuts, this flag holds whether the target is invalid rather than whether the
            // item exists.
            var exists = kind == ".lnk"
                ? !DocumentFileNameSanitizer.IsValidShortcutTarget(target.Text)
                : !string.IsNullOrWhiteSpace(clean) && ItemExists(Path.Combine(directory, clean));
            error.Text = missing ? "Введите название." :
                invalid ? $"Название содержит недопустимые символы. Используйте {DocumentFileNameSanitizer.InvalidCharactersHint}." :
                exists ? "Объект с таким именем уже существует." : "";
            // Cancelling keeps the dialog open with the error shown. path stays empty unless every
            // check passes.
            if (missing || invalid || exists) { args.Cancel = true; return; }
            // The primary handler sets path only here, after every check passes, so a Primary
            // result from ShowAsync means path holds the validated full name.
            path = Path.Combine(directory, clean);
        };

        try
        {
            if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
            if (kind == "folder")
            {
                Directory.CreateDirectory(path);
                if (!string.IsNullOrWhiteSpace(folderLabel.Text)) _services.FolderLabels.Set(path, folderLabel.Text);
            }
            else if (kind == ".rar") File.Copy(RarTemplate() ?? throw new IOException("Шаблон WinRAR недоступен."), path, false);
            else if (kind == ".lnk")
            {
                // The shortcut is saved under a unique temp name and then moved without overwrite,
                // so an existing item at path throws instead of being replaced.
                var temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lnk");
                dynamic? shortcut = null; dynamic? shell = null;
                try
                {
                    shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
                    shortcut = shell.CreateShortcut(temp);
                    shortcut.TargetPath = Path.GetFullPath(target.Text.Trim());
                    shortcut.Save();
                    File.Move(temp, path, false);
                }
                finally
                {
                    if (shortcut != null) Marshal.FinalReleaseComObject(shortcut);
                    if (shell != null) Marshal.FinalReleaseComObject(shell);
                    if (File.Exists(temp)) File.Delete(temp);
                }
            }
            else NewDocumentFactory.Create(path);
            var history = _services.FileHistory;
            // Copies into locals so the background lambda captures fixed values.
            var createdPath = path;
            var createdFolder = kind == "folder";
            var itemText = await Task.Run(() => FileOperationHistory.Fingerprint(createdPath));
            // Records one Create undo entry with an empty source path and the content fingerprint built on
            // the thread pool.
            history.Record("создание", [new FileUndoItem("", createdPath, createdFolder, FileUndoKind.Created, itemText)]);
            _vm.NavigateTo(directory);
            _revealFilePath = path;
        }
        catch (Exception ex)
        {
            // Reports every failure from creation, the move or the recording step through the same
            // message dialog.
            await ShowTransferErrorAsync(ex.Message);
        }
    }
}
