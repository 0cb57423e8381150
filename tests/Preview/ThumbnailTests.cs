/*
 * Checks the thumbnail service end to end. Each test builds a sample file in a Sandbox and asks
 * for a thumbnail or folder cover. It then checks the size, page count, cache flag and a few pixel
 * colours of the PNG that comes back. Thumb uses a fresh service for each call, while tests about
 * caching keep one service so the second request can hit the cache. Colours are compared with
 * Close, which allows for small drift.
 */
using SkiaSharp;
using ZenneDor.Preview;
using ZenneDor.Preview.Decoding;

namespace ZenneDor.Tests.Preview;

public class ThumbnailTests
{
    /// <summary>
    /// The result fits in a size-by-size square, 200 unless another size is given; smaller sources
    /// keep their own size in the tests below.
    /// </summary>
    static async Task<ThumbnailResult> Thumb(Sandbox t, string path, int size = 200) => await t.Service().GetThumbnailAsync(Sandbox.Entry(path), size);

    /// <summary>
    /// Each channel may differ by at most 11, enough for scaling and encoding drift but not for a
    /// different colour.
    /// </summary>
    static void Close(SKColor expected, SKColor actual) =>
        Assert.True(Math.Abs(expected.Red - actual.Red) < 12 && Math.Abs(expected.Green - actual.Green) < 12 && Math.Abs(expected.Blue - actual.Blue) < 12, $"{expected} ≠ {actual}");

    [Fact]
    public async Task Raster_thumbnail_is_scaled_cached_and_redrawn_when_the_file_changes()
    {
        using var t = new Sandbox();
        var service = t.Service();
        var png = t.Png("photo.png", 400, 200, SKColors.Red);
        var first = await service.GetThumbnailAsync(Sandbox.Entry(png), 100);
        // 400 by 200 fitted into 100 keeps the 2:1 ratio, giving 100 by 50, and the first call
        // draws instead of reading the cache.
        Assert.Equal((100, 50, false), (first.Width, first.Height, first.FromCache));
        Close(SKColors.Red, Sandbox.Pixel(first.PngBytes, 50, 25));
        var again = await service.GetThumbnailAsync(Sandbox.Entry(png), 100);
        Assert.True(again.FromCache);
        Assert.Equal(first.PngBytes, again.PngBytes);
        // A new size and write time is a new key: the old blob is not reused.
        t.Png("photo.png", 300, 300, SKColors.Blue);
        // Moving the write time a minute ahead makes it differ from the first write time even if
        // the rewrite falls in the same timestamp tick.
        File.SetLastWriteTimeUtc(png, DateTime.UtcNow.AddMinutes(1));
        var changed = await service.GetThumbnailAsync(Sandbox.Entry(png), 100);
        Assert.False(changed.FromCache);
        // 300 by 300 fitted into 100 gives 100 by 100, so (50, 50) is the centre.
        Close(SKColors.Blue, Sandbox.Pixel(changed.PngBytes, 50, 50));
    }

    [Fact]
    public async Task Svg_is_drawn_to_fit_the_size()
    {
        using var t = new Sandbox();
        var svg = t.Text("shape.svg", """<svg xmlns="http://www.w3.org/2000/svg" width="100" height="50"><rect width="100" height="50" fill="#0000ff"/></svg>""");
        var r = await Thumb(t, svg);
        // 100 by 50 is scaled up to fit 200, giving 200 by 100.
        Assert.Equal((200, 100), (r.Width, r.Height));
        Close(SKColors.Blue, Sandbox.Pixel(r.PngBytes, 100, 50));
    }

    [Fact]
    public async Task Pdf_shows_its_first_page_with_the_page_count()
    {
        using var t = new Sandbox();
        var r = await Thumb(t, t.Pdf("doc.pdf", SKColors.Lime, SKColors.Red));
        // Pages of 200 by 100 points fit 200 exactly; PageCount reports both pages, while the lime
        // centre shows the first page is the one drawn.
        Assert.Equal((200, 100, 2), (r.Width, r.Height, r.PageCount));
        Close(SKColors.Lime, Sandbox.Pixel(r.PngBytes, 100, 50));
    }

