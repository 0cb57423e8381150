/*
 * Implements part of the main window: a 3D model preview hosted in a WebView2 and driven by JSON
 * messages, a status badge that follows the cursor on a timer, and context-menu actions that
 * rename or recycle several entries with undo. It also collapses the preview column on narrow
 * windows and keeps a search history with file-extension suggestions. Each model preview request
 * is tagged with a counter, and every reset advances it, so async work that finishes late can tell
 * it is stale. After a rename, stored paths in folder labels, the settings database and open tabs
 * are remapped before the view model refreshes. Search history is stored in settings as a JSON
 * list capped at twenty entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.WinUI.Controls;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using ZenneDor.Core;
using ZenneDor.Preview;

namespace ZenneDor.App;

public sealed partial class MainWindow
{
    /// <summary>
    /// Messages are dropped silently until the web view has a CoreWebView2 and _modelReady has
    /// completed successfully, so nothing sent before initialization reaches the page; anonymous
    /// objects serialize with their property names as written, such as type and id.
    /// </summary>
    private void SendModelMessage(object message)
    {
        if (_modelWebView?.CoreWebView2 is null || _modelReady?.Task.IsCompletedSuccessfully != true) return;
        _modelWebView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(message));
    }

    private void ResetModelPreview()
    {
        // Advancing the counter invalidates any ShowModelPreviewAsync still waiting on
        // initialization, because it compares its captured id with this field before sending a
        // load.
        _modelRequest++;
        SendModelMessage(new { type = "clear", id = _modelRequest });
        ModelViewport.Visibility = Visibility.Collapsed;
        PreviewScroll.Visibility = Visibility.Visible;
        // Only ShowModelPreviewAsync sets these two fields, once a load is about to be sent;
        // clearing them leaves no host or folder from an earlier request after a reset.
        _modelHost = null;
        _modelDirectory = null;
    }

    /// <summary>
    /// The id is read here, not advanced, so a new preview gets a fresh id only if
    /// ResetModelPreview ran before it.
    /// </summary>
    private async Task ShowModelPreviewAsync(string path, CancellationToken ct)
    {
        int id = _modelRequest;
        PreviewScroll.Visibility = Visibility.Collapsed;
        ModelViewport.Visibility = Visibility.Visible;
        ModelStatus.Visibility = Visibility.Visible;
        ModelStatus.Text = "Загрузка 3D…";
        try
        {
            // The limit is 128 × 1024 × 1024 = 134,217,728 bytes; a larger file throws, and the
            // general catch below turns that into the status text.
            if (new System.IO.FileInfo(path).Length > 128L * 1024L * 1024L)
                throw new NotSupportedException("Файл больше 128 МБ. Для первого варианта 3D-просмотра нужна облегчённая копия.");
            // Viewer initialization starts once and the task is shared by later requests;
            // WaitAsync(ct) only stops this caller waiting, while the initialization itself keeps
            // running for the next request.
            _modelInitialization ??= InitializeModelViewerAsync();
            await _modelInitialization.WaitAsync(ct);
            ct.ThrowIfCancellationRequested();
            // A reset during the wait means a newer request owns the viewport, so this one returns
            // without touching it.
            if (id != _modelRequest) return;
            // The .invalid top-level domain is reserved and never resolves on a real network, and
            // embedding the id makes the host unique per request.
            _modelHost = $"fm-model-{id}.invalid";
            // GetFullPath runs first so a relative path still yields an absolute folder; the
            // null-forgiving operator relies on a file path having a parent directory.
            _modelDirectory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!;
            SendModelMessage(new
            {
                type = "load",
                id,
                extension = System.IO.Path.GetExtension(path).ToLowerInvariant(),
                url = $"https://{_modelHost}/{System.Uri.EscapeDataString(System.IO.Path.GetFileName(path))}"
            });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Errors from a superseded or cancelled request are ignored so they cannot overwrite
            // the status of a newer preview.
            if (id != _modelRequest || ct.IsCancellationRequested) return;
            ModelStatus.Text = "Не удалось показать 3D. " + ex.Message;
            App.Log("3D preview: " + ex);
        }
    }

    private MenuFlyout CreateMultipleFilesMenu(FileEntry[] entries)
    {
        var menu = new MenuFlyout();
        menu.Items.Add(CreateRenameItem(entries));
        menu.Items.Add(CreateCopyMenuItem(entries));
        menu.Items.Add(CreateCutItem(entries));
        menu.Items.Add(CreateMoveItem(entries));
        menu.Items.Add(new MenuFlyoutSeparator());
        // The override only displays the key text beside the item; no keyboard accelerator is
        // attached here.
        var delete = new MenuFlyoutItem { Text = $"Удалить объекты ({entries.Length})", KeyboardAcceleratorTextOverride = "Delete" };
        delete.Click += async (_, __) =>
        {
            // One confirmation covers the whole selection; declining returns before any file is
            // touched.
            if (!await StaticPrompts.Danger(Content!.XamlRoot, "Удалить выбранное?", $"Будет перемещено в корзину: {entries.Length}. Нажмите «Удалить» повторно.")) return;
            foreach (var e in entries)
            {
                (FileUndoItem? Item, string Message)? created;
                // If an entry is already gone, the view refreshes and the handler returns, leaving
                // the rest of the selection untouched.
                try { created = RecycleWithUndo(e.FullName); }
                catch (IOException ex) when (IsAlreadyGone(ex)) { _vm.Reload(); return; }
                // A null result ends the loop at that entry; entries recycled before it keep their
                // undo actions, and the view is refreshed.
                if (created is null) break;
                // Each recycled entry gets its own undo batch, which Ctrl+Z restores from the
                // recycle bin; an entry recycled without an undo record gets none.
                _services.FileHistory.Record(created.Value.Message, created.Value.Item is null ? [] : [created.Value.Item]);
            }
            _vm.Reload();
        };
        menu.Items.Add(delete);
        return menu;
    }

    /// <summary>
    /// Must run before ShowOperationFeedback, which uses the badge and timer created here; the
    /// badge sits in an overlay added to Root with z-index 100 so it draws above the other content.
    /// </summary>
    private void InitializeOperationFeedback()
    {
        _operationText.Foreground = Brush("ZennedorTextBrush");
        _operationSpinner.Foreground = Brush("ZennedorAccentLightBrush");
        _operationBadge = new Border
        {
            Background = Brush("ZennedorSurfaceBrush"), BorderBrush = Brush("ZennedorAccentLightBrush"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 7, 10, 7),
            Visibility = Visibility.Collapsed,
            Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _operationSpinner, _operationText } }
        };
        _operationOverlay.Children.Add(_operationBadge);
        // Spanning four columns keeps the overlay from being confined to one column of Root, so
        // the badge can follow the cursor across the window.
        Grid.SetColumnSpan(_operationOverlay, 4);
        Canvas.SetZIndex(_operationOverlay, 100);
        Root.Children.Add(_operationOverlay);
        _operationTimer = DispatcherQueue.CreateTimer();
        _operationTimer.Interval = TimeSpan.FromMilliseconds(50);
        // Every 50 ms tick repositions the badge near the cursor and also checks whether it has
        // expired.
        _operationTimer.Tick += (_, __) => PositionOperationFeedback();
        // Stopping the timer on close keeps ticks from touching the window after it is gone.
        Closed += (_, __) => _operationTimer.Stop();
    }

    private void ShowOperationFeedback(string message, bool busy = false)
    {
        _operationText.Text = message;
        _operationInProgress = busy;
        _operationSpinner.IsActive = busy;
        _operationSpinner.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // A busy message never expires on its own (deadline MaxValue) and stays until another call
        // replaces it; any other message expires three seconds later.
        _operationUntil = busy ? DateTime.MaxValue : DateTime.UtcNow.AddSeconds(3);
        _operationTimer.Start();
        // Positioning at once shows the badge without waiting up to 50 ms for the first tick.
        PositionOperationFeedback();
    }

    private void PositionOperationFeedback()
    {
        // On expiry the badge hides, the busy state clears and the timer stops, so the timer only
        // runs while a badge is pending.
        if (DateTime.UtcNow >= _operationUntil)
        {
            _operationBadge.Visibility = Visibility.Collapsed;
            _operationInProgress = false;
            _operationSpinner.IsActive = false;
            _operationTimer.Stop();
            return;
        }
        // If the cursor cannot be read, the badge keeps its previous position and visibility for
        // this tick.
        if (!WindowMouseInput.TryGetClientCursor(WinRT.Interop.WindowNative.GetWindowHandle(this), out var p)) return;
        // The cursor comes in physical pixels; dividing by RasterizationScale gives XAML units,
        // e.g. (300, 150) at scale 1.5 becomes (200, 100).
        double factor = Root.XamlRoot?.RasterizationScale ?? 1;
        double x = p.X / factor, y = p.Y / factor;
        // The badge is shown only while the cursor lies inside Root's bounds.
        bool show = x >= 0 && y >= 0 && x < Root.ActualWidth && y < Root.ActualHeight;
        _operationBadge.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show) return;
        // Measuring with unlimited space gives the badge's natural size before layout, which the
        // clamping below needs.
        _operationBadge.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
        const double Gap = 18;
        var size = _operationBadge.DesiredSize;
        // The badge sits 18 units right and 24 below the cursor, clamped inside Root: with width
        // 800, a badge 200 wide and x = 700, left 718 clamps to 600. Math.Max(0, …) keeps the
        // upper bound from dropping below the lower one, which would make Math.Clamp throw when
        // the badge is wider than Root.
        Canvas.SetLeft(_operationBadge, Math.Clamp(x + Gap, 0, Math.Max(0, Root.ActualWidth - size.Width)));
        Canvas.SetTop(_operationBadge, Math.Clamp(y + 24, 0, Math.Max(0, Root.ActualHeight - size.Height)));
    }

    /// <summary>
    /// One reusable item holds a custom threshold; its Tag is the byte count as a string, the same
    /// form RestoreSizeSelection matches on, and 1,572,864 bytes shows as "&gt; 1.5 МБ".
    /// </summary>
    private void EnsureCustomSizeItem(long bytes)
    {
        _customSizeItem ??= new ComboBoxItem();
        _customSizeItem.Tag = bytes.ToString();
        _customSizeItem.Content = $"> {bytes / 1024d / 1024:0.###} МБ";
        // The item is inserted once, just before the last existing item; later calls only update
        // its tag and text.
        if (!LargeFilesBox.Items.Contains(_customSizeItem)) LargeFilesBox.Items.Insert(LargeFilesBox.Items.Count - 1, _customSizeItem);
    }

    private void RestoreSizeSelection()
    {
        // With the filter off the wanted tag is "0", matched against the existing items like any
        // other threshold.
        string wanted = (_vm.LargeFilesOnly ? _vm.LargeFileThresholdBytes : 0L).ToString();
        bool hasChoice = _vm.LargeFilesOnly && LargeFilesBox.Items.OfType<ComboBoxItem>().Any(i => (string)i.Tag == wanted);
        // A threshold that matches no preset tag gets the custom item, so the selection below can
        // find it.
        if (!hasChoice && _vm.LargeFilesOnly) EnsureCustomSizeItem(_vm.LargeFileThresholdBytes);
        // If no item carries the wanted tag, SelectedItem becomes null.
        LargeFilesBox.SelectedItem = LargeFilesBox.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == wanted);
    }

    private void RestoreRecycleItem(FileUndoItem item)
    {
        ShellRecycle.Restore(item, WinRT.Interop.WindowNative.GetWindowHandle(this));
    }

    private MenuFlyoutItem CreateRenameItem(FileEntry[] entries)
    {
        var rename = new MenuFlyoutItem { Text = "Переименовать…" };
        rename.Click += async (_, __) =>
        {
            // One counter is captured by every request's number delegate, so each call hands out
            // the next value.
            int n = 1;
            var requests = entries.Select(e => new ZenneDor.Operations.BulkRenameRequest(e.FullName, () => n++)).ToArray();
            // The same plans array is passed to UpdatePrecomputed on each input change and read
            // again for the actual renames after the dialog closes.
            var plans = requests.Select(ZenneDor.Operations.BulkRenamePlan.Create).ToArray();
            var panel = new StackPanel { Spacing = 10 };
            panel.Children.Add(new NumberBox { Header = "Начальный номер", Value = 1, Minimum = 1 });
            // Digit count defaults to the widest current Number (at least 1), limited to 1–10.
            panel.Children.Add(new NumberBox { Header = "Количество цифр", Value = plans.Max(p => Math.Max(1, p.Number.Length)), Minimum = 1, Maximum = 10 });
            panel.Children.Add(new CheckBox { Content = "Список файлов (CSV)" });
            panel.Children.Add(new TextBlock { Text = "Удобные имена", Opacity = 0.72, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            var example = new TextBlock { Text = $"Например: {plans.FirstOrDefault(p => p.CanRename)?.NewName ?? entries[0].Name}", Opacity = 0.62, TextWrapping = TextWrapping.Wrap };
            panel.Children.Add(example);
            panel.Children.Add(new TextBlock { Text = "Исключить", Opacity = 0.72, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            var excludedChars = new TextBox { Header = "Символы", PlaceholderText = "например: ;(). , " };
            var excludedPattern = new TextBox { Header = "Фразы и фрагменты", PlaceholderText = "например: copy; (2); IMG_" };
            var excluded = new StackPanel { Spacing = 4, Children = { excludedChars, excludedPattern, new TextBlock { Text = "Разные фразы разделяйте точкой с запятой.", Opacity = 0.6, TextWrapping = TextWrapping.Wrap } } };
            panel.Children.Add(excluded);
            panel.Children.Add(new TextBlock { Text = "Начало и конец", Opacity = 0.72, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            var head = new TextBox { Header = "Убрать в начале", PlaceholderText = "например: img_, scan_" };
            var tail = new TextBox { Header = "Убрать в конце", PlaceholderText = "например: _copy, _final" };
            var remove = new StackPanel { Spacing = 4, Children = { head, tail, new TextBlock { Text = "Значения можно перечислять через точку с запятой.", Opacity = 0.6, TextWrapping = TextWrapping.Wrap } } };
            panel.Children.Add(remove);
            var caseBox = new ComboBox { Header = "Регистр", ItemsSource = new[] { "Как есть", "нижний", "ВЕРХНИЙ", "Как в предложениях", "С начальной буквы", "camelCase", "Extra_UPPER" }, SelectedIndex = 0 };
            panel.Children.Add(caseBox);
            System.IO.FileInfo? csvFile = null;
            void UpdatePreview()
            {
                // Inputs are found by position in panel.Children: 0 is the start number, 1 the
                // digit count and 2 the CSV check box, so reordering the Add calls above breaks
                // these lookups.
                int start = (int)((panel.Children[0] as NumberBox)?.Value ?? 1);
                int digits = (int)((panel.Children[1] as NumberBox)?.Value ?? 1);
                // Duplicate characters are collapsed, e.g. "(( )" yields '(', ' ' and ')'.
                char[] charsToRemove = (excludedChars.Text ?? "").Distinct().ToArray();
                // Phrases are split on ';', trimmed, and empties dropped: "copy; (2);;" gives
                // ["copy", "(2)"].
                string[] phrases = (excludedPattern.Text ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
                string[] head2 = (head.Text ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
                string[] tail2 = (tail.Text ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
                string? csv = csvFile?.FullName;
                // Numbers run consecutively from the start value in selection order: start 5 with
                // three entries gives 5, 6, 7.
                for (int i = 0; i < requests.Length; i++) requests[i].Number = start + i;
                // The example shows the first plan that can be renamed; if none can, it keeps its
                // previous text.
                foreach (var p in ZenneDor.Operations.BulkRenamePlan.UpdatePrecomputed(plans, digits, charsToRemove, phrases, head2, tail2, (ZenneDor.Operations.BulkRenameCase)caseBox.SelectedIndex, csv))
                    if (p.CanRename) { example.Text = $"Например: {p.NewName}"; return; }
            }
            foreach (var input in new[] { (panel.Children[0] as NumberBox)! }) input.ValueChanged += (_, __) => UpdatePreview();
            foreach (var input in new[] { (panel.Children[1] as NumberBox)! }) input.ValueChanged += (_, __) => UpdatePreview();
            foreach (var input in new[] { excludedChars, excludedPattern, head, tail }) input.TextChanged += (_, __) => UpdatePreview();
            caseBox.SelectionChanged += (_, __) => UpdatePreview();
            (panel.Children[2] as CheckBox)!.Click += (_, __) =>
            {
                // Checking the box opens a file picker; unchecking drops the CSV and shows the
                // exclusion fields again.
                if ((panel.Children[2] as CheckBox)!.IsChecked == true)
                {
                    var picker = new Windows.Storage.Pickers.FileOpenPicker();
                    picker.FileTypeFilter.Add(".csv"); picker.FileTypeFilter.Add(".txt");
                    // A picker in a desktop WinUI app must be tied to a window handle before it
                    // can show.
                    WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
                    _ = picker.PickSingleFileAsync().AsTask().ContinueWith(t =>
                    {
                        // The continuation can run off the UI thread, so the result is handed to
                        // DispatcherQueue before any control is touched.
                        DispatcherQueue.TryEnqueue(() =>
                        {
                            // A picked file hides the exclusion fields and labels the box with its
                            // name; cancelling the picker unchecks the box.
                            if (t.Result is { } f) { csvFile = new System.IO.FileInfo(f.Path); excluded.Visibility = Visibility.Collapsed; (panel.Children[2] as CheckBox)!.Content = csvFile.Name; }
                            else (panel.Children[2] as CheckBox)!.IsChecked = false;
                            UpdatePreview();
                        });
                    });
                }
                else { csvFile = null; excluded.Visibility = Visibility.Visible; (panel.Children[2] as CheckBox)!.Content = "Список файлов (CSV)"; UpdatePreview(); }
            };
            // A ContentDialog in WinUI 3 needs the XamlRoot of the window that hosts it.
            var dlg = new ContentDialog { XamlRoot = Content.XamlRoot, Title = entries.Length == 1 ? "Новое имя" : $"Массовое переименование: {entries.Length}", Content = panel, PrimaryButtonText = "Переименовать", CloseButtonText = "Отмена" };
            if (await dlg.ShowAsync() != ContentDialogResult.Primary) return;
            var operations = new ZenneDor.Operations.FileOperationsService();
            var renamed = new List<ZenneDor.Operations.BulkRenamePlan>();
            foreach (var plan in plans)
            {
                if (!plan.CanRename) continue;
                // Renames run one plan at a time in selection order; an unsuccessful result stops
                // further renames.
                try { if (!operations.Rename(plan.OldPath, plan.NewName).Success) break; renamed.Add(plan); }
                catch (Exception ex)
                {
                    // An exception reports the error, refreshes only if the file is already gone,
                    // and returns before any path is remapped.
                    ShowOperationFeedback(DescribeRenameFailure(ex));
                    if (ex is IOException io && IsAlreadyGone(io)) _vm.Reload();
                    return;
                }
            }
            // Remapping runs only after the rename loop, so stored paths and tabs move together
            // once the files have been processed; only the files actually renamed are remapped.
            foreach (var plan in renamed)
                RemapRenamedPath(plan.OldPath, System.IO.Path.Combine(plan.Directory, plan.NewName));
            _vm.Reload();
        };
        return rename;
    }

    /// <summary>
    /// Moves every stored reference to oldPath, or to anything under it, over to newPath: folder
    /// labels, several database tables and open tabs.
    /// </summary>
    private void RemapRenamedPath(string oldPath, string newPath)
    {
        _services.FolderLabels.Remap(oldPath, newPath);
        // Each table and column pair is rewritten where the value equals the old path or starts
        // with it plus a backslash (char(92)), compared without case: old C:\A, new C:\B turns
        // C:\A\x.txt into C:\B\x.txt. Under SQLite's UPDATE OR REPLACE, a row whose new value hits
        // a unique constraint replaces the row it collides with.
        foreach (var item in new[] { ("favorites", "path"), ("color_tags", "path"), ("work_locations", "path"), ("recent_activity", "folder"), ("recent_activity", "file_path") })
            _services.Db.Execute($"UPDATE OR REPLACE {item.Item1} SET {item.Item2} = @new || substr({item.Item2}, length(@old) + 1) WHERE {item.Item2} = @old COLLATE NOCASE OR substr({item.Item2}, 1, length(@old) + 1) = @old || char(92) COLLATE NOCASE",
                ("@old", oldPath), ("@new", newPath));
        // Tabs follow the same prefix rule, so a tab at C:\A\sub becomes C:\B\sub.
        for (int i = 0; i < _tabs.Count; i++)
            if (_tabs[i].Path.Equals(oldPath, StringComparison.OrdinalIgnoreCase) || _tabs[i].Path.StartsWith(oldPath + @"\", StringComparison.OrdinalIgnoreCase))
                _tabs[i].Path = newPath + _tabs[i].Path[oldPath.Length..];
        RebuildTabs();
    }

    private void OnPreviewResize(double width)
    {
        // Dragging the preview to 100 units or less counts as collapsing it by hand.
        _previewCollapsedByUser = width <= 100;
        // Recording the window width at reveal lets UpdateResponsiveLayout keep the preview shown
        // even when space is short, until the window narrows.
        _revealedAtWidth = _previewCollapsedByUser ? null : Root.ActualWidth;
        if (!_previewCollapsedByUser)
        {
            // Visible widths are kept within 100–900 units and reused when the preview returns.
            _savedPreviewWidth = Math.Clamp(width, 100, 900);
            PreviewColumn.Width = new GridLength(_savedPreviewWidth);
        }
        UpdateResponsiveLayout();
    }

    private void OnRailClose(object sender, RoutedEventArgs e) => Close();
    private void OnRailMinimize(object sender, RoutedEventArgs e)
    {
        // Only an overlapped presenter can minimize; with any other presenter the click does
        // nothing.
        if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter p) p.Minimize();
    }
    private void OnRailMaximize(object sender, RoutedEventArgs e)
    {
        if (AppWindow.Presenter is not Microsoft.UI.Windowing.OverlappedPresenter p) return;
        if (p.State == Microsoft.UI.Windowing.OverlappedPresenterState.Maximized) p.Restore(); else p.Maximize();
    }

    private void OnRevealPreview(object sender, RoutedEventArgs e)
    {
        _previewCollapsedByUser = false;
        // A revealed preview opens at least 300 units wide, even if a smaller width was saved.
        _savedPreviewWidth = Math.Max(300, _savedPreviewWidth);
        _revealedAtWidth = Root.ActualWidth;
        UpdateResponsiveLayout();
    }

    private void UpdateResponsiveLayout()
    {
        // Before the first layout Root has no width, and every rule below would misjudge it.
        if (Root.ActualWidth <= 0) return;
        // The sidebar may take what is left after 520 units, within 170–520: width 900 allows 380,
        // 600 allows 170, 1200 allows 520.
        SidebarColumn.MaxWidth = Math.Clamp(Root.ActualWidth - 520, 170, 520);
        double sidebar = Math.Min(SidebarColumn.Width.Value, SidebarColumn.MaxWidth);
        // The width is saved only while the preview is really shown, so the rail width never
        // overwrites it.
        if (!_previewHidden && !_previewCollapsedByUser) _savedPreviewWidth = Math.Clamp(PreviewColumn.Width.Value, 100, 900);
        // The window is too narrow when the space left beside the sidebar, the preview and 6 more
        // units falls under 520: width 1200 with sidebar 250 and preview 400 leaves 544, but width
        // 1150 leaves 494.
        bool tooNarrow = Root.ActualWidth - sidebar - _savedPreviewWidth - 6 < 520;
        if (_revealedAtWidth is { } revealed)
        {
            // The preview stays shown at the reveal width even if too narrow; the pin clears once
            // the layout fits again or the window shrinks more than one unit below that width.
            if (!tooNarrow || Root.ActualWidth < revealed - 1) _revealedAtWidth = null; else tooNarrow = false;
        }
        // A manual collapse always wins over the width checks.
        tooNarrow |= _previewCollapsedByUser;
        // Nothing changes unless the state flips, so repeated size events do no work and the title
        // bar is restyled only on transitions.
        if (tooNarrow == _previewHidden) return;
        _previewHidden = tooNarrow;
        PreviewPane.Visibility = TitleDragRegion.Visibility = tooNarrow ? Visibility.Collapsed : Visibility.Visible;
        CollapsedPreviewRail.Visibility = tooNarrow ? Visibility.Visible : Visibility.Collapsed;
        // The system title bar is hidden together with the preview while the rail is shown.
        if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter visibility) visibility.SetBorderAndTitleBar(true, !tooNarrow);
        StyleTitleBar();
        // The column's minimum is the rail width, so it never gets narrower than the rail.
        PreviewColumn.MinWidth = PreviewRailWidth;
        PreviewColumn.Width = new GridLength(tooNarrow ? PreviewRailWidth : _savedPreviewWidth);
    }

    public ListColumnWidths ColumnWidths { get; } = new();

    private void LoadSearchHistory()
    {
        try
        {
            // A missing setting reads as "[]" and a stored JSON null as an empty list; malformed
            // JSON is caught below and also gives an empty list.
            _searchHistory = JsonSerializer.Deserialize<List<string>>(_services.Settings.Get("search.history") ?? "[]") ?? new();
        }
        catch (JsonException) { _searchHistory = new(); }
    }

    private void SaveSearchQuery()
    {
        string query = SearchBox.Text.Trim();
        if (query.Length == 0) return;
        // A repeated query moves to the front, matched without case: history ["PDF", "x"] plus
        // "pdf" becomes ["pdf", "x"].
        _searchHistory.RemoveAll(item => item.Equals(query, StringComparison.OrdinalIgnoreCase));
        _searchHistory.Insert(0, query);
        _searchHistory = _searchHistory.Take(20).ToList();
        _services.Settings.Set("search.history", JsonSerializer.Serialize(_searchHistory));
    }

    private void UpdateSearchSuggestions(bool showHistory = false)
    {
        string text = SearchBox.Text;
        // Only the text after the last comma or semicolon is completed as a file extension;
        // everything before it is kept as a prefix.
        int separator = Math.Max(text.LastIndexOf(','), text.LastIndexOf(';'));
        string token = text[(separator + 1)..].Trim().TrimStart('*', '.');
        string prefix = separator < 0 ? "" : text[..(separator + 1)] + " ";
        // For "report, *.pd" the token is "pd" and the prefix "report, ", so if SearchFormats
        // holds "pdf" the suggestion is "report, *.pdf".
        var formatSuggestions = token.Length == 0 ? Array.Empty<string>()
            : SearchFormats.Where(ext => ext.StartsWith(token, StringComparison.OrdinalIgnoreCase)).Select(ext => prefix + "*." + ext).ToArray();
        // On focus the whole history is offered; otherwise only entries containing the text, and
        // empty text matches them all.
        var historySuggestions = showHistory
            ? _searchHistory
            : _searchHistory.Where(item => item.Contains(text, StringComparison.OrdinalIgnoreCase));
        // Format suggestions come first, duplicates are removed without case, and at most 20 are
        // shown.
        string[] values = formatSuggestions.Concat(historySuggestions)
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(20).ToArray();
        SearchBox.ItemsSource = values;
        SearchBox.IsSuggestionListOpen = values.Length > 0;
    }

    private void OnSearchFocus(object sender, RoutedEventArgs e) => UpdateSearchSuggestions(showHistory: true);

    private void OnClearSearch(object sender, RoutedEventArgs e)
    {
        // The query is saved before clearing, so the cleared text still joins the history.
        SaveSearchQuery();
        // The similar/duplicate comparison becomes stale as soon as its query changes.
        if (_vm.InspectionTool == "similar")
        {
            _vm.Similarity = null;
            SimilarityFilterItem.IsEnabled = false;
            _vm.InspectionTool = "all";
        }
        SearchBox.Text = "";
        _vm.SearchText = "";
        // Closing the list after focusing keeps it shut even if focusing opens suggestions.
        SearchBox.Focus(FocusState.Programmatic);
        SearchBox.IsSuggestionListOpen = false;
    }

    private void UpdateClearSearchButton()
    {
        // Returns early while the button or the view model is still null.
        if (ClearSearchButton is null || _vm is null) return;
        bool comparison = _vm.InspectionTool == "similar";
        // The button stays visible during a similarity comparison even with empty text, because
        // clearing also ends that comparison.
        ClearSearchButton.Visibility = comparison || !string.IsNullOrEmpty(SearchBox.Text)
            ? Visibility.Visible : Visibility.Collapsed;
        string tooltip = comparison ? "Сбросить поиск похожих и текстовый запрос" : "Сбросить поиск";
        ToolTipService.SetToolTip(ClearSearchButton, tooltip);
        // The automation name matches the tooltip, so screen readers announce what the button
        // resets.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(ClearSearchButton, tooltip);
    }

    private void OnSearchLostFocus(object sender, RoutedEventArgs e)
    {
        SaveSearchQuery();
    }

    private void OnSearchSubmitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args)
    {
        // A chosen suggestion replaces the typed text before the search is applied and saved.
        if (args.ChosenSuggestion is string chosen) sender.Text = chosen;
        _vm.SearchText = sender.Text;
        SaveSearchQuery();
        sender.IsSuggestionListOpen = false;
    }

    private void OnColumnHeaderSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Keep enough room for the vertical scrollbar and a small right seam.
        ColumnWidths.Fit(Math.Max(0, e.NewSize.Width - 16));
    }

    private void OnColumnDrag(object sender, Microsoft.UI.Xaml.Controls.Primitives.DragDeltaEventArgs e)
    {
        // Each thumb's Tag holds its column index as a string, and int.Parse throws if it is
        // anything else; widths are saved on every drag delta.
        ColumnWidths.Resize(int.Parse((string)((Microsoft.UI.Xaml.Controls.Primitives.Thumb)sender).Tag), e.HorizontalChange);
        SaveColumnWidths();
    }
}
