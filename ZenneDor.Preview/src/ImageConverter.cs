/*
 * Converts one source file into PNG, JPEG or WebP, chosen by the destination extension. JPEG XR,
 * slides, PDF, vector and SVG sources are first rendered to PNG bytes by a decoder, while other
 * sources are read directly by ImageMagick. The image is then auto-oriented, set to sRGB, tuned
 * for the output format and written asynchronously. ConvertCopyAsync wraps this by trying numbered
 * names in the work folder until a write that refuses to overwrite succeeds; any other failure is
 * passed to the caller.
 */
using ImageMagick;
using ZenneDor.Core;
using ZenneDor.Preview.Decoding;
using SkiaSharp;

namespace ZenneDor.Preview;

/// <summary>Converts supported image files to PNG, JPEG, or WebP using a fixed ImageMagick format mapping.</summary>
public static class ImageConverter
{
    /// <summary>Injectable JXR decoder (JPEG XR .wdp/.jxr/.hdp).</summary>
    public static IFileDecoder? JpegXrDecoder { get; set; }

    public static bool CanConvert(FileKind kind) => kind is FileKind.Image or FileKind.Ai or FileKind.Pdf or FileKind.Pptx or FileKind.Svg;

    public static async Task ConvertAsync(string source, string destination, CancellationToken ct = default,
        bool overwrite = true, int slideNumber = 1, IPptxSlideRenderer? pptxRenderer = null)
    {
        // Full paths are compared case-insensitively, so a relative path or different casing that
        // points at the source still counts as the same file and is refused.
        if (Path.GetFullPath(source).Equals(Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
            throw new IOException("Выберите другое имя: исходный файл нельзя перезаписать.");
        var extension = Path.GetExtension(destination).ToLowerInvariant();
        // Only the destination extension picks the encoder, and any other extension throws before
        // any decoding starts.
        var format = extension switch
        {
            ".png" => MagickFormat.Png,
            ".jpg" or ".jpeg" => MagickFormat.Jpg,
            ".webp" => MagickFormat.WebP,
            _ => throw new NotSupportedException("Выберите PNG, JPEG или WebP.")
        };
        var kind = FileKindResolver.Resolve(Path.GetExtension(source));
        byte[]? rendered = null;
        // JPEG XR is detected by the source extension and needs the injected decoder, which is
        // given int.MaxValue as its size argument.
        if (Path.GetExtension(source).ToLowerInvariant() is ".wdp" or ".jxr" or ".hdp")
        {
            var jxrDecoder = JpegXrDecoder ?? throw new NotSupportedException("Декодер JPEG XR недоступен.");
            var jxr = await jxrDecoder.DecodeAsync(source, int.MaxValue, ct);
            if (jxr?.PngBytes is null) { throw new IOException("Не удалось прочитать JPEG XR."); }
            rendered = jxr.PngBytes;
        }
        if (kind == FileKind.Pptx)
        {
            // PowerPoint: конвертируем выбранный слайд, не всегда первый.
            int count = PptxDecoder.GetSlideCount(source);
            // Slide numbers are 1-based, so with 5 slides only 1 through 5 pass this check.
            if (slideNumber < 1 || slideNumber > count) throw new ArgumentOutOfRangeException(nameof(slideNumber));
            if (pptxRenderer?.IsAvailable == true)
            {
                // If the external renderer fails, rendered stays null and the slide image embedded
                // in the package is tried next, but cancellation is still rethrown.
                try { rendered = (await pptxRenderer.RenderAsync(source, slideNumber, 4096, ct))?.PngBytes; }
                catch (OperationCanceledException) { throw; }
                catch (Exception) { rendered = null; /* fall through to the embedded-thumbnail fallback */ }
            }
            // Нет PowerPoint (или рендер не удался): предпросмотровая картинка слайда из пакета.
            rendered ??= (await new PptxDecoder().DecodeSlideAsync(source, slideNumber, 4096, PptxThumbMode.Custom, slideNumber, ct))?.PngBytes
                ?? throw new NotSupportedException($"Не удалось получить слайд {slideNumber} для конвертации.");
        }
        if (kind is FileKind.Pdf or FileKind.Ai or FileKind.Svg)
        {
            // Pick the per-format decoder: SVG uses the SVG decoder;
            // PDF/AI use the PDF decoder when the file looks like a PDF,
            // otherwise fall back to the AI shape decoder.
            IFileDecoder decoder;
            if (kind == FileKind.Svg)
                decoder = new SvgDecoder();
            else if (PdfDecoder.LooksLikePdf(source))
            {
                // An AI file that passes the PDF check is still rejected when ReadIfPdfIsWarning
                // returns a result, instead of being converted.
                if (kind == FileKind.Ai && await Task.Run(() => AiEmbeddedPreview.ReadIfPdfIsWarning(source, 4096) != null, ct))
                    throw new NotSupportedException("В AI сохранена только маленькая миниатюра. Для полноценной конвертации сохраните файл в Illustrator с включённой PDF-совместимостью.");
                decoder = new PdfDecoder();
            }
            else
                decoder = new AiShapeDecoder();
            if (!decoder.CanDecode(kind, source)) throw new NotSupportedException("Этот вариант AI не поддерживает полноценный экспорт. Сохраните его с PDF-совместимостью в Illustrator.");
            rendered = (await decoder.DecodeAsync(source, 4096, ct))?.PngBytes
                ?? throw new NotSupportedException("Не удалось получить изображение для конвертации.");
        }
        var bytes = await Task.Run(() =>
        {
            // Without decoder output, only frame 0 is read, so a multi-page or animated source
            // yields its first page or frame.
            using var image = rendered is null ? new MagickImage(source, new MagickReadSettings { FrameIndex = 0, FrameCount = 1 }) : new MagickImage(rendered);
            ct.ThrowIfCancellationRequested();
            // Применяем ориентацию EXIF до любого вывода.
            image.AutoOrient();
            // Кодируем (и флэттим) всегда в sRGB, чтобы цвета не плыли при записи PNG/WebP/JPEG.
            image.ColorSpace = ColorSpace.sRGB;
            // JPEG has no alpha, so transparent pixels are flattened onto the white background
            // color before quality is set to 95.
            if (format == MagickFormat.Jpg)
            {
                image.BackgroundColor = MagickColors.White;
                image.Alpha(AlphaOption.Remove);
                image.Quality = 95;
            }
            // WebP: поднимаем качество до 95, чтобы избежать заметных артефактов на градиенте/тексте.
            if (format == MagickFormat.WebP) image.Quality = 95;
            return image.ToByteArray(format);
        }, ct);
        // Encoding finishes before the file is opened, so a failed decode leaves no partial
        // output. When overwrite is false, CreateNew throws an IOException for an existing file,
        // and ConvertCopyAsync relies on that.
        await using var output = new FileStream(destination, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true);
            await output.WriteAsync(bytes, ct);
    }

    /// <summary>Converts into the working directory, preserving the source stem and picking a free unique name.</summary>
    public static async Task<string> ConvertCopyAsync(string source, string extension, CancellationToken ct = default,
        int slideNumber = 1, IPptxSlideRenderer? pptxRenderer = null)
    {
        var directory = AppPaths.WorkDirectory;
        Directory.CreateDirectory(directory);
        var stem = Path.GetFileNameWithoutExtension(source);
        // Candidate names are stem, then stem-1 up to stem-999. For example, if photo.png already
        // exists, the next attempt is photo-1.png.
        for (var i = 0; i < 1000; i++)
        {
            var destination = Path.Combine(directory, i == 0 ? $"{stem}{extension}" : $"{stem}-{i}{extension}");
            try
            {
                await ConvertAsync(source, destination, ct, overwrite: false, slideNumber, pptxRenderer);
                return destination;
            }
            catch (IOException) when (File.Exists(destination))
            {
                // Only a name that is already taken moves on to the next candidate name; any other
                // IOException reaches the caller.
                continue;
            }
        }

        throw new IOException("Не удалось создать файл с свободным именем.");
    }
}
