/*
 * Checks directory listing, whole-tree search, hidden-entry rules, file-kind mapping, size text,
 * query parsing and matching, inspection filters and duplicate grouping against small real trees.
 * All drains an async sequence into a list, and Rel reduces entries to root-relative paths with
 * forward slashes, sorted ordinally. As a result, assertions hold whatever the enumeration order
 * or platform separator. Tree builds one layout of ordinary, dotted, service and temp-named
 * entries that several tests filter differently.
 */
using ZenneDor.Core;
using ZenneDor.Core.Search;
using static ZenneDor.Tests.Core.TempFolder;

namespace ZenneDor.Tests.Core;

public class ListingSearchTests
{
    static async Task<List<FileEntry>> All(IAsyncEnumerable<FileEntry> source)
    {
        var list = new List<FileEntry>();
        await foreach (var e in source) list.Add(e);
        return list;
    }
    static string[] Rel(string root, IEnumerable<FileEntry> entries) =>
        entries.Select(e => Path.GetRelativePath(root, e.FullName).Replace('\\', '/')).Order(StringComparer.Ordinal).ToArray();

    static TempFolder Tree()
    {
        var t = new TempFolder();
        // Of these seven files, the dotted folder, node_modules, desktop.ini, the .fm-copy file
        // and sub/.secret are hidden by default.
        t.File("a.txt", "12345"); t.File("sub/deep.png"); t.File(".hidden/inner.txt");
        t.File("node_modules/x.js"); t.File("desktop.ini"); t.File(".fm-copy-1.tmp"); t.File("sub/.secret");
        return t;
    }

    [Fact]
    public async Task Listing_and_tree_search_keep_hidden_entries_out_unless_asked()
    {
        using var t = Tree();
        var level = await All(DirectoryScanner.EnumerateAsync(t.Path));
        // Folders come before files in a level listing; a.txt has its 5 bytes and a text kind.
        Assert.Equal(new[] { "sub", "a.txt" }, level.Select(e => e.Name));
        Assert.True(level[0].IsFolder);
        Assert.Equal((5L, FileKind.TextDocument), (level[1].SizeBytes, level[1].Kind));

        Assert.Equal(new[] { "a.txt", "sub", "sub/deep.png" }, Rel(t.Path, await All(DirectoryScanner.SearchTreeAsync(t.Path))));
        // With hidden entries shown, the walk yields 10 entries: 7 files plus the folders sub,
        // .hidden and node_modules. The top level alone has 6.
        Assert.Equal(10, (await All(DirectoryScanner.SearchTreeAsync(t.Path, showHiddenSystem: true))).Count);
        Assert.Equal(6, (await All(DirectoryScanner.EnumerateAsync(t.Path, showHiddenSystem: true))).Count);
    }

