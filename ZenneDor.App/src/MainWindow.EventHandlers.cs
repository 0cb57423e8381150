/*
 * Holds per-tab filter state, shared UI helpers and the window's event handlers. View-model
 * property changes are routed here: filter edits are saved into the current tab and the tab strip
 * is rebuilt, while other changes refresh the status bar, similarity banner and filter controls.
 * Drag handlers clear drop targets when a shell drag ends or leaves the window. Close handlers
 * cancel or dispose background work (model WebView, thumbnails, media extraction, similarity jobs,
 * timers, mouse input) so nothing outlives the window.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.System;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using ZenneDor.Metadata;
using ZenneDor.Preview;
using Windows.ApplicationModel.DataTransfer;
using System.Diagnostics;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace ZenneDor.App;

public sealed partial class MainWindow
{
    /// <summary>
    /// Lowercase extensions without dots, split on single spaces.
    /// </summary>
    static readonly string[] SearchFormats = "ai avif bmp doc docx dwg dxf fbx gif glb gltf hdp heic heif ico jpeg jpg jxr json max obj pdf png ppt pptx psb psd stl svg tif tiff txt wdp webp xls xlsx zip".Split(' ');
    /// <summary>
    /// Each tab keeps its own filters so switching tabs can restore them.
    /// </summary>
    private sealed class FolderTab(string path)
    {
        public string Path = path, Search = "";
        public bool LargeOnly;
        /// <summary>
        /// Default large-file threshold: 100 &lt;&lt; 20 = 104,857,600 bytes, i.e. 100 MiB.
        /// </summary>
        public long Threshold = 100L << 20;
        public string Tool = "all";
        public SimilarityRequest? Similarity;
        public SimilaritySearchJob? SimilarityJob;
        /// <summary>
        /// True when the search text is not blank, LargeOnly is set, or Tool is anything but "all".
        /// </summary>
        public bool HasFilters => !(string.IsNullOrWhiteSpace(Search) && !LargeOnly) || Tool != "all";
    }

    internal static HyperlinkButton LegalLink(string label, string file, string section = "")
    {
        var link = new HyperlinkButton { Content = new TextBlock { Text = label, TextDecorations = Windows.UI.Text.TextDecorations.Underline }, FontSize = 12, Padding = new(0), HorizontalAlignment = HorizontalAlignment.Center };
        // Clears background and border brushes for the normal, hover and pressed states so only
        // the underlined text shows.
        foreach (var state in new[] { "", "PointerOver", "Pressed" }) { link.Resources["HyperlinkButtonBackground" + state] = new SolidColorBrush(Colors.Transparent); link.Resources["HyperlinkButtonBorderBrush" + state] = new SolidColorBrush(Colors.Transparent); }
        // Mailto addresses open unchanged; otherwise the file under Assets/Legal in the app folder
        // becomes a file URI with the section appended, and the shell opens it.
        link.Click += (_, _) => { var addr = file.StartsWith("mailto:", StringComparison.Ordinal) ? file : new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "Legal", file)).AbsoluteUri + section; Process.Start(new ProcessStartInfo(addr) { UseShellExecute = true }); };
        return link;
    }
    internal static Brush ResourceBrush(string key) => (Brush)Application.Current.Resources[key];
    /// <summary>
    /// The theme brush under this resource key; window code calls it as Brush("Zennedor…Brush").
    /// </summary>
    internal static Brush Brush(string key) => (Brush)Application.Current.Resources[key];

    internal static Brush ThemeBrush(string key) => (Brush)Application.Current.Resources[key];
    internal static Brush StyleBrush(string key) => (Brush)Application.Current.Resources[key];
    /// <summary>
    /// Two equal columns, since a new ColumnDefinition defaults to one star.
    /// </summary>
    internal static Grid TwoColumnGrid() { var g = new Grid { ColumnSpacing = 16 }; g.ColumnDefinitions.Add(new()); g.ColumnDefinitions.Add(new()); return g; }
    internal static Brush LookupBrush(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>
    /// Depth-first search of the visual tree; returns the first TextBlock named FileNameLabel, or
    /// null.
    /// </summary>
    internal static TextBlock? FindFileNameLabel(DependencyObject node)
    {
        if (node is TextBlock text && text.Name == "FileNameLabel")
            return text;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            if (FindFileNameLabel(VisualTreeHelper.GetChild(node, i)) is { } x) return x;
        return null;
    }
    void ToggleFolderSizes() => OnToggleFolderSizes(this, new());
    /// <summary>
    /// A stored "0" becomes "1"; any other value, including unset, becomes "0".
    /// </summary>
    void ToggleExplorerColors() => _services.Settings.Set("folders.explorerColors", _services.Settings.Get("folders.explorerColors") == "0" ? "1" : "0");
    void TogglePreview() => OnTogglePreview(this, new());
    void ClearThumbnailCache() { _services.ThumbnailCache.ClearAll(); _vm.Reload(); }
    /// <summary>
    /// The handler is always removed first, so recycled containers never stack duplicate
    /// subscriptions, and containers going to the recycle queue keep none.
    /// </summary>
    void OnItemContainerContentChanging(ListViewBase _, ContainerContentChangingEventArgs args) { args.ItemContainer.DragStarting -= OnShellDragVisualStarting; if (!args.InRecycleQueue) args.ItemContainer.DragStarting += OnShellDragVisualStarting; }
    void OnDragItemsCompleted(ListViewBase sender, DragItemsCompletedEventArgs e)
    {
        App.Log($"shell-dnd source completed: returned effect={e.DropResult}; source performs no file operation");
        EndDragTargets();
        // The drop may have moved files out of this folder, so its cached size is dropped before
        // the listing refreshes.
        if (!_vm.IsComputer) MainViewModel.InvalidateFolderSizes([_vm.CurrentPath]);
        _ = _vm.RefreshFolderAsync();
    }

    void UpdateFilterControlsEnabled() => LargeFilesBox.IsEnabled = InspectionBox.IsEnabled = SearchBox.IsEnabled = !_vm.IsComputer;
    void OnViewModelPropertyChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // _restoringTab stops a tab's own filters from being written back while they are applied;
        // saving comes before rebuilding so the headers show the new filters.
        if (!_restoringTab && e.PropertyName is "SearchText" or "LargeFilesOnly" or "LargeFileThresholdBytes" or "InspectionTool")
        {
            SaveTabFilters();
            RebuildTabs();
        }
        if (e.PropertyName == nameof(MainViewModel.CurrentPath)) OnCurrentFolderChanged();
        if (e.PropertyName == nameof(MainViewModel.LargeFilesOnly) && !_vm.LargeFilesOnly) LargeFilesBox.SelectedIndex = 0;
        if (e.PropertyName == nameof(MainViewModel.InspectionTool) && _vm.InspectionTool == "all") InspectionBox.SelectedIndex = -1;
        if (e.PropertyName == nameof(MainViewModel.SearchInProgress)) UpdateStatusBar();
        if (e.PropertyName == nameof(MainViewModel.SearchNotice)) UpdateStatusBar();
        if (e.PropertyName is nameof(MainViewModel.SearchNotice) or nameof(MainViewModel.SearchInProgress) or nameof(MainViewModel.InspectionTool)) UpdateSimilarityBanner();
        if (e.PropertyName == nameof(MainViewModel.InspectionTool)) UpdateClearSearchButton();
        // Only copied when different, so a change that came from typing in the box is not written
        // back into it.
        if (e.PropertyName == nameof(MainViewModel.SearchText) && SearchBox.Text != _vm.SearchText) SearchBox.Text = _vm.SearchText;
    }
    void OnItemsCollectionChanged(object? _, System.Collections.Specialized.NotifyCollectionChangedEventArgs __) { UpdateStatusBar(); SelectRevealedFile(); }
    void CloseModelWebViewOnClosed(object _, WindowEventArgs __) => _modelWebView?.Close();
    void CloseModelThumbnailsOnClosed(object _, WindowEventArgs __) => _services.ModelThumbnails.Close();
    void CancelMediaExtractionOnClosed(object _, WindowEventArgs __) => _mediaExtractionCts?.Cancel();
    void CancelSimilarityJobsOnClosed(object _, WindowEventArgs __) { _vm.SimilarityJob?.Cancel(); foreach (var tab in _tabs) tab.SimilarityJob?.Cancel(); }
    /// <summary>
    /// Runs first of the Closed handlers: a search typed but not yet confirmed joins the history,
    /// and the list column widths are written once more.
    /// </summary>
    void OnClosedSaveState(object _, WindowEventArgs __) { SaveSearchQuery(); SaveColumnWidths(); }
    /// <summary>
    /// Each editor's own Closed handler removes it from _editors, so the loop walks a copy.
    /// </summary>
    void OnClosedCloseEditors(object _, WindowEventArgs __) { foreach (var editor in _editors.ToArray()) editor.Close(); }
    void OnClosedCloseReferences(object _, WindowEventArgs __) { foreach (var window in _referenceWindows.ToArray()) window.Close(); }
    void OnClosedReleaseInput(object sender, WindowEventArgs e) { EndDragTargetsOnClosed(sender, e); DisposeMouseInputOnClosed(sender, e); }
    /// <summary>
    /// Cancelling _updateLifetime ends update downloads and the launcher handshake with the window.
    /// </summary>
    void OnClosedCancelWork(object sender, WindowEventArgs e)
    {
        _updateLifetime.Cancel();
        CloseModelWebViewOnClosed(sender, e);
        CloseModelThumbnailsOnClosed(sender, e);
        CancelMediaExtractionOnClosed(sender, e);
        CancelSimilarityJobsOnClosed(sender, e);
        StopOperationTimerOnClosed(sender, e);
    }
    /// <summary>
    /// A reload replaces every item, so a marquee still being dragged ends instead of selecting
    /// items that are gone.
    /// </summary>
    void OnReloadStarting() => StopMarquee();
    /// <summary>
    /// A toolbar button is shown only while it is enabled.
    /// </summary>
    void OnToolbarButtonEnabledChanged(DependencyObject sender, DependencyProperty _) => ((Control)sender).Visibility = ((Control)sender).IsEnabled ? Visibility.Visible : Visibility.Collapsed;

    void OnWindowActivated(object _, WindowActivatedEventArgs e)
    {
        // Without a pointer release after losing focus, window drags and preview panning would
        // keep following the pointer.
        if (e.WindowActivationState == WindowActivationState.Deactivated)
        {
            StopWindowDrag();
            StopPreviewPan();
        }
    }

    /// <summary>
    /// DragLeave also fires when moving onto child elements, so targets end only if the shell
    /// cursor is outside Root or cannot be read.
    /// </summary>
    void OnRootDragLeave(object _, DragEventArgs __) { if (!TryGetShellCursor(out var p) || !ShellBounds(Root).Contains(p)) EndDragTargets(); }
    void EndDragTargetsOnClosed(object _, WindowEventArgs __) => EndDragTargets();

    void ClearSearchHistory()
    {
        // Persisted as an empty JSON array; the in-memory list and the open suggestion list are
        // cleared too.
        _services.Settings.Set("search.history", "[]");
        _searchHistory.Clear();
        SearchBox.ItemsSource = null;
        SearchBox.IsSuggestionListOpen = false;
    }
    void DisposeMouseInputOnClosed(object _, WindowEventArgs __) => _mouseInput.Dispose();
    void OnOperationTimerTick(DispatcherQueueTimer _, object __) => PositionOperationFeedback();
    void StopOperationTimerOnClosed(object _, WindowEventArgs __) => _operationTimer.Stop();
    /// <summary>
    /// Offset, anchor item with its top, and selected names, for restoring a list view's position.
    /// </summary>
    private sealed record ViewPosition(double Offset, string Anchor, double AnchorTop, string[] Selected);
}
