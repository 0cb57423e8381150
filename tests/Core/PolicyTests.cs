/*
 * Covers parent locations, drive listing, delete and drag-drop decisions, persisted terms
 * acceptance, beta update manifests, release version ordering and reference-view layout
 * arithmetic. Most checks are direct calls on static helpers, while the terms store and drive
 * catalog touch the disk. Manifest assembles update JSON from defaults, so each refusal case
 * changes one thing.
 */
using ZenneDor.Core;
using ZenneDor.Core.Updates;

namespace ZenneDor.Tests.Core;

public class PolicyTests
{
    [Fact]
    public void Drives_parents_and_deletion_policy()
    {
        using var t = new TempFolder();
        var sub = t.Dir("a/b");
        // A trailing separator does not change the parent. A drive root's parent is the Computer
        // location, which has none.
        Assert.Equal(t["a"], DriveCatalog.ParentLocation(sub + Path.DirectorySeparatorChar));
        Assert.Equal(DriveCatalog.Computer, DriveCatalog.ParentLocation(Path.GetPathRoot(t.Path)!));
        Assert.Null(DriveCatalog.ParentLocation(DriveCatalog.Computer));
        var drives = DriveCatalog.Read();
        // Drive names end with the drive path in parentheses, and the list is sorted by path
        // ignoring case.
        Assert.Contains(drives, d => d.Path == Path.GetPathRoot(t.Path) && d.Name.EndsWith($"({d.Path})"));
        Assert.Equal(drives.Select(d => d.Path).Order(StringComparer.OrdinalIgnoreCase), drives.Select(d => d.Path));
        Assert.Throws<OperationCanceledException>(() => DriveCatalog.Read(new CancellationToken(true)));
        Assert.True(FileDeletionPolicy.RequiresPermanentDelete(t.File("f.txt"), shiftDelete: true));
    }

    [Theory]
    [InlineData("a/f.txt", "b", false, false, false, false, FileDropOperation.Copy)]
    [InlineData("a/f.txt", "a/", false, false, false, false, FileDropOperation.None)]
    [InlineData("a/f.txt", "a", false, true, false, false, FileDropOperation.Copy)]
    [InlineData("a/f.txt", "b", false, false, true, false, FileDropOperation.Move)]
    [InlineData("a/f.txt", "a", false, false, true, false, FileDropOperation.None)]
    [InlineData("a/f.txt", "a", false, false, false, true, FileDropOperation.Shortcut)]
    [InlineData("a/f.txt", "a", true, false, false, false, FileDropOperation.Shortcut)]
    [InlineData("a/f.txt", "b", true, false, true, false, FileDropOperation.None)]
    [InlineData("a/d/", "a", false, false, false, false, FileDropOperation.None)]
    public void Drop_operation_follows_keys_and_folders(string source, string target, bool program, bool control, bool shift, bool alt, FileDropOperation expected)
    {
        // The root is never created, so the decision comes from the path strings and flags alone.
        // By row: a plain drop elsewhere copies, while a drop into the same folder, or of a folder
        // onto its parent, gives None; a trailing separator still counts as the same folder.
        // Control copies even in place, and shift moves but not in place. Alt or the program flag
        // gives a shortcut, and program with shift gives None.
        var root = Path.Combine(Path.GetTempPath(), "zd-drop");
        Assert.Equal(expected, FileDropPolicy.Resolve(Path.Combine(root, source), Path.Combine(root, target), program, control, shift, alt));
    }

