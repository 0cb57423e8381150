/*
 * Builds the main window's right-click menus for files and folders and runs the actions they
 * offer: opening, tabs, favourites, labels, folder colours, deletion and in-place renaming. Each
 * menu decides up front which entries an action targets, either the whole selection or just the
 * clicked item, and captures them in click handlers. Deletion asks first through
 * AskRecyclableAsync and then through a confirmation dialog before DeleteInternalAsync runs.
 * Renaming lays a TextBox over the item's label in Root and keeps it in place until a commit or
 * cancel tears it down.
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
        var entries = _vm.SelectedItems.Count > 1 && _vm.SelectedItems.Contains(vm)
            ? _vm.SelectedItems.Select(item => item.Entry).ToArray()
            : new[] { vm.Entry };
        var flyout = new MenuFlyout();
        if (vm.Entry.IsDirectory)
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
            var favorite = IconItem(_favorites.Contains(entry.FullName) ? "Убрать из избранного" : "Добавить в избранное", "\uE735");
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
        var folderPath = entry.IsDirectory ? entry.FullName : null;
        // Unlike BuildItemMenu, membership is tested by path with case-insensitive comparison
        // rather than by view model.
        var copyEntries = _vm.SelectedItems.Count > 1
            && _vm.SelectedItems.Select(item => item.Entry.FullName).Contains(entry.FullName, StringComparer.OrdinalIgnoreCase)
            ? _vm.SelectedItems.Select(item => item.Entry).ToArray()
            : new[] { entry };
        var label = folderPath is null ? null : _services.FolderLabels.GetLabel(folderPath);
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
        // The submenu holds a clear option, one item per FolderColor.OrderedTags entry in that
        // order, and a custom picker at the end.
        var colors = new MenuFlyoutSubItem { Text = "Изменить цвет папки", Icon = Glyph("\uE790") };
        var clearColor = new MenuFlyoutItem { Text = "Убрать метку цвета", Icon = Glyph("\uE894") };
        clearColor.Click += (_, _) => ApplyFolderColor(folderPath!, null);
        colors.Items.Add(clearColor);
        foreach (var color in FolderColor.OrderedTags)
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
    /// Works out which entries FileDeletionPolicy forces to be deleted permanently even when
    /// permanently is false, then asks twice, through AskRecyclableAsync and through a confirmation
    /// dialog, before handing everything to DeleteInternalAsync.
    /// </summary>
    private async Task DeleteFilesAsync(IReadOnlyList<FileEntry> entries, bool permanently)
    {
        // An empty list returns with no dialog.
        if (entries.Count == 0) return;
        var permanentPaths = entries.Where(entry => FileDeletionPolicy.RequiresPermanentDelete(entry.FullName, permanently)).Select(entry => entry.FullName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var recyclableEntries = entries.Where(entry => !permanentPaths.Contains(entry.FullName)).ToArray();
        var title = entries.Count == 1
            ? permanently ? entries[0].IsDirectory ? "Удалить папку без корзины" : "Удалить файл без корзины" : entries[0].IsDirectory ? "Удалить папку в корзину" : "Удалить файл в корзину"
            : permanently ? "Удалить выбранные элементы без корзины" : "Удалить выбранные элементы в корзину";
        // If AskRecyclableAsync returns false for the recyclable entries, the deletion stops
        // before the confirmation dialog appears.
        if (!await AskRecyclableAsync(recyclableEntries)) return;
        var dialog = new ContentDialog
        {
            Title = title,
            Content = entries.Count == 1 ? permanently ? FileDeletionPolicy.PermanentMessage(entries[0]) : entries[0].IsDirectory ? "Выбранная папка и все ее содержимое будут удалены." : "Выбранный файл будет удален." : $"Количество выбранных элементов: {entries.Count}.",
            PrimaryButtonText = permanently || entries.Any(entry => permanentPaths.Contains(entry.FullName)) ? "Удалить" : "Удалить в корзину",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Root.XamlRoot
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        await DeleteInternalAsync(entries, permanently);
    }

    private async Task EditFolderLabelAsync(string folderPath)
    {
        var input = new AutoSuggestBox { Text = _services.FolderLabels.GetLabel(folderPath) ?? string.Empty, PlaceholderText = "Метка", MinWidth = 300 };
        // Suggestions come from FolderLabels for the current text, and the list opens only when
        // there is at least one.
        void UpdateSuggestions()
        {
            var suggestions = _services.FolderLabels.Suggest(input.Text);
            input.ItemsSource = suggestions;
            input.IsSuggestionListOpen = suggestions.Count > 0;
        }
        input.GotFocus += (_, _) => UpdateSuggestions();
        input.TextChanged += (_, e) =>
        {
            // Only user typing refreshes suggestions, so the programmatic Text set in
            // SuggestionChosen does not reopen the list.
            if (e.Reason == AutoSuggestionBoxTextChangeReason.UserInput) UpdateSuggestions();
        };
        input.SuggestionChosen += (_, e) =>
        {
            input.Text = (string)e.SelectedItem;
            input.IsSuggestionListOpen = false;
        };
        var dialog = new ContentDialog { Title = "Метка папки", Content = input, PrimaryButtonText = "Сохранить", CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Primary, XamlRoot = Root.XamlRoot };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // The text is trimmed before saving, so whitespace-only input is saved as an empty string.
        _services.FolderLabels.SetLabel(folderPath, input.Text.Trim());
        _vm.RefreshSidebar();
    }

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

    private void BeginInlineRename(FileEntry entry, ListViewBase view)
    {
        // Any rename already in progress is closed first, so only one editor exists at a time.
        _cancelInlineRename?.Invoke();
        var item = _vm.CurrentItems.FirstOrDefault(i => i.Entry.FullName == entry.FullName);
        // The method returns without effect unless the item is found by exact path, its container
        // is realized, and the container holds a TextBlock whose parent is a Panel.
        if (item is null || view.ContainerFromItem(item) is not FrameworkElement container || FindDescendant<TextBlock>(container) is not { } label || label.Parent is not Panel panel) return;
        var scroll = FindDescendant<ScrollViewer>(view);
        var labelOpacity = label.Opacity;
        var editor = new TextBox { Text = entry.Name, Height = 32, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        var closed = false;
        var saving = false;
        PointerEventHandler? outsideHandler = null;

        void UpdatePosition()
        {
            var origin = label.TransformToVisual(Root).TransformPoint(default);
            // Width follows the panel but is clamped to 80–400: a 600 panel gives 400 and a 50
            // panel gives 80.
            var width = Math.Max(80, Math.Min(panel.ActualWidth, 400));
            // The 32-high editor is centred vertically on the label: a 20-high label gives a -6
            // offset. Both coordinates are floored at 0.
            var margin = new Thickness(Math.Max(0, origin.X - 4), Math.Max(0, origin.Y + (label.ActualHeight - editor.Height) / 2), 0, 0);
            // Properties are assigned only when they change, because assigning them from a
            // LayoutUpdated handler would otherwise trigger another layout pass on every pass.
            if (editor.Width != width) editor.Width = width;
            if (editor.Margin != margin) editor.Margin = margin;
        }

        void OnLayoutUpdated(object sender, object e) => UpdatePosition();

        void OnViewChanged(object sender, ScrollViewerViewChangedEventArgs e) => UpdatePosition();

        // Close is idempotent through closed. It unhooks every handler, restores the label's
        // opacity and releases _cancelInlineRename.
        void Close()
        {
            if (closed) return;
            closed = true;
            Root.LayoutUpdated -= OnLayoutUpdated;
            if (scroll is not null) scroll.ViewChanged -= OnViewChanged;
            Root.Children.Remove(editor);
            label.Opacity = labelOpacity;
            _cancelInlineRename = null;
            if (outsideHandler is not null) Root.RemoveHandler(UIElement.PointerPressedEvent, outsideHandler);
            QueueFileViewRefresh();
        }

        bool IsInsideEditor(DependencyObject? element)
        {
            for (var current = element; current is not null; current = VisualTreeHelper.GetParent(current))
                if (current == editor) return true;
            return false;
        }

        // saving blocks re-entry when Enter, LostFocus and an outside click fire close together.
        // An empty or unchanged name skips the rename, but the editor still closes.
        async Task CommitAsync()
        {
            if (closed || saving) return;
            saving = true;
            try
            {
                var name = editor.Text.Trim();
                if (name.Length > 0 && name != entry.Name) await RenameEntryAsync(item, name);
            }
            finally { saving = false; }
            Close();
        }

        async void OnOutsidePointerPressed(object _, PointerRoutedEventArgs e)
        {
            // Only left-button presses outside the editor commit.
            if (e.GetCurrentPoint(Root).Properties.IsLeftButtonPressed && !IsInsideEditor(e.OriginalSource as DependencyObject)) await CommitAsync();
        }

        label.Opacity = 0;
        Root.Children.Add(editor);
        UpdatePosition();
        Root.LayoutUpdated += OnLayoutUpdated;
        if (scroll is not null) scroll.ViewChanged += OnViewChanged;
        outsideHandler = OnOutsidePointerPressed;
        // handledEventsToo is true, so presses that list items already handled still commit the
        // edit.
        Root.AddHandler(UIElement.PointerPressedEvent, outsideHandler, true);
        // The check is deferred through the dispatcher so that focus has already moved. Focus
        // landing inside the editor's own visual tree keeps it open.
        editor.LostFocus += (_, _) => DispatcherQueue.TryEnqueue(async () =>
        {
            if (!IsInsideEditor(FocusManager.GetFocusedElement(Root.XamlRoot) as DependencyObject)) await CommitAsync();
        });
        editor.KeyDown += async (_, e) =>
        {
            if (e.Key == VirtualKey.Enter)
            {
                e.Handled = true;
                await CommitAsync();
                return;
            }
            if (e.Key == VirtualKey.Escape)
            {
                e.Handled = true;
                // Escape is ignored while a save is running, so the rename is not abandoned
                // halfway.
                if (!saving)
                {
                    Close();
                    view.Focus(FocusState.Programmatic);
                }
            }
        };
        _cancelInlineRename = Close;
        editor.Focus(FocusState.Programmatic);
        // Only the name without its extension is selected: for "report.pdf" the first 6
        // characters.
        editor.Select(0, Path.GetFileNameWithoutExtension(entry.Name).Length);
    }
}