    [Fact]
    public async Task Pptx_shows_the_second_slide_by_default_and_the_chosen_one_by_mode()
    {
        using var t = new Sandbox();
        var deck = t.Pptx("deck.pptx", [SKColors.Red, SKColors.Blue, SKColors.Lime]);
        var service = t.Service();
        var r = await service.GetThumbnailAsync(Sandbox.Entry(deck), 200);
        // The 4:3 slide size gives 200 by 150.
        Assert.Equal((200, 150, 3), (r.Width, r.Height, r.PageCount));
        Close(SKColors.Blue, Sandbox.Pixel(r.PngBytes, 100, 75));
        Close(SKColors.Red, Sandbox.Pixel((await service.GetThumbnailAsync(Sandbox.Entry(deck), 200, PptxThumbMode.Slide1, 0)).PngBytes, 100, 75));
        // Custom with index 9 on a three-slide deck is expected to show the last slide.
        Close(SKColors.Lime, Sandbox.Pixel((await service.GetThumbnailAsync(Sandbox.Entry(deck), 200, PptxThumbMode.Custom, 9)).PngBytes, 100, 75));
    }

    [Fact]
    public async Task Spreadsheet_text_and_docx_are_drawn_as_pages()
    {
        using var t = new Sandbox();
        var sheet = await Thumb(t, t.Xlsx("book.xlsx"));
        // The sheet page is landscape, 200 by 150, and its corner pixel is expected in the light
        // page colour.
        Assert.Equal((200, 150), (sheet.Width, sheet.Height));
        Close(new SKColor(0xE6, 0xE3, 0xF1), Sandbox.Pixel(sheet.PngBytes, 1, 1));
        foreach (var doc in new[] { t.Text("notes.txt", "Первая строка\nвторая"), t.Docx("letter.docx", "Здравствуйте", "Текст письма") })
        {
            var r = await Thumb(t, doc);
            // Text and Word documents come back as a portrait page of 150 by 200.
            Assert.Equal((150, 200), (r.Width, r.Height));
            // Dark text on the light page.
            using var page = SKBitmap.Decode(r.PngBytes);
            // A red channel under 120 anywhere shows that dark text was drawn, whatever its exact
            // colour.
            Assert.Contains(page.Pixels, p => p.Red < 120);
        }
    }

    [Fact]
    public async Task Psd_composite_and_dxf_lines_are_decoded()
    {
        using var t = new Sandbox();
        var psd = await Thumb(t, t.Psd("art.psd", 4, 2, SKColors.Red));
        // A 4 by 2 picture is smaller than 200, so it keeps its own size.
        Assert.Equal((4, 2), (psd.Width, psd.Height));
        Close(SKColors.Red, Sandbox.Pixel(psd.PngBytes, 3, 1));
        // PackBits rows after a row-length table that covers all five channels, not only the four read.
        var rle = await Thumb(t, t.Psd("layers.psd", 4, 2, SKColors.Blue, extraChannels: 2, rle: true));
        // Blue at the far corner means the reader stepped over the 20-byte table (five channels,
        // two rows, two bytes each) and unpacked the rows.
        Close(SKColors.Blue, Sandbox.Pixel(rle.PngBytes, 3, 1));
        // Group codes and values alternate line by line: one LINE on layer 0 from (0, 0) to (100,
        // 50) inside ENTITIES.
        var dxf = await Thumb(t, t.Text("plan.dxf", "0\nSECTION\n2\nENTITIES\n0\nLINE\n8\n0\n10\n0\n20\n0\n11\n100\n21\n50\n0\nENDSEC\n0\nEOF\n"));
        // 4% margins around a 100×50 drawing scaled to 184 px: the line's middle sits at (100, 54).
        Assert.Equal((200, 108), (dxf.Width, dxf.Height));
        using var plan = SKBitmap.Decode(dxf.PngBytes);
        // 8 px margins on each side leave 184 px for 100 units, a scale of 1.84, so the height is
        // 92 + 16 = 108; rows 52 to 55 around y 54 must hold a dark pixel.
        Assert.InRange(Enumerable.Range(52, 4).Min(y => plan.GetPixel(100, y).Red), 0, 150);
        // At that column the line lies near y 54, so y 10 is background and must be white.
        Close(SKColors.White, Sandbox.Pixel(dxf.PngBytes, 100, 10));
    }