    [Fact]
    public async Task Tree_walk_skips_links_and_a_service_root()
    {
        using var t = Tree();
        Directory.CreateSymbolicLink(t["loop"], t.Path);
        // The symbolic link back to the root is neither listed nor followed, so the walk cannot
        // loop.
        Assert.DoesNotContain("loop", Rel(t.Path, await All(DirectoryScanner.SearchTreeAsync(t.Path))));
        var service = t["node_modules"];
        // Starting inside a service folder still hides its contents by default; with hidden
        // entries shown, x.js appears. A missing folder makes listing throw, unlike the size scan,
        // which returns 0.
        Assert.Empty(await All(DirectoryScanner.SearchTreeAsync(service)));
        Assert.Single(await All(DirectoryScanner.SearchTreeAsync(service, showHiddenSystem: true)));
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => All(DirectoryScanner.EnumerateAsync(t["missing"])));
    }

    /// <summary>
    /// t.File creates parent folders, so rows with a folder part test the containing folder's name.
    /// 'obj' and 'webcache_12' hide their files, but 'objects' does not, so folder names are
    /// matched whole.
    /// </summary>
    [Theory]
    [InlineData("desktop.ini", true)]
    [InlineData("THUMBS.DB", true)]
    [InlineData(".fm-copy-2.tmp", true)]
    [InlineData(".dotfile", true)]
    [InlineData("obj/file.txt", true)]
    [InlineData("webcache_12/file.txt", true)]
    [InlineData("objects/file.txt", false)]
    [InlineData("plain.txt", false)]
    public void ShouldHide_rules(string relative, bool hidden)
    {
        using var t = new TempFolder();
        var info = new FileInfo(t.File(relative));
        Assert.Equal(hidden, FileVisibility.ShouldHide(info));
        Assert.False(FileVisibility.ShouldHide(info, showHiddenSystem: true));
    }

    /// <summary>
    /// In these rows, every kind other than Other is previewable.
    /// </summary>
    [Theory]
    [InlineData("png", FileKind.Image)]
    [InlineData(".JPG", FileKind.Image)]
    [InlineData(".dxf", FileKind.CadPreview)]
    [InlineData(".zzz", FileKind.Other)]
    [InlineData("", FileKind.Other)]
    public void FileKind_resolves_extension_with_or_without_dot(string extension, FileKind kind)
    {
        Assert.Equal(kind, FileKindResolver.Resolve(extension));
        Assert.Equal(kind != FileKind.Other, FileKindResolver.IsPreviewable(kind));
    }

    /// <summary>
    /// 1 &lt;&lt; 50 bytes is 1024 TB: TB is the largest unit, so the count grows past 1024 instead
    /// of switching unit.
    /// </summary>
    [Theory]
    [InlineData(500L, "500 B")]
    [InlineData(1024L, "1 KB")]
    [InlineData(5L * 1024 * 1024, "5 MB")]
    [InlineData(1L << 50, "1024 TB")]
    public void FormatSize_steps_by_1024_up_to_TB(long bytes, string text) => Assert.Equal(text, FileEntry.FormatSize(bytes));

    /// <summary>
    /// Every Entry reports size 1, so the verdict rests on the file's bytes on disk. The name must
    /// start with '._' and the file must begin with the four expected bytes. Trailing bytes are
    /// allowed, but a three-byte file is too short.
    /// </summary>
    [Theory]
    [InlineData("._photo.jpg", new byte[] { 0, 5, 22, 7, 1 }, true)]
    [InlineData("._photo.jpg", new byte[] { 0, 5, 22, 8 }, false)]
    [InlineData("._short", new byte[] { 0, 5, 22 }, false)]
    [InlineData("photo.jpg", new byte[] { 0, 5, 22, 7 }, false)]
    public void AppleDouble_needs_prefix_and_signature(string name, byte[] bytes, bool expected)
    {
        using var t = new TempFolder();
        var path = t[name];
        File.WriteAllBytes(path, bytes);
        Assert.Equal(expected, MacMetadata.IsAppleDouble(Entry(path)));
    }

    [Fact]
    public async Task Search_query_finds_across_the_tree()
    {
        using var t = new TempFolder();
        t.File("report_my.txt"); t.File("x/notes.LOG"); t.File("x/abc1.md"); t.File("data.tar.gz");
        // ';' separates alternatives, and '*.log' matches notes.LOG regardless of case. The final
        // 0 sets no size floor.
        var found = await All(DirectoryScanner.FindAsync(t.Path, FileSearchQuery.Parse("*.log; a?c*"), 0));
        Assert.Equal(new[] { "x/abc1.md", "x/notes.LOG" }, Rel(t.Path, found));
    }

    /// <summary>
    /// '*.' or '.' before a single extension gives Extension mode, with the pattern upper-cased and
    /// dotted. '*.tar.gz', with two dots, and '?' patterns stay Wildcard. Anything else becomes
    /// trimmed Contains text, even a lone '.'.
    /// </summary>
    [Theory]
    [InlineData("*.txt", SearchMode.Extension, ".TXT")]
    [InlineData(".log", SearchMode.Extension, ".LOG")]
    [InlineData("*.tar.gz", SearchMode.Wildcard, "*.tar.gz")]
    [InlineData("a?c*", SearchMode.Wildcard, "a?c*")]
    [InlineData(" my report ", SearchMode.Contains, "my report")]
    [InlineData(".", SearchMode.Contains, ".")]
    public void Parse_picks_the_mode(string text, SearchMode mode, string pattern)
    {
        var q = FileSearchQuery.Parse(text);
        Assert.Equal((mode, pattern), (q.Mode, q.Pattern));
    }

    /// <summary>
    /// Contains text needs every word, in any order and case: 'my' and 'report' both occur in
    /// Report_MY.txt. Wildcards must match the whole name, so 'a?c*' rejects xabc. ',' separates
    /// alternatives like ';', and a query with no terms matches everything.
    /// </summary>
    [Theory]
    [InlineData("my report", "Report_MY.txt", true)]
    [InlineData("my report", "report.txt", false)]
    [InlineData("*.txt", "a.TXT", true)]
    [InlineData("a?c*", "xabc", false)]
    [InlineData("*.png, *.jpg", "a.jpg", true)]
    [InlineData("*.png, *.jpg", "a.gif", false)]
    [InlineData(" ; ", "anything", true)]
    public void Query_matches(string text, string name, bool expected)
        => Assert.Equal(expected, FileSearchQuery.Parse(text).Matches(Entry("/x/" + name)));

    [Fact]
    public async Task FindAsync_size_floor_walks_tree_drops_folders_and_equal_sizes()
    {
        using var t = new TempFolder();
        t.File("top.bin", new string('a', 101)); t.File("d/equal.bin", new string('a', 100)); t.File("d/big.bin", new string('a', 200));
        // Floor 100 keeps only files strictly larger (101 and 200, not 100) from every level and
        // drops folder d. With floor 0 and no query, only the root's own level comes back, folder
        // included.
        Assert.Equal(new[] { "d/big.bin", "top.bin" }, Rel(t.Path, await All(DirectoryScanner.FindAsync(t.Path, null, 100))));
        Assert.Equal(new[] { "d", "top.bin" }, Rel(t.Path, await All(DirectoryScanner.FindAsync(t.Path, null, 0))));
    }

    [Fact]
    public async Task Inspection_tools_filter_the_tree()
    {
        using var t = new TempFolder();
        t.File("empty.txt", ""); t.File("d/noext", "1"); t.File("Привет.txt", "1"); t.File(new string('n', 100) + ".txt", "1");
        // Each tool name picks a filter over the whole tree, and an unknown name yields nothing
        // rather than throwing. d/noext shows subfolders are searched, and only the 104-character
        // name counts as long.
        async Task<string[]> Find(string tool) => Rel(t.Path, await All(FileInspection.FindAsync(t.Path, tool, null, 0, default)));
        Assert.Equal(new[] { "empty.txt" }, await Find("empty"));
        Assert.Equal(new[] { "d/noext" }, await Find("noExtension"));
        Assert.Equal(new[] { "Привет.txt" }, await Find("cyrillic"));
        Assert.Single(await Find("longNames"));
        Assert.Empty(await Find("unknown"));
    }

    [Fact]
    public async Task Duplicates_group_identical_files_only()
    {
        using var t = new TempFolder();
        t.File("a.txt", "same"); t.File("d/b.txt", "same"); t.File("c.txt", "diff"); t.File("e1", ""); t.File("e2", "");
        t.File("x.bin", "other"); t.File("d/y.bin", "other"); t.File(".hidden", "same");
        var groups = new List<string[]>();
        await foreach (var g in DuplicateFinder.FindAsync(t.Path)) groups.Add(Rel(t.Path, g));
        // Groups need equal content: c.txt is unique and the two empty files are not grouped.
        // .hidden is left out although its content matches a.txt.
        Assert.Equal(new[] { "a.txt,d/b.txt", "d/y.bin,x.bin" }, groups.Select(g => string.Join(",", g)).Order());

        var filtered = new List<IReadOnlyList<FileEntry>>();
        await foreach (var g in DuplicateFinder.FindAsync(t.Path, FileSearchQuery.Parse("y.bin"))) filtered.Add(g);
        // The query matches only y.bin, yet the one group returned still holds both files, so a
        // match in one member keeps the whole group.
        Assert.Equal(2, Assert.Single(filtered).Count);
    }
}
