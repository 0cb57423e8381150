/*
 * Tests the index database's stores against a real SQLite file that each test creates in its own
 * TempDb folder. Settings, the thumbnail cache, work locations and the user palette are checked
 * through their public methods. The last two tests run SQL directly on Database to pin down how
 * Scalar converts values and how a path-prefix UPDATE OR REPLACE merges rows.
 */
using ZenneDor.Index;

namespace ZenneDor.Tests.Index;

public class IndexStoreTests
{
    [Fact]
    public void Settings_survive_reopening_the_database_file()
    {
        using var t = new TempDb();
        var settings = new SettingsStore(t.Db);
        settings.Set("layout.sidebar", "240");
        settings.Set("layout.sidebar", "300");
        // A second Database on the same file can only see "300" if the second Set replaced the
        // first on disk rather than in memory.
        var reopened = new SettingsStore(new Database(t.File));
        Assert.Equal("300", reopened.Get("layout.sidebar"));
        Assert.Null(reopened.Get("missing"));
        // With a default given, a missing key returns that default instead of null.
        Assert.Equal("", reopened.Get("missing", ""));
    }

    [Theory]
    [InlineData(null, true)]
    [InlineData("1", true)]
    [InlineData("0", false)]
    public void Explorer_colours_are_on_unless_switched_off(string? stored, bool expected)
    {
        using var t = new TempDb();
        var settings = new SettingsStore(t.Db);
        // The null row leaves the key unset; only a stored "0" turns the colours off.
        if (stored is not null) settings.Set("folders.explorerColors", stored);
        Assert.Equal(expected, settings.ApplyFolderColorsToExplorer);
    }

    [Fact]
    public void Thumbnail_cache_finds_saved_blobs_and_clear_removes_rows_and_files()
    {
        using var t = new TempDb();
        var cache = new ThumbnailCacheStore(t.Db);
        // The cache folder is "thumbnails" beside the database file.
        Assert.Equal(Path.Combine(t.Folder, "thumbnails"), cache.CacheDir);
        var blob = Path.Combine(cache.CacheDir, "k1.png");
        File.WriteAllBytes(blob, [1, 2, 3]);
        cache.Save("k1", blob, 10, 20);
        // Saving under a key that already exists replaces its entry, so Find returns the later
        // 30×40 size.
        cache.Save("k1", blob, 30, 40);
        Assert.Equal(new ThumbnailCacheEntry("k1", blob, 30, 40), cache.Find("k1"));
        Assert.Null(cache.Find("k2"));
        cache.ClearAll();
        Assert.Null(cache.Find("k1"));
        // ClearAll deletes the blob file on disk, not only its row.
        Assert.False(File.Exists(blob));
    }

    [Fact]
    public void Work_locations_keep_insertion_order_until_reordered()
    {
        using var t = new TempDb();
        var store = new WorkLocationStore(t.Db);
        // The second "/w/b" is ignored and the first keeps its place.
        foreach (var p in new[] { "/w/b", "/w/a", "/w/c", "/w/b" }) store.Add(p);
        Assert.Equal(["/w/b", "/w/a", "/w/c"], store.GetAll());
        store.SetOrder(["/w/c", "/w/b", "/w/a"]);
        store.Remove("/w/b");
        // After SetOrder, a newly added path goes to the end.
        store.Add("/w/d");
        Assert.Equal(["/w/c", "/w/a", "/w/d"], store.GetAll());
    }

    [Fact]
    public void User_palette_keeps_each_colour_once_newest_first()
    {
        using var t = new TempDb();
        var palette = new UserColorPalette(new SettingsStore(t.Db));
        palette.Remember("#FF8000");
        palette.Remember("#00FF00");
        // The repeat matches "#FF8000" without regard to case, keeps the newest spelling and moves
        // it to the front.
        palette.Remember("#ff8000");
        Assert.Equal(["#ff8000", "#00FF00"], palette.GetAll());
        // Remove also matches without regard to case.
        palette.Remove("#00ff00");
        Assert.Equal(["#ff8000"], palette.GetAll());
    }


    [Fact]
    public void Scalar_gives_default_for_no_row_and_null_and_converts_values()
    {
        using var t = new TempDb();
        Assert.Null(t.Db.Scalar<string?>("SELECT value FROM settings WHERE key = @k", ("@k", "none")));
        // SQL NULL yields default(long), 0.
        Assert.Equal(0L, t.Db.Scalar<long>("SELECT NULL"));
        // The sum 3 + 4 arrives as a 64-bit integer and is converted to int.
        Assert.Equal(7, t.Db.Scalar<int>("SELECT @a + 4", ("@a", 3)));
        // Execute returns the affected row count; a null parameter is stored as NULL.
        Assert.Equal(1, t.Db.Execute("INSERT INTO settings(key, value) VALUES(@k, @v)", ("@k", "n"), ("@v", null)));
        Assert.Null(new SettingsStore(t.Db).Get("n"));
    }

    [Fact]
    public void Path_keys_let_update_or_replace_merge_a_renamed_subtree()
    {
        // The app's rename remap moves rows under old to new; a collision replaces the old row.
        using var t = new TempDb();
        // Each colour is the row's starting path, so a moved row can be traced to where it came
        // from.
        foreach (var p in new[] { @"C:\A", @"C:\A\x", @"C:\B\x", @"C:\AB" })
            t.Db.Execute("INSERT INTO color_tags(path, color) VALUES(@p, @c)", ("@p", p), ("@c", p));
        // "c:\a" matches C:\A exactly and C:\A\x by the prefix "c:\a" plus char(92), a backslash,
        // but not C:\AB. C:\A becomes C:\B; C:\A\x becomes C:\B\x, which already exists, so OR
        // REPLACE drops the old C:\B\x row.
        t.Db.Execute("UPDATE OR REPLACE color_tags SET path = @new || substr(path, length(@old) + 1) WHERE path = @old COLLATE NOCASE OR substr(path, 1, length(@old) + 1) = @old || char(92) COLLATE NOCASE",
            ("@old", @"c:\a"), ("@new", @"C:\B"));
        var rows = t.Db.Query("SELECT path, color FROM color_tags ORDER BY path", r => r.GetString(0) + "=" + r.GetString(1));
        Assert.Equal([@"C:\AB=C:\AB", @"C:\B=C:\A", @"C:\B\x=C:\A\x"], rows);
    }
}
