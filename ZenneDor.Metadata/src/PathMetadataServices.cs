/*
 * Stores per-path user metadata in the shared Index.Database: color tags with optional category
 * names per color, a timestamped favorites list, and folder labels with a suggestion history.
 * ColorTagService reads tags in bulk so EffectiveColor can walk ancestors in memory without more
 * queries. FolderLabelService stores a disk identity next to each label, and RefreshPaths uses it
 * to move labels to a folder's new path. Get and Find hide labels whose path now holds a different
 * folder. A single lock serializes label writes, history updates and refreshes.
 */
namespace ZenneDor.Metadata;

public sealed record ColorTag(string Path, string Color, string? CategoryName);

public sealed record SeasonPalette(string Name, string[] Colors);

public sealed class ColorTagService
{
    private readonly Index.Database _db;
    public ColorTagService(Index.Database db)
    {
        _db = db;
        // Each instance builds its own four palettes of fifteen colors each, in a fixed order that
        // AllColors keeps.
        SeasonPalettes = new List<SeasonPalette>
        {
            new("Весна", ["#FFD1DC", "#FFB6A3", "#FFD357", "#FFF27A", "#B7E27D", "#8FDCA8", "#7EDFCC", "#AEE3FF", "#97C6F2", "#D6B7F5", "#FFA66B", "#FFC89A", "#BDE3D6", "#CDEFA7", "#FFE08A"]),
            new("Лето", ["#FF5C8A", "#E33D9C", "#9D6BFF", "#5D6BFF", "#2E7DFF", "#16C7C7", "#00B4A6", "#3DBFA6", "#66D36E", "#A6E34A", "#FFC93A", "#FF8A3D", "#FF5E6E", "#C2185B", "#B06CD7"]),
            new("Осень", ["#C55A11", "#E28C20", "#D9A22E", "#8DA039", "#4C6F63", "#A14B2A", "#C36A3D", "#6D7F34", "#3E5A2C", "#4B6C7F", "#B5892B", "#8B5E34", "#8F6A5E", "#6E4C6E", "#9A3F2D"]),
            new("Зима", ["#E6CCD5", "#C1A7B6", "#B7C0E0", "#C9D6EB", "#8DA1B9", "#B7D4DB", "#86A6AC", "#A7B7A1", "#A3A88C", "#DAD7C2", "#D3D7DE", "#AAB2BE", "#7D8796", "#596B7C", "#3F4958"])
        };
    }
    public List<SeasonPalette> SeasonPalettes { get; }
    /// <summary>
    /// Concatenates palettes in list order, so 60 entries, and a color appearing in two palettes
    /// would appear twice.
    /// </summary>
    public IEnumerable<string> AllColors => SeasonPalettes.SelectMany(p => p.Colors);

    public ColorTag? Get(string path)
    {
        // The LEFT JOIN keeps tags whose color has no category row, giving a null CategoryName; no
        // matching row yields null.
        return _db.Query("SELECT t.path, t.color, c.name\nFROM color_tags t\nLEFT JOIN color_categories c ON c.color = t.color\nWHERE t.path = @p", r => new ColorTag(r.GetString(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2)), ("@p", path)).FirstOrDefault();
    }

    public Dictionary<string, ColorTag> GetAll()
    {
        // ToDictionary throws if the query ever returns the same path twice.
        return _db.Query("SELECT t.path, t.color, c.name\nFROM color_tags t\nLEFT JOIN color_categories c ON c.color = t.color", r => new ColorTag(r.GetString(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2))).ToDictionary(t => t.Path, t => t);
    }

    /// <summary>
    /// Effective display color for a path: its own tag when present, else the
    /// nearest ancestor's tag from the given map, else null.
    /// </summary>
    public static string? EffectiveColor(string path, IReadOnlyDictionary<string, ColorTag> tags)
    {
        // Lookups use the map's own comparer, so paths must be spelled as stored. Example: for
        // C:\a\b\c with only C:\a tagged, the loop checks C:\a\b and then returns C:\a's color.
        if (tags.TryGetValue(path, out ColorTag? own))
            return own.Color;
        string? cur = Parent(path);
        // Stops when Parent yields null or empty at the root, returning null if no ancestor
        // matched.
        while (!string.IsNullOrEmpty(cur))
        {
            if (tags.TryGetValue(cur, out ColorTag? anc))
                return anc.Color;
            cur = Parent(cur);
        }
        return null;
    }
    internal static string? Parent(string p)
    {
        // Without trimming, GetDirectoryName of C:\a\b\ returns C:\a\b, so the first step would
        // not move up.
        string trimmed = p.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
        return System.IO.Path.GetDirectoryName(trimmed);
    }

    public void Set(string path, string color) => _db.Execute("INSERT OR REPLACE INTO color_tags(path, color) VALUES(@p, @c)", ("@p", path), ("@c", color));
    public void Remove(string path) => _db.Execute("DELETE FROM color_tags WHERE path = @p", ("@p", path));

    public void SetCategoryName(string color, string name) => _db.Execute("INSERT OR REPLACE INTO color_categories(color, name) VALUES(@c, @n)", ("@c", color), ("@n", name));

