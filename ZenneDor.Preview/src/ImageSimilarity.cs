/*
 * Builds a small signature for each supported picture and ranks the pictures under one or more
 * roots by how closely they resemble a reference picture. Read decodes a picture at reduced size,
 * paints it onto a 32×32 white sample, and derives a 64-bin colour histogram, raw RGB values, a
 * 64-bit gradient hash and the aspect ratio. Score compares two signatures, either by colour alone
 * or by blending all four measures. FindAsync reads the reference once, streams the directory
 * tree, scores each distinct candidate and returns the matches sorted best first.
 */
using System.Numerics;
using ZenneDor.Core;
using ZenneDor.Core.Search;
using SkiaSharp;

namespace ZenneDor.Preview;

public sealed record SimilarityRequest(FileEntry Reference, bool Palette, double Minimum, IReadOnlyList<string>? Roots = null);
public sealed record SimilarityMatch(FileEntry Entry, double Score);
public sealed record SimilarityResult(IReadOnlyList<SimilarityMatch> Matches, int Checked, int Skipped);

public static class ImageSimilarity
{
    public static bool Supports(FileEntry entry)
        => !entry.IsFolder && entry.Extension.ToLowerInvariant() is ".jpg" or ".jpeg" or ".png"
            or ".webp" or ".bmp" or ".gif";

    /// <summary>
    /// Colors sums to 1 across its 64 bins, Pixels holds 3072 values in 0..1, and Hash has one bit
    /// for each cell of an 8×8 grid.
    /// </summary>
    private sealed record Signature(double[] Colors, double[] Pixels, ulong Hash, double Aspect);

    private static Signature? Read(FileEntry entry, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Returns null, which callers count as skipped, for unsupported entries and for files over
        // 64 MB.
        if (!Supports(entry) || entry.SizeBytes > 64L * 1024 * 1024) return null;
        try
        {
            using var stream = File.OpenRead(entry.FullName);
            using var codec = SKCodec.Create(stream);
            if (codec is null) return null;
            var info = codec.Info;
            // Shrinks only: a 4000×3000 picture gets a scale of 0.064, which gives about 256×192,
            // and small pictures stay at a scale of 1.
            var scale = Math.Min(1f, 256f / Math.Max(info.Width, info.Height));
            var decoded = codec.GetScaledDimensions(scale);
            if (decoded.Width <= 0 || decoded.Height <= 0 || (long)decoded.Width * decoded.Height > 32_000_000)
                return null;
            using var source = new SKBitmap(new SKImageInfo(decoded.Width, decoded.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
            if (codec.GetPixels(source.Info, source.GetPixels()) != SKCodecResult.Success) return null;
            ct.ThrowIfCancellationRequested();
            using var sample = new SKBitmap(32, 32, false);
            using (var canvas = new SKCanvas(sample))
            using (var paint = new SKPaint { FilterQuality = SKFilterQuality.Medium })
            {
                // The white fill means transparent areas are compared as white.
                canvas.Clear(SKColors.White);
                canvas.DrawBitmap(source, new SKRect(0, 0, 32, 32), paint);
            }
            const int cells = 16;
            var colors = new double[64];
            var pixels = new double[32 * 32 * 3];
            int index = 0;
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    var color = sample.GetPixel(x, y);
                    // Each channel is cut into 4 levels, so RGB (200, 70, 10) lands in bin
                    // 3·16+1·4+0 = 52, and each of the 1024 pixels adds 1/1024.
                    colors[(color.Red / 64) * cells + color.Green / 64 * 4 + color.Blue / 64] += 1d / 1024;
                    pixels[index++] = color.Red / 255d;
                    pixels[index++] = color.Green / 255d;
                    pixels[index++] = color.Blue / 255d;
                }
            ulong hash = 0;
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 8; x++)
                    if (Luminance(sample, x * 3, y * 4) > Luminance(sample, (x + 1) * 3, y * 4)) hash |= 1UL << y * 8 + x;
            // The aspect ratio comes from the full-size dimensions, not from the sample.
            return new Signature(colors, pixels, hash, (double)info.Width / info.Height);
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    private static double Luminance(SKBitmap b, int x, int y) { var c = b.GetPixel(x, y); return 0.299 * c.Red + 0.587 * c.Green + 0.114 * c.Blue; }

    private static double Score(Signature a, Signature b, bool palette)
    {
        // This is histogram intersection, so it reaches 1 only when both colour distributions are
        // equal.
        var color = a.Colors.Zip(b.Colors, Math.Min).Sum();
        if (palette) return color;
        var pixelMse = a.Pixels.Zip(b.Pixels, (x, y) => (x - y) * (x - y)).Average();
        var spatial = 1 - Math.Sqrt(pixelMse);
        var structure = 1 - BitOperations.PopCount(a.Hash ^ b.Hash) / 64.0;
        double orientation = Math.Min(a.Aspect, b.Aspect) / Math.Max(a.Aspect, b.Aspect);
        // Spatial counts twice, once in the blend and once as a factor. Example: structure 0.75,
        // spatial 0.8, colour 0.6 and equal aspect give (0.3375+0.32+0.09)·1·0.8 ≈ 0.598.
        return Math.Clamp((0.45 * structure + 0.40 * spatial + 0.15 * color) * orientation * spatial, 0, 1);
    }

    public static async Task<SimilarityResult> FindAsync(string root, SimilarityRequest request, FileSearchQuery? query = null,
        long minimumBytes = 0, Action<int>? progress = null, CancellationToken ct = default, Action<SimilarityMatch>? matchFound = null)
    {
        // A reference that cannot be read stops the whole search, whereas an unreadable candidate
        // is only counted as skipped.
        var reference = Read(request.Reference, ct) ?? throw new IOException(
            "Не удалось прочитать образец. Поддерживаются JPG, PNG, WebP, BMP и GIF до 64 МБ и 32 млн пикселей декодирования.");
        var matches = new List<SimilarityMatch>();
        int count = 0, skipped = 0;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Roots, when given, replace the single root, and the seen set stops a file reached from
        // overlapping roots from being scored twice.
        foreach (var directory in request.Roots ?? [root])
            await foreach (var entry in DirectoryScanner.SearchTreeAsync(directory, ct, false))
            {
                if (!Supports(entry) || entry.FullName.Equals(request.Reference.FullName, StringComparison.OrdinalIgnoreCase) ||
                    entry.SizeBytes < minimumBytes || query is not null && !query.Matches(entry)) continue;
                if (!seen.Add(entry.FullName)) continue;
                // Count includes skipped files, so Checked is always at least Skipped.
                count++;
                var signature = Read(entry, ct);
                if (signature is null) skipped++;
                else
                {
                    var score = Score(reference, signature, request.Palette);
                    if (score >= request.Minimum)
                    {
                        var match = new SimilarityMatch(entry, score);
                        matches.Add(match);
                        // Fires in scan order, before the final ranking.
                        matchFound?.Invoke(match);
                    }
                }
                if (count % 25 == 0) progress?.Invoke(count);
            }
        ct.ThrowIfCancellationRequested();
        // Equal scores are ordered by path so that repeated runs give a stable order.
        return new SimilarityResult(matches.OrderByDescending(m => m.Score)
            .ThenBy(m => m.Entry.FullName, StringComparer.OrdinalIgnoreCase).ToArray(), count, skipped);
    }
}
