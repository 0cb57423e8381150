using ZenneDor.Metadata;
using ZenneDor.Tests.Index;

namespace ZenneDor.Tests.Metadata;

public class MetadataTests
{
    [Fact]
    public void Colour_tags_carry_their_category_name()
    {
        using var t = new TempDb();
        var tags = new ColorTagService(t.Db);
        tags.Set("/p/a", "#FF5C8A");
        tags.Set("/p/b", "#00B4A6");
        tags.SetCategoryName("#FF5C8A", "Срочно");
        tags.SetCategoryName("#FF5C8A", "Готово");
        Assert.Equal(new ColorTag("/p/a", "#FF5C8A", "Готово"), tags.Get("/p/a"));
        Assert.Null(tags.GetAll()["/p/b"].CategoryName);
        Assert.Equal("Готово", tags.GetCategoryName("#FF5C8A"));
        Assert.Null(tags.GetCategoryName("#000000"));
        Assert.Equal(new Dictionary<string, string> { ["#FF5C8A"] = "Готово" }, tags.GetAllCategoryNames());
        tags.Remove("/p/a");
        Assert.Null(tags.Get("/p/a"));
        Assert.Equal(60, tags.AllColors.Count());
    }

    [Theory]
    [InlineData("/r/a", "red")]
    [InlineData("/r/a/b/c", "red")]
    [InlineData("/r/a/b/c/", "red")]
    [InlineData("/r/a/g/x", "green")]
    [InlineData("/r/other", null)]
    public void Effective_colour_is_own_tag_else_nearest_ancestor(string path, string? expected)
    {
        var tags = new Dictionary<string, ColorTag>
        {
            ["/r/a"] = new("/r/a", "red", null),
            ["/r/a/g"] = new("/r/a/g", "green", null),
        };
        Assert.Equal(expected, ColorTagService.EffectiveColor(path, tags));
    }

    [Fact]
    public void Favourites_list_newest_first_and_toggle()
    {
        using var t = new TempDb();
        var favorites = new FavoriteService(t.Db);
        favorites.Add("/f/old");
        Thread.Sleep(5);
        favorites.Add("/f/new");
        Thread.Sleep(5);
        favorites.Add("/f/old");
        Assert.Equal(["/f/new", "/f/old"], favorites.GetAll());
        favorites.Toggle("/f/new");
        Assert.False(favorites.IsFavorite("/f/new"));
        favorites.Toggle("/f/new");
        Assert.True(favorites.IsFavorite("/f/new"));
    }

    [Fact]
    public void Folder_labels_normalise_suggest_find_and_remap()
    {
        using var t = new TempDb();
        var labels = new FolderLabelService(t.Db);
        string a = Path.Combine(t.Folder, @"A"), ab = Path.Combine(t.Folder, @"AB");
        labels.Set(a + Path.DirectorySeparatorChar, " #Work ");
        labels.Set(a + @"\sub", "archive");
        labels.Set(ab, "work");
        Assert.Equal("Work", labels.Get(a));
        Assert.Equal([a, ab], labels.Find("#WORK"));
        Assert.Equal(["work", "archive"], labels.Suggest(""));
        Assert.Equal(["archive"], labels.Suggest("#arc"));
        // Paths below the folder follow it when they continue with a backslash; a sibling sharing
        // the prefix stays.
        string b = Path.Combine(t.Folder, "B");
        labels.Remap(a, b);
        Assert.Null(labels.Get(a));
        Assert.Equal("Work", labels.Get(b));
        Assert.Equal("archive", labels.Get(b + @"\sub"));
        Assert.Equal("work", labels.Get(ab));
        labels.Set(b, "  # ");
        Assert.Null(labels.Get(b));
    }

    [Fact]
    public void Label_history_survives_malformed_setting_and_caps_suggestions()
    {
        using var t = new TempDb();
        new ZenneDor.Index.SettingsStore(t.Db).Set("folders.labelHistory", "[oops");
        var labels = new FolderLabelService(t.Db);
        Assert.Empty(labels.Suggest(""));
        for (int i = 0; i < 25; i++) labels.Set(Path.Combine(t.Folder, "d" + i), "l" + i);
        Assert.Equal(20, labels.Suggest("l").Count);
        Assert.Equal("l24", labels.Suggest("l")[0]);
    }

    [Fact]
    public void Recent_projects_rank_by_decayed_opens_and_prune_old_rows()
    {
        using var t = new TempDb();
        var recent = new RecentProjectService(t.Db);
        void Opened(string folder, double daysAgo) => t.Db.Execute("INSERT INTO recent_activity(folder, file_path, opened_at) VALUES(@f, @p, @t)",
            ("@f", folder), ("@p", folder + "/x"), ("@t", DateTime.UtcNow.AddDays(-daysAgo).ToString("O")));
        Opened("/old", 0); Opened("/old", 14); Opened("/old", 28);
        Opened("/stale", 120);
        recent.LogFileOpened("/fresh/a.txt");
        recent.LogFileOpened("/fresh/b.txt");
        recent.LogFileOpened("bare.txt");
        var top = recent.GetTop();
        Assert.Equal(["/fresh", "/old"], top.Select(p => p.Folder));
        Assert.Equal(2, top[0].OpenCount);
        Assert.Equal(3, top[1].OpenCount);
        Assert.Equal(1.75, top[1].Score, 2);
        Assert.Single(recent.GetTop(1));
        Assert.Equal(0L, t.Db.Scalar<long>("SELECT COUNT(*) FROM recent_activity WHERE folder = @f", ("@f", "/stale")));
    }
}