    [Fact]
    public async Task Clip_max_and_legacy_ai_use_the_preview_they_carry()
    {
        using var t = new Sandbox();
        // The preview PNG lives in the CanvasPreview row of the SQLite chunk, and its 40 by 20
        // size comes back unchanged.
        var clip = await Thumb(t, t.Clip("art.clip", File.ReadAllBytes(t.Png("p.png", 40, 20, SKColors.Blue))));
        Assert.Equal((40, 20), (clip.Width, clip.Height));
        Close(SKColors.Blue, Sandbox.Pixel(clip.PngBytes, 20, 10));
        var max = await Thumb(t, t.Max("scene.max", SKColors.Lime));
        // The 2 by 2 DIB from SummaryInformation is returned at its own size.
        Assert.Equal((2, 2), (max.Width, max.Height));
        Close(SKColors.Lime, Sandbox.Pixel(max.PngBytes, 1, 0));
        // A PostScript body with a 100 by 50 bounding box and a 50 by 50 square filled with CMYK 0
        // 0 1 0, which is yellow.
        var ai = await Thumb(t, t.Text("logo.ai", "%!PS-Adobe-3.0\n%%BoundingBox: 0 0 100 50\n%%EndSetup\n0 0 1 0 k\n0 0 m\n50 0 l\n50 50 l\n0 50 l\nf\n"));
        // Fitting the box into 200 doubles it, so the square covers x 0 to 100: (50, 50) is inside
        // it and (150, 50) is not.
        Assert.Equal((200, 100), (ai.Width, ai.Height));
        Close(SKColors.Yellow, Sandbox.Pixel(ai.PngBytes, 50, 50));
        Close(SKColors.White, Sandbox.Pixel(ai.PngBytes, 150, 50));
    }

    [Fact]
    public async Task Ai_saved_without_pdf_content_shows_its_xmp_thumbnail_and_is_not_converted()
    {
        using var t = new Sandbox();
        var ai = t.AiWithoutPdfContent("poster.ai", SKColors.Blue);
        var r = await Thumb(t, ai);
        // The 8 by 4 XMP thumbnail is used as it is, with a page count of one.
        Assert.Equal((8, 4, 1), (r.Width, r.Height, r.PageCount));
        Close(SKColors.Blue, Sandbox.Pixel(r.PngBytes, 4, 2));
        // Conversion refuses such a file, while the thumbnail path falls back to the XMP picture.
        await Assert.ThrowsAsync<NotSupportedException>(() => ImageConverter.ConvertAsync(ai, t["poster.png"]));
        // A malformed XMP packet, or a thumbnail that is not base64, leaves the page to PDF rendering.
        var broken = t.Pdf("broken.ai", SKColors.Lime);
        File.AppendAllText(broken, "<x:xmpmeta><unclosed></x:xmpmeta>");
        var page = await Thumb(t, broken);
        Assert.Equal((200, 100), (page.Width, page.Height));
        Close(SKColors.Lime, Sandbox.Pixel(page.PngBytes, 100, 50));
        var notBase64 = t.AiWithoutPdfContent("notes.ai", SKColors.Blue);
        var bytes = File.ReadAllBytes(notBase64).ToList();
        // 15 is the length of the <xmpGImg:image> tag, so the asterisk becomes the first character
        // of the thumbnail text, which base64 does not allow.
        bytes.Insert(bytes.ToArray().AsSpan().LastIndexOf("<xmpGImg:image>"u8) + 15, (byte)'*');
        File.WriteAllBytes(notBase64, bytes.ToArray());
        var warning = await Thumb(t, notBase64);
        // The 400 by 100 warning page is rendered instead and fitted into 200 as 200 by 50.
        Assert.Equal((200, 50), (warning.Width, warning.Height));
    }

