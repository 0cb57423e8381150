/*
 * Rotates or mirrors a single-frame raster picture and either returns a PNG preview or writes the
 * result back over the file. The original bytes are read once and kept, so that the save can be
 * refused if the file on disk no longer matches them. The new file is written beside the original
 * and then swapped in.
 */
using ImageMagick;
using System.IO;

namespace ZenneDor.Preview;

public static class ImageTransform
{
    public static bool Supports(string path) => Path.GetExtension(path).ToLowerInvariant()
        is ".jpg" or ".jpeg" or ".png" or ".bmp" or ".webp";

    public static async Task<byte[]> RenderAsync(string path, int turns, bool mirror, bool vertical, bool save,
        CancellationToken ct = default)
    {
        if (!Supports(path)) throw new NotSupportedException("Редактирование этого формата пока не поддерживается.");
        return await Task.Run(() =>
        {
            byte[] originalBytes = File.ReadAllBytes(path);
            using var catalog = new MagickImageCollection(originalBytes);
            // A multi-frame picture such as an animated WebP is rejected before any change is
            // made.
            if (catalog.Count != 1) throw new NotSupportedException("Анимированные изображения не изменяются.");
            using var image = new MagickImage(originalBytes);
            var format = image.Format;
            // Checks the decoded content, not the extension.
            if (format is not (MagickFormat.Jpeg or MagickFormat.Png or MagickFormat.WebP or MagickFormat.Bmp))
                throw new NotSupportedException("Содержимое файла не соответствует поддерживаемому растровому формату.");
            image.AutoOrient();
            // Normalises negative turns, so -1 becomes 3 and the picture is rotated 270°.
            image.Rotate(((turns % 4) + 4) % 4 * 90);
            if (mirror) image.Flop();
            if (vertical) image.Flip();
            // EXIF rotation is already applied by AutoOrient, so resetting the tag stops viewers
            // from rotating the picture a second time.
            image.Orientation = OrientationType.TopLeft;
            ct.ThrowIfCancellationRequested();
            if (!save)
            {
                // Greater makes this shrink-only: the picture is fitted inside 1000×650 and keeps
                // its aspect ratio.
                image.Resize(new MagickGeometry(1000, 650) { Greater = true });
                return image.ToByteArray(MagickFormat.Png);
            }
            if (format is MagickFormat.Jpeg or MagickFormat.WebP) image.Quality = 95;
            var bytes = image.ToByteArray(format);
            // Decodes the encoded bytes again as a sanity check before anything touches the disk.
            using (var verified = new MagickImage(bytes))
                if (verified.Width != image.Width || verified.Height != image.Height)
                    throw new IOException("Не удалось проверить результат.");
            var staged = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, $".fm-transform-{Guid.NewGuid():N}.tmp");
            try
            {
                // CreateNew fails rather than overwrite an existing file, and Flush(true) pushes
                // the data to disk before the swap.
                using (var stream = new FileStream(staged, FileMode.CreateNew, FileAccess.Write))
                {
                    stream.Write(bytes); stream.Flush(true);
                }
                ct.ThrowIfCancellationRequested();
                if (!originalBytes.AsSpan().SequenceEqual(File.ReadAllBytes(path)))
                    throw new IOException("Файл изменён другой программой. Откройте его заново.");
                File.Replace(staged, path, null);
            }
            finally { if (File.Exists(staged)) File.Delete(staged); }
            return bytes;
        }, ct);
    }
}
