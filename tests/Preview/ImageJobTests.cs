using ImageMagick;
using SkiaSharp;
using ZenneDor.Core;
using ZenneDor.Preview;
using ZenneDor.Preview.Decoding;

namespace ZenneDor.Tests.Preview;

public class ImageJobTests
{
    [Fact]
    public async Task Conversion_writes_png_jpeg_on_white_and_webp()
    {
        using var t = new Sandbox();
        var source = t.Png("logo.png", 40, 20, SKColors.Transparent);
        foreach (var (ext, format) in new[] { (".png", MagickFormat.Png), (".jpg", MagickFormat.Jpeg), (".webp", MagickFormat.WebP) })
        {
            await ImageConverter.ConvertAsync(source, t["out" + ext]);
            using var image = new MagickImage(t["out" + ext]);
            Assert.Equal((format, 40u, 20u), (image.Format, image.Width, image.Height));
        }
        // JPEG has no alpha: the transparent picture is flattened onto white.
        using var jpeg = SKBitmap.Decode(t["out.jpg"]);
        Assert.True(jpeg.GetPixel(20, 10).Red > 240);
    }

    [Fact]
    public async Task Documents_convert_through_their_decoders()
    {
        using var t = new Sandbox();
        await ImageConverter.ConvertAsync(t.Pdf("doc.pdf", SKColors.Lime), t["page.png"]);
        await ImageConverter.ConvertAsync(t.Pptx("deck.pptx", [SKColors.Red, SKColors.Blue]), t["slide.png"], slideNumber: 2);
        using var page = SKBitmap.Decode(t["page.png"]);
        using var slide = SKBitmap.Decode(t["slide.png"]);
        Assert.Equal((4096, 2048), (page.Width, page.Height));
        Assert.Equal(SKColors.Blue, slide.GetPixel(10, 10));
    }

