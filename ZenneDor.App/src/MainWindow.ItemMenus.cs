/*
 * Builds the main window's right-click menus for files and folders and runs the actions they
 * offer: opening, tabs, favourites, labels, folder colours and deletion. Each
 * menu decides up front which entries an action targets, either the whole selection or just the
 * clicked item, and captures them in click handlers. Deletion and label editing go through
 * DeleteFilesAsync and EditFolderLabelAsync (MainWindow.Delete.cs).
 */
using System.Diagnostics;
using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using ZenneDor.Core;
using Windows.System;

namespace ZenneDor.App;

public sealed partial class MainWindow
{
    /// <summary>Entries of a drag started in this window, waiting for OnDrop.</summary>
    private FileEntry[]? _draggedEntries;

    private async void OnDrop(object _, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // The pending drag set is taken and cleared before the await, so a later drop cannot copy
        // the same entries again.
        var entries = _draggedEntries;
        _draggedEntries = null;
        if (entries is null) return;
        await CopyFilesAsync(entries);
    }

    private MenuFlyout BuildItemMenu(FileItemViewModel vm)
    {
        // The menu acts on the whole selection only when several items are selected and the
        // clicked one is among them. With three selected and one of them right-clicked, delete
        // gets all three; right-clicking an unselected item targets just that item.
        var selected = ActiveFileView.SelectedItems.OfType<FileItemViewModel>().ToList();
        var entries = selected.Count > 1 && selected.Contains(vm)
            ? selected.Select(item => item.Entry).ToArray()
            : new[] { vm.Entry };
        var flyout = new MenuFlyout();
        if (vm.Entry.IsFolder)
        {
            var open = IconItem("Открыть", "\uF0AD");
            open.Click += (_, _) => _vm.NavigateTo(vm.Entry.FullName, false, false);
            var newTab = IconItem("Открыть в новой вкладке", "\uF0AF");
            newTab.Click += (_, _) =>
            {
                if (Directory.Exists(vm.Entry.FullName)) OpenFolderTab(vm.Entry.FullName);
            };
            flyout.Items.Add(open);
            flyout.Items.Add(newTab);
        }
        else
        {
            var entry = vm.Entry;
            var open = IconItem("Открыть", "\uF0AD");
            open.Click += (_, _) => OpenFile(entry.FullName);
            var reveal = IconItem("Показать в папке", "\uE838");
            reveal.Click += (_, _) => Process.Start("explorer.exe", "/select,\"" + entry.FullName + "\"");
            // The caption is chosen once when the menu is built, so it reflects favourite state at
            // that moment.
            var favorite = IconItem(_services.Favorites.IsFavorite(entry.FullName) ? "Убрать из избранного" : "Добавить в избранное", "\uE735");
            // After toggling, the sidebar and the tag and favourite buttons are refreshed so they
            // show the new state.
            favorite.Click += (_, _) => { _services.Favorites.Toggle(entry.FullName); _vm.RefreshSidebar(); UpdateTagAndFavButtons(); };
            flyout.Items.Add(open);
            flyout.Items.Add(reveal);
            flyout.Items.Add(favorite);
        }
        var delete = IconItem("Удалить в корзину", "\uE74D");
        delete.Click += async (_, _) => await DeleteFilesAsync(entries, false);
        flyout.Items.Add(new MenuFlyoutSeparator());
        flyout.Items.Add(delete);
        return flyout;
    }

