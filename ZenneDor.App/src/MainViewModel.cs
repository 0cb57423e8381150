/*
 * Drives one file-browser tab: it holds the current location, filters and back/forward history,
 * and rebuilds Items whenever any of them change. Navigation, property-change hooks and the search
 * debounce all end in Reload, which cancels the previous generation's token and streams entries
 * from one of several enumerators on a background task. Each entry becomes a FileItemViewModel
 * that is added on the dispatcher thread, and then its thumbnail and folder size load separately.
 * Every async callback rechecks its generation token, or per-item request counters, before
 * touching UI state, so results from a superseded reload are dropped. The folder-size cache is
 * static and shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media.Imaging;
using ZenneDor.Core;
using ZenneDor.Core.Search;
using ZenneDor.Metadata;
using ZenneDor.Preview;
using ZenneDor.Preview.Decoding;

namespace ZenneDor.App;

/// <summary>
/// Главная модель окна: путь, элементы, фильтры обзора, история и сайдбар.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    [ObservableProperty]
    private string _currentPath = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);

    public ObservableCollection<FileItemViewModel> Items { get; } = new();
    /// <summary>
    /// One shared instance is handed by reference to every item, so a width change applies to all
    /// rows.
    /// </summary>
    public ListColumnWidths ColumnWidths { get; set; } = new();

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private bool _searchInProgress;

    /// <summary>Показывать размеры папок.</summary>
    public bool ShowFolderSizes { get; private set; } = true;

    /// <summary>
    /// Grid-ness is derived from the mode, so listeners of ViewModeIndexIsGrid must be told when
    /// the mode changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ViewModeIndexIsGrid))]
    private ViewMode _viewMode = ViewMode.LargeThumbs;

    /// <summary>
    /// Default is 100 MiB, which is 104,857,600 bytes; the shown filters skip anything at or below
    /// it, so only strictly larger files pass.
    /// </summary>
    [ObservableProperty]
    private long _largeFileThresholdBytes = 100L * 1024 * 1024;

    [ObservableProperty]
    private bool _largeFilesOnly;

    [ObservableProperty]
    private bool _duplicatesOnly;

    /// <summary>
    /// Holds "all" for normal browsing, "similar", "duplicates", or another tool name that is
    /// passed through to FileInspection.
    /// </summary>
    [ObservableProperty]
    private string _inspectionTool = "all";

    [ObservableProperty]
    private string _searchNotice = "";

    /// <summary>Источник проверки похожих файлов.</summary>
    public SimilarityRequest? Similarity { get; set; }
    /// <summary>
    /// Created lazily by Reload and reused across reloads while the tool stays "similar".
    /// </summary>
    public SimilaritySearchJob? SimilarityJob { get; set; }
    public bool ShowFilePreviews { get; set; } = true;

    public bool ShowHiddenSystem { get; set; }
    public bool ShowFolderPreviews { get; set; }

    /// <summary>
    /// True only for the drive list, and false while the favourites view is shown, even if the path
    /// is still the computer pseudo-path.
    /// </summary>
    public bool IsComputer => CurrentPath == "fm://computer" && !_showFavorites;

    /// <summary>
    /// True only for an unfiltered folder listing: no favourites, no inspection tool, no search
    /// text and no large-file filter.
    /// </summary>
    public bool IsPlainFolder => !IsComputer && !_showFavorites
        && InspectionTool == "all" && string.IsNullOrWhiteSpace(SearchText) && !LargeFilesOnly;

    public ObservableCollection<string> RecentProjects { get; } = new();
    public ObservableCollection<string> FavoritePaths { get; } = new();
    public ObservableCollection<string> WorkLocationPaths { get; } = new();

    /// <summary>
    /// History is a list plus a cursor; -1 means nothing has been visited yet.
    /// </summary>
    public bool CanBack => _historyIndex > 0;
    public bool CanForward => _historyIndex >= 0 && _historyIndex < _history.Count - 1;

    private readonly List<string> _history = new();
    private int _historyIndex = -1;

    private readonly DispatcherQueue _dispatcher;
    private readonly AppServices _services;
    /// <summary>
    /// One token source per Reload generation; cancelling it invalidates every pending callback and
    /// thumbnail or size load of that generation.
    /// </summary>
    private CancellationTokenSource? _enumCts;
    /// <summary>
    /// The Reload generation whose listing has fully arrived; RefreshFolderAsync merges only into
    /// that one, so it never races the rows a running Reload still has queued.
    /// </summary>
    private CancellationTokenSource? _loadedGeneration;
    /// <summary>
    /// Pending 250 ms search-text delay; replaced on every keystroke.
    /// </summary>
    private CancellationTokenSource? _searchDebounceCts;
    private bool _showFavorites;
    /// <summary>
    /// Guards RefreshComputerAsync and RefreshFolderAsync against overlapping runs.
    /// </summary>
    private bool _refreshingFolder;
    /// <summary>
    /// Static, so sizes computed in one tab are reused by the others and by the static accessors at
    /// the bottom.
    /// </summary>
    private static readonly FolderSizeCache FolderSizes = new();

    public MainViewModel(DispatcherQueue dispatcher, AppServices services)
    {
        _dispatcher = dispatcher;
        _services = services;
        // Sidebar lists are filled at construction; Items stay empty until the first NavigateTo or
        // Reload.
        RefreshSidebar();
    }

    /// <summary>
    /// While true, Reload does nothing and search-text changes schedule no reload, so several
    /// properties can be restored without a reload per property.
    /// </summary>
    internal bool RestoringTab { get; set; }

    public event Action? FolderUpdating;
    public event Action? FolderUpdated;

    public void NavigateTo(string path, bool clearFilters = false,
        bool preserveSearch = false, bool pushHistory = true, bool restoreTabState = false)
    {
        // A restored tab keeps its own search; pushHistory = false leaves back/forward untouched.
        preserveSearch |= restoreTabState;
        // Missing folders are ignored silently, and neither history nor path changes.
        if (path != "fm://computer" && !Directory.Exists(path)) return;
        // The drive list always resets the search, large-file and tool filters.
        clearFilters |= path == "fm://computer";
        if (clearFilters)
        {
            SearchText = "";
            LargeFilesOnly = false;
            InspectionTool = "all";
            // Cancels a debounced reload that setting SearchText just queued, because Reload runs
            // directly below.
            _searchDebounceCts?.Cancel();
        }
        _showFavorites = false;
        // A '#' folder-label search is global, so it is dropped on navigation unless the caller
        // asks to keep it.
        if (!preserveSearch && SearchText.TrimStart().StartsWith('#'))
            SearchText = "";
        // Navigating after going back discards the forward entries. Example: history [A,B,C] at
        // index 0, then going to D gives [A,D] at index 1.
        if (pushHistory && _historyIndex < _history.Count - 1)
            _history.RemoveRange(_historyIndex + 1, _history.Count - _historyIndex - 1);
        // Re-navigating to the current entry adds no duplicate; the Count check short-circuits
        // before indexing at -1.
        if (pushHistory && (_history.Count == 0 || _history[_historyIndex] != path))
        {
            _history.Add(path);
            _historyIndex = _history.Count - 1;
        }
        CurrentPath = path;
        Reload();
    }

    public void Back()
    {
        // Back and Forward move only the cursor and keep the history list, so Forward can return.
        if (!CanBack) return;
        _showFavorites = false;
        _historyIndex--;
        CurrentPath = _history[_historyIndex];
        Reload();
    }

    public void Forward()
    {
        if (!CanForward) return;
        _showFavorites = false;
        _historyIndex++;
        CurrentPath = _history[_historyIndex];
        Reload();
    }

    public void RefreshSidebar()
    {
        RecentProjects.Clear();
        // Only the folders of the top ten recent projects are listed.
        foreach (var p in _services.RecentProjects.GetTop(10).Select(p => p.Folder))
            RecentProjects.Add(p);
        FavoritePaths.Clear();
        foreach (var f in _services.Favorites.GetAll())
            FavoritePaths.Add(f);
        WorkLocationPaths.Clear();
        foreach (var f in _services.WorkLocations.GetAll())
            WorkLocationPaths.Add(f);
    }

    public void ShowFavorites()
    {
        // The favourites view keeps CurrentPath and history unchanged; any later navigation clears
        // the flag.
        _showFavorites = true;
        SearchText = "";
        Reload();
    }

    public event Action? ReloadStarting;
    public event Action? ReloadCompleted;

    public void Reload()
    {
        // Callers restoring a tab must call Reload themselves after clearing RestoringTab.
        if (RestoringTab)
            return;
        ReloadStarting?.Invoke();
        // Cancelling before creating the new source means callbacks from the old generation see
        // cancellation and discard their results.
        _enumCts?.Cancel();
        _enumCts = new CancellationTokenSource();
        var ct = _enumCts.Token;
        if (IsComputer && !_showFavorites)
        {
            Items.Clear();
            SearchNotice = "";
            SearchInProgress = true;
            _ = LoadComputerAsync(ct);
            return;
        }

        var path = CurrentPath;
        // Snapshot of favourite paths taken on the UI thread, so the background enumeration does
        // not read the live service.
        var favorites = _showFavorites ? _services.Favorites.GetAll().ToArray() : null;
        var text = SearchText.Trim();
        // A '#' prefix in normal mode means a folder-label lookup. Example: "  #work " trims to
        // "#work", which gives the label "work".
        var label = InspectionTool == "all"
            && text.TrimStart().StartsWith('#')
                ? text[1..].Trim() : null;
        // A text query is parsed only when this is not a label search.
        var query = label is null && !string.IsNullOrWhiteSpace(SearchText)
            ? FileSearchQuery.Parse(SearchText) : null;
        // The size threshold applies when large-files-only is on and either an inspection tool is
        // active or this is a plain folder scan; favourites and label searches ignore it in "all"
        // mode.
        var threshold = (InspectionTool != "all"
            || favorites is null && label is null) && LargeFilesOnly
            ? LargeFileThresholdBytes : 0L;
        var tool = InspectionTool;
        var similarity = Similarity;
        // The job is built once per similarity request; later reloads such as a text change reuse
        // it instead of starting a new one.
        if (tool == "similar" && similarity is not null && SimilarityJob is null)
            SimilarityJob = new SimilaritySearchJob(path, similarity);
        var similarityJob = SimilarityJob;
        // These dictionaries are filled by the enumerators just before each yield and read by the
        // loop below on the same task, so a lookup by FullName always finds the entry.
        var matches = new Dictionary<string, SimilarityMatch>();
        var duplicates = DuplicatesOnly;
        var duplicateLabels = new Dictionary<string, string>();
        var tags = _services.ColorTags.GetAll();
        Items.Clear();
        // Items are cleared now, and SearchNotice and SearchInProgress reset, so the view empties
        // before any new result arrives.
        SearchNotice = tool == "similar" ? "Поиск похожих…" : "";
        // A plain folder listing does not show the in-progress state.
        SearchInProgress = tool != "all" || query is not null || label is not null || threshold > 0;

        _ = Task.Run(async () =>
        {
            try
            {
                // Source precedence: the similarity tool, then the duplicates flag, then any other
                // tool, then the normal scan, favourites or label search.
                var enumerable = tool == "similar"
                    ? this.EnumerateSimilarAsync(similarityJob, similarity, query, threshold,
                        matches, ct)
                    : duplicates
                    ? EnumerateDuplicatesAsync(path, query, threshold, duplicateLabels, ct)
                    : tool != "all"
                    ? FileInspection.FindAsync(path, tool, query, threshold, ct)
                    : this.EnumerateSearchEntriesAsync(
                        path, label, favorites, query, threshold, ct);
                await foreach (var e in enumerable)
                {
                    // Colour tags are resolved from the folder itself for folders and from the
                    // containing directory for files; a root path has no directory, so it gets no
                    // tag.
                    var color = e.IsFolder ? e.FullName
                        : Path.GetDirectoryName(e.FullName);
                    var tagColor = color is null ? null
                        : ColorTagService.EffectiveColor(color, tags);
                    // The view model is built on the background thread and only handed to the UI
                    // thread for insertion.
                    var vm = CreateItem(e, tagColor,
                        duplicateGroupKey: duplicates
                            ? duplicateLabels[e.FullName]
                            : "",
                        metadataLabel: tool == "similar"
                            ? $"{(similarity!.Palette ? "Палитра" : "Визуальное сходство")}: {matches[e.FullName].Score:P0}"
                            : null,
                        similarityScore: tool == "similar"
                            ? matches[e.FullName].Score : 0,
                        searchPath: tool != "all"
                            || label is not null || favorites is not null
                            || query is not null || threshold > 0
                            ? e.FullName : "");
                    // TryEnqueue is fire-and-forget; the cancellation check inside drops items
                    // from a superseded reload that were already queued.
                    _dispatcher.TryEnqueue(() =>
                    {
                        if (ct.IsCancellationRequested) return;
                        // Similarity results arrive in any order, so they are inserted in sorted
                        // position rather than appended.
                        if (tool == "similar")
                            InsertSimilarityMatch(vm);
                        else Items.Add(vm);
                    });
                    // Thumbnail and folder-size loads start without being awaited, so the
                    // enumeration is not slowed by them.
                    _ = LoadThumbnailAsync(vm, ct);
                    if (e.IsFolder)
                        _ = LoadFolderSizeAsync(vm, ct);
                    // Stops the enumeration promptly once a newer reload has cancelled this
                    // generation.
                    ct.ThrowIfCancellationRequested();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                App.Log("directory search: " + ex);
                // Only similarity errors reach the user, including the IOException thrown when no
                // reference image is chosen; other failures are only logged.
                if (tool == "similar")
                    _dispatcher.TryEnqueue(() =>
                    {
                        if (!ct.IsCancellationRequested)
                            SearchNotice = "Поиск похожих: " + ex.Message;
                    });
            }
            finally
            {
                // A superseded generation leaves SearchInProgress alone, because the newer reload
                // now owns it; ReloadCompleted fires once per surviving generation.
                _dispatcher.TryEnqueue(() =>
                {
                    if (!ct.IsCancellationRequested)
                    {
                        SearchInProgress = false;
                        // A live token means _enumCts is still this generation.
                        _loadedGeneration = _enumCts;
                        ReloadCompleted?.Invoke();
                    }
                });
            }
        }, ct);
    }

    partial void OnSearchTextChanged(string value)
    {
        if (RestoringTab)
        {
            // During a tab restore, a pending delay is dropped and no new one is started.
            _searchDebounceCts?.Cancel();
            return;
        }
        // Stale results stop immediately, while the actual reload waits for typing to pause.
        _enumCts?.Cancel();
        _searchDebounceCts?.Cancel();
        _searchDebounceCts = new CancellationTokenSource();
        var token = _searchDebounceCts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                // Each keystroke cancels the previous delay, so only the last change within 250 ms
                // triggers Reload.
                await Task.Delay(250, token);
                _dispatcher.TryEnqueue(() =>
                {
                    if (!token.IsCancellationRequested) Reload();
                });
            }
            catch (TaskCanceledException)
            {
            }
        });
    }

    partial void OnLargeFileThresholdBytesChanged(long value)
    {
        // A new threshold matters only while the filter is on.
        if (LargeFilesOnly) Reload();
    }

    partial void OnLargeFilesOnlyChanged(bool value) => Reload();

    partial void OnInspectionToolChanged(string value)
    {
        // Leaving the similarity tool cancels its job, except during a tab restore, which must
        // keep the job for the restored state.
        if (!RestoringTab && value != "similar")
        {
            SimilarityJob?.Cancel();
            SimilarityJob = null;
        }
        // Changing DuplicatesOnly triggers its own Reload through OnDuplicatesOnlyChanged, so the
        // else avoids reloading twice.
        if (DuplicatesOnly != (value == "duplicates"))
            DuplicatesOnly = value == "duplicates";
        else Reload();
    }

    partial void OnDuplicatesOnlyChanged(bool value) => Reload();

    private async Task LoadComputerAsync(CancellationToken ct)
    {
        try
        {
            // The drive catalog is read on a pool thread; the result is applied only if the view
            // is still the drive list and this generation is current.
            var drives = await Task.Run(() => DriveCatalog.Read(ct), ct);
            _dispatcher.TryEnqueue(() =>
            {
                if (ct.IsCancellationRequested || !IsComputer || _showFavorites) return;
                SetComputerItems(drives);
                SearchInProgress = false;
                ReloadCompleted?.Invoke();
            });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            App.Log("drive catalog: " + ex.Message);
            _dispatcher.TryEnqueue(() =>
            {
                if (!ct.IsCancellationRequested)
                {
                    SearchNotice = "Не удалось получить список дисков.";
                    SearchInProgress = false;
                    ReloadCompleted?.Invoke();
                }
            });
        }
    }

    private void SetComputerItems(IReadOnlyList<DriveLocation> drives)
    {
        // Drive paths are compared case-insensitively.
        var current = drives.Select(d => d.Path)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Items are merged in place: rows for vanished drives are removed and existing rows are
        // updated instead of being rebuilt.
        for (var i = Items.Count - 1; i >= 0; i--)
            if (!current.Contains(Items[i].Entry.FullName)) Items.RemoveAt(i);
        foreach (var drive in drives)
        {
            // The subtitle is "free of total" when both sizes are known, the drive type name when
            // the drive is ready without sizes, and otherwise a not-available message.
            var subtitle = drive.IsReady && drive.FreeBytes is { } free
                && drive.TotalBytes is { } total
                    ? $"{FileEntry.FormatSize(free)} свободно из {FileEntry.FormatSize(total)}"
                    : drive.IsReady ? DriveCatalog.TypeName(drive.Type)
                    : "Нет носителя или диск недоступен";
            var entry = new FileEntry
            {
                FullName = drive.Path, Name = drive.Name, Extension = "",
                IsFolder = true, SizeBytes = drive.TotalBytes ?? 0,
                CreatedUtc = DateTime.MinValue, ModifiedUtc = DateTime.MinValue
            };
            var existing = Items.FirstOrDefault(i =>
                i.Entry.FullName.Equals(drive.Path, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                existing.Entry = entry;
                existing.Subtitle = subtitle;
                existing.SizeText = subtitle;
            }
            else Items.Add(new FileItemViewModel
            {
                Entry = entry, Columns = ColumnWidths, ThumbSize = ThumbPixelSize,
                Subtitle = subtitle, SizeText = subtitle, SubtitleIsFolderSize = false,
                ShowFolderSize = true, Thumbnail = new Microsoft.UI.Xaml.Media.Imaging.SvgImageSource(
                    new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "drive.svg")))
            });
        }
    }

    private async Task RefreshComputerAsync()
    {
        // Skips the refresh while one is running or while a load is still in progress.
        if (_refreshingFolder || SearchInProgress) return;
        _refreshingFolder = true;
        // Remembers the generation; if Reload replaced _enumCts meanwhile, the drive list read
        // here is discarded.
        var generation = _enumCts;
        try
        {
            var drives = await Task.Run(() => DriveCatalog.Read(generation?.Token ?? default));
            if (!IsComputer || _showFavorites || !ReferenceEquals(generation, _enumCts)) return;
            SetComputerItems(drives);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { App.Log("drive refresh: " + ex.Message); }
        finally { _refreshingFolder = false; }
    }

    /// <summary>
    /// Brings the shown folder up to date in place: the folder is scanned again as Reload scans a
    /// plain listing, rows of vanished entries are removed, new entries are inserted at their scan
    /// position, and changed entries get their new size, dates and thumbnail. Items is never
    /// cleared, so the selection, the scroll position and an open inline rename survive, and
    /// FolderUpdating and FolderUpdated bracket the changes so the window can keep its view
    /// position. The drive list goes through RefreshComputerAsync. Searches, tools and favourites
    /// are left alone, because rerunning them on every watcher tick would restart the search.
    /// </summary>
    public async Task RefreshFolderAsync()
    {
        if (IsComputer)
        {
            await RefreshComputerAsync();
            return;
        }
        // Only a complete plain listing is merged into, and a refresh already running is not
        // overlapped.
        if (RestoringTab || !IsPlainFolder || _refreshingFolder || _enumCts is null
            || !ReferenceEquals(_enumCts, _loadedGeneration)) return;
        _refreshingFolder = true;
        // Remembers the generation; if Reload replaced _enumCts meanwhile, the scan is discarded.
        var generation = _enumCts;
        var ct = generation.Token;
        var path = CurrentPath;
        var showHidden = ShowHiddenSystem;
        try
        {
            // The same single-level scan Reload runs for a plain folder: no query, no threshold.
            var entries = await Task.Run(async () =>
            {
                var found = new List<FileEntry>();
                await foreach (var e in DirectoryScanner.FindAsync(path, null, 0, ct, showHidden))
                    found.Add(e);
                return found;
            }, ct);
            // A Reload, a filter change or navigation during the scan makes the result stale.
            if (!ReferenceEquals(generation, _enumCts) || ct.IsCancellationRequested
                || !IsPlainFolder || path != CurrentPath) return;
            var tags = _services.ColorTags.GetAll();
            FolderUpdating?.Invoke();
            try
            {
                // Rows are matched by exact path; a case-only rename therefore gets a new row with
                // its new name.
                var fresh = entries.Select(e => e.FullName).ToHashSet(StringComparer.Ordinal);
                for (var i = Items.Count - 1; i >= 0; i--)
                    if (!fresh.Contains(Items[i].Entry.FullName)) Items.RemoveAt(i);
                var shown = new Dictionary<string, FileItemViewModel>(StringComparer.Ordinal);
                foreach (var item in Items) shown.TryAdd(item.Entry.FullName, item);
                for (var i = 0; i < entries.Count; i++)
                {
                    var e = entries[i];
                    // Colour tags are resolved as Reload resolves them.
                    var color = e.IsFolder ? e.FullName : Path.GetDirectoryName(e.FullName);
                    var tagColor = color is null ? null : ColorTagService.EffectiveColor(color, tags);
                    if (!shown.TryGetValue(e.FullName, out var item))
                    {
                        // A new entry gets the row Reload would build for it in a plain listing.
                        item = CreateItem(e, tagColor);
                        Items.Insert(i, item);
                        _ = LoadThumbnailAsync(item, ct);
                        if (e.IsFolder)
                            _ = LoadFolderSizeAsync(item, ct);
                        continue;
                    }
                    // Rows before i already follow the scan order, so an existing row is never
                    // found before i; it is moved up only when the order changed.
                    if (!ReferenceEquals(Items[i], item)) Items.Move(Items.IndexOf(item), i);
                    item.TagColor = tagColor;
                    // Unchanged entries keep their row untouched; the cache key covers path, size
                    // and modification time.
                    if (item.Entry.CacheKey() == e.CacheKey()) continue;
                    item.Entry = e;
                    if (e.IsFolder)
                    {
                        // A folder keeps its icon or cover until the next Reload; only its size
                        // is read again, from the cache when still valid.
                        _ = LoadFolderSizeAsync(item, ct);
                        continue;
                    }
                    item.Subtitle = $"{e.HumanSize} · {e.ModifiedUtc.ToLocalTime():dd.MM.yyyy}";
                    item.SizeText = e.HumanSize;
                    _ = LoadThumbnailAsync(item, ct);
                }
                // Every entry now sits at its scan index, so anything past the last one is a
                // repeated row.
                while (Items.Count > entries.Count) Items.RemoveAt(Items.Count - 1);
            }
            finally { FolderUpdated?.Invoke(); }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { App.Log("folder refresh: " + ex.Message); }
        finally { _refreshingFolder = false; }
    }

    /// <summary>
    /// Builds the row Reload shows for one entry. The search parts default to what a plain listing
    /// shows (no duplicate group, no score, no search path, and the macOS note as metadata), so
    /// RefreshFolderAsync gets the same row for a new entry.
    /// </summary>
    private FileItemViewModel CreateItem(FileEntry e, string? tagColor, string duplicateGroupKey = "",
        string? metadataLabel = null, double similarityScore = 0, string searchPath = "") => new()
    {
        ShowFolderSize = ShowFolderSizes,
        SubtitleIsFolderSize = e.IsFolder,
        Entry = e,
        Columns = ColumnWidths,
        TagColor = tagColor,
        DuplicateGroupKey = duplicateGroupKey,
        MetadataLabel = metadataLabel ?? (MacMetadata.IsAppleDouble(e) ? "Служебный файл macOS" : ""),
        SimilarityScore = similarityScore,
        ThumbSize = ThumbPixelSize,
        SearchPath = searchPath,
        Subtitle = e.IsFolder ? "" : $"{e.HumanSize} · {e.ModifiedUtc.ToLocalTime():dd.MM.yyyy}",
        SizeText = e.IsFolder ? "" : e.HumanSize,
        FolderLabel = e.IsFolder
            ? _services.FolderLabels.Get(e.FullName) is { } folderLabel
                ? "#" + folderLabel : ""
            : ""
    };

    /// <summary>
    /// Pixel size requested per view mode: List 24, CompactGrid 96, LargeThumbs 180, any other mode
    /// 320.
    /// </summary>
    private int ThumbPixelSize => ViewMode switch
    {
        ViewMode.List => 24,
        ViewMode.CompactGrid => 96,
        ViewMode.LargeThumbs => 180,
        _ => 320
    };

    private async Task LoadFolderSizeAsync(FileItemViewModel vm, CancellationToken ct)
    {
        // The atomic flag allows at most one size load per item at a time; it is released in the
        // finally block.
        if (Interlocked.CompareExchange(ref vm.FolderSizeLoading, 1, 0) != 0) return;
        var path = vm.Entry.FullName;
        try
        {
            var size = await FolderSizes.GetAsync(path, ct);
            var text = FileEntry.FormatSize(size);
            _dispatcher.TryEnqueue(() =>
            {
                // The size is applied only if the item still shows the same folder and the cache
                // still holds this value, so an invalidation during the load is not overwritten.
                if (!ct.IsCancellationRequested && vm.Entry.FullName == path
                    && FolderSizes.TryGet(path, out var current) && current == size)
                {
                    vm.SizeText = text;
                    vm.Subtitle = text;
                    FolderSizeChanged?.Invoke();
                }
            });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { App.Log($"folder size {path}: {ex.Message}"); }
        finally { Interlocked.Exchange(ref vm.FolderSizeLoading, 0); }
    }

    public event Action? FolderSizeChanged;

    /// <summary>
    /// Numbers duplicate groups 1, 2, … in the order found, skipping groups at or below the
    /// threshold. Example: with a 100 MiB threshold, a 50 MB group is skipped and the next 200 MB
    /// group is labelled "1".
    /// </summary>
    private static async IAsyncEnumerable<FileEntry> EnumerateDuplicatesAsync(
        string path, FileSearchQuery? query, long threshold, Dictionary<string, string> labels,
        [EnumeratorCancellation] CancellationToken ct)
    {
        var number = 0;
        await foreach (var group in DuplicateFinder.FindAsync(path, query, ct))
        {
            if (threshold > 0 && group[0].SizeBytes <= threshold) continue;
            number++;
            foreach (var entry in group)
            {
                // The label is stored before the yield because the consumer reads it right after
                // receiving the entry.
                labels[entry.FullName] = number.ToString(
                    System.Globalization.CultureInfo.InvariantCulture);
                yield return entry;
            }
        }
    }

    private async IAsyncEnumerable<FileEntry> EnumerateSearchEntriesAsync(
        string path, string? label, string[]? favorites, FileSearchQuery? query,
        long threshold, [EnumeratorCancellation] CancellationToken ct)
    {
        // Favourites are treated as files only; missing paths are skipped and the text query, if
        // any, filters the rest.
        if (favorites is not null)
        {
            foreach (var favorite in favorites)
            {
                ct.ThrowIfCancellationRequested();
                var info = new FileInfo(favorite);
                if (!info.Exists) continue;
                var entry = new FileEntry
                {
                    FullName = info.FullName, Name = info.Name,
                    Extension = info.Extension, IsFolder = false,
                    SizeBytes = info.Length, ModifiedUtc = info.LastWriteTimeUtc,
                    CreatedUtc = info.CreationTimeUtc
                };
                if (query is null || query.Matches(entry)) yield return entry;
            }
            yield break;
        }

        if (label is null)
        {
            await foreach (var entry in DirectoryScanner.FindAsync(
                path, query, threshold, ct, ShowHiddenSystem))
                yield return entry;
            yield break;
        }

        // Label search returns folders that carry the label, as folder entries with no size or
        // dates.
        foreach (var folder in _services.FolderLabels.Find(label))
        {
            ct.ThrowIfCancellationRequested();
            var info = new DirectoryInfo(folder);
            // Local folders that no longer exist are skipped, while UNC paths and folders on
            // network drives are returned without that check; the short-circuit avoids building a
            // DriveInfo for UNC paths.
            if (!folder.StartsWith(@"\\", StringComparison.Ordinal)
                && new DriveInfo(Path.GetPathRoot(folder)!).DriveType != DriveType.Network
                && !info.Exists) continue;
            yield return new FileEntry
            {
                FullName = folder, Name = info.Name,
                Extension = "", IsFolder = true,
                SizeBytes = 0, ModifiedUtc = DateTime.MinValue, CreatedUtc = DateTime.MinValue
            };
        }
    }

    private async IAsyncEnumerable<FileEntry> EnumerateSimilarAsync(
        SimilaritySearchJob? job, SimilarityRequest? request, FileSearchQuery? query,
        long threshold, Dictionary<string, SimilarityMatch> matches,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // This exception is caught in Reload and its message is shown in SearchNotice.
        if (request is null || job is null)
            throw new IOException("Выберите изображение и команду «Найти похожее».");
        // Job progress is pushed to SearchNotice on the UI thread unless this generation is
        // cancelled.
        void OnJobChanged() => _dispatcher.TryEnqueue(() =>
        {
            if (!ct.IsCancellationRequested) SearchNotice = job.Notice;
        });
        job.Changed += OnJobChanged;
        var displayed = 0;
        SimilarityResult result;
        try
        {
            // Shows the job's current notice at once, before any Changed event arrives.
            OnJobChanged();
            await foreach (var match in job.ReadMatchesAsync(ct))
            {
                ct.ThrowIfCancellationRequested();
                // Matches are refiltered here for existence, size threshold and text query, so a
                // reused job can serve different filters.
                if (!File.Exists(match.Entry.FullName) ||
                    (threshold > 0 && match.Entry.SizeBytes <= threshold) ||
                    (query is not null && !query.Matches(match.Entry))) continue;
                displayed++;
                // Stored before the yield so the consumer can read the score for this entry.
                matches[match.Entry.FullName] = match;
                yield return match.Entry;
            }
            // Waits for the job to finish so the summary can report checked and skipped counts.
            result = await job.Completion.WaitAsync(ct);
        }
        finally
        {
            // Unsubscribes even on cancellation or error, so a long-lived job does not keep
            // calling into this generation.
            job.Changed -= OnJobChanged;
        }
        _dispatcher.TryEnqueue(() =>
        {
            if (!ct.IsCancellationRequested)
                SearchNotice = $"Похожих: {displayed} · Проверено: {result.Checked} · Пропущено: {result.Skipped} · Образец: {request.Reference.Name}";
        });
    }

    /// <summary>
    /// Binary search keeping Items ordered by score descending, with ties ordered by path ascending
    /// (case-insensitive); an equal item goes after existing ones. Example: scores [0.9, 0.7 "a",
    /// 0.5] with 0.7 "b" inserted, the search ends at low 2, giving [0.9, 0.7a, 0.7b, 0.5].
    /// </summary>
    private void InsertSimilarityMatch(FileItemViewModel item)
    {
        var low = 0;
        var high = Items.Count;
        while (low < high)
        {
            var mid = low + (high - low) / 2;
            var current = Items[mid];
            if (current.SimilarityScore > item.SimilarityScore
                || current.SimilarityScore == item.SimilarityScore
                && StringComparer.OrdinalIgnoreCase.Compare(
                    current.Entry.FullName, item.Entry.FullName) <= 0)
                low = mid + 1;
            else high = mid;
        }
        Items.Insert(low, item);
    }

    private async Task LoadThumbnailAsync(FileItemViewModel vm, CancellationToken ct)
    {
        var entry = vm.Entry;
        var identity = entry.CacheKey();
        // Captures the global version and bumps this item's request counter; a later request for
        // the same item makes this one stale.
        var version = _thumbnailVersion;
        var request = ++vm.ThumbnailRequest;
        // A result is applied only while the token is live, the item's latest request is this one,
        // it still shows the same entry, and, for files only, no RefreshFilePreviews has happened
        // since.
        bool Current() =>
            !ct.IsCancellationRequested && (entry.IsFolder || version == _thumbnailVersion)
            && request == vm.ThumbnailRequest && vm.Entry.CacheKey() == identity;
        try
        {
            if (entry.IsFolder)
            {
                _dispatcher.TryEnqueue(() =>
                {
                    if (!Current()) return;
                    // A stock icon appears at once: the cover icon when folder previews are on,
                    // otherwise the mini icon for sizes up to 96 px and the large one above.
                    var name = ShowFolderPreviews ? "Folder_cover.png"
                        : vm.ThumbSize <= 96 ? "Folder_mini.png" : "Folder_max.png";
                    vm.Thumbnail = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(
                        new Uri(Path.Combine(AppContext.BaseDirectory,
                            "Assets", "Icons", name)));
                });
                if (ShowFolderPreviews)
                {
                    var cover = await _services.Thumbnails.GetFolderCoverAsync(
                        entry.FullName, vm.ThumbSize, Path.Combine(AppContext.BaseDirectory,
                            "Assets", "Icons", "Folder_cover.png"), ct);
                    if (cover is not null) _dispatcher.TryEnqueue(
                        async () =>
                        {
                            // Current() is rechecked after the async decode because the item may
                            // have changed meanwhile.
                            if (!Current() || !ShowFolderPreviews) return;
                            var image = await ImageHelpers.FromPngAsync(cover);
                            if (image is not null && Current() && ShowFolderPreviews)
                                vm.Thumbnail = image;
                        });
                }
            }
            else
            {
            // PPTX settings fall back to Auto and slide 2 when missing or unparsable;
            // with file previews off, a generated placeholder capped at 256 px is used.
            var bytes = ShowFilePreviews
                ? (await _services.Thumbnails.GetThumbnailAsync(entry,
                    ThumbPixelSize, Enum.TryParse<PptxThumbMode>(
                        _services.Settings.Get("preview.pptx.mode"),
                        out var mode) ? mode : PptxThumbMode.Auto,
                    int.TryParse(_services.Settings.Get("preview.pptx.slide"),
                        out var slide) ? slide : 2, ct)).PngBytes
                : PlaceholderGenerator.Create(entry,
                    Math.Min(ThumbPixelSize, 256)).PngBytes;
            _dispatcher.TryEnqueue(async () =>
            {
                if (!Current()) return;
                var image = await ImageHelpers.FromPngAsync(bytes);
                if (image is not null && Current()) vm.Thumbnail = image;
            });
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { App.Log($"thumbnail {vm.Entry.Name}: {ex.Message}"); }
    }

    /// <summary>
    /// Bumped only by RefreshFilePreviews; folder thumbnails ignore it.
    /// </summary>
    private int _thumbnailVersion;
    public void RefreshFolderPreviews()
    {
        // Folder thumbnails reload under the current generation's token, or no token when nothing
        // has loaded yet.
        foreach (var item in Items.Where(item => item.Entry.IsFolder))
            _ = LoadThumbnailAsync(item, _enumCts?.Token ?? default);
    }
    public void RefreshFilePreviews()
    {
        // Invalidates every in-flight file thumbnail started before this call.
        _thumbnailVersion++;
        foreach (var item in Items.Where(item => !item.Entry.IsFolder))
            _ = LoadThumbnailAsync(item, _enumCts?.Token ?? default);
    }
    /// <summary>Обновляет превью только указанного файла,
    /// без пересоздания остальных превью.</summary>
    public void RefreshFileThumbnail(string path)
    {
        // Reloads only the matching file (case-insensitive path) without bumping the version, so
        // other thumbnails stay valid.
        if (!ShowFilePreviews) return;
        foreach (var item in Items.Where(item => !item.Entry.IsFolder
            && item.Entry.FullName.Equals(path, StringComparison.OrdinalIgnoreCase)))
            _ = LoadThumbnailAsync(item, _enumCts?.Token ?? default);
    }
    public void SetFolderSizesVisible(bool visible)
    {
        ShowFolderSizes = visible;
        // Drive rows keep showing their subtitle; only folder views follow the setting.
        if (!IsComputer) foreach (var item in Items) item.ShowFolderSize = visible;
    }
    public bool ViewModeIndexIsGrid => ViewMode is not ViewMode.List;
    /// <summary>
    /// Reads the shared static cache without starting a computation.
    /// </summary>
    public static bool TryGetFolderSize(string path, out long size)
        => FolderSizes.TryGet(path, out size);

    /// <summary>
    /// Clears entries in the shared cache; items already shown keep their text until their size is
    /// loaded again.
    /// </summary>
    public static void InvalidateFolderSizes(params string[] paths)
        => FolderSizes.Invalidate(paths);

    /// <summary>
    /// Records the opened file in the recent-projects service, which feeds RefreshSidebar.
    /// </summary>
    public void LogOpened(string filePath) => _services.RecentProjects.LogFileOpened(filePath);
}
