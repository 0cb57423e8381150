/*
 * Manages the window's sidebar, file toolbar, status bar, path box and preview image, forwarding
 * each user action to the shared view model `_vm` and then refreshing the affected controls.
 * Sidebar items carry string tags. Items tagged "path:" plus a folder are rebuilt from the
 * work-location service and matched against the current folder. While code changes the sidebar
 * selection, the `_syncingSidebarSelection` flag stops that change from being handled as a click.
 * Each file selection change rewires a property-change subscription and refreshes the breadcrumb,
 * preview, favourite button and status line, in that order. The preview keeps the image at its
 * pixel size for layout and does all fitting, zooming and centring through `PreviewTransform`.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using ZenneDor.Core;
using ZenneDor.Index;
using ZenneDor.Metadata;
using Svg;
using SkiaSharp;
using ZenneDor.Preview;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;

namespace ZenneDor.App;

public sealed partial class MainWindow
{
    // === Боковая панель: избранное и последние пути ============================

    /// <summary>Подсветить в боковой панели пункт, соответствующий текущей папке.</summary>
    private void SyncSidebarSelection()
    {
        if (_vm is null) { return; }
        // The flag is raised before `SelectedItem` is assigned because that assignment raises
        // `SelectionChanged`. Without the flag, `OnSidebarNavigate` would navigate again. The
        // `finally` block clears it even if the lookup throws.
        _syncingSidebarSelection = true;
        try
        {
            // The tag is compared after its five-character "path:" prefix, with trailing
            // separators trimmed on both sides and case ignored, so "C:\Work\" matches "C:\work".
            // When nothing matches, `FirstOrDefault` yields null and the sidebar selection is
            // cleared, for example while favourites are shown.
            SidebarList.SelectedItem = SidebarList.Items.OfType<ListViewItem>()
                .FirstOrDefault(item => item.Tag is string tag && tag.StartsWith("path:")
                    && Path.TrimEndingDirectorySeparator(tag[5..])
                        .Equals(Path.TrimEndingDirectorySeparator(_vm.CurrentPath), StringComparison.OrdinalIgnoreCase));
        }
        finally { _syncingSidebarSelection = false; }
    }

    /// <summary>Клик по избранному, последнему пути или рабочему месту — переход.</summary>
    private void OnSidebarNavigate(object sender, SelectionChangedEventArgs e)
    {
        // Смена выделения из кода (синхронизация с открытой папкой), обычный ПКМ по
        // рабочему месту или вызванный ПКМ переход уже учтены и выделение не переносят.
        if (_syncingSidebarSelection)
        {
            return;
        }

        if (_workPointerSource is not null)
        {
            return;
        }

        // A cleared selection (SelectedItem null) or an item without a string tag ends here
        // without navigating.
        if (_vm is null || sender is not ListView list || list.SelectedItem is not ListViewItem { Tag: string tag } selectedItem)
        {
            return;
        }

        if (tag == "favorites")
        {
            _vm.ShowFavorites();
        }
        else if (tag == "recent")
        {
            // "recent" goes through `ShowVirtualList` with its tag rather than straight to the
            // view model.
            ShowVirtualList(tag);
        }
        else if (tag == "add")
        {
            AddWorkLocation();
            // Пункт «добавить» не выделяется (выделение сразу сбрасываем).
            selectedItem.IsSelected = false;
        }
        else if (tag.StartsWith("path:"))
        {
            // Strips the "path:" prefix, leaving the folder exactly as `RebuildWorkLocations`
            // stored it.
            _vm.NavigateTo(tag[5..]);
        }
    }

    /// <summary>
    /// Trims whitespace, then any outer double or single quotes, then whitespace again. So `  "
    /// C:\Dir "  ` becomes `C:\Dir`. Quotes inside the text are kept.
    /// </summary>
    private static string CleanPath(string text)
    {
        text = text.Trim().Trim('"', '\'');
        return text.Trim();
    }

    /// <summary>Пересоздать пункты рабочих мест в боковой панели (после изменения списка).</summary>
    private void RebuildWorkLocations()
    {
        // Удаляем старые пункты рабочих мест (с префиксом path:).
        for (var i = SidebarList.Items.Count - 1; i >= 0; i--)
        {
            // The loop runs backwards so that `RemoveAt` does not shift the items it has not yet
            // visited.
            if (SidebarList.Items[i] is ListViewItem item && item.Tag is string tag && tag.StartsWith("path:"))
            {
                SidebarList.Items.RemoveAt(i);
            }
        }

        // Новые пункты вставляются перед пунктом «добавить».
        var index = SidebarList.Items.IndexOf(NavAddLocation);
        // If the "add" item is missing, the new work locations are appended at the end of the
        // list.
        if (index < 0)
        {
            index = SidebarList.Items.Count;
        }

        // Colour tags are read once and reused for every location.
        var colors = _services.ColorTags.GetAll();
        foreach (var location in _services.WorkLocations.GetAll())
        {
            // A null colour means the location has no effective tag colour, so the theme text
            // brush and the default background are used.
            var color = ColorTagService.EffectiveColor(location, colors);
            // Иконка папки включена всегда.
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            content.Children.Add(new Image
            {
                Source = new BitmapImage(new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "Icons", "Folder_mini.png"))),
                Width = 20,
                Height = 20,
            });
            // The label is the last folder name. For a root such as "D:\", `GetFileName` returns
            // an empty string, so the whole location is shown instead. A tag colour is applied
            // using its last six characters.
            content.Children.Add(new TextBlock
            {
                Text = Path.GetFileName(Path.TrimEndingDirectorySeparator(location)) is { Length: > 0 } name
                    ? name : location,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = color is null ? (Brush)Application.Current.Resources["ZennedorTextBrush"]! : Converters.HexToBrush("#" + color[^6..]),
            });
            // The "path:" tag is the contract read by `SyncSidebarSelection`, `OnSidebarNavigate`
            // and the removal loop above.
            var item = new ListViewItem
            {
                Content = content,
                Tag = "path:" + location,
                UseSystemFocusVisuals = false,
                MinHeight = 32,
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(0, 2, 16, 2),
                CornerRadius = new CornerRadius(4),
                Background = new SolidColorBrush(XamlHelper.ColorFromHex("#2D2B63")),
            };
            if (color is not null)
            {
                // A tagged location gets a translucent version of its colour: "#40" is placed in
                // front of the colour's last six characters.
                item.Background = new SolidColorBrush(XamlHelper.ColorFromHex("#40" + color[^6..]));
            }

            // Контур — внутренняя рамка ВНУТРИ закругленного фона (в обе стороны):
            // полупрозрачная обводка снаружи выступала за контейнер. Подложка контейнера
            // обязательно прозрачная — только цветная внутренняя рамка, иначе за
            // закругленным контейнером просвечивал прямоугольный фон ListViewItem.
            var outline = new Border
            {
                Child = content,
                Background = item.Background,
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Colors.Transparent),
                CornerRadius = item.CornerRadius,
                Padding = item.Padding,
            };
            // The `Border` above has already copied the item's `Background` and `Padding`, so the
            // item's own values can only be cleared after it is built. Afterwards the rounded
            // border is the only visible fill.
            item.Content = outline;
            item.Padding = new Thickness(0);
            item.Background = new SolidColorBrush(Colors.Transparent);
            // Every pointer and selection state reuses the now transparent brush, so hovering or
            // selecting never paints a rectangle behind the rounded border.
            foreach (var key in new[] { "PointerOver", "Pressed", "Selected", "SelectedPointerOver", "SelectedPressed" })
            {
                item.Resources["ListViewItemBackground" + key] = item.Background;
            }
            // Индикатор выделения слева скрыт: выделение показывает контур.
            item.Resources["ListViewItemSelectionIndicatorBrush"] = item.Background;
            // The callback runs on every selection change. When unselected, the outline takes
            // `item.Background`, which is transparent by this point, so only a selected item shows
            // a frame.
            item.RegisterPropertyChangedCallback(SelectorItem.IsSelectedProperty, (_, _) =>
                outline.BorderBrush = item.IsSelected
                    ? (Brush)Application.Current.Resources["ZennedorTextBrush"]!
                    : item.Background);
            ToolTipService.SetToolTip(item, location);

            EnableWorkLocationDrag(item, location);

            // Incrementing `index` keeps locations in service order, each placed after the
            // previous one and before the "add" item.
            SidebarList.Items.Insert(index++, item);
        }

        // The rebuilt items are new objects, so any previous selection is gone. Resyncing
        // reselects the item for the open folder, if there is one.
        SyncSidebarSelection();
    }

    // === Панель инструментов файлов =============================================

    private void OnUp(object sender, RoutedEventArgs e)
    {
        // An empty or null parent means there is nothing above the current location, so the button
        // does nothing.
        var parent = DriveCatalog.ParentLocation(_vm.CurrentPath);
        if (!string.IsNullOrEmpty(parent))
        {
            _vm.NavigateTo(parent);
        }
    }

    private void OnSearchChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs e)
    {
        if (_vm is null) { return; }
        _vm.SearchText = sender.Text;
        UpdateClearSearchButton();
        // Подсказки (последние значения) показываем только при ручном вводе; программные
        // изменения текста (выбор значения/чипа, сброс) не должны открывать выпадающий список.
        if (e.Reason == AutoSuggestionBoxTextChangeReason.UserInput)
        {
            // Only typing refreshes the suggestions. The search text itself is always pushed to
            // the view model and the clear button is always updated.
            UpdateSearchSuggestions(false);
        }
    }

    private void OnViewModeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_vm is null || (sender as ComboBox)?.SelectedItem is not ComboBoxItem { Tag: string tag })
        {
            return;
        }

        // Any unrecognised tag falls back to large thumbnails.
        _vm.ViewMode = tag switch
        {
            "List" => ViewMode.List,
            "CompactGrid" => ViewMode.CompactGrid,
            "ExtraLargeThumbs" => ViewMode.ExtraLargeThumbs,
            _ => ViewMode.LargeThumbs,
        };
        ApplyViewMode();
    }

    /// <summary>
    /// The list mode shows the list, its header and the table scroller and hides the grid; every
    /// other mode does the opposite. `FileList` is bound to the items lazily, on the first call
    /// only. The view model then reloads for the new mode.
    /// </summary>
    private void ApplyViewMode()
    {
        var isList = _vm.ViewMode == ViewMode.List;
        FileGrid.Visibility = isList ? Visibility.Collapsed : Visibility.Visible;
        FileList.Visibility = isList ? Visibility.Visible : Visibility.Collapsed;
        ListHeader.Visibility = isList ? Visibility.Visible : Visibility.Collapsed;
        TableScroll.Visibility = isList ? Visibility.Visible : Visibility.Collapsed;
        if (FileList.ItemsSource is null)
        {
            FileList.ItemsSource = _vm.Items;
        }
        _vm.Reload();
    }

    private void OnLargeFilesChanged(object sender, SelectionChangedEventArgs e)
    {
        // The flag stops a saved threshold from being overwritten while a tab's state is being put
        // back.
        if (_vm is null || _restoringTab) { return; }   // восстановление вкладки не трогает установленное значение

        var selectedItem = LargeFilesBox.SelectedItem as ComboBoxItem;
        // The "custom" entry hands over to the size chooser and leaves the threshold unchanged
        // here.
        if (selectedItem?.Tag as string == "custom")
        {
            ChooseFileSizeAsync();
            return;
        }
        var item = (sender as ComboBox)?.SelectedItem as ComboBoxItem;
        // A numeric tag is a byte threshold. "0" turns the filter off but keeps the previous
        // threshold. A tag of "500" stores 500 and turns the filter on. Non-numeric tags change
        // nothing.
        if (item?.Tag is string value && long.TryParse(value, out var threshold))
        {
            if (threshold > 0)
            {
                _vm.LargeFileThresholdBytes = threshold;
            }
            _vm.LargeFilesOnly = threshold > 0;
        }
    }

    private void OnReload(object sender, RoutedEventArgs e)
    {
        // Folder sizes are only invalidated for a real folder, not for the computer view.
        if (!_vm.IsComputer)
        {
            // Явное обновление: размеры папок считаются заново, а не из кэша.
            MainViewModel.InvalidateFolderSizes(new[] { _vm.CurrentPath });
        }
        _vm.Reload();
    }

    private async void OnGridDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        // The handler acts on `_selected`, as set by `RefreshFileSelection`, not on the element
        // that was tapped.
        if (_selected is null)
        {
            return;
        }

        if (_selected.Entry.IsFolder)
        {
            // In the computer view folders are drives. A drive with no medium fails
            // `Directory.Exists`, so feedback is shown instead of navigating.
            if (_vm.IsComputer && !Directory.Exists(_selected.Entry.FullName))
            {
                ShowOperationFeedback("Нет носителя или диск недоступен", false);
            }
            else
            {
                _vm.NavigateTo(_selected.Entry.FullName);
            }
        }
        else if (_selected.Entry.Kind is FileKind.Image or FileKind.Pdf or FileKind.TextDocument or FileKind.Model3d)
        {
            // The event is marked handled before the await, so it stops routing while the
            // reference opens.
            e.Handled = true;
            await OpenReferenceAsync(_selected.Entry);
        }
        else
        {
            // Any other kind is opened through `OpenFile`.
            OpenFile(_selected.Entry.FullName);
        }
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Во время рамочного выделения обработчик не запускаем: после него выделение
        // восстанавливается через SelectRange, и иначе с каждым шагом рамки заново
        // перестраивались бы панель сведений и логика превью.
        if (_updatingMarqueeSelection)
        {
            return;
        }
        RefreshFileSelection(sender);
    }

    private void OnSelectedEntryChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a replaced `Entry` redraws the preview; other property changes on the item are
        // ignored.
        if (e.PropertyName == nameof(FileItemViewModel.Entry))
        {
            UpdatePreviewPanel();
        }
    }

    private void RefreshFileSelection(object sender)
    {
        var selector = (Selector)sender;
        if (_selected is not null)
        {
            // The handler is detached from the previous item so that only the current selection
            // can trigger preview updates.
            _selected.PropertyChanged -= OnSelectedEntryChanged;
        }
        _selected = selector.SelectedItem as FileItemViewModel;
        if (_selected is not null)
        {
            _selected.PropertyChanged += OnSelectedEntryChanged;
        }
        // The refresh order matters: breadcrumb, preview, buttons, then the status line computed
        // from the same sender.
        UpdateBreadcrumb();
        UpdatePreviewPanel();
        UpdateTagAndFavButtons();
        UpdateStatusBar(sender);
    }

    private void UpdateStatusBar(object? selectorOrSender = null)
    {
        // На уровне «Этот компьютер» показываем число дисков.
        if (_vm.IsComputer)
        {
            // In the computer view the count comes from `ActiveFileView`, whatever the sender is.
            var selectedDrives = ActiveFileView.SelectedItems!.Count;
            StatusText.Text = selectedDrives > 0 ? $"Выбрано дисков: {selectedDrives}" : $"Диски и устройства: {_vm.Items.Count}";
            return;
        }

        // Only a `GridView` or `ListView` sender supplies a selection. With null or any other
        // sender, the list stays empty and the summary text is shown.
        var selected = new List<FileItemViewModel>();
        if (selectorOrSender is GridView grid)
        {
            selected = grid.SelectedItems.OfType<FileItemViewModel>().ToList();
        }
        else if (selectorOrSender is ListView list)
        {
            selected = list.SelectedItems.OfType<FileItemViewModel>().ToList();
        }

        if (selected.Count == 0)
        {
            if (!string.IsNullOrEmpty(_vm.SearchNotice))
            {
                StatusText.Text = _vm.SearchNotice; // нет доступа к папкам поиска — видно пользователю
                return;
            }
            // The order of checks: a search notice wins. Then a leading '#' means a tag search.
            // Then an unfiltered listing gives the object count. Otherwise a found count is shown,
            // prefixed while a search is still running.
            StatusText.Text = _vm.SearchText.TrimStart().StartsWith('#')
                ? $"По метке найдено: {_vm.Items.Count}"
                : (_vm.InspectionTool == "all" && !_vm.LargeFilesOnly && string.IsNullOrWhiteSpace(_vm.SearchText)
                    ? $"Объектов в папке: {_vm.Items.Count}"
                    : $"{(_vm.SearchInProgress ? "Поиск… Найдено" : "Найдено")}: {_vm.Items.Count}");
            return;
        }

        // Example: two files of 1000 and 3000 bytes plus a folder whose size is not cached give 1
        // folder, 2 files and `FormatSize(4000)` followed by "+".
        var folders = selected.Count(s => s.Entry.IsFolder);
        var files = selected.Count - folders;
        var totalBytes = 0L;
        var unknownSize = false;
        foreach (var item in selected)
        {
            if (!item.Entry.IsFolder)
            {
                totalBytes += item.Entry.SizeBytes;
            }
            else if (MainViewModel.TryGetFolderSize(item.Entry.FullName, out var folderBytes))
            {
                totalBytes += folderBytes;
            }
            else
            {
                unknownSize = true; // размер папки ещё считается — без суммы не вводим в заблуждение
            }
        }
        var parts = new List<string>();
        if (folders > 0) parts.Add($"{folders} папок");
        if (files > 0) parts.Add($"{files} файлов");
        StatusText.Text = $"Выбрано: {string.Join(", ", parts)} · {FileEntry.FormatSize(totalBytes)}{(unknownSize ? "+" : "")}";
    }

    private void UpdateBreadcrumb()
    {
        ToolTipService.SetToolTip(TabScroller, _vm.CurrentPath);
        // `_displayedPathText` records what the box shows, so `UpdatePathGoButton` can tell
        // whether the user has edited it.
        _displayedPathText = _vm.IsComputer ? "Этот компьютер" : _vm.CurrentPath;
        FilePathBox.Text = _displayedPathText;
        UpdatePathGoButton();
        ToolTipService.SetToolTip(FilePathBox, FilePathBox.Text);
    }

    private void OnPathTextChanged(object sender, TextChangedEventArgs e)
    {
        UpdatePathGoButton();
    }

    private void UpdatePathGoButton()
    {
        // Returns early when the button is not yet available.
        if (PathGoButton is null)
        {
            return;
        }

        // The text is normalised the same way as in `NavigateEnteredPathAsync`: trimmed, double
        // quotes stripped, environment variables expanded.
        var typed = Environment.ExpandEnvironmentVariables(FilePathBox.Text.Trim().Trim('"'));
        var changed = typed.Length > 0
            && !Path.TrimEndingDirectorySeparator(typed).Equals(Path.TrimEndingDirectorySeparator(_displayedPathText), StringComparison.OrdinalIgnoreCase);
        // Кнопка «на путь» появляется только когда введённый путь отличается от открытого.
        if (changed && _vm is not null && !_vm.IsComputer)
        {
            try
            {
                // Relative input is resolved against the current folder. Typing "." resolves to
                // the open folder and hides the button, while ".." shows it.
                changed = !Path.TrimEndingDirectorySeparator(Path.GetFullPath(typed, _vm.CurrentPath)).Equals(Path.TrimEndingDirectorySeparator(_vm.CurrentPath), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                // Некорректный ввод: кнопка остаётся видимой.
            }
        }
        PathGoButton.Visibility = changed ? Visibility.Visible : Visibility.Collapsed;
        // The right padding widens to 40 while the button is visible, so the text does not run
        // under it.
        FilePathBox.Padding = new Thickness(12, 7, changed ? 40 : 12, 7);
    }

    private async void OnGoToPath(object sender, RoutedEventArgs e)
    {
        FilePathBox.Focus(FocusState.Programmatic);
        await NavigateEnteredPathAsync();
    }

    private async void OnPathKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Escape)
        {
            e.Handled = true;
            // Escape throws away the edit by restoring the displayed path, then selects it for
            // retyping.
            UpdateBreadcrumb();
            FilePathBox.SelectAll();
            return;
        }
        if (e.Key != VirtualKey.Enter) { return; }
        e.Handled = true;
        await NavigateEnteredPathAsync();
    }

    private async Task NavigateEnteredPathAsync()
    {
        // Re-entry guard: Enter presses or clicks made while a check is running are dropped.
        if (_pathNavigationInProgress)
        {
            return;
        }

        _pathNavigationInProgress = true;
        PathGoButton.IsEnabled = false;
        var entered = FilePathBox.Text;
        try
        {
            var text = Environment.ExpandEnvironmentVariables(entered.Trim().Trim('"'));
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            // Both the display name and the internal address open the computer view.
            if (text.Equals("Этот компьютер", StringComparison.OrdinalIgnoreCase) || text == "fm://computer")
            {
                _vm.NavigateTo("fm://computer");
                UpdateBreadcrumb();
                return;
            }

            // Relative text is resolved against the current folder. In the computer view, which
            // has no folder, it is resolved against the application directory.
            var path = Path.GetFullPath(text, _vm.IsComputer ? AppContext.BaseDirectory : _vm.CurrentPath);
            // The existence check runs off the UI thread. A file path opens its containing folder,
            // so "C:\A\b.txt" navigates to "C:\A".
            var folder = await Task.Run(() => Directory.Exists(path)
                ? path
                : File.Exists(path) ? Path.GetDirectoryName(path) : null);
            if (FilePathBox.Text != entered)
            {
                return; // пока шла фоновая проверка, пользователь продолжил ввод
            }
            if (folder is null)
            {
                StatusText.Text = "Путь не найден или недоступен";
                return;
            }

            // The search is cleared before navigating, so the new folder opens unfiltered.
            _vm.SearchText = "";
            _vm.NavigateTo(folder);
            UpdateBreadcrumb();
            (FileGrid.Visibility == Visibility.Visible ? (Control)FileGrid : FileList)
                .Focus(FocusState.Programmatic);
        }
        catch (Exception ex)
        {
            // Failures from `GetFullPath` or the checks are reported in the status bar instead of
            // being thrown.
            StatusText.Text = "Не удалось открыть путь: " + ex.Message;
        }
        finally
        {
            // The `finally` block runs on every exit, including the early returns, so the guard
            // and the button are always released.
            _pathNavigationInProgress = false;
            PathGoButton.IsEnabled = true;
        }
    }

    private void UpdateTagAndFavButtons()
    {
        var entry = _selected?.Entry;
        // The favourite button is shown for files only; folders and an empty selection hide it.
        var isFile = entry is not null && !entry.IsFolder;

        FavButton.Visibility = isFile ? Visibility.Visible : Visibility.Collapsed;
        var isFav = isFile && _services.Favorites.IsFavorite(entry!.FullName);
        FavoriteStar.Fill = isFav ? (Brush)Application.Current.Resources["ZennedorAccentLightBrush"]! : new SolidColorBrush(Colors.Transparent);
        var favoriteText = isFav ? "Убрать из избранного" : "В избранное";
        ToolTipService.SetToolTip(FavButton, favoriteText);
        AutomationProperties.SetName(FavButton, favoriteText);
    }

    // === Превью: размер холста, вписывание, масштаб, печать ====================

    private void OnPreviewScrollSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The clip matches the scroller, so a scaled or moved image never draws outside the
        // preview area.
        if (PreviewClip is null) return;
        PreviewClip.Rect = new Windows.Foundation.Rect(0, 0, PreviewScroll.ActualWidth, PreviewScroll.ActualHeight);
        ApplyFit();
        UpdatePrintLabels();
    }

    private void OnShowFavorites(object sender, RoutedEventArgs e) => _vm.ShowFavorites();

    private void OnPreviewImageOpened(object sender, RoutedEventArgs e) => ApplyFit();

    // Вписать изображение в область просмотра (полная видимость; может быть крупно).
    private void ApplyFit()
    {
        // Non-bitmap sources and zero sizes are skipped, which also prevents the division by zero
        // in the scale below.
        if (PreviewImage?.Source is not BitmapSource bs || bs.PixelWidth == 0 || bs.PixelHeight == 0
            || PreviewScroll.ActualWidth <= 0 || PreviewScroll.ActualHeight <= 0)
        {
            return;
        }

        // The layout size stays at the pixel size; all scaling is done by the transform.
        PreviewImage.Width = bs.PixelWidth;
        PreviewImage.Height = bs.PixelHeight;
        if (_viewActualSize)
        {
            // Режим реального размера: пересчёт при смене области (панели заметок/файлов)
            // возвращал бы размер вписывания, потому масштаб остаётся прежним, а положение
            // лишь подтягивается в допустимые границы.
            PreviewTransform.TranslateX = PreviewZoom.KeepVisible(
                PreviewTransform.TranslateX, PreviewImage.Width * PreviewTransform.ScaleX, PreviewScroll.ActualWidth);
            PreviewTransform.TranslateY = PreviewZoom.KeepVisible(
                PreviewTransform.TranslateY, PreviewImage.Height * PreviewTransform.ScaleY, PreviewScroll.ActualHeight);
            return;
        }
        // Вписывание через масштаб преобразования: раскладочный размер остаётся полным.
        var scale = Math.Min(PreviewScroll.ActualWidth / bs.PixelWidth, PreviewScroll.ActualHeight / bs.PixelHeight);
        CenterPreview(scale);
    }

    // Масштаб всегда через преобразование (и только там), масштабы осей одинаковы.
    private void CenterPreview(double scale)
    {
        PreviewTransform.ScaleX = PreviewTransform.ScaleY = scale;
        // Centring the same case gives a TranslateX of (800 − 800) / 2 = 0 and a TranslateY of
        // (600 − 400) / 2 = 100.
        PreviewTransform.TranslateX = (PreviewScroll.ActualWidth - PreviewImage.Width * scale) / 2;
        PreviewTransform.TranslateY = (PreviewScroll.ActualHeight - PreviewImage.Height * scale) / 2;
    }

    private void OnFit(object sender, RoutedEventArgs e)
    {
        if (ModelViewport.Visibility == Visibility.Visible)
        {
            // 3D-превью: вписывание выполняет сама сцена.
            SendModelMessage(new { kind = "fit" });
            return;
        }
        // Fitting leaves print mode and actual-size mode first. Otherwise `ApplyFit` would only
        // clamp the current position instead of fitting.
        _printMode = false;
        UpdatePrintLabels();
        _viewActualSize = false;
        ApplyFit();
    }
}
