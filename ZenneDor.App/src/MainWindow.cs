/*
 * Builds parts of the main window's interface in code and keeps its display settings in step with
 * the view model. The about panel and the background context menu are built fresh on each call, so
 * their checked and enabled states show the state at build time. Menu items capture their loop
 * values, then write sort or group fields or call services, and finally ask the file view or the
 * view model to refresh. Dialog styling overrides theme resource keys on a single dialog. The
 * display toggles read and write string settings, flip view-model flags, then update their icons
 * and refresh only the affected content.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ZenneDor.Core;
using ZenneDor.Index;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Windows.ApplicationModel.Resources;

namespace ZenneDor.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Lays the content out on a fixed 398×390 grid and wraps it in a Viewbox that only shrinks. In
    /// a small host the whole panel scales down evenly instead of clipping; in a large one it keeps
    /// its design size. Row 0 sizes to the stacked content and row 1 takes the rest, so the brand
    /// line sits at the bottom right.
    /// </summary>
    private FrameworkElement CreateAboutPanel()
    {
        var panel = new Grid { Width = 398, Height = 390 };
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition());
        var content = new StackPanel { Spacing = 12 };
        panel.Children.Add(content);
        content.Children.Add(new Image
        {
            Source = new SvgImageSource(new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "FileTouch.svg"))),
            Height = 60, Stretch = Stretch.Uniform,
            Margin = new Thickness(0, 20, 0, 0),
        });
        var version = SettingsText(App.DisplayVersion, true);
        version.HorizontalAlignment = HorizontalAlignment.Center;
        content.Children.Add(version);
        content.Children.Add(LegalLink("Описание программы", "filetouch-description.html", ""));
        var terms = SettingsText("Условия использования FileTouch. Отдельная политика конфиденциальности ещё согласуется.", true);
        terms.Margin = new Thickness(0, 20, 0, 0);
        terms.TextAlignment = TextAlignment.Center;
        content.Children.Add(terms);
        var legalLinks = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 8,
        };
        // Each pair becomes a link to the same legal page with its key as a fragment, so ("…",
        // "privacy") links to "#privacy".
        foreach (var item in new[] { ("Условия использования", "terms"), ("Конфиденциальность", "privacy") })
            legalLinks.Children.Add(LegalLink(item.Item1, "filetouch-legal.html", "#" + item.Item2));
        content.Children.Add(legalLinks);
        content.Children.Add(LegalLink("support@filetouch.example", "mailto:support@filetouch.example", ""));
        var brand = SettingsText("powered by TalsaZa", true);
        brand.FontStyle = Windows.UI.Text.FontStyle.Italic;
        brand.FontSize = 18;
        brand.HorizontalAlignment = HorizontalAlignment.Right;
        brand.VerticalAlignment = VerticalAlignment.Bottom;
        Grid.SetRow(brand, 1);
        panel.Children.Add(brand);
        return new Viewbox
        {
            Child = panel,
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
        };
    }

    /// <summary>
    /// The caption uses the archive name without its extension: "C:\a\photos.zip" gives "photos".
    /// UpdateWorkInProgress is read once, when the item is built, and is not checked again on
    /// click. The click discards the returned task, so its outcome is not awaited here.
    /// </summary>
    private MenuFlyoutItem CreateExtractArchiveItem(string path)
    {
        var item = new MenuFlyoutItem
        {
            Text = "Распаковать в папку «" + Path.GetFileNameWithoutExtension(path) + "»",
            IsEnabled = !UpdateWorkInProgress,
        };
        item.Click += (_, _) => _ = ExtractArchiveAtPathAsync(path);
        return item;
    }

    /// <summary>
    /// The busy badge stays up while ArchiveExtractor fills the new folder beside the archive, so
    /// UpdateWorkInProgress is true meanwhile. The folder is revealed once the reload lists it;
    /// any failure is logged and shown in a dialog.
    /// </summary>
    private async Task ExtractArchiveAtPathAsync(string path)
    {
        ShowOperationFeedback("Распаковка «" + Path.GetFileName(path) + "»…", true);
        try
        {
            var result = await ArchiveExtractor.ExtractAsync(path);
            MainViewModel.InvalidateFolderSizes(Path.GetDirectoryName(result.Directory)!);
            ShowOperationFeedback($"Распаковано файлов: {result.FileCount}", false);
            _revealFilePath = result.Directory;
            _vm.Reload();
        }
        catch (Exception ex)
        {
            App.Log("extract archive: " + ex);
            ShowOperationFeedback("Не удалось распаковать архив", false);
            await ShowAlertAsync("Не удалось распаковать", ex.Message);
        }
    }

    /// <summary>
    /// Paste, work location, create and terminal items are added only when the view is not the
    /// computer root. Every other item is built on each call.
    /// </summary>
    private MenuFlyout CreateBackgroundMenu()
    {
        var flyout = new MenuFlyout();

        // Вид (подменю с вариантами из ViewModeBox)
        var viewMenu = new MenuFlyoutSubItem { Text = "Вид" };
        // Each option mirrors one ComboBoxItem. A click only sets the combo's selection, so
        // whatever reacts to that selection does the actual switch, and the menu and the combo
        // cannot drift apart.
        foreach (var entry in ViewModeBox.Items.OfType<ComboBoxItem>())
        {
            var option = new ToggleMenuFlyoutItem
            {
                Text = entry.Content?.ToString(),
                IsChecked = ViewModeBox.SelectedItem == entry,
            };
            option.Click += (_, _) => ViewModeBox.SelectedItem = entry;
            viewMenu.Items.Add(option);
        }
        flyout.Items.Add(viewMenu);

        // Сортировка
        var sortMenu = new MenuFlyoutSubItem { Text = "Сортировка" };
        // The empty key is the default order. It is also the value that the direction items below
        // replace.
        foreach (var (key, label) in new[] { ("", "По умолчанию"), ("name", "По имени"), ("type", "По типу"), ("size", "По размеру"), ("date", "По дате изменения"), ("created", "По дате создания") })
        {
            var option = new ToggleMenuFlyoutItem
            {
                Text = label,
                IsChecked = _sortField == key,
            };
            option.Click += (_, _) =>
            {
                _sortField = key;
                RefreshFileView(preservePosition: false);
            };
            sortMenu.Items.Add(option);
        }
        sortMenu.Items.Add(new MenuFlyoutSeparator());
        foreach (var descending in new[] { false, true })
        {
            var option = new ToggleMenuFlyoutItem
            {
                Text = descending ? "По убыванию" : "По возрастанию",
                IsChecked = _sortDescending == descending,
            };
            option.Click += (_, _) =>
            {
                _sortDescending = descending;
                // Picking a direction while the order is still the default also switches the field
                // to "name". From the default state, "descending" therefore gives a descending
                // name sort.
                if (_sortField == "") _sortField = "name";
                RefreshFileView(preservePosition: false);
            };
            sortMenu.Items.Add(option);
        }
        flyout.Items.Add(sortMenu);

        // Группировка
        var groupMenu = new MenuFlyoutSubItem { Text = "Группировка", IsEnabled = !_vm.DuplicatesOnly };
        // Grouping is disabled in duplicates-only mode. Each key is stored as is and the view is
        // rebuilt with the selection reset.
        foreach (var (key, label) in new[] { ("", "Нет"), ("type", "По типу"), ("size", "По размеру"), ("date", "По дате изменения") })
        {
            var option = new ToggleMenuFlyoutItem
            {
                Text = label,
                IsChecked = _groupField == key,
            };
            option.Click += (_, _) =>
            {
                _groupField = key;
                RefreshFileView(preservePosition: false);
            };
            groupMenu.Items.Add(option);
        }
        flyout.Items.Add(groupMenu);
        flyout.Items.Add(new MenuFlyoutSeparator());

        // Отменить
        var undo = new MenuFlyoutItem
        {
            Text = _services.FileHistory.Latest is { } last ? $"Отменить: {last.Label}" : "Отменить действие",
            KeyboardAcceleratorTextOverride = "Ctrl+Z",
            IsEnabled = _services.FileHistory.Latest is not null && !_transferInProgress,
        };
        // UndoMoveAsync (also Ctrl+Z) reloads the listing and the sidebar itself. The item is
        // disabled while a transfer is running or the history is empty.
        undo.Click += async (@_, _e) => await UndoMoveAsync();
        flyout.Items.Add(undo);

        if (!_vm.IsComputer)
        {
            // Вставить / добавить рабочее место
            flyout.Items.Add(CreatePasteItem(_vm.CurrentPath));
            flyout.Items.Add(CreateAddWorkLocationItem(_vm.CurrentPath));

            // Создать
            var create = new MenuFlyoutSubItem { Text = "Создать" };
            foreach (var (kind, label) in new[]
            {
                ("folder", "Папку"),
                (".lnk", "Ярлык"),
                (".docx", "Документ Microsoft Word"),
                (".pptx", "Презентацию Microsoft PowerPoint"),
                (".rar", "Архив RAR"),
                (".txt", "Текстовый документ"),
                (".xlsx", "Лист Microsoft Excel"),
                (".zip", "Архив ZIP"),
            })
            {
                var item = new MenuFlyoutItem
                {
                    Text = label,
                    // RAR доступен, только если в реестре есть шаблон ShellNew.
                    IsEnabled = kind != ".rar" || RarTemplate() is not null,
                };
                // The click opens the new-item dialog for this kind (CreateNewItemAsync).
                item.Click += new NewItemCommand { kind = kind, label = label, window = this }.Item_Click;
                create.Items.Add(item);
            }
            flyout.Items.Add(create);

            flyout.Items.Add(new MenuFlyoutSeparator());

            // Открыть в терминале
            var terminal = new MenuFlyoutItem { Text = "Открыть в терминале" };
            terminal.Click += async (@_, _e) =>
            {
                var result = await _services.TerminalLauncher.OpenFolderAsync(_vm.CurrentPath);
                if (!result.Ok) await ShowAlertAsync("Терминал не запустился", result.Message);
            };
            flyout.Items.Add(terminal);
        }

        return flyout;
    }

    /// <summary>
    /// Reads the FileName value under HKCR\.rar\ShellNew. It returns null when the key or value is
    /// missing, the value is not a string, or the file does not exist. It is called both when the
    /// menu is built and on click, so a template removed in between gives null.
    /// </summary>
    private static string? RarTemplate()
    {
        using var key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@".rar\ShellNew");
        if (key?.GetValue("FileName") is not string template || !File.Exists(template)) return null;
        return template;
    }

    /// <summary>
    /// The keys are set in the dialog's own Resources, so they shadow app-level theme values for
    /// this dialog's subtree only.
    /// </summary>
    private static void StyleFmDialog(ContentDialog dialog)
    {
        dialog.Background = Brush("ZennedorBgBrush");
        dialog.BorderBrush = Brush("ZennedorBorderBrush");
        dialog.CornerRadius = new CornerRadius(20);
        foreach (var key in new[] { "TextControlForeground", "TextControlForegroundFocused", "TextControlForegroundPointerOver",
            "ComboBoxForeground", "ComboBoxForegroundPointerOver", "ComboBoxForegroundPressed" })
            dialog.Resources[key] = Brush("ZennedorTextBrush");
        foreach (var key in new[] { "TextControlHeaderForeground", "ComboBoxHeaderForeground", "ButtonForeground",
            "ButtonForegroundPointerOver", "ButtonForegroundPressed" })
            dialog.Resources[key] = Brush("ZennedorTextLilacBrush");
        // The state "" produces the base keys, such as "CheckBoxForegroundChecked". The
        // PointerOver and Pressed states add the variants, giving 3 foreground keys and 5
        // check-box keys for each state.
        foreach (var state in new[] { "", "PointerOver", "Pressed" })
        {
            foreach (var kind in new[] { "Unchecked", "Checked", "Indeterminate" })
                dialog.Resources["CheckBoxForeground" + kind + state] = Brush("ZennedorTextLilacBrush");
            dialog.Resources["CheckBoxCheckBackgroundFillUnchecked" + state] = Brush("ZennedorSurfaceBrush");
            dialog.Resources["CheckBoxCheckBackgroundStrokeUnchecked" + state] = Brush("ZennedorBorderBrush");
            dialog.Resources["CheckBoxCheckBackgroundFillChecked" + state] = Brush("ZennedorAccentBrush");
            dialog.Resources["CheckBoxCheckBackgroundStrokeChecked" + state] = Brush("ZennedorAccentLightBrush");
            dialog.Resources["CheckBoxCheckGlyphForegroundChecked" + state] = Brush("ZennedorTextBrush");
        }
        dialog.Resources["TextControlBackgroundFocused"] = Brush("ZennedorBgBrush");
        dialog.Resources["TextControlBorderBrushFocused"] = Brush("ZennedorBorderBrush");
        dialog.Resources["TextControlBorderThemeThicknessFocused"] = new Thickness(1);
        foreach (var key in new[] { "ContentDialogBackground", "ContentDialogTopOverlay", "ListViewBackground" })
            dialog.Resources[key] = Brush("ZennedorBgBrush");
        foreach (var key in new[] { "ButtonBackground", "ButtonBackgroundPointerOver",
            "ListViewItemBackgroundPointerOver", "ListViewItemBackgroundSelected" })
            dialog.Resources[key] = Brush("ZennedorHoverBrush");
    }

    /// <summary>
    /// A styled message dialog with the given title and a single close button.
    /// </summary>
    private async Task ShowAlertAsync(string title, string message)
    {
        var dialog = new ContentDialog { Title = title, Content = message, CloseButtonText = "Закрыть", XamlRoot = Root.XamlRoot };
        StyleFmDialog(dialog);
        await dialog.ShowAsync();
    }

    private void OnInputLoaded(object sender, RoutedEventArgs e) => HideNativeClearButton((DependencyObject)sender);

    /// <summary>
    /// Walks the visual tree recursively. ApplyTemplate makes the TextBox build its template parts
    /// first, so the walk can reach the button named DeleteButton.
    /// </summary>
    private static void HideNativeClearButton(DependencyObject element)
    {
        if (element is TextBox textBox)
            textBox.ApplyTemplate();
        if (element is Button { Name: "DeleteButton" } clearButton)
        {
            // The button is shrunk to zero width, made transparent and excluded from hit testing
            // rather than removed, because it belongs to the control template.
            clearButton.MinWidth = 0;
            clearButton.MaxWidth = 0;
            clearButton.IsHitTestVisible = false;
            clearButton.Opacity = 0;
        }
        for (var i = 0; i < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(element); i++)
            HideNativeClearButton(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(element, i));
    }

    // Переключатели панели (🛠️Отображение): скрытые/системные, размеры папок, миниатюры.
    private void LoadDisplayToggles()
    {
        // A missing setting gives the default. Hidden/system files and folder previews are on only
        // when the stored value is "true"; folder sizes and file previews are on unless it is
        // "false".
        _vm.ShowHiddenSystem = _services.Settings.Get("display.hiddenSystem") == "true";
        _vm.SetFolderSizesVisible(_services.Settings.Get("display.folderSizes") != "false");
        _vm.ShowFilePreviews = _services.Settings.Get("display.filePreviews") != "false";
        _vm.ShowFolderPreviews = _services.Settings.Get("display.folderPreviews") == "true";
        UpdateDisplayToggleIcons();
    }

    private void OnToggleFolderSizes(object _sender, RoutedEventArgs _e)
    {
        // The setting is written from ShowFolderSizes after the setter runs, so the stored value
        // always matches what the view model holds.
        _vm.SetFolderSizesVisible(!_vm.ShowFolderSizes);
        _services.Settings.Set("display.folderSizes", _vm.ShowFolderSizes ? "true" : "false");
        UpdateDisplayToggleIcons();
    }

    private void OnTogglePreview(object _sender, RoutedEventArgs _e)
    {
        _vm.ShowFilePreviews = !_vm.ShowFilePreviews;
        _services.Settings.Set("display.filePreviews", _vm.ShowFilePreviews ? "true" : "false");
        UpdateDisplayToggleIcons();
        _vm.RefreshFilePreviews();
    }

    private void OnToggleSystemFiles(object _sender, RoutedEventArgs _e)
    {
        // Unlike the preview toggles, this one reloads the whole listing, because it changes which
        // entries appear.
        _vm.ShowHiddenSystem = !_vm.ShowHiddenSystem;
        _services.Settings.Set("display.hiddenSystem", _vm.ShowHiddenSystem ? "true" : "false");
        UpdateDisplayToggleIcons();
        _vm.Reload();
    }

    private void OnToggleFolderPreview(object _sender, RoutedEventArgs _e)
    {
        _vm.ShowFolderPreviews = !_vm.ShowFolderPreviews;
        _services.Settings.Set("display.folderPreviews", _vm.ShowFolderPreviews ? "true" : "false");
        UpdateDisplayToggleIcons();
        _vm.RefreshFolderPreviews();
    }

    private void UpdateDisplayToggleIcons()
    {
        // Dimming to 0.4 marks a toggle that is off. The accessible names describe what the next
        // click will do.
        SystemFilesIcon.Opacity = _vm.ShowHiddenSystem ? 1 : 0.4;
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(SystemFilesToggle,
            _vm.ShowHiddenSystem ? "Скрыть скрытые и системные файлы" : "Показать скрытые и системные файлы");
        FolderSizeIcon.Opacity = _vm.ShowFolderSizes ? 1 : 0.4;
        PreviewToggleIcon.Opacity = _vm.ShowFilePreviews ? 1 : 0.4;
        FolderSizeIcon.Source = Icon(_vm.ShowFolderSizes ? "KB-on.svg" : "KB-no.svg");
        PreviewToggleIcon.Source = Icon(_vm.ShowFilePreviews ? "image-preview-on.svg" : "image-preview-off.svg");
        FolderPreviewIcon.Source = Icon(_vm.ShowFolderPreviews ? "preview-on.svg" : "preview-no.svg");
        FolderPreviewIcon.Opacity = _vm.ShowFolderPreviews ? 1 : 0.4;
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(FolderPreviewToggle,
            _vm.ShowFolderPreviews ? "Скрыть превью проектов на папках" : "Показать превью проектов на папках");
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(FolderSizeToggle,
            _vm.ShowFolderSizes ? "Скрыть размеры папок" : "Показать размеры папок");
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(PreviewToggle,
            _vm.ShowFilePreviews ? "Скрыть миниатюры файлов" : "Показать миниатюры файлов");
    }

    /// <summary>
    /// Loads an icon from the Assets folder under the application base directory, the same folder
    /// the about panel uses for its logo.
    /// </summary>
    private static SvgImageSource Icon(string name) =>
        new(new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", name)));

    /// <summary>
    /// The button is enabled only when no extraction is running (the token source is null), the pro
    /// feature is allowed, the selection is a file and not a folder, and the extractor supports
    /// that file's full name. Call this again whenever any of these changes.
    /// </summary>
    private void UpdateExtractMediaState()
    {
        ExtractMediaButton.IsEnabled = _mediaExtractionCts is null
            && _services.CanUsePro("extract_media")
            && _selected?.Entry is { IsFolder: false } entry
            && _services.MediaExtractor.Supports(entry.FullName);
    }

    /// <summary>Открывает папку во вкладке и активирует окно.</summary>
    public void OpenExternalFolder(string path)
    {
        // The tab opens first and the window is activated after, so the folder is already showing
        // when the window comes to the front.
        OpenFolderTab(path);
        Activate();
    }
}
