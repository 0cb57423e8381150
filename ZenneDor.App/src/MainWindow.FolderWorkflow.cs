/*
 * Main-window logic that ties the folder list to the file system and to saved layout. It restores
 * sidebar and column widths from settings, then keeps the current folder fresh in two ways: a
 * FileSystemWatcher feeds a single debounce timer, and a slower poll runs as a fallback. Both
 * paths end in RefreshTrackedFolderAsync. Keyboard type-ahead, in-place renaming, quick image
 * transforms, a draggable dialog title and sort headers all act on the same view model and
 * selection. The _cancelInlineRename delegate is shared state: while it is non-null a rename is
 * open, and type-ahead and view rebuilds stand aside.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using ZenneDor.Core;
using ZenneDor.Metadata;
using ZenneDor.Preview;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI.Core;
using IOPath = System.IO.Path;

namespace ZenneDor.App;

public sealed partial class MainWindow : Window
{
    private void InitializeFolderWorkflow()
    {
        // The saved sidebar width is clamped to 170–520, the same range the resize handler
        // enforces, so a hand-edited setting cannot collapse or overgrow the panel.
        if (double.TryParse(_services.Settings.Get("layout.sidebar"),
            CultureInfo.InvariantCulture, out var sidebarWidth))
            SidebarColumn.Width = new GridLength(Math.Clamp(sidebarWidth, 170, 520));
        // A missing setting becomes an empty string, which splits into one element and fails the
        // length check, so the default widths stay.
        var columnWidths = (_services.Settings.Get("layout.columns") ?? "").Split(';');
        // The layout is all-or-nothing: five or six entries, each parseable and within 40–3000, or
        // nothing is applied. For example, "200;90;80;150;150" restores five columns and leaves
        // Label at its default, while "200;90;10;150;150" is ignored entirely.
        if ((columnWidths.Length == 5 || columnWidths.Length == 6)
            && columnWidths.All(v => double.TryParse(v, CultureInfo.InvariantCulture, out var width)
                && width is >= 40 and <= 3000))
        {
            var widths = columnWidths.Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            ColumnWidths.Name = new GridLength(widths[0]);
            ColumnWidths.Format = new GridLength(widths[1]);
            ColumnWidths.Size = new GridLength(widths[2]);
            ColumnWidths.Date = new GridLength(widths[3]);
            ColumnWidths.Created = new GridLength(widths[4]);
            // Only a six-entry setting carries the Label width. SaveColumnWidths always writes six
            // entries.
            if (widths.Length == 6)
                ColumnWidths.Label = new GridLength(widths[5]);
        }
        Root.SizeChanged += (_, _) => UpdateResponsiveLayout();
        UpdateResponsiveLayout();
        FileGrid.CharacterReceived += OnFileCharacter;
        FileList.CharacterReceived += OnFileCharacter;
        // A one-shot debounce timer. QueueFolderRefresh restarts it, so a burst of watcher events
        // within 600 ms produces one refresh.
        _folderTimer = DispatcherQueue.CreateTimer();
        _folderTimer.Interval = TimeSpan.FromMilliseconds(600);
        _folderTimer.IsRepeating = false;
        _folderTimer.Tick += async (_, _) =>
        {
            try
            {
                // After the refresh, folder totals and the status bar are updated and the timed
                // rules are rearmed. An exception is only logged, so the timer is never left in a
                // broken state.
                await RefreshTrackedFolderAsync();
                MainViewModel.InvalidateFolderSizes(_vm.CurrentPath);
                UpdateStatusBar(ActiveFileView);
                _folderPoll?.Stop(); _folderPoll?.Start();
            }
            catch (Exception ex) { App.Log("folder refresh: " + ex); }
        };
        // The watcher follows navigation: each change of CurrentPath disposes the old watcher and
        // creates a new one.
        _vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MainViewModel.CurrentPath)) WatchFolder(); };
        Activated += (_, e) =>
        {
            // On any activation, but not on deactivation, the watcher is recreated and a refresh
            // is queued, so changes made while the window was in the background are picked up.
            if (e.WindowActivationState != WindowActivationState.Deactivated)
            {
                WatchFolder();
                QueueFolderRefresh();
            }
        };
        // On close, the watcher, both timers and the external-folder listener are shut down.
        // Cancelling _activationCts ends the ListenAsync loop started below.
        Closed += (_, _) => { _folderWatcher?.Dispose(); _folderWatcher = null; _folderTimer.Stop(); _folderPoll?.Stop(); _activationCts.Cancel(); };
        // A repeating 5-second poll refreshes the tracked folder even when no watcher exists or
        // the watcher missed events. It does not touch totals or status.
        _folderPoll = DispatcherQueue.CreateTimer();
        _folderPoll.Interval = TimeSpan.FromSeconds(5);
        _folderPoll.Tick += async (_, _) =>
        {
            try { await RefreshTrackedFolderAsync(); } catch (Exception ex) { App.Log("folder refresh: " + ex); }
        };
        _folderPoll.Start();
        // The listener runs on the thread pool. Each path it receives is marshalled back to the UI
        // thread before OpenExternalFolder runs.
        if (!FileTouchStartupState.IsReview)
            _ = Task.Run(() => ExplorerIntegration.ListenAsync(path =>
                _ = DispatcherQueue.TryEnqueue(() => OpenExternalFolder(path)), _activationCts.Token));
        WatchFolder();
    }

    /// <summary>
    /// Watcher events arrive on thread-pool threads, so the restart is enqueued on the dispatcher.
    /// Stop followed by Start resets the 600 ms countdown.
    /// </summary>
    private void QueueFolderRefresh() => DispatcherQueue.TryEnqueue(() =>
    {
        _folderTimer?.Stop();
        _folderTimer?.Start();
    });

    private async Task RefreshTrackedFolderAsync()
    {
        // RefreshPaths runs off the UI thread. When it returns true, the view model is fully
        // reloaded; otherwise only the incremental folder refresh runs.
        if (await Task.Run(() => _services.FolderLabels.RefreshPaths(false)))
            _vm.Reload();
        else
            await _vm.RefreshFolderAsync();
    }

    private void WatchFolder()
    {
        // The previous watcher is always disposed first, so at most one watcher is alive.
        _folderWatcher?.Dispose();
        _folderWatcher = null;
        // The computer view has no single directory to watch and relies on the poll alone.
        if (_vm.IsComputer) return;
        try
        {
            var watcher = new FileSystemWatcher(_vm.CurrentPath)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite
            };
            watcher.Created += (_, _) => QueueFolderRefresh();
            watcher.Deleted += (_, _) => QueueFolderRefresh();
            // Labels are remapped to the new path before the refresh is queued, so the reloaded
            // list shows the label under the new name. A failed remap is logged and does not block
            // the refresh.
            watcher.Renamed += (_, e) =>
            {
                try { _services.FolderLabels.Remap(e.OldFullPath, e.FullPath, true); }
                catch (Exception ex) { App.Log("folder label rename: " + ex); }
                QueueFolderRefresh();
            };
            watcher.Changed += (_, _) => QueueFolderRefresh();
            watcher.Error += (_, _) => QueueFolderRefresh(); // переполнение буфера: обновить полностью
            watcher.EnableRaisingEvents = true;
            _folderWatcher = watcher;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { App.Log("folder watcher: " + ex.Message); }
    }

    private void OnSidebarResize(object sender, Microsoft.UI.Xaml.Controls.Primitives.DragDeltaEventArgs e)
    {
        // The new width is the current actual width plus the drag delta, clamped to 170–520. It is
        // saved on every drag step, so the last value survives a crash.
        SidebarColumn.Width = new GridLength(Math.Clamp(SidebarColumn.ActualWidth + e.HorizontalChange, 170, 520));
        _services.Settings.Set("layout.sidebar", SidebarColumn.Width.Value.ToString(CultureInfo.InvariantCulture));
        UpdateResponsiveLayout();
    }

    /// <summary>
    /// Always writes six invariant-culture values in Name, Format, Size, Date, Created, Label
    /// order, which matches the parsing in InitializeFolderWorkflow.
    /// </summary>
    private void SaveColumnWidths() => _services.Settings.Set("layout.columns",
        string.Join(";", new[] { ColumnWidths.Name, ColumnWidths.Format, ColumnWidths.Size, ColumnWidths.Date, ColumnWidths.Created, ColumnWidths.Label }.Select(
            v => v.Value.ToString(CultureInfo.InvariantCulture))));

    private void OnFileCharacter(UIElement sender, CharacterReceivedRoutedEventArgs e)
    {
        // Type-ahead is disabled while an in-place rename is open, so typed characters go to the
        // editor.
        if (_cancelInlineRename is not null) return;
        if (e.OriginalSource is TextBox or PasswordBox || char.IsControl(e.Character)) return;
        foreach (var key in new[] { VirtualKey.Control, VirtualKey.Menu })
            if (((int)Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(key) & 1) != 0) return;
        var view = (ListViewBase)sender;
        var typed = e.Character.ToString();
        // Pressing the same single character again within a second counts as a repeat. The prefix
        // then stays that one character, and the search starts after the current selection.
        var repeated = DateTime.UtcNow - _lastTyped < TimeSpan.FromSeconds(1)
            && _typedPrefix.Equals(typed, StringComparison.CurrentCultureIgnoreCase);
        // More than a second since the last key starts a new prefix; otherwise the character is
        // appended. For example, "r" then "e" within a second searches "re", while "r", "r" cycles
        // through names starting with "r".
        _typedPrefix = DateTime.UtcNow - _lastTyped > TimeSpan.FromSeconds(1) || repeated ? typed : _typedPrefix + typed;
        _lastTyped = DateTime.UtcNow;
        var items = view.Items.OfType<FileItemViewModel>().ToArray();
        // With no selection, IndexOf returns -1, so the search starts at 0. With an empty list the
        // loop never runs, so the modulo never divides by zero.
        var start = repeated ? Array.IndexOf(items, view.SelectedItem as FileItemViewModel) + 1 : 0;
        for (var i = 0; i < items.Length; i++)
        {
            // The index wraps around, so a repeated key moves from the last match back to the
            // first.
            var item = items[(start + i) % items.Length];
            if (!item.Entry.Name.StartsWith(_typedPrefix, StringComparison.CurrentCultureIgnoreCase)) continue;
            view.SelectedItem = item;
            view.ScrollIntoView(item);
            e.Handled = true;
            return;
        }
    }

    private MenuFlyoutItem CreateAddWorkLocationItem(string path)
    {
        // The duplicate check ignores case, and the item is disabled when the path is already
        // present.
        var exists = _services.WorkLocations.GetAll().Any(p => p.Equals(path, StringComparison.OrdinalIgnoreCase));
        var item = new MenuFlyoutItem { Text = exists ? "Уже в рабочих каталогах" : "Добавить в рабочие каталоги" };
        item.IsEnabled = !exists;
        item.Click += (_, _) =>
        {
            _services.WorkLocations.Add(path);
            _vm.RefreshSidebar();
            RebuildWorkLocations();
        };
        return item;
    }

    private async void OnQuickImageTransform(object sender, RoutedEventArgs e)
    {
        // The _transformingImage flag blocks overlapping transforms. The action comes from the
        // button Tag, and only non-folder entries of a supported format proceed.
        if (_transformingImage || sender is not Button { Tag: string action } || _selected?.Entry is not { IsFolder: false } entry
            || !ImageTransform.Supports(entry.FullName)) return;
        _transformingImage = true;
        try
        {
            // "left" maps to -1, "right" to 1, and anything else to 0. "mirror" and "flip" set the
            // two boolean arguments.
            await ImageTransform.RenderAsync(entry.FullName, action == "left" ? -1 : action == "right" ? 1 : 0,
                action == "mirror", action == "flip", true);
            await _vm.RefreshFolderAsync();
            _vm.RefreshFilePreviews();
            // The selection may have changed during the await, so the preview panel is redrawn
            // only if the same file is still selected.
            if (_selected?.Entry.FullName == entry.FullName) UpdatePreviewPanel();
            ShowOperationFeedback("Изображение сохранено", false);
        }
        catch (Exception ex) { ShowOperationFeedback("Не удалось изменить изображение: " + ex.Message, false); }
        finally { _transformingImage = false; }
    }

    private void CancelInlineRename()
        => _cancelInlineRename?.Invoke();

    /// <summary>
    /// The editor is not placed inside the list item. It is overlaid on Root above the name label,
    /// and the label is hidden by setting its opacity to 0, which keeps the item's layout intact.
    /// </summary>
    private void BeginInlineRename(FileEntry entry)
    {
        // A pending save blocks a new rename. Any open rename is closed before the new one starts.
        if (_inlineRenameSaving) return;
        CancelInlineRename();
        var view = ActiveFileView;
        var item = view.Items.OfType<FileItemViewModel>().FirstOrDefault(v => v.Entry.FullName == entry.FullName);
        if (item is null) return;
        // ScrollIntoView followed by UpdateLayout makes the virtualized container exist before
        // ContainerFromItem is called. Without it, an off-screen item returns null and the rename
        // silently does nothing.
        view.ScrollIntoView(item);
        view.UpdateLayout();
        if (view.ContainerFromItem(item) is not FrameworkElement container) return;
        var label = FindFileNameLabel(container);
        if (label is null || VisualTreeHelper.GetParent(label) is not Panel panel) return;
        var editor = new TextBox
        {
            Text = entry.Name,
            MinWidth = 80,
            MinHeight = 0,
            Height = 30,
            FontSize = label.FontSize,
            FontFamily = label.FontFamily,
            FontWeight = label.FontWeight,
            Padding = new Thickness(4, 0, 4, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Foreground = (Brush)Application.Current.Resources["ZennedorTextBrush"],
            Background = (Brush)Application.Current.Resources["ZennedorSurfaceBrush"],
            BorderBrush = (Brush)Application.Current.Resources["ZennedorAccentLightBrush"],
            BorderThickness = new Thickness(1)
        };
        ToolTipService.SetToolTip(editor, "Нажмите на другой объект или пустое место, чтобы сохранить. Esc — отменить. Переименование может нарушить связи с файлами в проектах.");
        var labelOpacity = label.Opacity;
        label.Opacity = 0;
        Grid.SetColumnSpan(editor, Root.ColumnDefinitions.Count);
        Canvas.SetZIndex(editor, 1000);
        Root.Children.Add(editor);
        var scroll = FindDescendant<ScrollViewer>(view);
        // The editor is repositioned on every layout pass and scroll, so it stays aligned with the
        // label. The height is at least 30. MaxHeight is the space left below the label minus 8,
        // but never less than the label's own height.
        void PositionEditor()
        {
            if (!Root.Children.Contains(editor)) return;
            var point = label.TransformToVisual(Root).TransformPoint(new Point(0, 0));
            ToolTipService.SetPlacement(editor, Microsoft.UI.Xaml.Controls.Primitives.PlacementMode.Bottom);
            editor.Measure(new Size((float)label.ActualWidth, float.PositiveInfinity));
            editor.Height = Math.Max(30, editor.DesiredSize.Height);
            editor.MaxHeight = Math.Max(label.ActualHeight, Root.ActualHeight - point.Y - 8);
            editor.Margin = new Thickness(point.X, point.Y, 0, 0);
            editor.Width = label.ActualWidth;
        }
        EventHandler<object> layoutUpdated = (_, _) => PositionEditor();
        EventHandler<ScrollViewerViewChangedEventArgs> viewChanged = (_, _) => PositionEditor();
        Root.LayoutUpdated += layoutUpdated;
        if (scroll is not null) scroll.ViewChanged += viewChanged;
        PositionEditor();
        // The closed and saving flags are per-rename closure state. The cancel delegate is
        // idempotent and clears _cancelInlineRename, so a new rename can begin.
        var closed = false;
        var saving = false;
        PointerEventHandler? outsideHandler = null;
        _cancelInlineRename = () =>
        {
            if (closed) return;
            closed = true;
            _cancelInlineRename = null;
            if (outsideHandler is not null) Root.RemoveHandler(UIElement.PointerPressedEvent, outsideHandler);
            Root.LayoutUpdated -= layoutUpdated;
            if (scroll is not null) scroll.ViewChanged -= viewChanged;
            if (Root.Children.Contains(editor)) Root.Children.Remove(editor);
            label.Opacity = labelOpacity;
        };
        outsideHandler = (_, args) =>
        {
            // Clicks on the editor itself or inside any content dialog are ignored. A click
            // outside the list cancels, while a click on a different item in the list saves.
            if (Equals(args.OriginalSource, editor) || FindAncestor<ContentDialog>(args.OriginalSource as DependencyObject) is not null)
                return;
            if (!IsVisualDescendant(view, args.OriginalSource as DependencyObject))
                CancelInlineRename();
            else if (IsVisualDescendant(view, args.OriginalSource as DependencyObject)
                && FindAncestor<ListViewItem>(args.OriginalSource as DependencyObject) != container)
            {
                _inlineRenameSaving = true;
                DispatcherQueue.TryEnqueue(async () =>
                {
                    try { await SaveRenameAsync(entry, editor); }
                    finally { _inlineRenameSaving = false; }
                });
            }
        };
        // handledEventsToo is required because list items mark pointer presses as handled, which
        // would otherwise hide clicks on other rows.
        Root.AddHandler(UIElement.PointerPressedEvent, outsideHandler, handledEventsToo: true);
        editor.LostFocus += (_, _) => { if (!saving) CancelInlineRename(); };
        editor.KeyDown += async (_, args) =>
        {
            if (args.Key == VirtualKey.Escape)
            {
                CancelInlineRename();
                args.Handled = true;
            }
            else if (args.Key == VirtualKey.Enter)
            {
                var current = editor;
                _ = DispatcherQueue.TryEnqueue(async () =>
                {
                    if (saving || _cancelInlineRename is null) return;
                    saving = true;
                    try { await SaveRenameAsync(entry, current); }
                    finally { saving = _cancelInlineRename is null; }
                });
                args.Handled = true;
            }
        };
        editor.Focus(FocusState.Programmatic);
        // For files, only the base name is selected; for example, "report.pdf" selects the first 6
        // characters. For folders, the whole name is selected.
        editor.Select(0, entry.IsFolder ? entry.Name.Length : IOPath.GetFileNameWithoutExtension(entry.Name).Length);
    }

    /// <summary>
    /// A blank or unchanged name just closes the editor. The move runs off the UI thread and never
    /// overwrites; on failure the editor stays open with the reason shown, and on success the
    /// editor closes, the move is recorded for undo and stored paths follow the new name.
    /// </summary>
    private async Task SaveRenameAsync(FileEntry entry, TextBox editor)
    {
        var name = editor.Text.Trim();
        if (name.Length == 0 || name == entry.Name) { CancelInlineRename(); return; }
        var target = IOPath.Combine(IOPath.GetDirectoryName(entry.FullName)!, name);
        try
        {
            await Task.Run(() => { if (entry.IsFolder) Directory.Move(entry.FullName, target); else File.Move(entry.FullName, target, false); });
        }
        catch (Exception ex)
        {
            ShowOperationFeedback("Не удалось переименовать: " + ex.Message, false);
            editor.Focus(FocusState.Programmatic);
            return;
        }
        CancelInlineRename();
        _services.FileHistory.Record("переименование", [new FileUndoItem(entry.FullName, target, entry.IsFolder, FileUndoKind.Move)]);
        RemapRenamedPath(entry.FullName, target);
        _vm.RefreshSidebar(); RebuildWorkLocations(); _vm.Reload();
    }

    /// <summary>
    /// The dialog is moved through a TranslateTransform that is changed only by dragging the title.
    /// </summary>
    private void MakeRenameDialogMovable(ContentDialog dialog, FrameworkElement title)
    {
        ToolTipService.SetToolTip(title, "Потяните заголовок, чтобы переместить окно");
        var shift = new TranslateTransform();
        dialog.RenderTransform = shift;
        Point? start = null;
        double x = 0, y = 0;
        Point titleOrigin = new();
        title.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(title).Properties.IsLeftButtonPressed) return;
            start = e.GetCurrentPoint(Root).Position;
            x = shift.X; y = shift.Y;
            var origin = title.TransformToVisual(Root).TransformPoint(new Point());
            // titleOrigin is the title's position with the current shift removed, so the clamp
            // bounds do not depend on earlier drags.
            titleOrigin = new Point(origin.X - x, origin.Y - y);
            title.CapturePointer(e.Pointer);
            e.Handled = true;
        };
        title.PointerMoved += (_, e) =>
        {
            if (start is not Point origin) return;
            var point = e.GetCurrentPoint(Root).Position;
            // The shift is clamped so the title stays 8 pixels inside Root. For example, with Root
            // 1000 wide, title 300 wide and titleOrigin.X 350, X ranges from -342 to 342. Math.Max
            // pins the title when it is wider than the space available.
            shift.X = Math.Clamp(x + point.X - origin.X, 8 - titleOrigin.X, Math.Max(8, Root.ActualWidth - title.ActualWidth - 8) - titleOrigin.X);
            shift.Y = Math.Clamp(y + point.Y - origin.Y, 8 - titleOrigin.Y, Math.Max(8, Root.ActualHeight - title.ActualHeight - 8) - titleOrigin.Y);
            e.Handled = true;
        };
        title.PointerReleased += (_, e) => { start = null; title.ReleasePointerCapture(e.Pointer); };
        title.PointerCaptureLost += (_, _) => start = null;
    }

    private void InitializeInspectionGroups()
    {
        _duplicateSource.Source = _duplicateGroups;
        // Folder sizes arrive after listing, so only a size sort needs rebuilding when they
        // change.
        _vm.FolderSizeChanged += () => { if (_sortField == "size") QueueFileViewRefresh(); };
        _vm.Items.CollectionChanged += (_, _) =>
        {
            // Without duplicates-only, sorting or grouping, both views bind directly to the live
            // Items collection; otherwise a derived view is rebuilt.
            if (_vm.DuplicatesOnly || _sortField != "" || _groupField != "") QueueFileViewRefresh();
            else FileGrid.ItemsSource = FileList.ItemsSource = _vm.Items;
        };
    }

    private void QueueFileViewRefresh()
    {
        // Refreshes are coalesced into one dispatcher call. A request made while a rename is open
        // or saving is dropped rather than deferred, because rebuilding the view would detach the
        // editor from its label.
        if (_viewRefreshPending || _cancelInlineRename is not null || _inlineRenameSaving) return;
        _viewRefreshPending = true;
        DispatcherQueue.TryEnqueue(() =>
        {
            _viewRefreshPending = false;
            if (_cancelInlineRename is null && !_inlineRenameSaving)
                RefreshFileView(true);
        });
    }

    private void OnSortHeaderClick(object sender, RoutedEventArgs e)
    {
        var field = (string)((Button)sender).Tag;
        // Clicking the active column toggles the direction, and clicking a new column always sorts
        // ascending.
        _sortDescending = _sortField == field && !_sortDescending;
        _sortField = field;
        RefreshFileView(false);
    }

    private void UpdateSortHeaders()
    {
        foreach (var (field, icon) in new (string, FontIcon)[]
        {
            ("name", NameSortDirection), ("type", TypeSortDirection), ("size", SizeSortDirection),
            ("date", ModifiedSortDirection), ("created", CreatedSortDirection)
        })
        {
            // Only the active column shows its icon. All icons get the same glyph, which reflects
            // the current direction.
            icon.Visibility = _sortField == field ? Visibility.Visible : Visibility.Collapsed;
            icon.Glyph = _sortDescending ? "\uE70D" : "\uE70E";
        }
    }
}
