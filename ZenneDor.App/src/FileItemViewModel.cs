/*
 * Holds what one grid cell shows for a file entry: an extension badge, an optional thumbnail, a
 * tag colour, a subtitle, a folder-size line, a similarity score and column widths. Badge,
 * ThumbnailBadge and the two visibilities are computed, not stored, so change notifications for
 * them are raised by hand when Entry or ShowFolderSize changes. ThumbSize and ThumbnailRequest
 * record the decoded and pending thumbnail heights for the thumbnail loader.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using ZenneDor.Core;

namespace ZenneDor.App;

/// <summary>Per-item state for the grid, including a cached decoded thumbnail.</summary>
public sealed partial class FileItemViewModel : ObservableObject
{
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Badge), nameof(ThumbnailBadge))]
    private FileEntry _entry = null!;

    public string FolderLabel { get; init; } = "";
    /// <summary>The subtitle's metadata portion.</summary>
    public string MetadataLabel { get; init; } = "";
    /// <summary>Grouping key for the "Same files" view; empty when not a duplicate.</summary>
    public string DuplicateGroupKey { get; init; } = "";
    /// <summary>Extra path text added to the item's search blob; empty otherwise.</summary>
    public string SearchPath { get; init; } = "";

    [ObservableProperty] private ImageSource? _thumbnail;

    [ObservableProperty] private string? _tagColor;

    /// <summary>Secondary line: metadata, or "Folder info..." for a not-yet-computed folder size.</summary>
    [ObservableProperty] private string _subtitle = "";

    /// <summary>The measured folder size (a formatted byte count) once computed. Empty until computed.</summary>
    [ObservableProperty] private string _sizeText = "";

    /// <summary>Folder-size computation state for this item.</summary>
    internal int FolderSizeLoading;

    /// <summary>Whether the folder-size line is currently enabled.</summary>
    [ObservableProperty]
    private bool _showFolderSize = true;

    partial void OnShowFolderSizeChanged(bool value)
    {
        // Without these calls, bound visibilities would keep their old values after ShowFolderSize
        // flips.
        OnPropertyChanged(nameof(SizeVisibility));
        OnPropertyChanged(nameof(SubtitleVisibility));
    }

    /// <summary>
    /// Only folders can hide the size line; for files this stays Visible even when ShowFolderSize
    /// is false.
    /// </summary>
    public Visibility SizeVisibility => Entry.IsFolder && !ShowFolderSize ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>True while the subtitle is the folder-size line.</summary>
    public bool SubtitleIsFolderSize { get; init; }
    /// <summary>
    /// A folder-size subtitle follows SizeVisibility, so turning off folder sizes hides it too.
    /// </summary>
    public Visibility SubtitleVisibility => SubtitleIsFolderSize ? SizeVisibility : Visibility.Visible;

    /// <summary>
    /// Only leading dots are removed, so ".png" gives "PNG" and ".tar.gz" gives "TAR.GZ"; an
    /// extension without a leading dot gives "".
    /// </summary>
    public string Badge => Entry.IsFolder || !Entry.Extension.StartsWith('.') ? ""
        : Entry.Extension.TrimStart('.').ToUpperInvariant();
    /// <summary>Lower-cased form of <see cref="Badge"/>.</summary>
    public string ThumbnailBadge => Badge.ToLowerInvariant();
    /// <summary>Decode height of the cached thumbnail (0 = not yet requested).</summary>
    public int ThumbSize { get; set; }
    /// <summary>Highest thumbnail size asked for while a decode was already in flight; 0 = nothing pending.</summary>
    internal int ThumbnailRequest { get; set; }
    /// <summary>Similarity score in "Similar images" sorting mode; 0 elsewhere.</summary>
    public double SimilarityScore { get; init; }

    /// <summary>Per-item mirror of the shared header's column widths.</summary>
    public required ListColumnWidths Columns { get; init; }
}
