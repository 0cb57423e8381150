/*
 * Decodes raster images and SVG drawings into PNG previews no larger than maxDimension on either
 * side, doing the work on a thread-pool task. Raster bitmaps are shrunk by ScaleTo, which the PSD
 * decoder also reuses. SVG pictures are drawn on a white surface at a scale chosen from their cull
 * rectangle. Both paths return the PNG bytes with the final width and height.
 */
using SkiaSharp;
using Svg.Skia;
using ZenneDor.Core;

namespace ZenneDor.Preview.Decoding;

/// <summary>
/// Raster images через SkiaSharp; resize до maxDimension, чтобы не держать большие битмапы в RAM.
/// </summary>
public sealed class SkiaImageDecoder : IFileDecoder
{
    public bool CanDecode(FileKind kind, string path) => kind == FileKind.Image;

    public Task<DecodeResult?> DecodeAsync(string path, int maxDimension, CancellationToken ct)
        => Task.Run(() =>
        {
            using var fs = File.OpenRead(path);
            using var src = SKBitmap.Decode(fs);
            // If SkiaSharp cannot decode the stream, there is no bitmap, so the decoder returns no
            // preview instead of throwing.
            if (src is null) return null;

            // SkiaSharp-only resize, чтобы не тянуть System.Drawing (GDI+ только под Windows).
            var bmp = ScaleTo(src, maxDimension);
            try
            {
                using var data = bmp.Encode(SKEncodedImageFormat.Png, quality: 90);
                return new DecodeResult(data.ToArray(), bmp.Width, bmp.Height);
            }
            finally { bmp.Dispose(); }
        }, ct);

    internal static SKBitmap ScaleTo(SKBitmap src, int maxDim)
    {
        int w = src.Width, h = src.Height;
        // Small images are copied rather than returned as-is, so the caller always owns a separate
        // bitmap that it can dispose while src is disposed too.
        if (w <= maxDim && h <= maxDim) return src.Copy();
        // The smaller ratio keeps the aspect ratio and fits both sides. For example, 4000×2000
        // with maxDim 256 gives ratio 0.064 and a 256×128 result. Math.Max keeps very thin images
        // at least one pixel wide.
        double ratio = Math.Min((double)maxDim / w, (double)maxDim / h);
        var info = new SKImageInfo(Math.Max(1, (int)(w * ratio)), Math.Max(1, (int)(h * ratio)),
                                   SKColorType.Bgra8888, SKAlphaType.Premul);
        var dst = new SKBitmap(info);
        using var canvas = new SKCanvas(dst);
        canvas.DrawBitmap(src, new SKRect(0, 0, dst.Width, dst.Height));
        return dst;
    }
}

public sealed class SvgDecoder : IFileDecoder
{
    public bool CanDecode(FileKind kind, string path) => kind == FileKind.Svg;

    public Task<DecodeResult?> DecodeAsync(string path, int maxDimension, CancellationToken ct)
        => Task.Run(() =>
        {
            using var svg = new SKSvg();
            var picture = svg.Load(path);
            if (picture is null) return null;

            // Unlike ScaleTo, this factor can also enlarge: a 100×50 picture with maxDimension 256
            // gets scale 2.56 and renders at 256×128. A NaN or non-positive factor falls back to
            // 1:1.
            float scale = Math.Min((float)maxDimension / picture.CullRect.Width,
                                   (float)maxDimension / picture.CullRect.Height);
            if (float.IsNaN(scale) || scale <= 0) scale = 1f;

            int w = Math.Max(1, (int)(picture.CullRect.Width * scale));
            int h = Math.Max(1, (int)(picture.CullRect.Height * scale));
            var info = new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
            using var surface = SKSurface.Create(info);
            surface.Canvas.Clear(SKColors.White);
            surface.Canvas.Scale(scale, scale);
            // Сдвигаем drawing так, чтобы viewBox начинался с (0,0) — иначе превью получается смещённым.
            surface.Canvas.Translate(-picture.CullRect.Left, -picture.CullRect.Top);
            surface.Canvas.DrawPicture(picture);

            using var image = surface.Snapshot();
            using var data = image.Encode(SKEncodedImageFormat.Png, 90);
            return new DecodeResult(data.ToArray(), w, h);
        }, ct);
}
