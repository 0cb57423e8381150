/*
 * Decoders that read through ImageMagick. MagickImageDecoder is the catch-all fallback of the
 * thumbnail chain for raster, AI and SVG sources that the Skia decoders could not read; AvifDecoder
 * runs ahead of Skia for AVIF, which Skia has no codec for. Both take the first frame, apply the
 * EXIF orientation, convert to sRGB, shrink to maxDimension and return a PNG.
 */
using ImageMagick;
using ZenneDor.Core;

namespace ZenneDor.Preview.Decoding;

/// <summary>Запасной декодер на ImageMagick (HEIF/AVIF/TIFF/AI/SVG и прочее, что не прочитал Skia).</summary>
public sealed class MagickImageDecoder : IFileDecoder
{
    public bool CanDecode(FileKind kind, string path) => kind is FileKind.Image or FileKind.Ai or FileKind.Svg;

    public Task<DecodeResult?> DecodeAsync(string path, int maxDimension, CancellationToken ct)
        => Task.Run<DecodeResult?>(() => Render(path, maxDimension), ct);

    internal static DecodeResult Render(string path, int maxDimension)
    {
        using var image = new MagickImage(path, new MagickReadSettings { FrameIndex = 0, FrameCount = 1 });
        image.AutoOrient();
        image.ColorSpace = ColorSpace.sRGB;
        // Greater makes this shrink-only, keeping the aspect ratio.
        image.Resize(new MagickGeometry((uint)maxDimension, (uint)maxDimension) { Greater = true });
        return new DecodeResult(image.ToByteArray(MagickFormat.Png), (int)image.Width, (int)image.Height);
    }
}

/// <summary>AVIF через ImageMagick: у Skia нет кодека AVIF.</summary>
public sealed class AvifDecoder : IFileDecoder
{
    public bool CanDecode(FileKind kind, string path)
        => kind == FileKind.Image && Path.GetExtension(path).Equals(".avif", StringComparison.OrdinalIgnoreCase);

    public Task<DecodeResult?> DecodeAsync(string path, int maxDimension, CancellationToken ct)
        => Task.Run<DecodeResult?>(() => MagickImageDecoder.Render(path, maxDimension), ct);
}