    private MenuFlyout BuildContextMenu(FileEntry entry)
    {
        // folderPath is null for file entries, and the label lookup below is then skipped.
        var folderPath = entry.IsFolder ? entry.FullName : null;
        // Unlike BuildItemMenu, membership is tested by path with case-insensitive comparison
        // rather than by view model.
        var selected = ActiveFileView.SelectedItems.OfType<FileItemViewModel>().ToList();
        var copyEntries = selected.Count > 1
            && selected.Select(item => item.Entry.FullName).Contains(entry.FullName, StringComparer.OrdinalIgnoreCase)
            ? selected.Select(item => item.Entry).ToArray()
            : new[] { entry };
        var label = folderPath is null ? null : _services.FolderLabels.Get(folderPath);
        var flyout = new MenuFlyout();
        var root = IconMenu("Управление", "\uE713");
        var open = IconItem("Открыть в проводнике", "\uF0AD");
        open.Click += async (_, _) =>
        {
            try
            {
                var startInfo = new ProcessStartInfo("explorer.exe") { UseShellExecute = true };
                startInfo.ArgumentList.Add(folderPath!);
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                var dialog = new ContentDialog { Title = "Не удалось открыть папку", Content = ex.Message, CloseButtonText = "Закрыть", XamlRoot = Root.XamlRoot };
                await dialog.ShowAsync();
            }
        };
        var newTab = IconItem("Открыть в новой вкладке", "\uF0AF");
        newTab.Click += (_, _) =>
        {
            if (!Directory.Exists(folderPath)) StatusText.Text = "Папка недоступна: " + folderPath;
            else
            {
                // The current search query is saved before the folder opens in a new tab.
                SaveSearchQuery();
                OpenFolderTab(folderPath);
            }
        };
        var reveal = new[] { IconItem("Показать в папке", "\uE838") };
        var editLabel = IconItem((label is null ? "Задать" : "Изменить") + " метку", "\uE8EC");
        editLabel.Click += async (_, _) => await EditFolderLabelAsync(folderPath!);
        var findLabel = IconItem("Найти по метке", "\uE721");
        findLabel.IsEnabled = label is not null;
        // Searching by label works by writing "#" plus the label into the search box.
        findLabel.Click += (_, _) => SearchBox.Text = "#" + label;
        var catalog = IconItem("Убрать из каталога", "\uE734");
        catalog.Click += (_, _) =>
        {
            _services.WorkLocations.Remove(folderPath!);
            RebuildWorkLocations();
            _vm.RefreshSidebar();
        };
        var copyPath = IconItem("Скопировать путь", "\uE8C8");
        // The submenu holds a clear option, one item per ColorTags.AllColors entry in that
        // order, and a custom picker at the end.
        var colors = new MenuFlyoutSubItem { Text = "Изменить цвет папки", Icon = Glyph("\uE790") };
        var clearColor = new MenuFlyoutItem { Text = "Убрать метку цвета", Icon = Glyph("\uE894") };
        clearColor.Click += (_, _) => ApplyFolderColor(folderPath!, null);
        colors.Items.Add(clearColor);
        foreach (var color in _services.ColorTags.AllColors)
        {
            var colorItem = new MenuFlyoutItem { Text = color };
            colorItem.Click += (_, _) => ApplyFolderColor(folderPath!, color);
            colors.Items.Add(colorItem);
        }
        var pickColor = new MenuFlyoutItem { Text = "Другой цвет…" };
        pickColor.Click += async (_, _) => await PickFolderColorAsync(folderPath!);
        colors.Items.Add(pickColor);
        var regular = IconItem("Удалить", "\uE74D");
        regular.Click += async (_, _) => await DeleteFilesAsync(copyEntries, false);
        flyout.Items.Add(open);
        flyout.Items.Add(newTab);
        foreach (var item in reveal) flyout.Items.Add(item);
        flyout.Items.Add(new MenuFlyoutSeparator());
        flyout.Items.Add(editLabel);
        flyout.Items.Add(findLabel);
        flyout.Items.Add(catalog);
        flyout.Items.Add(copyPath);
        flyout.Items.Add(colors);
        flyout.Items.Add(regular);
        // Every item except separators and the explicitly excluded ones is moved into the
        // "Управление" submenu; of the items added above, that is the colour submenu and delete.
        // The submenu is then appended last.
        foreach (var moved in flyout.Items.Where(item => item is not MenuFlyoutSeparator && item != root && item != editLabel && item != findLabel && item != catalog && item != copyPath && item != newTab && item != open && !reveal.Contains(item)).ToList())
        {
            flyout.Items.Remove(moved);
            root.Items.Add(moved);
        }
        flyout.Items.Add(root);
        return flyout;
    }

    private MenuFlyoutSubItem IconMenu(string text, string glyph) => new() { Text = text, Icon = Glyph(glyph) };
    private MenuFlyoutItem IconItem(string text, string glyph) => new() { Text = text, Icon = Glyph(glyph) };
    private IconElement Glyph(string glyph) => new FontIcon { Glyph = glyph, FontSize = 16, FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Application.Current.Resources["BaseFontFamily"] };

    /// <summary>
    /// The Explorer setting is read on the UI thread, and the colour work then runs on a background
    /// thread. A null color removes the colour.
    /// </summary>
    private async void ApplyFolderColor(string folderPath, string? color)
    {
        var explorerColors = _services.Settings.ApplyFolderColorsToExplorer;
        await Task.Run(() =>
        {
            if (FolderColorPolicy.CanApplyToExplorer(folderPath, explorerColors)) new ExplorerFolderColors(_services.ColorTags).Apply(folderPath, color);
            else if (color is null) _services.ColorTags.Remove(folderPath);
            else _services.ColorTags.Set(folderPath, color);
        });
        // The await returns to the UI context, so the sidebar refresh runs after the colour has
        // been stored.
        _vm.RefreshSidebar();
    }
}
