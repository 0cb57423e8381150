/*
 * Exercises archive extraction and folder-size measurement against real files in throwaway temp
 * folders. A helper writes real zips, which are then extracted to check target naming, file
 * counts, timestamps and refusal of bad entry names. Folder sizes are checked both uncached and
 * through a cache whose expiry follows a clock the test moves by hand.
 */
using System.IO.Compression;
using ZenneDor.Core;

namespace ZenneDor.Tests.Core;

public class ArchiveSizeTests
{
    /// <summary>
    /// Names ending in '/' become empty directory entries; every other entry holds 'data ' plus its
    /// own name, so content checks can tell entries apart.
    /// </summary>
    static string Zip(string path, params string[] entries)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var name in entries)
        {
            var entry = zip.CreateEntry(name);
            // The offset is the local one for that day, so the extracted file's local write time
            // equals this wall-clock value; an even seconds value survives the ZIP format's
            // two-second timestamp resolution.
            entry.LastWriteTime = new DateTimeOffset(2020, 1, 2, 3, 4, 6, TimeZoneInfo.Local.GetUtcOffset(new DateTime(2020, 1, 2)));
            if (!name.EndsWith('/')) { using var w = new StreamWriter(entry.Open()); w.Write("data " + name); }
        }
        return path;
    }

    [Fact]
    public async Task Zip_extracts_beside_itself_into_a_free_name()
    {
        using var t = new TempFolder();
        var zip = Zip(t["pack.zip"], "a.txt", "sub/", "sub/b.txt");
        var first = await ArchiveExtractor.ExtractAsync(zip);
        // FileCount is 2, for a.txt and sub/b.txt; the 'sub/' directory entry is not counted.
        Assert.Equal((t["pack"], 2), (first.Directory, first.FileCount));
        Assert.Equal("data sub/b.txt", File.ReadAllText(Path.Combine(first.Directory, "sub", "b.txt")));
        Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 6), File.GetLastWriteTime(Path.Combine(first.Directory, "a.txt")));
        // 'pack' is taken by the first extraction and 'pack (2)' by a plain file, so the next free
        // name is 'pack (3)'; numbering starts at 2 after the bare name.
        File.WriteAllText(t["pack (2)"], "");
        Assert.Equal(t["pack (3)"], (await ArchiveExtractor.ExtractAsync(zip)).Directory);
    }

    [Theory]
    [InlineData("../evil.txt")]
    [InlineData("ok/../../evil.txt")]
    [InlineData("/abs.txt")]
    [InlineData("a/./b.txt")]
    [InlineData("dir./b.txt")]
    [InlineData("dir /b.txt")]
    [InlineData("c:evil.txt")]
    public async Task Zip_with_an_escaping_or_odd_path_is_refused_and_leaves_nothing(string bad)
    {
        using var t = new TempFolder();
        var zip = Zip(t["evil.zip"], "good.txt", bad);
        // The archive also holds a valid good.txt, yet only the zip remains afterwards, so not
        // even valid entries are left behind.
        await Assert.ThrowsAsync<InvalidDataException>(() => ArchiveExtractor.ExtractAsync(zip));
        Assert.Equal(new[] { zip }, Directory.GetFileSystemEntries(t.Path));
    }

    [Theory]
    [InlineData("a.ZIP", true)]
    [InlineData("a.7z", true)]
    [InlineData("a.tar.gz", false)]
    public void Supports_zip_rar_7z(string name, bool supported) => Assert.Equal(supported, ArchiveExtractor.Supports(name));

    [Fact]
    public async Task Unsupported_archive_is_refused()
    {
        using var t = new TempFolder();
        await Assert.ThrowsAsync<NotSupportedException>(() => ArchiveExtractor.ExtractAsync(t.File("a.tar")));
    }

    /// <summary>
    /// The current time moves only when the test sets Now, so cache expiry can be stepped exactly.
    /// </summary>
    sealed class ManualClock : TimeProvider
    {
        public DateTimeOffset Now = DateTimeOffset.UnixEpoch;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    [Fact]
    public async Task Folder_size_is_summed_and_cached_for_ten_seconds()
    {
        using var t = new TempFolder();
        t.File("a.bin", new string('a', 10)); t.File("d/x", new string('a', 5)); t.File("d/e/f", new string('a', 7));
        // 10 + 5 + 7 = 22 bytes across three nesting levels; a missing folder yields 0 rather than
        // an exception.
        Assert.Equal(22, FolderSizeCalculator.Compute(t.Path, default));
        Assert.Equal(0, FolderSizeCalculator.Compute(t["missing"], default));

        var clock = new ManualClock();
        var cache = new FolderSizeCache(clock);
        Assert.False(cache.TryGet(t.Path, out _));
        Assert.Equal(22, await cache.GetAsync(t.Path, default));
        t.File("b.bin", "123");
        // At 9.9 seconds the cached 22 is still returned although b.bin added 3 bytes; at exactly
        // 10 seconds the entry is gone and a fresh scan gives 25.
        clock.Now += TimeSpan.FromSeconds(9.9);
        Assert.Equal(22, await cache.GetAsync(t.Path, default));
        clock.Now += TimeSpan.FromSeconds(0.1);
        Assert.False(cache.TryGet(t.Path, out _));
        Assert.Equal(25, await cache.GetAsync(t.Path, default));
        // Hidden files and whole hidden subfolders are counted too.
        t.File(".h", "1"); t.File(".cache/y", "1234");
        // 25 + 1 + 4 = 30, measured by Compute directly rather than through the cache.
        Assert.Equal(30, FolderSizeCalculator.Compute(t.Path, default));
    }

    [Theory]
    [InlineData("d/e", true, true, true)]
    [InlineData("d", true, true, true)]
    [InlineData("x", true, false, false)]
    [InlineData("d/e2", true, true, false)]
    public async Task Invalidate_drops_the_path_its_parents_and_children(string invalidated, bool root, bool d, bool e)
    {
        using var t = new TempFolder();
        t.File("d/e/f"); t.File("d/e2/g");
        var cache = new FolderSizeCache();
        string[] keys = [t.Path, t["d"], t["d/e"]];
        foreach (var key in keys) await cache.GetAsync(key, default);
        cache.Invalidate(t[invalidated]);
        // TryGet true means still cached, so the expected flags are inverted. The d/e2 row drops
        // the root and d as parents but keeps d/e: a shared string prefix alone does not make a
        // path a child.
        Assert.Equal(new[] { !root, !d, !e }, keys.Select(k => cache.TryGet(k, out _)));
    }

    [Fact]
    public async Task Size_scans_observe_cancellation()
    {
        using var t = new TempFolder();
        t.File("a");
        var cancelled = new CancellationToken(true);
        Assert.Throws<OperationCanceledException>(() => FolderSizeCalculator.Compute(t.Path, cancelled));
        // Compute must throw exactly OperationCanceledException, while the async path may throw a
        // derived type.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new FolderSizeCache().GetAsync(t.Path, cancelled));
    }
}