    [Fact]
    public async Task ImageMagick_reads_what_Skia_cannot()
    {
        using var t = new Sandbox();
        // A TIFF written by ImageMagick; the service is expected to fall back to ImageMagick and
        // return it at 60 by 30 in red.
        using (var image = new ImageMagick.MagickImage(ImageMagick.MagickColors.Red, 60, 30)) { image.Write(t["scan.tif"]); }
        var r = await Thumb(t, t["scan.tif"]);
        Assert.Equal((60, 30), (r.Width, r.Height));
        Close(SKColors.Red, Sandbox.Pixel(r.PngBytes, 30, 15));
    }

    [Fact]
    public async Task Unknown_kind_and_undecodable_file_get_an_uncached_placeholder()
    {
        using var t = new Sandbox();
        var service = t.Service();
        // An unknown extension, a .png holding text, and a Word file with no paragraphs.
        foreach (var path in new[] { t.Text("data.xyz", "?"), t.Text("broken.png", "not a picture"), t.Docx("empty.docx") })
        {
            var first = await service.GetThumbnailAsync(Sandbox.Entry(path), 300);
            var again = await service.GetThumbnailAsync(Sandbox.Entry(path), 300);
            // The placeholder is 256 square whatever size was asked for and is never cached, so
            // the second call draws it again and both calls give the same bytes.
            Assert.Equal((256, 256, false), (again.Width, again.Height, again.FromCache));
            Assert.Equal(first.PngBytes, again.PngBytes);
        }
    }

    [Fact]
    public async Task Folder_cover_shows_the_second_visual_sheet_and_is_cached()
    {
        using var t = new Sandbox();
        var folder = Directory.CreateDirectory(t["shoot"]).FullName;
        // Both pictures have white borders, so the sampled point must fall inside a centred
        // coloured rectangle.
        t.Png("shoot/1.png", 200, 150, SKColors.Red, full: false);
        t.Png("shoot/2.png", 200, 150, SKColors.Blue, full: false);
        var frame = t.Png("frame.png", 100, 100, SKColors.Gray);
        var service = t.Service();
        var cover = await service.GetFolderCoverAsync(folder, 256, frame);
        Assert.NotNull(cover);
        // Blue at (152, 135) means the second picture, not the first, is the one drawn at that
        // spot of the cover.
        Close(SKColors.Blue, Sandbox.Pixel(cover, 152, 135));
        // The cover is stored as a single file in the cache folder, and the next call returns the
        // same bytes.
        Assert.Single(Directory.GetFiles(t["cache/thumbnails"]));
        Assert.Equal(cover, await service.GetFolderCoverAsync(folder, 256, frame));
    }

    [Fact]
    public async Task Folder_of_text_files_gets_the_app_frame_with_its_category_icon()
    {
        using var t = new Sandbox();
        var folder = Directory.CreateDirectory(t["notes"]).FullName;
        t.Text("notes/a.txt", "one");
        t.Text("notes/b.txt", "two");
        // The frame is the one shipped in the app's Assets folder next to the test binaries.
        var frame = Path.Combine(AppContext.BaseDirectory, "Assets", "Icons", "Folder_cover.png");
        var cover = await t.Service().GetFolderCoverAsync(folder, 256, frame);
        Assert.NotNull(cover);
        using var composed = SKBitmap.Decode(cover);
        // A requested size of 256 gives a 296 by 256 cover with this frame.
        Assert.Equal((296, 256), (composed.Width, composed.Height));
    }
}