    public string? GetCategoryName(string color)
    {
        return _db.Scalar<string?>("SELECT name FROM color_categories WHERE color = @c", ("@c", color));
    }

    public Dictionary<string, string> GetAllCategoryNames()
    {
        return _db.Query("SELECT color, name FROM color_categories", r => (r.GetString(0), r.GetString(1))).ToDictionary(x => x.Item1, x => x.Item2);
    }
}

public sealed class FavoriteService
{
    private readonly Index.Database _db;
    public FavoriteService(Index.Database db) => _db = db;
    /// <summary>
    /// Round-trip "O" UTC strings sort lexically in time order, so this lists the newest favorite
    /// first.
    /// </summary>
    public List<string> GetAll() => _db.Query("SELECT path FROM favorites ORDER BY added_at DESC", r => r.GetString(0));
    public bool IsFavorite(string path) => _db.Scalar<long>("SELECT COUNT(*) FROM favorites WHERE path = @p", ("@p", path)) > 0;
    /// <summary>
    /// If the insert hits a uniqueness constraint, OR IGNORE skips it and the entry keeps its
    /// earlier added_at.
    /// </summary>
    public void Add(string path) => _db.Execute("INSERT OR IGNORE INTO favorites(path, added_at) VALUES(@p, @t)", ("@p", path), ("@t", DateTime.UtcNow.ToString("O")));
    public void Remove(string path) => _db.Execute("DELETE FROM favorites WHERE path = @p", ("@p", path));
    /// <summary>
    /// The check and the write are separate statements with no lock around them.
    /// </summary>
    public void Toggle(string path) { if (IsFavorite(path)) Remove(path); else Add(path); }
}

public sealed class FolderLabelService
{
    private readonly Index.Database _db;
    /// <summary>
    /// Starts at DateTime.MinValue, so the first RefreshPaths call is never throttled.
    /// </summary>
    private DateTime _lastRefresh;
    public FolderLabelService(Index.Database db)
    {
        _db = db;
        // Running a refresh here captures identities for labels that lack one and moves labels
        // whose folders were relocated.
        RefreshPaths();
    }
    private const string HistoryKey = "folders.labelHistory";
    private readonly object _sync = new();
    /// <summary>
    /// Full path without a trailing separator, so C:\a\ and C:\a map to the same key.
    /// </summary>
    static string NormalizePath(string path)=>Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    public string? Get(string path)
    {
        RefreshPaths();
        path=NormalizePath(path);
        var current = _db.Query("SELECT l.label, i.volume, i.file_id, i.serial, i.created FROM folder_labels l LEFT JOIN folder_label_identity i ON l.path=i.path WHERE l.path=@p",
            r => (r.GetString(0), r.IsDBNull(1) ? null : new FolderIdentity(r.GetString(1), r.GetString(2), (uint)r.GetInt64(3), r.GetInt64(4))),("@p", path)).FirstOrDefault();
        // With no row, FirstOrDefault gives (null, null) and null is returned. The label is also
        // hidden when a stored identity differs from the folder now at the path. If no identity
        // can be captured, the label is still returned.
        return current.Item2 is not null && WindowsFolderIdentity.Capture(path) is { } identity && identity != current.Item2 ? null : current.Item1;
    }