    [Fact]
    public void Terms_acceptance_is_kept_for_its_revision_and_document()
    {
        using var t = new TempFolder();
        var path = Path.Combine(t.Path, "state", "terms.json");
        // The state folder does not exist yet; Accept creates it.
        var store = new TermsAcceptanceStore(path, "2024-1", "ABC");
        Assert.False(store.IsAccepted);
        store.Accept(new DateTimeOffset(2024, 5, 1, 12, 0, 0, TimeSpan.FromHours(3)));
        Assert.True(store.IsAccepted);
        Assert.True(new TermsAcceptanceStore(path, "2024-1", "ABC").IsAccepted);
        // A new revision, or a document hash differing only in case, reads as not accepted, so the
        // hash comparison is case-sensitive.
        Assert.False(new TermsAcceptanceStore(path, "2024-2", "ABC").IsAccepted);
        Assert.False(new TermsAcceptanceStore(path, "2024-1", "abc").IsAccepted);
        // Saving leaves no temporary file beside terms.json.
        Assert.Equal(new[] { path }, Directory.GetFiles(Path.GetDirectoryName(path)!));
        // The time is written normalised to UTC, so 12:00 at +03:00 is stored as 09:00+00:00.
        Assert.Contains("2024-05-01T09:00:00+00:00", File.ReadAllText(path));
    }

    [Theory]
    [InlineData("{ not json")]
    [InlineData("null")]
    [InlineData("""{"Revision":"2024-1","DocumentSha256":"ABC","AcceptedAtUtc":"0001-01-01T00:00:00+00:00"}""")]
    public void Terms_record_that_is_broken_or_undated_is_not_acceptance(string text)
    {
        using var t = new TempFolder();
        // Unparseable text, a JSON null and a record with the default timestamp all read as not
        // accepted instead of throwing.
        Assert.False(new TermsAcceptanceStore(t.File("terms.json", text), "2024-1", "ABC").IsAccepted);
    }

    /// <summary>
    /// 64 hex digits in mixed case. The 'bad hash' case swaps the first digit for the non-hex 'g'.
    /// </summary>
    const string Hash = "0123456789abcdef0123456789ABCDEF0123456789abcdef0123456789abcdef";
    /// <summary>
    /// size is spliced in as a raw JSON token, so '"5"' makes it a string. extra is appended raw
    /// after it to add or repeat fields, and url defaults to one built from the version.
    /// </summary>
    static string Manifest(string version = "1.4.0-beta.2", string? url = null, string sha = Hash, string size = "1048576", string product = "filemanager", string channel = "beta", string extra = "") =>
        $$"""{"productId":"{{product}}","channel":"{{channel}}","version":"{{version}}","url":"{{url ?? $"https://updates.example/filemanager/{version}/FileTouch-Setup.exe"}}","sha256":"{{sha}}","size":{{size}}{{extra}}}""";

    [Fact]
    public void Beta_manifest_good_is_read_and_a_foreign_one_refused()
    {
        var m = BetaUpdateManifest.Parse(Manifest(extra: ""","releaseNotes":"Fixes" """));
        Assert.Equal(("1.4.0-beta.2", Hash, 1048576L, "Fixes"), (m.Version, m.Sha256, m.Size, m.ReleaseNotes));
        // releaseNotes is optional and reads as empty text when absent.
        Assert.Equal("", BetaUpdateManifest.Parse(Manifest()).ReleaseNotes);
        Assert.True(ReleaseVersion.Parse(m.Version).CompareTo(ReleaseVersion.Parse("1.3.9")) > 0);
        Assert.Throws<InvalidDataException>(() => BetaUpdateManifest.Parse(Manifest(channel: "stable")));
    }

    [Theory]
    [InlineData("product")]
    [InlineData("duplicate key")]
    [InlineData("url")]
    [InlineData("bad hash")]
    [InlineData("zero size")]
    [InlineData("huge size")]
    [InlineData("size as text")]
    [InlineData("version")]
    [InlineData("missing field")]
    [InlineData("too long")]
    [InlineData("long notes")]
    public void Beta_manifest_refused(string fault)
    {
        // Each case breaks one rule: another product, a repeated key, a url on a different host, a
        // non-hex hash, or a size that is 0, 4 GiB + 1 (4294967297) or quoted. Others use a 'v'
        // prefix, rename sha256 away, or add 65536 or 32001 characters of notes.
        var json = fault switch
        {
            "product" => Manifest(product: "other"),
            "duplicate key" => Manifest(extra: ""","channel":"beta" """),
            "url" => Manifest(url: "https://evil.example/filemanager/1.4.0-beta.2/FileTouch-Setup.exe"),
            "bad hash" => Manifest(sha: "g" + Hash[1..]),
            "zero size" => Manifest(size: "0"),
            "huge size" => Manifest(size: (4L * 1024 * 1024 * 1024 + 1).ToString()),
            "size as text" => Manifest(size: "\"5\""),
            "version" => Manifest(version: "v1.4"),
            "missing field" => Manifest().Replace("\"sha256\"", "\"hash\""),
            "too long" => Manifest(extra: $$""","releaseNotes":"{{new string('n', 65536)}}" """),
            _ => Manifest(extra: $$""","releaseNotes":"{{new string('n', 32001)}}" """),
        };
        Assert.Throws<InvalidDataException>(() => BetaUpdateManifest.Parse(json));
    }

