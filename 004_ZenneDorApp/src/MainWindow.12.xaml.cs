/*
 * Runs the main browsing window. The constructor loads the JSON config before anything reads it,
 * feeds tag names to the query parser, wires the debounced save timer, the code-built list rows,
 * keyboard and search handlers, and then picks the starting folder. Settings changes are shared
 * through config and hasChanges: both the debounce tick and window close call SaveConfiguration,
 * and only when hasChanges is set. Selecting a row calls TriggerPreview, which fills the preview
 * area, moves currentMode through SwitchPreviewMode and forwards content to an open PreviewWindow.
 * RefreshLoadingStatus goes through the captured dispatcher queue, so background indexing work can
 * call it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using ZenneDor.App.Commands;
using ZenneDor.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage.Pickers;
using Windows.UI;
using WinRT.Interop;

namespace ZenneDor.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Assigned in the constructor after ItemsSource is set. LoadInitialDirectory calls
    /// vm.NavigateTo, so vm must be assigned before that call.
    /// </summary>
    private MainWindowViewModel vm;
    private bool isSearchVisible = false;
    /// <summary>
    /// The mode string that SwitchPreviewMode, TriggerPreview and TagButton_Click compare against.
    /// SwitchPreviewMode ignores a request for the value already stored here, so it always reflects
    /// the last mode accepted.
    /// </summary>
    private string currentMode = "View"; // "View", "PreviewPane", "SealWindow"
    private PreviewWindow previewWindow;
    private AppWindow appWindow;
    private readonly string configPath;
    private AppConfig config;
    /// <summary>
    /// Set to local time after each save that completes without an exception.
    /// </summary>
    private DateTime lastConfigSave = DateTime.MinValue;
    /// <summary>
    /// Restarting this timer pushes the save back, so a burst of changes results in one write once
    /// 400 ms have passed since the last start.
    /// </summary>
    private Microsoft.UI.Xaml.DispatcherTimer saveDebounce;
    /// <summary>
    /// Cleared only after AppConfig.Save returns. A failed save leaves it set, so the next tick or
    /// the window close tries again.
    /// </summary>
    private bool hasChanges = false;
    /// <summary>
    /// When true, MainList_SelectionChanged still restores focus and calls ForceClick, but it skips
    /// the notes label and the preview update.
    /// </summary>
    private bool suppressSelectionChanged = false;
    private NotePadView notePadView;
    private Shortcuts shortcuts;
    private bool isCell = false;
    private bool shiftDown = false;
    private bool ctrlDown = false;
    private bool altDown = false;
    private string viewMode = "Details"; // "Details" or "Thumbnails"
    private int scanCount = 0;
    private DispatcherQueue dq;

    // Resize state
    private bool isResizing = false;
    private string resizingColumn = null;
    private double resizeStartX = 0;
    private double resizeStartColumnWidth = 0;

    public MainWindow()
    {
        // Per-user path under local application data. AppConfig.Load and every AppConfig.Save use
        // this same path.
        configPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZenneDor", "config.json");

        // Loaded before InitializeComponent and before ApplyColumnLayout and LoadInitialDirectory,
        // because both of those read config.
        config = AppConfig.Load(configPath);

        this.InitializeComponent();

        // Load and apply query tag filter
        TagManager.Load();
        // Built from the tag names TagManager just loaded, so TagManager.Load must run first.
        // Matching is case-insensitive, so "Work" and "work" are treated as the same tag.
        QueryParser.AvailableTags = new System.Collections.Generic.HashSet<string>(
        TagManager.Tags.Keys,
            StringComparer.OrdinalIgnoreCase);

        // Only query tags with Active set reach the parser, in the order they appear in the
        // config. If none are active, TagText is an empty array.
        var activeQueryTags = config.QueryTags.Where(t => t.Active).ToList();
        QueryParser.TagText = activeQueryTags.Select(t => t.Name).ToArray();

        // Debounced save (400ms after last change)
        saveDebounce = new Microsoft.UI.Xaml.DispatcherTimer();
        // Each Tick calls Stop first, so every start of this timer produces at most one save.
        saveDebounce.Interval = TimeSpan.FromMilliseconds(400);
        saveDebounce.Tick += SaveDebounce_Tick;

        this.ExtendsContentIntoTitleBar = true;
        this.SetTitleBar(TitleBar);

        // Captured on the UI thread so that RefreshLoadingStatus can hand UI updates back to it
        // when called from thread-pool tasks.
        dq = DispatcherQueue.GetForCurrentThread();
        appWindow = this.AppWindow;

        var viewModel = new MainWindowViewModel();
        // Rows are not produced from a template. MainList_ContainerContentChanging builds each row
        // in code from its FileItemViewModel.
        MainList.ItemsSource = viewModel.View;
        MainList.ContainerContentChanging += MainList_ContainerContentChanging;

        // Runs before vm is assigned. That order works because ApplyColumnLayout reads only config
        // and named elements, never vm.
        ApplyColumnLayout(2);

        this.Activated += OnWindowActivated;
        this.vm = viewModel;

        notePadView = new NotePadView();
        NotesGrid.Children.Add(notePadView);
        NotePadView.ApplyWidthConstraint(NotesGridColumn, TagPanelGridColumn, gridConstraint: 2);

        // Setup key event handlers (PreviewKeyDown captures ALL keys including Space)
        var keyboardHandler = new KeyboardHandler(this);
        keyboardHandler.RegisterForPreviewKeyDown(RootGrid);

        SearchBox.TextChanged += SearchBox_TextChanged;

        // If shortcut loading throws anything, the window falls back to an empty shortcut set
        // instead of failing to open.
        try
        {
            LoadGeneratedShortcuts();
        }
        catch
        {
            shortcuts = Format.emptyShortcuts();
        }

        // Map config.gridMode to GridViewMode index
        int gridModeIndex = config.gridMode ? GridViewMode.QuadMode : GridViewMode.DoubleMode;
        // config.gridMode true selects QuadMode and false selects DoubleMode. No other index comes
        // from the config here.
        GridViewMode.ViewMode = gridModeIndex;

        // Must come after vm is assigned and the list is bound, because navigation fills
        // viewModel.View, which the list displays.
        LoadInitialDirectory();

        // Hooked last. On close, any change the debounce timer has not yet written is flushed.
        this.Closed += Window_Closed;
    }

    private void LoadInitialDirectory()
    {
        // "last" sentinel: skip straight to active window's last-active path
        if (config.InitialDir == "last")
        {
            // With the "last" sentinel, the pane named by ActiveWindow is tried first: "B" checks
            // RightWin then LeftWin, anything else checks LeftWin then RightWin. The first
            // non-empty folder that exists replaces InitialDir. If neither exists, InitialDir
            // keeps the sentinel value.
            string[] wins = config.ActiveWindow == "B"
                ? new[] { config.RightWin, config.LeftWin }
                : new[] { config.LeftWin, config.RightWin };
            foreach (var w in wins)
            {
                if (!string.IsNullOrEmpty(w) && Directory.Exists(w))
                {
                    config.InitialDir = w;
                    break;
                }
            }
        }

        // Priority: CLI path > config InitialDir > home
        string cliPath = App.StartupPath;
        // Example: a command-line path C:\data\a.txt that is a file opens C:\data. A path that is
        // neither a folder nor a file, or a file whose folder is missing, opens the Datasets
        // folder under the user profile.
        if (!string.IsNullOrEmpty(cliPath))
        {
            if (Directory.Exists(cliPath))
                vm.NavigateTo(cliPath);
            else if (File.Exists(cliPath))
            {
                string fileDir = Path.GetDirectoryName(cliPath);
                if (!string.IsNullOrEmpty(fileDir) && Directory.Exists(fileDir))
                    vm.NavigateTo(fileDir);
                else
                    vm.NavigateTo(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Datasets"));
            }
            else
                vm.NavigateTo(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Datasets"));
        }
        else if (!string.IsNullOrEmpty(config.InitialDir) && Directory.Exists(config.InitialDir))
            vm.NavigateTo(config.InitialDir);
        else
            vm.NavigateTo(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Datasets"));

        // Seed last-active buffers from CLI path, ensuring non-empty within root
        string dir = !string.IsNullOrEmpty(cliPath)
            ? (Directory.Exists(cliPath) ? cliPath : Path.GetDirectoryName(cliPath) ?? "")
            : "";
        // The seed folder starts as the command-line folder, or the folder of a command-line file.
        // If that is empty or missing, it becomes InitialDir when that exists, and otherwise the
        // parent of GetHomeDir(), or GetHomeDir() itself when it has no parent.
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            dir = string.IsNullOrEmpty(config.InitialDir) || !Directory.Exists(config.InitialDir)
                ? Path.GetDirectoryName(GetHomeDir()) ?? GetHomeDir()
                : config.InitialDir;
        // Only empty or missing pane folders are replaced, so a remembered LeftWin or RightWin
        // that still exists is kept. Both panes can end up seeded with the same folder.
        if (string.IsNullOrEmpty(config.LeftWin) || !Directory.Exists(config.LeftWin))
            config.LeftWin = dir;
        if (string.IsNullOrEmpty(config.RightWin) || !Directory.Exists(config.RightWin))
            config.RightWin = dir;
    }

    private void DispatcherTimer_Tick(object sender, object e)
    {
        // Each tick redraws the sort toggles, counts and search text from the view model.
        RefreshLoadingStatus();
    }

    private void Window_Closed(object sender, WindowEventArgs args)
    {
        // Save any last changes before closing
        if (hasChanges)
        {
            // Covers changes made within the last 400 ms, whose debounce tick has not fired yet.
            SaveConfiguration();
        }
    }

    private void SaveDebounce_Tick(object sender, object e)
    {
        // Stopped before saving, so a slow or failing save cannot cause a second tick from the
        // same start.
        saveDebounce.Stop();
        if (hasChanges)
        {
            SaveConfiguration();
        }
    }

    /// <summary>
    /// Apply column layout from config to the header Grid and list SelectorBar.
    /// Called on startup and when layout changes.
    /// </summary>
    public void ApplyColumnLayout(int viewMode)
    {
        // The grid-mode toggle can be used only in DoubleMode or QuadMode. Its flyout is closed on
        // every layout change.
        bool canToggle = viewMode == GridViewMode.DoubleMode || viewMode == GridViewMode.QuadMode;
        if (GridViewModeToggle != null)
        {
            GridViewModeToggle.IsOpen = false;
            GridViewModeToggle.IsEnabled = canToggle;
            GridViewModeToggle.RequestedTheme = config.lightMode ? ElementTheme.Light : ElementTheme.Dark;
        }

        // SingleMode maps to "ViewWindow" and QuadMode to "ViewAll". Every other value, DoubleMode
        // included, falls to "ViewTwo".
        VisualStateManager.GoToState(ContentGrid, viewMode switch
        {
            GridViewMode.SingleMode => "ViewWindow",
            GridViewMode.QuadMode => "ViewAll",
            _ => "ViewTwo"
        }, false);

        // Column widths are applied first, then header colours, then title bar colours.
        ApplyGridLengths();
        ApplyHeaderTheme();
        ApplyContentTheme();
    }

    private void ApplyContentTheme()
    {
        // The same fixed colour pair is used for the active and inactive states and for the
        // caption buttons, so the title bar looks the same whether or not the window has focus.
        // config.lightMode is not consulted here.
        AppWindow.TitleBar.BackgroundColor = Color.FromArgb(255, 0, 127, 169);
        AppWindow.TitleBar.ForegroundColor = Color.FromArgb(255, 0, 31, 42);
        AppWindow.TitleBar.InactiveBackgroundColor = Color.FromArgb(255, 0, 127, 169);
        AppWindow.TitleBar.InactiveForegroundColor = Color.FromArgb(255, 0, 31, 42);
        AppWindow.TitleBar.ButtonBackgroundColor = Color.FromArgb(255, 0, 127, 169);
        AppWindow.TitleBar.ButtonForegroundColor = Color.FromArgb(255, 0, 31, 42);
        AppWindow.TitleBar.ButtonInactiveBackgroundColor = Color.FromArgb(255, 0, 127, 169);
        AppWindow.TitleBar.ButtonInactiveForegroundColor = Color.FromArgb(255, 0, 31, 42);
    }

    /// <summary>
    /// Update foreground brush on controls using CustomType (accent colors) when lightMode changes.
    ///
    /// CustomType controls (StackPanel, TextBlock, Button, SelectorBarItem)
    /// use Style setters for foreground. When switching themes, these must be updated by setting the
    /// Foreground property directly. Must use `is Panel p` because StackPanel does NOT inherit Control.
    /// </summary>
    private void ApplyHeaderTheme()
    {
        // Walks upward: SecondaryHeader first, then each parent returned by
        // VisualTreeHelper.GetParent, up to the root. Returns at once if SecondaryHeader is not
        // available.
        var header = SecondaryHeader;
        if (header == null) return;

        // CRITICAL: StackPanel is CustomType, NOT Control — walk tree
        var current = (Microsoft.UI.Xaml.DependencyObject)header;
        while (current != null)
        {
            switch (current)
            {
                // The named TextBlock and Button cases are tested before the Panel case, so a
                // matching element gets the header colour rather than being treated as a
                // container.
                case Microsoft.UI.Xaml.Controls.TextBlock tb when tb.Name == "HeaderText1" || tb.Name == "HeaderText2":
                    tb.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(HeaderColor);
                    break;
                case Microsoft.UI.Xaml.Controls.Button btn when btn.Name == "ResetButton":
                    btn.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(HeaderColor);
                    break;
                // Every Panel on the chain from the header to the root gets HeaderBackground, not
                // only the header itself.
                case Microsoft.UI.Xaml.Controls.Panel p:
                    p.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(HeaderBackground);
                    break;
            }
            current = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(current);
        }

        // Update SelectorBarItem foreground (CustomType controls store their value in Foreground property)
        foreach (var item in SortCriteriaBar.Items)
        {
            // Items in SortCriteriaBar that are not SelectorBarItem are skipped.
            if (item is Microsoft.UI.Xaml.Controls.SelectorBarItem selectorItem)
            {
                selectorItem.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(HeaderColor);
            }
        }

        // Update GridViewModeToggle foreground
        GridViewModeToggle.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(HeaderColor);
    }

    /// <summary>
    /// Update column widths in the header Grid when grid dimensions change (resize/drag).
    /// </summary>
    public void ApplyGridLengths()
    {
        // Widths are listed in the header's column order: 0 Name, 1 Label, 2 Format, 3 Size, 4
        // Date, 5 Created.
        var cols = config.Layout.Columns;
        var widths = new[] { cols.Name, cols.Label, cols.Format, cols.Size, cols.Date, cols.Created };

        // The loop stops at whichever is shorter, six widths or the header's column count, so a
        // header with fewer columns takes only the leading widths.
        for (int i = 0; i < widths.Length && i < HeaderColumns.ColumnDefinitions.Count; i++)
        {
            if (HeaderColumns.ColumnDefinitions[i] is Microsoft.UI.Xaml.Controls.ColumnDefinition colDef)
            {
                // Widths are clamped to at least 30 pixels. A saved width of 12 becomes 30, while
                // 250 stays 250.
                colDef.Width = new GridLength(Math.Max(30, widths[i]));
            }
        }
    }

    public void HasChanges()
    {
    }

    /// <summary>
    /// Save the configuration to disk.
    /// </summary>
    public void SaveConfiguration()
    {
        // The sidecar write for the current folder comes first, and its result does not decide
        // whether the JSON is written. If that call throws, the JSON save is skipped as well, and
        // hasChanges stays set.
        try
        {
            // Try to sync last-active info to TFZ sidecars
            var (sidecarOk, sidecarReason) = Sidecars.SaveFromAppConfig(vm.CurrentPath, config);

            // Always save-through to JSON (backup/fallback)
            AppConfig.Save(configPath, config);
            hasChanges = false;
            lastConfigSave = DateTime.Now;
        }
        catch (Exception ex)
        {
            // Failures are only logged to debug output. The caller sees no exception and the
            // pending flag remains set.
            System.Diagnostics.Debug.WriteLine($"Failed to save config: {ex.Message}");
        }
    }

    private void MainList_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
    {
        // Re-assert focus after the Cell <-> ListView recycling dance.
        // MainList.Focus is reliable whether MainList current is Cell or ListView.
        if (isCell)
            MainList.Focus(FocusState.Programmatic);

        // Runs before the suppress check, so it happens even when selection handling is
        // suppressed.
        ForceClick(isCell); // NOTE: Passing isCell to maintain selection when there is more than one

        if (suppressSelectionChanged)
            return;

        // Only a FileItemViewModel selection updates the label and preview. Clearing the selection
        // leaves both as they were.
        if (MainList.SelectedItem is FileItemViewModel file)
        {
            // Update header
            NotesLabel.Text = $"{file.Entry.FullName}";

            // No need to update preview if it's not visible
            if (currentMode == "Grid") return;

            // Reached only when currentMode is not "Grid".
            TriggerPreview(file.Entry);
        }
    }


    /// <summary>
    /// GetPreview yields either Supported, which has a kind and text, or Unsupported, which has a
    /// reason. Any other result changes nothing.
    /// </summary>
    private void TriggerPreview(FileEntry entry)
    {
        // Check if file type is supported for preview
        Preview.PreviewResult result = Preview.GetPreview(entry.FullName);

        if (result is Preview.PreviewResult.Supported supported)
        {
            // The tag panel shows the kind's name, and the preview area shows the plain preview
            // text.
            TagPanelTextBlock.Text = supported.Kind.ToString();
            PreviewContent.Content = new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = supported.PreviewText};

            // Auto-switch from Details to the preview pane when a supported file is selected
            if (currentMode == "Details")
            {
                // A supported file selected in Details mode opens the preview pane. In any other
                // mode the current layout is kept.
                SwitchPreviewMode("PreviewPane");

                // Reset columns to 50/50 - both Grid and PreviewPane should be visible
                SetPaneWidthTo(0, 1300);
            }
            else if (previewWindow != null)
            {
                // Uses PreviewWindow's static update, which targets the most recently created
                // PreviewWindow rather than this class's previewWindow field. The field only gates
                // the call.
                PreviewWindow.UpdatePreviewContent(entry.FullName, PreviewContent);
            }
        }
        else if (result is Preview.PreviewResult.Unsupported u)
        {
            // Shows the entry's extension, for example ".xyz - Unsupported".
            NotepadLabel.Text = $"{entry.Ext} - Unsupported";

            var message = new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = $"Preview not available\n {u.Reason}\n\n",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(20),
                TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center
            };

            // The unsupported message replaces the preview content in every mode.
            PreviewContent.Content = message;

            // If PreviewWindow is open (SealWindow shortcut), update it to show error/unsupported message
            if (currentMode == "PreviewPane" && previewWindow != null)
            {
                // Only when the pane is showing and a preview window exists, the reason is wrapped
                // as a Supported plain-text result with an "Error: " prefix.
                Preview.PreviewResult errorResult = new Preview.PreviewResult.Supported(new Preview.PreviewContent.PlainText($"Error: {u.Reason}"));
                PreviewWindow.UpdatePreviewContent(
                    entry.FullName,
                    PreviewContent,
                    Preview.PreviewResult.ActionRulePreviewResult(errorResult, entry.FullName, NotepadLabel));
            }
        }
    }

    private async void TryIndexingDisk_Click(object sender, RoutedEventArgs e)
    {
        // Indexing starts only when none is running. The indexer receives the UI dispatcher queue
        // and the view model so it can report progress back on the UI thread.
        if (vm.LoadingIndex == false)
        {
            Indexer.InvokeIndexing(vm.CurrentPath, dq, vm);
            // Called immediately so the header reflects the started state without waiting for the
            // indexer.
            RefreshLoadingStatus();
        }
    }

    private async void TryIndexingMetadata_Click(object sender, RoutedEventArgs e)
    {
        // The PDF, image and document index files load on three thread-pool tasks at the same
        // time. Each task receives RefreshLoadingStatus as its callback.
        if (vm.LoadingMeta == false)
        {
            // The tasks are not awaited, so the click returns at once and exceptions inside them
            // are not observed here.
            Task.Run(() => Indexer.LoadMetadataFromJson(MetadataViewModel.GetIndexPath("metadata-pdf-index.json"), "PDF", 
                RefreshLoadingStatus));

            Task.Run(() => Indexer.LoadMetadataFromJson(MetadataViewModel.GetIndexPath("metadata-image-index.json"), "Image",
                RefreshLoadingStatus));

            Task.Run(() => Indexer.LoadMetadataFromJson(MetadataViewModel.GetIndexPath("metadata-document-index.json"), "Doc",
                RefreshLoadingStatus));

            // Refreshes right away, before any task has finished.
            RefreshLoadingStatus();
        }
    }

    /// <summary>Update header with loading status and start refresh timer</summary>
    private void RefreshLoadingStatus()
    {
        // Returns early when called before the constructor has captured the dispatcher queue.
        if (dq == null) return;

        // vm.Sort value 1 turns on only the value toggle, 2 turns on only the path toggle, and any
        // other value turns both off.
        void UpdateUI()
        {
            // Refresh toggle button state to match ViewModel
            if (vm.Sort == 1)
            {
                SortValueToggle.IsChecked = true;
                SortPathToggle.IsChecked = false;
            }
            else if (vm.Sort == 2)
            {
                SortValueToggle.IsChecked = false;
                SortPathToggle.IsChecked = true;
            }
            else
            {
                // Sort == 0 (standard name reading) ? both OFF
                SortValueToggle.IsChecked = false;
                SortPathToggle.IsChecked = false;
            }

            // Update header status
            int folderCount = MainList.Items.Cast<FileItemViewModel>().Count(item => item.Entry.IsDir);
            // Every list item is cast to FileItemViewModel. For example, 10 items with 3
            // directories gives "[7 Files, 3 Folders]".
            int fileCount = MainList.Items.Count - folderCount;
            // The folder shown is GetHomeName of the view model's current path.
            HeaderText1.Text = $"Libre File Touch - {GetHomeName(vm.CurrentPath)}  [{fileCount} Files, {folderCount} Folders]";

            // Refresh per-column colors based on current sort state
            RefreshColumnColors();

            // Update search input from ViewModel (which was loaded from config)
            if (SearchInput.Text != vm.SearchText)
                if (SearchInput.Text != vm.SearchText)
                    SearchInput.Text = vm.SearchText;              
            
            // Text is assigned only when it differs, so the SearchBox.TextChanged handler wired in
            // the constructor does not fire for text that is already there.
            if (SearchBox.Text != vm.SearchText)
                    SearchBox.Text = vm.SearchText;
        }

        // TryEnqueue returns false once the queue stops accepting work. UpdateUI then runs on the
        // calling thread, and any exception from touching controls is swallowed.
        if (dq.TryEnqueue(UpdateUI)) { /* intended no statement */ }
        // When the queue no longer accepts work, update directly
        else
        {
            try
            {
                UpdateUI();
            }
            catch
            {
                // Silently ignore - window is closing anyway
            }
        }
    }

    private void TagButton_Click(object sender, RoutedEventArgs e)
    {
        // Acts as a toggle: from Details it shows a placeholder and opens the pane, and from any
        // other mode it clears the content and returns to Details.
        if (currentMode == "Details")
        {
            PreviewContent.Content = new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = "Saved Tags View - Coming Soon",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(20),
                TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center
            };
            SwitchPreviewMode("PreviewPane");
        }
        else
        {
            PreviewContent.Content = null;
            SwitchPreviewMode("Details");
        }
    }

    private void DuplicatesButton_Click(object sender, RoutedEventArgs e)
    {
        // The content is replaced even when the pane is already open, in which case the mode
        // switch below returns early.
        PreviewContent.Content = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = "Duplicate Finder - Coming Soon",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(20),
            TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center
        };
        SwitchPreviewMode("PreviewPane");
    }

    private void RenamerButton_Click(object sender, RoutedEventArgs e)
    {
        // Same pattern as the duplicates placeholder: the content is always replaced, and the
        // switch is skipped if the pane is already showing.
        PreviewContent.Content = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = "Bulk Renamer - Coming Soon",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(20),
            TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center
        };
        SwitchPreviewMode("PreviewPane");
    }

    /// <summary>
    /// Toggle between Details and Thumbnail views
    /// </summary>
    private void ViewToggle_Click(object sender, RoutedEventArgs e)
    {
        // The button's caption names the view it would switch to next. Thumbnails are loaded only
        // when switching to the thumbnail view.
        if (isDetailsView)
        {
            // Switch to Thumbnail view
            MainList.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            ThumbnailView.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            isDetailsView = false;
            ViewModeToggle.Content = "Details";
            LoadThumbnails();
        }
        else
        {
            // Switch to Details view
            MainList.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            ThumbnailView.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            isDetailsView = true;
            ViewModeToggle.Content = "Thumbnails";
        }

        UpdateHeader();
        HasChanges(); // Persist view mode preference
    }


    // Open Settings window
    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        // A new settings window is created on every click and receives the config object and this
        // window.
        var settingsWindow = new SettingsWindow(config, this);
        settingsWindow.Activate();
    }

    /// <summary>
    /// Calculate relative path from root to full path for display.
    /// Returns ".\relative\path\filename.ext" or ".\" if root.
    /// </summary>
    private string GetRelativePath(string root, string fullPath)
    {
        // Example: root C:\data and fullPath C:\data\a\b.txt leave "\a\b.txt" after the cut, which
        // becomes ".\a\b.txt". Equal paths give ".\". A fullPath shorter than root is returned
        // unchanged.
        if (string.IsNullOrEmpty(fullPath)) return "";
        if (string.IsNullOrEmpty(root)) return fullPath;
        // The cut uses root's length only. The leading characters of fullPath are not compared
        // with root.
        if (fullPath.Length < root.Length) return fullPath;

        // Extract the part of fullPath that comes after root
        string relative = fullPath.Substring(root.Length);

        // Normalize to backslashes and ensure it starts with .\
        relative = relative.Replace('/', '\\').TrimStart('\\');

        // If empty (fullPath == root), return just ".\"
        if (string.IsNullOrEmpty(relative))
            return ".\\";

        // Return ".\relative\path\filename.ext"
        return ".\\" + relative;
    }

    // Close the preview window if it's open
    private void CloseExternalPreview_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing unless the previewWindow field is set. After closing the window it returns
        // the main view to Details.
        if (previewWindow != null)
        {
            var pwin = previewWindow;

            pwin.Close();

            SwitchPreviewMode("Details");
        }
    }

    /// <summary>
    /// Switches between Details, PreviewPane and Search modes.
    /// </summary>
    private void SwitchPreviewMode(string mode)
    {
        // Repeated requests for the current mode return early. currentMode is stored before the
        // switch, so mode names without a case here, such as "Grid" and "Notes" from the mode
        // selector, only change currentMode.
        if (mode == currentMode) return;

        currentMode = mode;

        switch (mode)
        {
            case "Details":
                ContentBox.Text = "Details";
                GridViewModeToggle.IsEnabled = true;
                VisualStateManager.GoToState(ContentGrid, "ViewTwo", false);
                // Returning to Details also closes any open preview window.
                previewWindow?.Close();
                ApplyGridLengths(); // Re-apply column widths when returning to Details view
                break;
            case "PreviewPane":
                ContentBox.Text = "Preview";
                GridViewModeToggle.IsEnabled = true;
                VisualStateManager.GoToState(ContentGrid, "ViewPane", false);
                break;
            case "Search":
                // Search only moves focus to the search box and leaves the visual state alone.
                // currentMode still becomes "Search", so the next switch to Details or PreviewPane
                // is not skipped.
                SearchBox.Focus(FocusState.Programmatic);
                break;
        }
    }

    private void LoadThumbnails()
    {
        // The thumbnail list is emptied before vm.View is walked. Non-directory entries that are
        // neither image nor media are skipped.
        ThumbnailView.Items.Clear();
        foreach (FileItemViewModel file in vm.View)
        {
            if (file.Entry.IsDir == false)
            {
                if (!file.IsImage && !file.IsMedia) continue;
            }
        }
    }

    #region File Row Layout

    private void MainList_ContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        // When a container is recycled, the detach action stored on the old row's Tag unhooks that
        // row from its item, so a reused container never reacts to the previous item's changes.
        if (args.InRecycleQueue)
        {
            if (args.ItemContainer.Content is Grid oldRow && oldRow.Tag is Action detach)
                detach();
            return;
        }

        if (args.Item is FileItemViewModel item)
        {
            // Each realization builds a fresh row. Setting Handled keeps the list from applying
            // its default content for the item.
            args.ItemContainer.Content = CreateFileRow(item);
            args.Handled = true;
        }
    }

    /// <summary>
    /// Build the detail row for one file: thumbnail and name with search path and metadata,
    /// folder label, format badge, size, modified and created dates.
    /// Column widths, thumbnail, size, entry and tag color follow the item's changes.
    /// </summary>
    private static Grid CreateFileRow(FileItemViewModel item)
    {
        // The six columns follow the header's order, so they line up with ApplyGridLengths: name,
        // label, format, size, modified, created. Their widths come from the item's Columns
        // object, not from config.
        var nameColumn = new ColumnDefinition();
        var labelColumn = new ColumnDefinition();
        var formatColumn = new ColumnDefinition();
        var sizeColumn = new ColumnDefinition();
        var dateColumn = new ColumnDefinition();
        var createdColumn = new ColumnDefinition();

        var row = new Grid();
        row.ColumnDefinitions.Add(nameColumn);
        row.ColumnDefinitions.Add(labelColumn);
        row.ColumnDefinitions.Add(formatColumn);
        row.ColumnDefinitions.Add(sizeColumn);
        row.ColumnDefinitions.Add(dateColumn);
        row.ColumnDefinitions.Add(createdColumn);

        var thumbnail = new Image();
        var folderLabelText = new TextBlock();
        var badgeText = new TextBlock();
        var sizeText = new TextBlock();
        var createdText = new TextBlock();
        var modifiedText = new TextBlock();
        var nameText = new TextBlock();
        var searchPathText = new TextBlock();
        var metadataText = new TextBlock();

        var nameLine = new StackPanel { Orientation = Orientation.Horizontal };
        nameLine.Children.Add(thumbnail);
        nameLine.Children.Add(nameText);

        var namePanel = new StackPanel();
        namePanel.Children.Add(nameLine);
        namePanel.Children.Add(searchPathText);
        namePanel.Children.Add(metadataText);

        // Column 0 holds a vertical stack: the thumbnail and name on one line, then the search
        // path, then the metadata.
        Grid.SetColumn(namePanel, 0);
        Grid.SetColumn(folderLabelText, 1);
        Grid.SetColumn(badgeText, 2);
        Grid.SetColumn(sizeText, 3);
        Grid.SetColumn(modifiedText, 4);
        Grid.SetColumn(createdText, 5);

        row.Children.Add(namePanel);
        row.Children.Add(folderLabelText);
        row.Children.Add(badgeText);
        row.Children.Add(sizeText);
        row.Children.Add(modifiedText);
        row.Children.Add(createdText);

        // Values set once
        folderLabelText.Text = item.FolderLabel;
        // The label, badge, search path and metadata are written once. Later changes to those
        // properties do not update the row.
        ToolTipService.SetToolTip(folderLabelText, item.FolderLabel);
        badgeText.Text = item.Badge;
        // The name tooltip shows the full path and is set only when Entry exists when the row is
        // built.
        if (item.Entry != null)
            ToolTipService.SetToolTip(nameText, item.Entry.FullName);
        // Visibility is set only for a non-null SearchPath. A null one leaves the TextBlock at its
        // default visibility with no text.
        if (item.SearchPath != null)
            searchPathText.Visibility = Converters.NonEmptyToVisible(item.SearchPath);
        searchPathText.Text = item.SearchPath;
        ToolTipService.SetToolTip(searchPathText, item.SearchPath);
        if (item.MetadataLabel != null)
            metadataText.Visibility = Converters.NonEmptyToVisible(item.MetadataLabel);
        metadataText.Text = item.MetadataLabel;

        // Values that follow the item
        void ApplyColumns(ListColumnWidths columns)
        {
            // A null Columns object leaves the current widths untouched.
            if (columns == null) return;
            nameColumn.Width = columns.Name;
            labelColumn.Width = columns.Label;
            formatColumn.Width = columns.Format;
            sizeColumn.Width = columns.Size;
            dateColumn.Width = columns.Date;
            createdColumn.Width = columns.Created;
        }

        void ApplyEntry(FileEntry entry)
        {
            // A null entry keeps the previous dates and name.
            if (entry == null) return;
            createdText.Text = Converters.LocalDate(entry.CreatedUtc);
            modifiedText.Text = Converters.LocalDate(entry.ModifiedUtc);
            nameText.Text = entry.Name;
        }

        void ApplyTagColor(string tagColor)
        {
            // A null tag colour keeps the current name foreground.
            if (tagColor != null)
                nameText.Foreground = Converters.LabelBrush(tagColor);
        }

        // Per-row state captured by the local functions: the Columns instance this row is
        // currently subscribed to.
        ListColumnWidths trackedColumns = null;

        void OnColumnsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Any property change on the tracked Columns object reapplies all six widths,
            // whichever width actually changed.
            ApplyColumns(trackedColumns);
        }

        void TrackColumns(ListColumnWidths columns)
        {
            // Passing the instance already tracked is a no-op, which prevents duplicate handlers.
            // Example: if Columns is replaced A to B, the row unhooks A and hooks B, so later
            // edits to A no longer touch this row. Passing null only unhooks.
            if (ReferenceEquals(columns, trackedColumns)) return;
            if (trackedColumns != null)
                ((System.ComponentModel.INotifyPropertyChanged)trackedColumns).PropertyChanged -= OnColumnsChanged;
            trackedColumns = columns;
            if (columns != null)
                ((System.ComponentModel.INotifyPropertyChanged)columns).PropertyChanged += OnColumnsChanged;
        }

        void ApplyAll()
        {
            // Tracking runs before the widths are applied, so a Columns object replaced since the
            // last update is subscribed before its widths are copied.
            TrackColumns(item.Columns);
            ApplyColumns(item.Columns);
            thumbnail.Source = item.Thumbnail;
            sizeText.Text = item.SizeText;
            sizeText.Visibility = item.SizeVisibility;
            ApplyEntry(item.Entry);
            ApplyTagColor(item.TagColor);
        }

        void OnItemChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A null or empty property name means every property may have changed, so everything
            // that follows the item is reapplied. Names not listed are ignored.
            switch (e.PropertyName)
            {
                case null:
                case "":
                    ApplyAll();
                    break;
                case "Columns":
                    TrackColumns(item.Columns);
                    ApplyColumns(item.Columns);
                    break;
                case "Thumbnail":
                    thumbnail.Source = item.Thumbnail;
                    break;
                case "SizeText":
                    sizeText.Text = item.SizeText;
                    break;
                case "SizeVisibility":
                    sizeText.Visibility = item.SizeVisibility;
                    break;
                case "Entry":
                    ApplyEntry(item.Entry);
                    break;
                case "TagColor":
                    ApplyTagColor(item.TagColor);
                    break;
            }
        }

        // Values are applied before subscribing, so the row is fully filled even if the item never
        // raises a change.
        ApplyAll();
        ((System.ComponentModel.INotifyPropertyChanged)item).PropertyChanged += OnItemChanged;

        // The detach action removes both subscriptions. Until it runs, the item's event keeps a
        // reference to this row's elements and keeps updating them.
        row.Tag = new Action(() =>
        {
            ((System.ComponentModel.INotifyPropertyChanged)item).PropertyChanged -= OnItemChanged;
            TrackColumns(null);
        });

        return row;
    }

    #endregion

    #region Folder Browser Sidebar

    /// <summary>
    /// Handle folder tree expansion - dynamically load subdirectories for every parent.
    /// </summary>
    private void FolderTreeView_Expanding(Microsoft.UI.Xaml.Controls.TreeView sender, TreeViewExpandingEventArgs args)
    {
        // Each node loads its children once. PopulatedChildren stops later expansions from reading
        // the disk again.
        if (args.Node?.Content is not TreeViewNode node) return;
        if (node.PopulatedChildren) return;

        node.Children.Clear();
        try
        {
            foreach (var dir in Directory.GetDirectories(node.FullPath))
            {
                var name = Path.GetFileName(dir);
                // Folders whose names start with a dot are left out of the tree.
                if (name.StartsWith(".")) continue;
                var child = new TreeViewNode(name, dir);
                // HasChildren is decided here, so the expand glyph can show before the child
                // itself is expanded.
                child.HasChildren = CheckHasSubdirs(dir);
                node.Children.Add(child);
            }
            node.PopulatedChildren = true;
        }
        catch
        {
            // Any exception, such as access denied, leaves the flag false so the next expansion
            // retries. Children added before the failure stay until that retry clears them.
            node.PopulatedChildren = false;
        }
    }

    /// <summary>
    /// Handle folder tree node invocation - navigate to selected directory.
    /// </summary>
    private void FolderTreeView_Invoked(Microsoft.UI.Xaml.Controls.TreeView sender, TreeViewNodeInvokedEventArgs args)
    {
        // Navigates to the invoked node's full path.
        if (args.InvokedItem is TreeViewNode node)
        {
            NavigateFolder(node.FullPath);
        }
    }

    #endregion

    #region Preview Mode Selector

    /// <summary>
    /// Switch between Grid and Preview modes using SegmentedControl.
    /// </summary>
    private void PreviewModeSelector_SelectionChanged(object sender, SegmentedSelectionChangedEventArgs e)
    {
        // Indexes 0 to 3 map to Details, Grid, PreviewPane and Notes. A null selector or any other
        // index changes nothing.
        switch (PreviewModeSelector?.SelectedIndex)
        {
            case 0: // Metadata
                ContentBox.Text = "Details";
                SwitchPreviewMode("Details");
                break;

            case 1: // Grid
                ContentBox.Text = "Grid";
                SwitchPreviewMode("Grid");
                break;

            case 2: // Preview
                ContentBox.Text = "Preview";
                SwitchPreviewMode("PreviewPane");
                break;

            case 3: // Notes
                ContentBox.Text = "Notes";
                SwitchPreviewMode("Notes");
                break;
        }
    }

    #endregion

    #region Core Preview Logic

    /// <summary>
    /// Switches between Details, Grid, PreviewPane, Notes and Search modes via visual states.
    /// </summary>
    private void SwitchPreviewModeInFileManager(string mode)
    {
        // Shares currentMode and the same early return with SwitchPreviewMode. Unlike it, this
        // method handles Grid through "ViewAll" and Notes, and returning to Details does not close
        // the preview window.
        if (mode == currentMode) return;
        currentMode = mode;

        switch (mode)
        {
            case "Details":
                ContentBox.Text = "Details";
                GridViewModeToggle.IsEnabled = true;
                VisualStateManager.GoToState(ContentGrid, "ViewTwo", false);
                ApplyGridLengths(); // Re-apply column widths when returning to Details view
                break;
            case "Grid":
                ContentBox.Text = "Grid";
                GridViewModeToggle.IsEnabled = true;
                VisualStateManager.GoToState(ContentGrid, "ViewAll", false);
                ApplyGridLengths();
                break;
            case "PreviewPane":
                ContentBox.Text = "Preview";
                GridViewModeToggle.IsEnabled = true;
                VisualStateManager.GoToState(ContentGrid, "ViewPane", false);
                break;
            case "Notes":
                // Notes only relabels the content box and keeps the current visual state.
                ContentBox.Text = "Notes";
                break;
            case "Search":
                SearchBox.Focus(FocusState.Programmatic);
                break;
        }
    }

    #endregion
}
