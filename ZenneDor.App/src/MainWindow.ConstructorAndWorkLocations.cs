/*
 * Runs the main browser window: a view model backs the file views and tabs, and the window keeps a
 * remembered restored size centred in the monitor's work area across maximize and restore. The
 * constructor wires up toolbar icons, view-model events, pointer and close handlers, and opens the
 * first tab at the view model's current path. It then centres the restored size and maximizes.
 * Folder drops are read once per drag into a cached path array and only become entries in the
 * sidebar work-location list; the only file-system call is a check that each folder exists.
 * Sidebar entries are reordered through a manual pointer capture with a floating icon, and every
 * field it uses is reset by EndWorkPointerDrag.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using ZenneDor.Index;
using ZenneDor.Preview;
using System.Collections.ObjectModel;
using System.Linq;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.System;
using Windows.UI.Core;
using Windows.Storage;
using Windows.Storage.Streams;
using WinRT.Interop;
using IOPath = System.IO.Path;
using CorePoint = Windows.Foundation.Point;

namespace ZenneDor.App;

public sealed partial class MainWindow : Window
{
    private readonly CollectionViewSource _duplicateSource = new() { IsSourceGrouped = true };

    private string _sortField = "";
    private string _groupField = "";

    private readonly Canvas _marqueeOverlay = new() { IsHitTestVisible = false };
    /// <summary>
    /// The dash pattern is 4 units on and 3 off, measured in multiples of the stroke thickness.
    /// </summary>
    private readonly Rectangle _marquee = new()
    {
        StrokeThickness = 1,
        StrokeDashArray = new() { 4, 3 },
        Visibility = Visibility.Collapsed,
    };

    private readonly Canvas _operationOverlay = new() { IsHitTestVisible = false };
    private readonly TextBlock _operationText = new() { FontSize = 13, MaxWidth = 360, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly ProgressRing _operationSpinner = new()
    {
        Width = 18, Height = 18, MinWidth = 18, MinHeight = 18, IsActive = false,
    };

    private double _savedPreviewWidth = 376;

    private List<string> _searchHistory = [];

    private readonly AppServices _services = AppServices.Instance;
    private int _printPpi = 300;
    /// <summary>
    /// Stays -1 until the constructor adds the first tab and sets it to 0.
    /// </summary>
    private int _activeTab = -1;
    private string _displayedPathText = "";
    private int _previewSlideNumber = 1;

    /// <summary>
    /// Work area of the monitor the window was last maximized or restored on; CenterRestoredWindow
    /// centres within it.
    /// </summary>
    private RectInt32 _restoreWorkArea;
    /// <summary>
    /// Size to reapply when leaving maximized or minimized state, already clamped to 90% of the
    /// work area.
    /// </summary>
    private SizeInt32 _restoredWindowSize;
    /// <summary>
    /// Last observed presenter state, so OnAppWindowChanged can tell a transition into Restored
    /// from a move or resize while already Restored.
    /// </summary>
    private OverlappedPresenterState _windowState = OverlappedPresenterState.Restored;

    public MainWindow()
    {
        InitializeComponent();
        _services.ModelThumbnails.Attach(Root);
        foreach (var (button, icon) in new (Button, string)[]
        {
            (FitButton, "reference-fit-image.svg"),
            (EditorButton, "preview-editor.svg"),
            (TransformButton, "preview-rotate-left.svg"),
            (RotateRightButton, "preview-rotate-right.svg"),
            (MirrorButton, "preview-mirror.svg"),
            (FlipButton, "preview-flip.svg"),
        })
        {
            WindowToolbarColors.Apply(button);
            WindowToolbarColors.Icon(button, icon, 24);
        }
        // Each button's visibility mirrors IsEnabled now, and the registered callback runs on
        // every later IsEnabled change.
        foreach (var button in new Button[] { PreviewOpenButton, FitButton, PrintSizeButton, ConvertButton, ExtractMediaButton })
        {
            button.RegisterPropertyChangedCallback(Control.IsEnabledProperty, OnToolbarButtonEnabledChanged);
            button.Visibility = button.IsEnabled ? Visibility.Visible : Visibility.Collapsed;
        }
        PreviewDivider.ResizeRequested += OnPreviewResize;
        Title = "ZenneDor FileTouch v" + App.DisplayVersion;
        var dispatcher = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
        _vm = new MainViewModel(dispatcher, _services);
        // The review folder is created before it becomes the current path, so navigation targets a
        // folder that exists.
        if (FileTouchStartupState.IsReview)
        {
            Directory.CreateDirectory(FileTouchStartupState.ReviewFilesDirectory);
            _vm.CurrentPath = FileTouchStartupState.ReviewFilesDirectory;
            Title += " — локальный просмотр";
        }
        _vm.ReloadStarting += OnReloadStarting;
        _vm.ColumnWidths = ColumnWidths;
        LoadSearchHistory();
        LoadDisplayToggles();
        FileGrid.ItemsSource = _vm.Items;
        InitializeInspectionGroups();
        InitializeViewPosition();
        FileArea.RightTapped += OnFileRightTapped;
        FileArea.AllowDrop = FileGrid.AllowDrop = FileList.AllowDrop = false;
        // Passing true makes the handler fire even for key presses a child control already marked
        // handled.
        Root.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(OnFileCommandKey), true);
        InitSidebarLists();
        if (InstalledApps.Photoshop) OpenPs.Visibility = Visibility.Visible;
        if (InstalledApps.Illustrator) OpenAi.Visibility = Visibility.Visible;
        if (InstalledApps.PowerPoint) OpenPpt.Visibility = Visibility.Visible;
        ExtendsContentIntoTitleBar = true;
        AppWindow.TitleBar.SetDragRectangles([]);
        StyleTitleBar();
        LoadLogo();
        _vm.PropertyChanged += OnViewModelPropertyChanged;
        _vm.Items.CollectionChanged += OnItemsCollectionChanged;
        _mouseInput = new WindowMouseInput(WindowNative.GetWindowHandle(this), OnWindowWheel);
        // Closed handlers run in subscription order, so state is saved before editors, reference
        // windows, input and background work are shut down.
        Closed += OnClosedSaveState;
        Closed += OnClosedCloseEditors;
        Closed += OnClosedCloseReferences;
        Closed += OnClosedReleaseInput;
        Closed += OnClosedCancelWork;
        // Registered with handledEventsToo, so background press, move and release are seen even
        // over controls that handle pointers themselves.
        Root.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(OnBackgroundPressed), true);
        Root.AddHandler(UIElement.PointerMovedEvent, new PointerEventHandler(OnBackgroundMoved), true);
        Root.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler(OnBackgroundReleased), true);
        // Capture loss and cancellation go to the release handler, so a background gesture always
        // ends.
        Root.PointerCaptureLost += OnBackgroundReleased;
        Root.PointerCanceled += OnBackgroundReleased;
        Activated += OnWindowActivated;
        InitializeMarquee();
        InitializeShellDrag();
        InitializeOperationFeedback();
        InitializeFolderWorkflow();
        InitializeClientLicensing();
        // The first tab and active index exist before navigating, so tab-dependent refreshes find
        // a valid active tab.
        _tabs.Add(new FolderTab(_vm.CurrentPath));
        _activeTab = 0;
        _vm.NavigateTo(_vm.CurrentPath, false, false);
        UpdateNavButtons();
        UpdateBreadcrumb();
        RebuildTabs();
        // Centring happens while the window is still restored. Changed is subscribed before
        // Maximize, so the maximize is observed and the remembered size is the clamped startup
        // size.
        _restoreWorkArea = GetWindowWorkArea();
        CenterRestoredWindow(1440, 820);
        AppWindow.Changed += OnAppWindowChanged;
        if (AppWindow.Presenter is OverlappedPresenter presenter) presenter.Maximize();
    }

    private RectInt32 GetWindowWorkArea() =>
        DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Nearest).WorkArea;

    /// <summary>
    /// Clamps each side to 90% of the work area, never below 1, then centres it. For a 1366x728
    /// work area, 1440 becomes 1229 and 820 becomes 655, at offset (68, 36) from the area's origin.
    /// </summary>
    private void CenterRestoredWindow(int width, int height)
    {
        var area = _restoreWorkArea;
        width = Math.Min(width, Math.Max(1, area.Width * 9 / 10));
        height = Math.Min(height, Math.Max(1, area.Height * 9 / 10));
        _restoredWindowSize = new SizeInt32(width, height);
        AppWindow.MoveAndResize(new RectInt32(
            area.X + (area.Width - width) / 2, area.Y + (area.Height - height) / 2, width, height));
    }

    private void OnAppWindowChanged(AppWindow sender, AppWindowChangedEventArgs args)
    {
        // Only overlapped presenters have a state to track; other presenters leave the fields
        // unchanged.
        if (sender.Presenter is not OverlappedPresenter presenter) return;
        var previous = _windowState;
        _windowState = presenter.State;
        // Maximized refreshes the work area, so a later restore centres on that monitor. Entering
        // Restored from another state re-centres the remembered size. A move or resize within
        // Restored refreshes the area and records a new size only when the size changed.
        if (_windowState == OverlappedPresenterState.Maximized)
            _restoreWorkArea = GetWindowWorkArea();
        else if (_windowState == OverlappedPresenterState.Restored && previous != OverlappedPresenterState.Restored)
            CenterRestoredWindow(_restoredWindowSize.Width, _restoredWindowSize.Height);
        else if (_windowState == OverlappedPresenterState.Restored)
        {
            _restoreWorkArea = GetWindowWorkArea();
            if (args.DidSizeChange) _restoredWindowSize = sender.Size;
        }
    }

    private void LoadLogo()
    {
        // Logo failures are logged, not thrown; a missing SVG leaves the logo empty but the icon
        // is still set.
        try
        {
            var logo = IOPath.Combine(AppContext.BaseDirectory, "Assets", "FileTouch.svg");
            if (File.Exists(logo)) LogoImage.Source = new SvgImageSource(new Uri(logo));
            AppWindow.SetIcon(IOPath.Combine(AppContext.BaseDirectory, "Assets", "FileTouch.ico"));
        }
        catch (System.Exception ex) { App.Log("logo: " + ex.Message); }
    }

    private void OnCurrentFolderChanged()
    {
        SyncSidebarSelection();
        // Search, large-files and inspection boxes are disabled whenever the view model reports
        // IsComputer.
        SearchBox.IsEnabled = LargeFilesBox.IsEnabled = InspectionBox.IsEnabled = !_vm.IsComputer;
        UpdateNavButtons();
        UpdateBreadcrumb();
        // The active tab's path is written only when it differs, but the tab strip is rebuilt on
        // every folder change.
        if (_activeTab >= 0 && _activeTab < _tabs.Count && _tabs[_activeTab].Path != _vm.CurrentPath)
            _tabs[_activeTab].Path = _vm.CurrentPath;
        RebuildTabs();
    }

    // FileTouch source stays in the directory; a drop makes it reachable from
    // the persistent left-sidebar work list without moving the source asset.
    private DataPackageOperation ProposeWorkDirectoryDrop(DragEventArgs e)
    {
        // Filled only on the first call of a drag and reused until EndWorkDirectoryDrop clears it.
        // It is all or nothing: if any dropped item has no folder target, the array is empty.
        // Duplicates are removed case-insensitively, so "C:\A" and "c:\a" give one path.
        if (_workDirectoryDropPaths is null)
            using (var session = new ShellDropSession(e.DataView))
                _workDirectoryDropPaths = session.Paths.Select(DropShell.FolderTarget).ToArray() is { Length: > 0 } paths
                    && paths.All(path => path is not null)
                    ? paths.Select(path => path!).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
                    : [];
        // An empty path set always rejects; otherwise the effect comes from
        // DropShell.FolderReferenceEffect applied to the source's allowed operations.
        var operation = _workDirectoryDropPaths.Length == 0 ? DataPackageOperation.None
            : (DataPackageOperation)DropShell.FolderReferenceEffect((uint)e.AllowedOperations);
        NavAddLocation.BorderBrush = (Brush)Application.Current.Resources["ZennedorAccentLightBrush"];
        // The add-location border is shown only while the drop would be accepted.
        NavAddLocation.BorderThickness = new Thickness(operation == DataPackageOperation.None ? 0 : 1);
        e.DragUIOverride.Caption = operation == DataPackageOperation.None
            ? "" : "Добавить ссылки в Рабочие каталоги";
        return operation;
    }

    private void OnWorkDirectoryDrop(DragEventArgs e)
    {
        // Handled and a None result are set first, so any early return or exception rejects the
        // drop.
        e.Handled = true;
        e.AcceptedOperation = DataPackageOperation.None;
        try
        {
            var operation = ProposeWorkDirectoryDrop(e);
            var paths = _workDirectoryDropPaths;
            // Rejects the whole drop if any folder no longer exists at drop time.
            if (operation == DataPackageOperation.None || paths is null || !paths.All(Directory.Exists)) return;
            // HashSet.Add returns false for a folder already listed, so only new ones are stored
            // and counted. Dropping three folders, one already present, gives added=2.
            var existing = _services.WorkLocations.GetAll()
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var added = 0;
            foreach (var path in paths)
                if (existing.Add(path))
                { _services.WorkLocations.Add(path); added++; }
            // The drop is accepted even when nothing was added, and the feedback then says the
            // folders are already listed.
            e.AcceptedOperation = operation;
            RebuildWorkLocations();
            _vm.RefreshSidebar();
            App.Log($"work-directory drop: requested={paths.Length}; added={added}; effect={operation}; no filesystem operation");
            ShowOperationFeedback(added == 0
                ? "Эти папки уже есть в Рабочих каталогах"
                : $"Добавлено ссылок в Рабочие каталоги: {added}", false);
        }
        catch (System.Exception ex)
        {
            App.Log("work-directory drop failed: " + ex);
            ShowOperationFeedback("Не удалось добавить ссылки: " + ex.Message, false);
        }
        finally { EndDragTargets(); }
    }

    private void EndWorkDirectoryDrop()
    {
        // Clearing the cache makes the next drag read its data package again.
        _workDirectoryDropPaths = null;
        NavAddLocation.BorderThickness = new Thickness(0);
    }

    private void ClearWorkDropTarget()
    {
        if (_workDropTarget is not null) _workDropTarget.BorderThickness = new Thickness(0);
        _workDropTarget = null;
    }

    private void EndWorkPointerDrag()
    {
        // The source is cleared before capture is released. The capture-lost handler compares
        // against _workPointerSource, so it sees null and does not end the drag a second time.
        var source = _workPointerSource;
        _workPointerSource = null;
        if (_workDragGhost is not null) Root.Children.Remove(_workDragGhost);
        _workDragGhost = null;
        ClearWorkDropTarget();
        source?.ReleasePointerCaptures();
    }

    // WinUI 3 does not lift an item from a fixed-height ListView without a
    // large, slow in-place preview.  A pointer drag is therefore separate from
    // the library's selection/history; on release it changes only this order.
    private void EnableWorkLocationDrag(ListViewItem item, string path)
    {
        // Only a left press starts tracking. Any earlier drag is ended first, and if capture fails
        // the new one is abandoned at once. Handled stops the ListView's own press handling.
        item.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, e) =>
        {
            if (!e.GetCurrentPoint(Root).Properties.IsLeftButtonPressed) return;
            EndWorkPointerDrag();
            _workPointerStart = e.GetCurrentPoint(Root).Position;
            _workPointerSource = item;
            item.Focus(FocusState.Programmatic);
            if (!item.CapturePointer(e.Pointer)) EndWorkPointerDrag();
            e.Handled = true;
        }), true);
        item.AddHandler(UIElement.PointerMovedEvent, new PointerEventHandler((_, e) =>
        {
            // Moves from other items, or after the drag ended, are ignored; releasing the button
            // outside a release event also ends the drag.
            if (!ReferenceEquals(_workPointerSource, item)) return;
            var point = e.GetCurrentPoint(Root);
            if (!point.Properties.IsLeftButtonPressed) { EndWorkPointerDrag(); return; }
            var position = point.Position;
            if (_workDragGhost is null)
            {
                // The ghost appears only once the pointer leaves a 5-pixel box on both axes.
                // Moving 3 right and 4 down does nothing; moving 6 right starts the drag.
                if (Math.Abs(position.X - _workPointerStart.X) < 5
                    && Math.Abs(position.Y - _workPointerStart.Y) < 5) return;
                _workDragGhost = new Image
                {
                    Source = new BitmapImage(new Uri(IOPath.Combine(AppContext.BaseDirectory, "Assets", "Icons", "Folder_mini.png"))),
                    Width = 24, Height = 24,
                    Opacity = 0.85, IsHitTestVisible = false,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                };
                // Spanning every Root column with top-left alignment lets the translate place the
                // ghost 10 pixels below and right of the pointer, above other content.
                Grid.SetColumnSpan(_workDragGhost, Root.ColumnDefinitions.Count);
                Canvas.SetZIndex(_workDragGhost, 1000);
                Root.Children.Add(_workDragGhost);
            }
            _workDragGhost.RenderTransform = new TranslateTransform { X = position.X + 10, Y = position.Y + 10 };
            ClearWorkDropTarget();
            // Only rows tagged "path:" are targets. Each row gets 2 pixels of vertical slack, and
            // the lower half means insert below. For a row at top 100 with height 32, y from 98 to
            // 134 hits, and y of 116 or more is below.
            foreach (var row in SidebarList.Items.OfType<ListViewItem>().Where(row => row.Tag is string tag && tag.StartsWith("path:")))
            {
                var transform = row.TransformToVisual(Root);
                var top = transform.TransformPoint(new CorePoint());
                if (position.X < top.X || position.X > top.X + row.ActualWidth
                    || position.Y < top.Y - 2 || position.Y > top.Y + row.ActualHeight + 2) continue;
                _workDropTarget = row;
                _workDropBelow = position.Y >= top.Y + row.ActualHeight / 2;
                row.BorderBrush = (Brush)Application.Current.Resources["ZennedorLabelBrush"];
                row.BorderThickness = _workDropBelow ? new Thickness(0, 0, 0, 2) : new Thickness(0, 2, 0, 0);
                break;
            }
            e.Handled = true;
        }), true);
        item.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler((_, e) =>
        {
            if (!ReferenceEquals(_workPointerSource, item)) return;
            var dragging = _workDragGhost is not null;
            // The five-character "path:" prefix is cut off, and target and side are read before
            // EndWorkPointerDrag clears them.
            var target = (_workDropTarget?.Tag as string)?[5..];
            var below = _workDropBelow;
            EndWorkPointerDrag();
            // A release without a ghost counts as a click, not a reorder.
            if (!dragging)
            {
                // WinUI may occupy the first click with ListView's transient
                // active/focus state, so one visibly pressed entry still needs
                // the second click to open it. Clicking a different entry only
                // selects it and leaves its old selected row drawn as the odd
                // unpressed row. Once this row is already selected, one normal
                // click navigates and moves keyboard focus here.
                if (ReferenceEquals(SidebarList.SelectedItem, item)) _vm.NavigateTo(path);
                else SidebarList.SelectedItem = item;
            }
            else if (target is not null && target != path)
            {
                // The dragged path is removed first, then the target is looked up in the remaining
                // list. For [A,B,C,D], dropping A on C's lower half gives [B,C,D], C at 1, insert
                // at 2, so [B,C,A,D]. If the target is missing, no order is stored. IndexOf
                // compares exactly, not case-insensitively.
                var paths = _services.WorkLocations.GetAll();
                paths.Remove(path);
                var index = paths.IndexOf(target);
                if (index >= 0)
                {
                    paths.Insert(index + (below ? 1 : 0), path);
                    _services.WorkLocations.SetOrder(paths);
                    // The rebuild is queued, so rows are replaced after this item's handler has
                    // returned.
                    DispatcherQueue.TryEnqueue(RebuildWorkLocations);
                }
            }
            e.Handled = true;
        }), true);
        // Losing capture, cancellation or Escape ends the drag without changing the order.
        item.PointerCaptureLost += (_, _) => { if (ReferenceEquals(_workPointerSource, item)) EndWorkPointerDrag(); };
        item.PointerCanceled += (_, _) => { if (ReferenceEquals(_workPointerSource, item)) EndWorkPointerDrag(); };
        item.KeyDown += (_, e) => { if (e.Key == VirtualKey.Escape) EndWorkPointerDrag(); };
    }
}