    [Theory]
    [InlineData("1.2.0-beta.2", "1.2.0-beta.10", -1)]
    [InlineData("1.2.0-beta.10", "1.2.0", -1)]
    [InlineData("1.2.0-beta", "1.2.0-beta.1", -1)]
    [InlineData("1.2.0-alpha.9", "1.2.0-beta.1", -1)]
    [InlineData("2.1", "2.1.0.0", 0)]
    [InlineData("1.10", "1.9.9", 1)]
    public void Release_versions_compare(string left, string right, int sign)
    {
        Assert.Equal(sign, Math.Sign(ReleaseVersion.Parse(left).CompareTo(ReleaseVersion.Parse(right))));
        Assert.Equal(-sign, Math.Sign(ReleaseVersion.Parse(right).CompareTo(ReleaseVersion.Parse(left))));
    }

    /// <summary>
    /// Accepted versions have two to four numeric parts with no prefix or whitespace. A hyphen must
    /// be followed by non-empty dot-separated identifiers.
    /// </summary>
    [Theory]
    [InlineData("1")]
    [InlineData("1.2.3.4.5")]
    [InlineData("v1.2")]
    [InlineData("1.2-")]
    [InlineData("1.2-beta..1")]
    [InlineData("1.2 ")]
    [InlineData("")]
    public void Release_version_refuses_malformed(string text) => Assert.Throws<FormatException>(() => ReleaseVersion.Parse(text));

    [Fact]
    public void Reference_layout_places_header_clamps_pan_and_fits_window()
    {
        // The first call with 20 and 40 gives 0, and 100 and 40 give 60, consistent with the
        // difference floored at 0.
        Assert.Equal((0d, 60d), (ReferenceLayout.HeaderTop(20, 40), ReferenceLayout.HeaderTop(100, 40)));
        // An out-of-range pan is clamped to (-1168, 268), while one already inside the bounds
        // comes back unchanged.
        Assert.Equal((-1168d, 268d), ReferenceLayout.ClampPan(800, 600, 400, 300, 2, -5000, 5000));
        Assert.Equal((-10d, 20d), ReferenceLayout.ClampPan(800, 600, 400, 300, 2, -10, 20));
        // Image narrower than 32 px keeps its full width in view.
        Assert.Equal((-395d, 295d), ReferenceLayout.ClampPan(800, 600, 10, 10, 1, -1000, 1000));
        // Width 800 gives an image height of 400; adding 16 to the width and 39 + 40 to the height
        // gives 816 × 479.
        Assert.Equal((816, 479), ReferenceLayout.FitWindow(1000, 500, 800, 1920, 1080, 16, 39, 40));
        // At width 800 the image would be too tall, so height is capped at 1080. 1080 - 79 = 1001
        // leaves width 500 × 1001 / 2000 = 250.25, so 250 + 16 = 266.
        Assert.Equal((266, 1080), ReferenceLayout.FitWindow(500, 2000, 800, 1920, 1080, 16, 39, 40));
        // Width 5000 is capped at 1920 - 16 = 1904 for the image, whose height 952 + 79 gives
        // 1031.
        Assert.Equal((1920, 1031), ReferenceLayout.FitWindow(2000, 1000, 5000, 1920, 1080, 16, 39, 40));
    }
}
