/*
 * Builds and shows the right-click menus for the file list or grid and the sidebar, and opens
 * preview images in floating reference windows. OnFileRightTapped walks up from the clicked
 * element to its list item and picks a menu for the case: empty background, a drive in the
 * computer view, several selected items, a single folder, or a single file. Folders clicked in the
 * list and folders in the sidebar both go to ShowColorMenu, which first adds every item and then
 * rebuilds the menu in a fixed order. The handlers share _vm for view state, _services for
 * favourites, colour tags, labels, settings and previews, and _referenceWindows for open reference
 * windows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI.Popups;
using ZenneDor.Core;
using ZenneDor.Metadata;
using ZenneDor.Preview;
using WinRT.Interop;

namespace ZenneDor.App;

public sealed partial class MainWindow : Window
{
    // Обработчик правого клика/long-press — рисует свое контекстное меню.
    private void OnFileRightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        // Any exception while building or showing a menu is logged and swallowed, so a failure
        // never leaves this event handler.
        try
        {
            // Правый клик по пустому месту (не на элементе списка/сетки) — показать
            // меню фона.
            DependencyObject? origin = e.OriginalSource as DependencyObject;
            Microsoft.UI.Xaml.FrameworkElement? container = null;
            object? data = null;
            // The original source is often an inner text block or image, so the loop climbs the
            // visual tree until it meets a GridViewItem or ListViewItem or runs out of parents.
            while (origin != null)
            {
                if (origin is GridViewItem gi) { container = gi; data = FileGrid.ItemFromContainer(gi); break; }
                if (origin is ListViewItem li) { container = li; data = FileList.ItemFromContainer(li); break; }
                origin = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(origin);
            }
            if (container == null)
            {
                // Marking the event handled keeps enclosing elements from also reacting to the
                // same right tap.
                e.Handled = true;
                var backFlyout = CreateBackgroundMenu();
                // The background menu is placed at the pointer position measured relative to the
                // list control itself, because no item container was found.
                backFlyout.ShowAt((FrameworkElement)sender, e.GetPosition((FrameworkElement)sender));
                return;
            }
            var vm = data as FileItemViewModel;
            if (vm == null || sender is not ListViewBase view) return;

            // Диск / подключённое устройство (Этот компьютер) — отдельное compact-меню,
            // чтобы не показывать лишние пункты (избранное, копирование, удаление и т.п.).
            if (_vm.IsComputer)
            {
                e.Handled = true;
                var dmenu = new MenuFlyout();
                var dopen = new MenuFlyoutItem { Text = "Открыть диск" };
                // A drive with no medium fails `Directory.Exists`, so feedback is shown instead, as on double-tap.
                dopen.Click += (_, __) => { if (Directory.Exists(vm.Entry.FullName)) _vm.NavigateTo(vm.Entry.FullName); else ShowOperationFeedback("Нет носителя или диск недоступен", false); };
                var dnew = new MenuFlyoutItem { Text = "Открыть в новой вкладке" };
                dnew.Click += (_, __) => OpenFolderTab(vm.Entry.FullName);
                dmenu.Items.Add(dopen); dmenu.Items.Add(dnew);
                dmenu.ShowAt(container, e.GetPosition(container));
                return;
            }

            // If the clicked item is outside the current selection, the selection becomes just
            // that item; clicking inside a multi-selection keeps it, so the menu acts on every
            // selected item.
            if (!view.SelectedItems.Contains(vm)) { view.SelectedItems.Clear(); view.SelectedItems.Add(vm); }
            // The entries are captured here, after the selection is adjusted, and every menu
            // action below works on this array rather than on the live selection.
            var entries = view.SelectedItems.OfType<FileItemViewModel>().Select(item => item.Entry).ToArray();
            e.Handled = true;
            if (entries.Length > 1)
            {
                CreateMultipleFilesMenu(entries).ShowAt(container, e.GetPosition(container));
            }
            else if (vm.Entry.IsFolder) { ShowColorMenu(vm.Entry.FullName, container, copyEntries: entries); return; }
            else
            {
                var entry = vm.Entry;
                var menu = new MenuFlyout();
                var open = new MenuFlyoutItem { Text = "Открыть" };
                open.Click += (_, __) => OpenFile(entry.FullName);
                menu.Items.Add(open);
                if (ArchiveExtractor.Supports(entry.FullName)) menu.Items.Add(CreateExtractArchiveItem(entry.FullName));
                var openWith = new MenuFlyoutSubItem { Text = "Открыть с помощью" };
                menu.Items.Add(openWith);
                // The task is not awaited, so the menu opens at once and the "open with" submenu
                // fills in when the lookup completes.
                _ = PopulateOpenWithAsync(openWith.Items, entry.FullName);
                var show = new MenuFlyoutItem { Text = "Показать в Проводнике" };
                show.Click += (_, __) => System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + entry.FullName + "\"");
                menu.Items.Add(show);
                // The two "show in folder" items are added only when the listing is not a plain
                // folder view, once with false and once with true.
                if (!_vm.IsPlainFolder) { menu.Items.Add(CreateShowInFolderItem(entry.FullName, false)); menu.Items.Add(CreateShowInFolderItem(entry.FullName, true)); }
                if (ImageSimilarity.Supports(entry)) menu.Items.Add(CreateSimilarityItem(entry));
                // The conversion submenu is always shown, but it is disabled and left empty when
                // the file kind cannot be converted.
                var convertMenu = new MenuFlyoutSubItem { Text = "Конвертировать", IsEnabled = ImageConverter.CanConvert(entry.Kind) };
                if (convertMenu.IsEnabled) AddConversionItems(convertMenu.Items, entry);
                menu.Items.Add(convertMenu);
                // Whether the file is a favourite is read once while the menu is built, which
                // fixes the item's add or remove text.
                var fav = _services.Favorites.IsFavorite(entry.FullName);
                var favItem = new MenuFlyoutItem { Text = fav ? "Убрать из избранного" : "Добавить в избранное" };
                // The sidebar is refreshed after the toggle so that the favourites list there
                // matches the new state.
                favItem.Click += (_, __) => { _services.Favorites.Toggle(entry.FullName); _vm.RefreshSidebar(); };
                menu.Items.Add(favItem);
                menu.Items.Add(new MenuFlyoutSeparator());
                menu.Items.Add(CreateRenameItem(entries));
                menu.Items.Add(CreateCopyMenuItem(entries));
                menu.Items.Add(CreateCutItem(entries));
                menu.Items.Add(CreateMoveItem(entries));
                menu.Items.Add(CreateCopyPathMenuItem(entries.Select(item => item.FullName)));
                var del = new MenuFlyoutItem { Text = entries.Length > 1 ? $"Удалить объекты ({entries.Length})" : "Удалить", KeyboardAcceleratorTextOverride = "Delete" };
                del.Click += async (_, __) => await DeleteFilesAsync(entries);
                menu.Items.Add(del);
                menu.ShowAt(container, e.GetPosition(container));
            }
        }
        catch (Exception ex) { App.Log("righttap: " + ex); }
    }

    // Контекстное меню папки в боковой панели
    private void OnSidebarRightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        DependencyObject? origin = e.OriginalSource as DependencyObject;
        // Only a ListViewItem is looked for here, since sidebar entries are list items whose Tag
        // carries the target.
        while (origin != null && origin is not Microsoft.UI.Xaml.Controls.ListViewItem)
            origin = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(origin);
        if (origin is not Microsoft.UI.Xaml.Controls.ListViewItem lvi) return;

        // Only tags that start with "path:" are handled; tag[5..] drops those five characters, so
        // "path:D:\Work" gives "D:\Work".
        if (lvi.Tag is not string tag || !tag.StartsWith("path:")) return;
        e.Handled = true;
        ShowColorMenu(tag[5..], lvi, workLocation: true);
    }

    /// <summary>
    /// Builds the folder menu for both list folders (copyEntries set) and sidebar folders
    /// (workLocation true). The colour submenu, label items and other items are all created first,
    /// and the final order is then set by taking items out and adding them back.
    /// </summary>
    private void ShowColorMenu(string folderPath, Microsoft.UI.Xaml.FrameworkElement container, bool workLocation = false, FileEntry[]? copyEntries = null)
    {
        var root = new MenuFlyoutSubItem { Text = "Окрасить папку" };
        foreach (var season in _services.ColorTags.SeasonPalettes)
        {
            var seasonMenu = new MenuFlyoutSubItem { Text = season.Name };
            foreach (var color in season.Colors)
            {
                // The hex colour string is shown in upper case, and its icon is a filled circle of
                // radius 8 centred at (8,8), which gives a 16-pixel swatch.
                var item = new MenuFlyoutItem { Text = color.ToUpperInvariant() };
                item.Icon = new PathIcon
                {
                    Foreground = new SolidColorBrush(XamlHelper.ColorFromHex(color)),
                    Data = new Microsoft.UI.Xaml.Media.EllipseGeometry
                    {
                        Center = new Windows.Foundation.Point(8, 8), RadiusX = 8, RadiusY = 8
                    }
                };
                item.Click += (_, __) => ApplyFolderColor(folderPath, color);
                seasonMenu.Items.Add(item);
            }
            root.Items.Add(seasonMenu);
        }

        var custom = new MenuFlyoutItem { Text = "Свой цвет…" };
        custom.Click += async (_, __) => await PickFolderColorAsync(folderPath);
        root.Items.Add(new MenuFlyoutSeparator());
        root.Items.Add(custom);
        var menu = new MenuFlyout();
        // Copy path uses every selected entry when entries are given, otherwise only the folder
        // path.
        menu.Items.Add(CreateCopyPathMenuItem(copyEntries?.Select(item => item.FullName) ?? new[] { folderPath }));
        var folder = new System.IO.DirectoryInfo(folderPath);
        // A sidebar folder has no FileEntry, so one is built from the path with zero size and
        // DateTime.MinValue timestamps for the cut and move items.
        var folderEntries = copyEntries ?? new[] { new FileEntry
        {
            FullName = folderPath, Name = folder.Name, Extension = "", IsFolder = true,
            SizeBytes = 0, CreatedUtc = DateTime.MinValue, ModifiedUtc = DateTime.MinValue
        } };
        menu.Items.Add(CreateCutItem(folderEntries));
        menu.Items.Add(CreateMoveItem(folderEntries));
        menu.Items.Add(CreatePasteItem(folderPath));
        menu.Items.Add(CreateAddWorkLocationItem(folderPath));
        if (copyEntries != null)
        {
            menu.Items.Add(CreateRenameItem(copyEntries));
            menu.Items.Add(CreateCopyMenuItem(copyEntries));
            var delete = new MenuFlyoutItem { Text = "Удалить", KeyboardAcceleratorTextOverride = "Delete" };
            delete.Click += async (_, __) => await DeleteFilesAsync(copyEntries);
            menu.Items.Add(delete);
        }
        var open = new MenuFlyoutItem { Text = "Открыть в проводнике" };
        open.Click += (_, __) => OpenFile(folderPath);
        menu.Items.Add(open);
        menu.Items.Add(CreateShowInFolderItem(folderPath, false));
        menu.Items.Add(CreateShowInFolderItem(folderPath, true));
        var newTab = new MenuFlyoutItem { Text = "Открыть в новой вкладке" };
        newTab.Click += (_, __) => OpenFolderTab(folderPath);
        menu.Items.Add(newTab);
        if (workLocation)
        {
            var rm = new MenuFlyoutItem { Text = "Убрать из списка рабочих каталогов" };
            rm.Click += (_, __) => { _services.WorkLocations.Remove(folderPath); RebuildWorkLocations(); _vm.RefreshSidebar(); };
            menu.Items.Add(rm);
        }
        menu.Items.Add(new MenuFlyoutSeparator());
        // Метки фильтра: назначить / изменить, найти папки с меткой
        var curLabel = _services.FolderLabels.Get(folderPath);
        // The label item text shows the current label after "#" when one is set, for example
        // "Изменить метку #draft…" for the label "draft".
        var editLabel = new MenuFlyoutItem { Text = curLabel == null ? "Назначить метку…" : "Изменить метку #" + curLabel + "…" };
        editLabel.Click += async (_, __) => await EditFolderLabelAsync(folderPath);
        menu.Items.Add(editLabel);
        MenuFlyoutItem? findLabel = null;
        if (curLabel != null)
        {
            findLabel = new MenuFlyoutItem { Text = "Найти папки с меткой #" + curLabel };
            findLabel.Click += (_, __) => SearchBox.Text = "#" + curLabel;
            menu.Items.Add(findLabel);
        }
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(root);
        // "Remove colour" appears when the app has its own colour tag for the folder, or when
        // Explorer colouring is allowed for this path and the folder already has an Explorer
        // colour; any setting value other than "0" counts as allowed.
        if (_services.ColorTags.Get(folderPath) != null ||
            (FolderColorPolicy.CanApplyToExplorer(
                    folderPath, _services.Settings.Get("folders.explorerColors") != "0")
                && ExplorerFolderColors.HasColor(folderPath)))
        {
            var remove = new MenuFlyoutItem { Text = "Убрать цвет" };
            remove.Click += (_, __) => ApplyFolderColor(folderPath, null);
            root.Items.Add(new MenuFlyoutSeparator());
            root.Items.Add(remove);
        }

        // SVG-иконки пунктов
        root.Icon = new Microsoft.UI.Xaml.Controls.ImageIcon
        {
            Source = new Microsoft.UI.Xaml.Media.Imaging.SvgImageSource(new Uri(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "menu-color.svg")))
        };
        editLabel.Icon = new Microsoft.UI.Xaml.Controls.ImageIcon
        {
            Source = new Microsoft.UI.Xaml.Media.Imaging.SvgImageSource(new Uri(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "menu-label.svg")))
        };

        // The catalog item is found by its text, which must be one of these two strings; First
        // throws InvalidOperationException when no item matches.
        var catalog = menu.Items.OfType<MenuFlyoutItem>().First(item => item.Text
            is var catalogText && (catalogText == "Добавить в рабочие каталоги" || catalogText == "Уже в рабочих каталогах"));
        catalog.Icon = new Microsoft.UI.Xaml.Controls.ImageIcon
        {
            Source = new Microsoft.UI.Xaml.Media.Imaging.SvgImageSource(new Uri(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "menu-catalog.svg")))
        };

        var copyPath = menu.Items.OfType<MenuFlyoutItem>().First(item => item.Text == "Скопировать путь");
        var reveal = menu.Items.OfType<MenuFlyoutItem>().Where(item => item.Text.StartsWith("Показать в папке")).ToArray();
        // Every item not placed explicitly below goes into others, keeping its earlier order; this
        // includes cut, move, paste, rename, copy, delete, the remove-work-location item and the
        // separators added so far.
        var others = menu.Items.Where(item => item != root && item != editLabel && item != findLabel && item != copyPath &&
            item != open && item != newTab && item != catalog && !reveal.Contains(item)).ToArray();
        // The menu is cleared and rebuilt so the colour, label and catalog items come first, then
        // the open and copy-path items, then the rest.
        menu.Items.Clear();
        menu.Items.Add(root);
        menu.Items.Add(editLabel);
        if (findLabel != null) menu.Items.Add(findLabel);
        menu.Items.Add(catalog);
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(newTab);
        menu.Items.Add(copyPath);
        menu.Items.Add(open);
        // The "show in folder" items are kept only outside the sidebar and only while a filter or
        // search is active: an inspection tool other than "all", large-files-only mode, or
        // non-blank search text.
        if (!workLocation && (_vm.InspectionTool != "all" || _vm.LargeFilesOnly || !string.IsNullOrWhiteSpace(_vm.SearchText)))
        {
            foreach (var item in reveal) menu.Items.Add(item);
        }
        menu.Items.Add(new MenuFlyoutSeparator());
        foreach (var item in others) menu.Items.Add(item);
        // Called without a position, so the menu is anchored to the container element rather than
        // to the pointer.
        menu.ShowAt(container);
    }

    private void OnToggleFavorite(object sender, RoutedEventArgs e)
    {
        // The pattern also rejects a null selection, so favourites are toggled only for files and
        // never for folders.
        if (_selected?.Entry is not { IsFolder: false }) return;
        _services.Favorites.Toggle(_selected.Entry.FullName);
        _vm.RefreshSidebar();
        UpdateTagAndFavButtons();
    }

    private async Task OpenReferenceAsync(FileEntry entry)
    {
        try
        {
            // The 1600-pixel thumbnail is rendered on a worker thread, and its PNG bytes are
            // decoded back on the calling context to build the image source.
            var preview = await Task.Run(() => _services.Thumbnails.GetThumbnailAsync(entry, 1600, CancellationToken.None));
            var image = await ZenneDor.App.ImageHelpers.FromPngAsync(preview.PngBytes);
            if (image == null) return;
            var window = new ReferenceWindow(entry.Name, image);
            // Each open reference window stays in _referenceWindows until its Closed event removes
            // it.
            _referenceWindows.Add(window);
            window.Closed += (_, __) => _referenceWindows.Remove(window);
            window.ShowInForeground();
        }
        catch (Exception ex)
        {
            App.Log("reference open: " + ex);
            ShowOperationFeedback("Не удалось открыть изображение", false);
        }
    }

    /// <summary>
    /// Unlike OpenReferenceAsync, this reuses the image already shown in the preview pane and its
    /// title instead of rendering a new thumbnail.
    /// </summary>
    private void OnOpenReference(object sender, RoutedEventArgs e)
    {
        // Nothing is opened while the preview is still loading; the user is told to wait instead.
        if (PreviewImage.Source == null)
        {
            ShowOperationFeedback("Дождитесь загрузки превью изображения", false);
            return;
        }

        var window = new ReferenceWindow(PreviewTitle.Text, PreviewImage.Source);
        _referenceWindows.Add(window);
        window.Closed += (_, __) => _referenceWindows.Remove(window);
        window.ShowInForeground();
    }
}