    [Fact]
    public async Task Conversion_refusals()
    {
        using var t = new Sandbox();
        var source = t.Png("a.png", 4, 4, SKColors.Red);
        await Assert.ThrowsAsync<IOException>(() => ImageConverter.ConvertAsync(source, Path.Combine(t.Folder, ".", "a.png")));
        await Assert.ThrowsAsync<NotSupportedException>(() => ImageConverter.ConvertAsync(source, t["a.gif"]));
        File.WriteAllText(t["taken.png"], "keep");
        await Assert.ThrowsAsync<IOException>(() => ImageConverter.ConvertAsync(source, t["taken.png"], overwrite: false));
        Assert.Equal("keep", File.ReadAllText(t["taken.png"]));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => ImageConverter.ConvertAsync(t.Pptx("d.pptx", [SKColors.Red]), t["s.png"], slideNumber: 2));
        // An AI file that is neither PDF nor PostScript cannot be exported.
        await Assert.ThrowsAsync<NotSupportedException>(() => ImageConverter.ConvertAsync(t.Text("odd.ai", "binary"), t["odd.png"]));
        Assert.False(ImageConverter.CanConvert(FileKind.Video));
    }

    [Fact]
    public async Task Copies_go_to_the_work_folder_under_free_numbered_names()
    {
        using var t = new Sandbox();
        var source = t.Png($"copy-{Guid.NewGuid():N}.png", 4, 4, SKColors.Red);
        var first = await ImageConverter.ConvertCopyAsync(source, ".webp");
        var second = await ImageConverter.ConvertCopyAsync(source, ".webp");
        try
        {
            string stem = Path.GetFileNameWithoutExtension(source);
            Assert.Equal(Path.Combine(AppPaths.WorkDirectory, stem + ".webp"), first);
            Assert.Equal(Path.Combine(AppPaths.WorkDirectory, stem + "-1.webp"), second);
        }
        finally { File.Delete(first); File.Delete(second); }
        // A source that cannot be read is reported as such, not retried under other names.
        await Assert.ThrowsAsync<FileNotFoundException>(() => ImageConverter.ConvertCopyAsync(t["missing.svg"], ".png"));
    }

    [Fact]
    public async Task Rotate_and_mirror_preview_and_save()
    {
        using var t = new Sandbox();
        var path = t.Png("pic.png", 40, 20, SKColors.Red);
        using (var half = new SKBitmap(40, 20))
        {
            half.Erase(SKColors.Red);
            using (var c = new SKCanvas(half)) c.DrawRect(20, 0, 20, 20, new SKPaint { Color = SKColors.Blue });
            File.WriteAllBytes(path, half.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        }
        var preview = await ImageTransform.RenderAsync(path, 1, false, false, save: false);
        using (var turned = SKBitmap.Decode(preview)) Assert.Equal((20, 40), (turned.Width, turned.Height));
        await ImageTransform.RenderAsync(path, 0, mirror: true, vertical: false, save: true);
        using var saved = SKBitmap.Decode(path);
        Assert.Equal((SKColors.Blue, SKColors.Red), (saved.GetPixel(5, 10), saved.GetPixel(35, 10)));
        Assert.Single(Directory.GetFiles(t.Folder));
        await Assert.ThrowsAsync<NotSupportedException>(() => ImageTransform.RenderAsync(t.Text("a.gif", "x"), 1, false, false, false));
    }

    [Fact]
    public async Task Save_is_refused_when_another_program_changed_the_file()
    {
        using var t = new Sandbox();
        using (var noise = new MagickImage("plasma:", 1200, 1200)) noise.Write(t["big.png"]);
        var original = File.ReadAllBytes(t["big.png"]);
        var save = ImageTransform.RenderAsync(t["big.png"], 1, false, false, save: true);
        // Appending keeps the picture readable while every read sees different bytes; a thread of
        // its own keeps appending however busy the pool is.
        var writer = new Thread(() => { while (!save.IsCompleted) { using (var f = new FileStream(t["big.png"], FileMode.Append)) f.WriteByte(0); Thread.Sleep(1); } });
        writer.Start();
        var error = await Assert.ThrowsAsync<IOException>(() => save);
        writer.Join();
        Assert.Contains("изменён", error.Message);
        Assert.Equal(original, File.ReadAllBytes(t["big.png"])[..original.Length]);
        Assert.Single(Directory.GetFiles(t.Folder));
    }

    [Fact]
    public void Edited_copy_carries_the_markup_is_cropped_and_takes_a_free_name()
    {
        using var t = new Sandbox();
        var original = t.Png("pic.png", 100, 80, SKColors.White);
        var taken = t.Png("pic-1.png", 10, 10, SKColors.Lime);
        using var picture = SKBitmap.Decode(original);
        ImageAnnotation[] markup =
        [
            new(ImageEditTool.Line, [new(10, 10), new(90, 10)], SKColors.Red, 4),
            new(ImageEditTool.Redact, [new(40, 50), new(20, 30)], SKColors.Red),
            new(ImageEditTool.Crop, [new(5, 5), new(95, 75)], SKColors.Red),
        ];
        var saved = ImageMarkup.SaveCopy(original, picture, markup);
        Assert.Equal(t["pic-2.png"], saved);
        using var kept = SKBitmap.Decode(taken);
        Assert.Equal((10, 10), (kept.Width, kept.Height));
        using var copy = SKBitmap.Decode(saved);
        Assert.Equal((90, 70), (copy.Width, copy.Height));
        Assert.Equal((SKColors.Red, SKColors.Black, SKColors.White), (copy.GetPixel(45, 5), copy.GetPixel(25, 35), copy.GetPixel(60, 50)));
    }

    [Fact]
    public void Print_size_in_millimetres_follows_exif_orientation()
    {
        using var t = new Sandbox();
        var size = PrintSize.Read(t.Png("poster.png", 3000, 1500, SKColors.Red));
        Assert.Equal((3000, 1500, 254.0, 127.0), (size.PixelWidth, size.PixelHeight, size.WidthMm(300), size.HeightMm(300)));
        using (var photo = new MagickImage(MagickColors.Red, 30, 10)) { var exif = new ExifProfile(); exif.SetValue(ExifTag.Orientation, (ushort)6); photo.SetProfile(exif); photo.Orientation = OrientationType.RightTop; photo.Write(t["phone.jpg"]); }
        Assert.Equal(new PrintSize(10, 30), PrintSize.Read(t["phone.jpg"]));
    }

    [Fact]
    public async Task Similar_images_are_ranked_best_first()
    {
        using var t = new Sandbox();
        var reference = t.Png("ref.png", 200, 100, SKColors.Red, full: false);
        t.Png("copy.jpg", 100, 50, SKColors.Red, full: false, SKEncodedImageFormat.Jpeg);
        t.Png("blue.png", 200, 100, SKColors.Blue, full: false);
        t.Png("tall.png", 50, 200, SKColors.Green);
        t.Text("broken.bmp", "no picture");
        t.Text("notes.txt", "text");
        var request = new SimilarityRequest(Sandbox.Entry(reference), Palette: false, Minimum: 0.3);
        var result = await ImageSimilarity.FindAsync(t.Folder, request);
        Assert.Equal(["copy.jpg", "blue.png"], result.Matches.Select(m => m.Entry.Name));
        Assert.True(result.Matches[0].Score > 0.8);
        Assert.Equal((4, 1), (result.Checked, result.Skipped));
        var job = new SimilaritySearchJob(t.Folder, request with { Minimum = 0.7 });
        var streamed = new List<string>();
        await foreach (var match in job.ReadMatchesAsync()) streamed.Add(match.Entry.Name);
        Assert.Equal(["copy.jpg"], streamed);
        Assert.StartsWith("Похожих: 1", job.Notice);
        await Assert.ThrowsAsync<IOException>(() => ImageSimilarity.FindAsync(t.Folder, request with { Reference = Sandbox.Entry(t["broken.bmp"]) }));
    }

    [Fact]
    public async Task Avif_is_decoded_through_ImageMagick()
    {
        using var t = new Sandbox();
        using (var image = new MagickImage(MagickColors.Blue, 64, 32)) image.Write(t["photo.avif"]);
        var r = await t.Service().GetThumbnailAsync(Sandbox.Entry(t["photo.avif"]), 32);
        Assert.Equal((32, 16), (r.Width, r.Height));
        Assert.True(Sandbox.Pixel(r.PngBytes, 16, 8).Blue > 200);
    }
}