    public void Set(string path, string label)
    {
        path = NormalizePath(path);
        // Example: " #work " becomes "work"; an empty result deletes the label.
        label = label.Trim().TrimStart('#').Trim();
        lock (_sync)
        {
            // The old identity is cleared first so SaveIdentity records the folder currently at
            // the path.
            _db.Execute("DELETE FROM folder_label_identity WHERE path = @p", ("@p", path));
            if (label.Length == 0) _db.Execute("DELETE FROM folder_labels WHERE path = @p", ("@p", path));
            else
            {
                _db.Execute("INSERT OR REPLACE INTO folder_labels(path, label) VALUES(@p, @l)", ("@p", path), ("@l", label));
                SaveIdentity(path);
                var history = ReadHistory();
                // Case-insensitive removal then insertion at front keeps one copy per label, most
                // recent first; only 50 are saved.
                history.RemoveAll(value => value.Equals(label, StringComparison.OrdinalIgnoreCase));
                history.Insert(0, label);
                new Index.SettingsStore(_db).Set(HistoryKey, System.Text.Json.JsonSerializer.Serialize(history.Take(50)));
            }
        }
    }
    public IReadOnlyList<string> Suggest(string text)
    {
        string term = text.Trim().TrimStart('#').Trim();
        lock (_sync)
        {
            // History entries come before stored labels, and Distinct keeps the first spelling.
            // Matching is by substring, so an empty text matches everything, capped at 20.
            return ReadHistory().Concat(_db.Query("SELECT DISTINCT label FROM folder_labels ORDER BY label", r => r.GetString(0)))
                .Distinct(StringComparer.OrdinalIgnoreCase).Where(label => label.Contains(term, StringComparison.OrdinalIgnoreCase)).Take(20).ToArray();
        }
    }
    private List<string> ReadHistory()
    {
        // A missing setting, a JSON "null" or malformed JSON all give an empty list; blank entries
        // are dropped.
        try { return System.Text.Json.JsonSerializer.Deserialize<List<string>>(new Index.SettingsStore(_db).Get(HistoryKey) ?? "[]")?.Where(value => !string.IsNullOrWhiteSpace(value)).Take(50).ToList() ?? []; }
        catch (System.Text.Json.JsonException) { return []; }
    }
    /// <summary>
    /// The forced refresh remaps moved folders first, and Get then drops rows whose path holds a
    /// different folder. Get's own refresh is throttled because the forced one just reset the
    /// timer.
    /// </summary>
    public List<string> Find(string label) { RefreshPaths(force: true); return _db.Query("SELECT path, label FROM folder_labels ORDER BY path", r => (r.GetString(0), r.GetString(1))).Where(row => row.Item2.Equals(label.Trim().TrimStart('#').Trim(), StringComparison.OrdinalIgnoreCase)).Where(row => Get(row.Item1) is not null).Select(row => row.Item1).ToList(); }
    public bool RefreshPaths(bool force = false)
    {
        lock (_sync)
        {
            // Unforced calls run at most once per second; a call 0.4 s after the last returns
            // false without scanning.
            if (!force && DateTime.UtcNow - _lastRefresh < TimeSpan.FromSeconds(1)) return false;
            _lastRefresh = DateTime.UtcNow;
            bool changed = false;
        var labels = _db.Query("SELECT l.path, i.volume, i.file_id, i.serial, i.created FROM folder_labels l LEFT JOIN folder_label_identity i ON l.path=i.path",
            r => (r.GetString(0), r.IsDBNull(1) ? null : new FolderIdentity(r.GetString(1), r.GetString(2), (uint)r.GetInt64(3), r.GetInt64(4))));
        foreach (var row in labels)
        {
            if (row.Item2 is not null)
            {
                // A matching capture means the folder is still at this path.
                if (WindowsFolderIdentity.Capture(row.Item1) == row.Item2) continue;
                // When the folder was not found elsewhere, or is reported at the same path, the
                // row is left as is.
                string? newPath = WindowsFolderIdentity.Resolve(row.Item2);
                if (newPath is null || newPath.Equals(row.Item1, StringComparison.Ordinal)) continue;
                // Remap takes _sync again; C# lock is reentrant on the same thread. The row list
                // was fully read before the loop.
                Remap(row.Item1, newPath);
                changed = true;
                continue;
            }
            // Labels without a stored identity get one captured when the folder exists.
            SaveIdentity(row.Item1);
        }
            return changed;
        }
    }
    public void Remap(string oldPath, string newPath, bool observed = false) { oldPath = NormalizePath(oldPath); newPath = NormalizePath(newPath); lock (_sync) {
        // When observed is true, every stored identity under oldPath must match the folder at the
        // matching new path, or nothing changes. Example: moving C:\a to D:\b checks row C:\a\x
        // against D:\b\x.
        if (observed && _db.Query("SELECT path,volume,file_id,serial,created FROM folder_label_identity WHERE path = @p COLLATE NOCASE OR substr(path, 1, length(@p) + 1) = @p || char(92) COLLATE NOCASE",
            r => (r.GetString(0), new FolderIdentity(r.GetString(1), r.GetString(2), (uint)r.GetInt64(3), r.GetInt64(4))), ("@p", oldPath)).Any(row => WindowsFolderIdentity.Capture(newPath + row.Item1[oldPath.Length..]) != row.Item2)) return;
        // Matches the folder itself or paths continuing with char(92) after it, so C:\ab is
        // untouched when C:\a moves. OR REPLACE lets a rewritten path override a row it collides
        // with under a uniqueness constraint.
        foreach (string table in new[] { "folder_labels", "folder_label_identity" })
            _db.Execute($"UPDATE OR REPLACE {table} SET path = @new || substr(path, length(@old) + 1) WHERE path = @old COLLATE NOCASE OR substr(path, 1, length(@old) + 1) = @old || char(92) COLLATE NOCASE",
                ("@old", oldPath), ("@new", newPath));
        // Re-captures identities for the remapped subtree so later refreshes compare against the
        // new location.
        foreach (string path in _db.Query("SELECT path FROM folder_labels WHERE path = @p COLLATE NOCASE OR substr(path, 1, length(@p) + 1) = @p || char(92) COLLATE NOCASE", r => r.GetString(0), ("@p", newPath)))
            SaveIdentity(path);
    } }
    private void SaveIdentity(string path)
    {
        // Folders whose identity cannot be captured get no identity row. Serial is widened to long
        // for storage and read back with a uint cast.
        if (WindowsFolderIdentity.Capture(path) is not { } identity) return;
        _db.Execute("INSERT OR REPLACE INTO folder_label_identity(path,volume,file_id,serial,created) VALUES(@p,@v,@i,@s,@c)",
            ("@p", path), ("@v", identity.Volume), ("@i", identity.FileId), ("@s", (long)identity.Serial), ("@c", identity.Created));
    }
}
