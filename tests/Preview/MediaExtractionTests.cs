/*
 * Checks that the Office media extractor copies files from a package's own media folder into a
 * fresh output folder, and refuses what it cannot extract. Each test builds its input in a
 * Sandbox, as a real Office file or as a bare zip made by Zip. It then calls
 * ExtractEmbeddedMediaAsync and inspects either the returned folder and file count, or the
 * exception and the sandbox left behind.
 */
using System.IO.Compression;
using SkiaSharp;
using ZenneDor.Preview;

namespace ZenneDor.Tests.Preview;

public class MediaExtractionTests
{
    static readonly OfficeMediaExtractor Extractor = new();

    /// <summary>
    /// Builds a zip in the sandbox with one entry per given path, each holding its own path as
    /// text, so only the entry names steer the extractor and the content never matters.
    /// </summary>
    static string Zip(Sandbox t, string name, params string[] entries)
    {
        using (var zip = ZipFile.Open(t[name], ZipArchiveMode.Create))
            foreach (var entry in entries) using (var w = new StreamWriter(zip.CreateEntry(entry).Open())) w.Write(entry);
        return t[name];
    }

    [Fact]
    public async Task Media_of_a_presentation_are_copied_into_a_new_folder()
    {
        using var t = new Sandbox();
        // Both pictures are attached to the only slide, so the extractor should find exactly two
        // media files.
        var deck = t.Pptx("deck.pptx", [SKColors.Red], t.Png("a.png", 4, 4, SKColors.Red), t.Png("b.png", 4, 4, SKColors.Blue));
        var result = await Extractor.ExtractEmbeddedMediaAsync(deck, t["deck media"]);
        Assert.Equal((t["deck media"], 2), (result.OutputDirectory, result.FileCount));
        // Every copied file must decode as a picture, so the bytes arrive intact and not merely as
        // named files.
        Assert.All(Directory.GetFiles(t["deck media"]), f => Assert.NotNull(SKBitmap.Decode(f)));
        // The name is taken now, so the next extraction gets a numbered folder.
        Assert.Equal(t["deck media"] + " (2)", (await Extractor.ExtractEmbeddedMediaAsync(deck, t["deck media"])).OutputDirectory);
    }

    [Fact]
    public async Task Each_package_kind_reads_its_own_media_folder()
    {
        using var t = new Sandbox();
        // Extension matching ignores case, so Report.DOCX is accepted, while the older binary .doc
        // is not.
        Assert.True(Extractor.Supports("Report.DOCX") && Extractor.Supports("b.xlsx") && !Extractor.Supports("old.doc"));
        var doc = Zip(t, "r.docx", "word/media/image1.png", "word/media/sub/chart.emf", "ppt/media/other.png", "word/document.xml");
        var result = await Extractor.ExtractEmbeddedMediaAsync(doc, t["out"]);
        // Only the two word/media entries count: the ppt/media entry in a Word package and the
        // document part are skipped.
        Assert.Equal(2, result.FileCount);
        // The sub folder below word/media is kept below the output folder.
        Assert.True(File.Exists(t["out/sub/chart.emf"]));
        Assert.Equal(1, (await Extractor.ExtractEmbeddedMediaAsync(Zip(t, "b.xlsx", "xl/media/image1.jpeg"), t["xl"])).FileCount);
    }

    [Fact]
    public async Task Refusals_leave_nothing_behind()
    {
        using var t = new Sandbox();
        Assert.Equal(new MediaExtractionResult(null, 0), await Extractor.ExtractEmbeddedMediaAsync(t.Docx("plain.docx", "text"), t["none"]));
        await Assert.ThrowsAsync<NotSupportedException>(() => Extractor.ExtractEmbeddedMediaAsync(t.Text("a.txt", "x"), t["txt"]));
        // Each name is one the extractor must refuse: a parent step, a reserved device name, a
        // backslash and a trailing dot; a fresh Guid file name keeps every package apart.
        foreach (var bad in new[] { "ppt/media/../../evil.png", "ppt/media/con.png", "ppt/media/a\\b.png", "ppt/media/x.png." })
            await Assert.ThrowsAsync<InvalidDataException>(() => Extractor.ExtractEmbeddedMediaAsync(Zip(t, $"{Guid.NewGuid():N}.pptx", "ppt/media/ok.png", bad), t["bad"]));
        // Two entries that differ only in case are refused as well.
        await Assert.ThrowsAsync<InvalidDataException>(() => Extractor.ExtractEmbeddedMediaAsync(Zip(t, "dup.pptx", "ppt/media/A.png", "ppt/media/a.png"), t["bad"]));
        // The output's parent folder does not exist, and the extractor does not create it.
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => Extractor.ExtractEmbeddedMediaAsync(Zip(t, "ok.pptx", "ppt/media/ok.png"), t["missing/out"]));
        // None of the refused or failed calls may leave an output folder behind, so the sandbox
        // holds no directory at all.
        Assert.Empty(Directory.GetDirectories(t.Folder));
    }
}
