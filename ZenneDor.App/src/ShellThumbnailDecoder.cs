/*
 * Produces preview images for fonts, audio files and archives by asking Windows for the shell
 * thumbnail of the file and re-encoding it as PNG with SkiaSharp. It gives up and returns null on
 * its own 10-second timeout, while cancellation by the caller still propagates.
 */
using ZenneDor.Preview.Decoding;
using SkiaSharp;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace ZenneDor.App;

public sealed class ShellThumbnailDecoder : IFileDecoder
{
    /// <summary>
    /// Only these three kinds are claimed; every other kind is left to other decoders. Fonts and
    /// archives have no FileKind of their own (they are Other), so their extensions tell them.
    /// </summary>
    public bool CanDecode(ZenneDor.Core.FileKind kind, string path)
        => kind is ZenneDor.Core.FileKind.Audio || kind is ZenneDor.Core.FileKind.Other
            && (Path.GetExtension(path).ToLowerInvariant() is ".ttf" or ".otf" or ".ttc" || ZenneDor.Core.ArchiveExtractor.Supports(path));

    public async Task<DecodeResult?> DecodeAsync(string path, int maxDimension, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The linked source adds a 10-second limit on top of the caller's token; the filter on the
        // catch tells the two causes apart.
        using var clock = CancellationTokenSource.CreateLinkedTokenSource(ct);
        clock.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            var file = await StorageFile.GetFileFromPathAsync(path).AsTask(clock.Token);
            using StorageItemThumbnail thumb = await file.GetThumbnailAsync(ThumbnailMode.SingleItem, (uint)Math.Clamp(maxDimension, 32, 1200)).AsTask(clock.Token);
            // Thumbnails that are not of type Image are rejected, so no generic icon is shown as a
            // preview.
            if (thumb is null || thumb.Type != ThumbnailType.Image) return null;
            using Stream input = thumb.AsStreamForRead();
            using var bytes = new MemoryStream();
            await input.CopyToAsync(bytes, clock.Token);
            using SKBitmap? bitmap = SKBitmap.Decode(bytes.ToArray());
            if (bitmap is null) return null;
            using SKImage image = SKImage.FromBitmap(bitmap);
            using SKData encoded = image.Encode(SKEncodedImageFormat.Png, 100);
            // Width and height are those of the decoded bitmap, which may be smaller than the
            // requested size.
            return new DecodeResult(encoded.ToArray(), bitmap.Width, bitmap.Height);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
    }
}
