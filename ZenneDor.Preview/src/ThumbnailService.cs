/*
 * Turns a file entry into preview PNG bytes by first checking an on-disk cache keyed on a hash of
 * the file identity plus rendering options. On a miss it tries the optional native slide renderer
 * and then an ordered decoder chain until one returns a result. Folder covers follow a parallel
 * path: inspect the folder, scan up to six pages or image sheets for one that passes a visual
 * check, and compose it into a framed cover. Two separate semaphores bound thumbnail and cover
 * work, and both paths persist through StoreAsync. Results that came from the local fallback while
 * the native renderer was available are returned but never stored, so a later call can retry the
 * native render.
 */
using ZenneDor.Core;
using ZenneDor.Index;
using ZenneDor.Preview.Decoding;
using SkiaSharp;

namespace ZenneDor.Preview;

/// <summary>
/// Оркестратор получения превью с L2-кэшем: ключ = sha256(путь?size?mtime?size?version?размер),
/// значение = PNG в AppData. Параллелизм ограничен семафором (3–4 воркера).
/// Платформенный декодер (COM-декодер Win, NSImage-декодер mac) подключается перед встроенными декодерами.
/// </summary>
public sealed class ThumbnailService
{
    /// <summary>
    /// Cache index: Find returns stored metadata including BlobPath, Save records a written blob,
    /// and CacheDir is where the blob files live.
    /// </summary>
    private readonly ThumbnailCacheStore _cache;
    /// <summary>
    /// Order is significant: the first decoder whose CanDecode passes and which returns non-null
    /// wins, and later decoders are never tried.
    /// </summary>
    private readonly List<IFileDecoder> _decoders;
    /// <summary>
    /// Bounds concurrent decodes in GetThumbnailAsync; cache hits found before the wait never take
    /// a slot.
    /// </summary>
    private readonly SemaphoreSlim _gate;
    private readonly IPptxSlideRenderer? _pptxRenderer;
    /// <summary>
    /// Fixed at two slots and kept apart from _gate, so cover building never consumes thumbnail
    /// decode slots and vice versa.
    /// </summary>
    private readonly SemaphoreSlim _folderGate = new(2, 2);

    // Bumped whenever a decoder's pixel output changes, so a fix shows up
    // immediately instead of being masked by an entry cached before it.
    private const string CacheVersion = "v9";

    public ThumbnailService(
        ThumbnailCacheStore cache,
        int maxParallelism = 3,
        IFileDecoder? platformDecoder = null,
        IPptxSlideRenderer? pptxRenderer = null,
        IEnumerable<IFileDecoder>? extraPlatformDecoders = null)
    {
        _cache = cache;
        _gate = new SemaphoreSlim(maxParallelism, maxParallelism);
        _pptxRenderer = pptxRenderer;
        _decoders =
        [
            new ClipPreviewDecoder(),
            new TextDocumentDecoder(),
            new SpreadsheetDecoder(),
            new AvifDecoder(),
            new SkiaImageDecoder(),
            new SvgDecoder(),
            new PdfDecoder(),
            new AiShapeDecoder(),
            // ImageMagick chain after Skia: AI / EPS / RAW / HEIF / AVIF / SVG /
            // vector libraries, mirroring the Windows COM fallback.
            new MagickImageDecoder(),
            new PsdCompositeDecoder(),
            new PptxDecoder(),
        ];
        // Each Insert(0) pushes earlier entries back, so the final order is MaxPreviewDecoder,
        // DxfDecoder, the extra decoders in their given order, the platform decoder, then the
        // built-ins above.
        if (platformDecoder is not null)
        {
            _decoders.Insert(0, platformDecoder);
        }

        if (extraPlatformDecoders is not null)
        {
            // InsertRange keeps the sequence's own order, so extras precede the platform decoder
            // but still follow the two inserted next.
            _decoders.InsertRange(0, extraPlatformDecoders);
        }

        // Inserted last so these two always run ahead of every platform or built-in decoder for
        // their formats.
        _decoders.Insert(0, new DxfDecoder());
        _decoders.Insert(0, new MaxPreviewDecoder());
    }

    /// <summary>
    /// Folder cover: a page of the folder's newest slides, PDF or image set, or else
    /// icons of its two main file categories, drawn into the frame image. Cached.
    /// PNG bytes; null when the cover cannot be built — the
    /// caller keeps the standard folder icon.
    /// </summary>
    public async Task<byte[]?> GetFolderCoverAsync(
        string folder, int size, string? framePath, CancellationToken ct = default)
    {
        // The wait sits outside the try, so a cancelled wait never reaches the finally and never
        // releases a slot it did not take.
        await _folderGate.WaitAsync(ct);
        try
        {
            var contents = await Task.Run(
                () => FolderCoverPreview.Inspect(folder, ct, _cache.CacheDir), ct);
            var entry = contents.Cover;
            // No document or image set to show, so the cover is the frame plus the folder's
            // category icon.
            if (entry is null)
            {
                return await Task.Run(
                    () => FolderCoverPreview.Compose(null, framePath, size, contents.Category),
                    ct);
            }

            // For an image entry the candidates are the first six image sheets in that entry's
            // directory, and the sheet count becomes the page count below.
            FileInfo[] sheets = entry.Kind == FileKind.Image
                ? await Task.Run(() => FolderCoverPreview.ImageSheets(
                    Path.GetDirectoryName(entry.FullName)!).Take(6).ToArray(), ct)
                : [];
            // Path, length and write time of every sampled sheet go into the key, so editing or
            // replacing any one of them misses the cache.
            string sheetIdentity = string.Join("|", sheets.Select(
                f => $"{f.FullName}:{f.Length}:{f.LastWriteTimeUtc.Ticks}"));
            bool native = entry.Kind == FileKind.Pptx && _pptxRenderer?.IsAvailable == true;
            // The key separates native from local renders, so installing or removing the slide
            // renderer does not reuse the other path's cover.
            string key = Hash(entry.CacheKey()
                + $"|folder-cover-v4-icons-4x3|visual-page2-6|{size}|{sheetIdentity}|"
                + (native ? _pptxRenderer!.CacheIdentity : "local"));
            var cached = _cache.Find(key);
            if (cached is not null && File.Exists(cached.BlobPath))
            {
                return await File.ReadAllBytesAsync(cached.BlobPath, ct);
            }

            int count = entry.Kind switch
            {
                FileKind.Pptx => await Task.Run(
                    () => PptxDecoder.GetSlideCount(entry.FullName), ct),
                FileKind.Pdf => await Task.Run(
                    () => PdfDecoder.CountPages(entry.FullName), ct),
                FileKind.Image => sheets.Length,
                _ => 0,
            };
            DecodeResult? page = null;
            bool cacheable = true;
            // The first page is skipped when a second exists. Example: count 4 tries indices 1 to
            // 3, count 1 tries only index 0, count 10 stops at index 5 because of candidateLimit.
            int first = count > 1 ? 1 : 0;
            int candidateLimit = Math.Min(count, 6);
            for (int pageIndex = first; pageIndex < candidateLimit; pageIndex++)
            {
                ct.ThrowIfCancellationRequested();
                bool nativeResult = false;
                try
                {
                    // Renders at no less than 384 pixels even for small covers, leaving detail for
                    // the composer's scaling.
                    int renderSize = Math.Max(384, size);
                    if (entry.Kind == FileKind.Pptx)
                    {
                        if (native)
                        {
                            try
                            {
                                // The renderer takes a 1-based slide number, hence pageIndex + 1.
                                page = await _pptxRenderer!.RenderAsync(
                                    entry.FullName, pageIndex + 1, renderSize, ct);
                            }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception)
                            {
                                page = null;
                            }
                            nativeResult = page is not null;
                        }
                        // Falls back to the local decoder both when no native renderer is used and
                        // when the native call failed or returned null.
                        page ??= await new PptxDecoder().DecodeSlideAsync(
                            entry.FullName, pageIndex + 1, renderSize,
                            PptxThumbMode.Custom, pageIndex + 1, ct);
                    }
                    else if (entry.Kind == FileKind.Pdf)
                    {
                        page = await PdfDecoder.RenderPageAsync(
                            entry.FullName, pageIndex, renderSize, ct);
                    }
                    else if (entry.Kind == FileKind.Image)
                    {
                        // Sample beyond the dominant product plate so one large
                        // white view cannot hide a normal visual in the stack.
                        using var stream = File.OpenRead(sheets[pageIndex].FullName);
                        using var codec = SKCodec.Create(stream);
                        // Multiplying as long avoids int overflow on huge headers; an 8000 by 5000
                        // sheet (40,000,000 pixels) exceeds the cap and is skipped without
                        // decoding.
                        if (codec is not null
                            && (long)codec.Info.Width * codec.Info.Height <= 32_000_000L)
                        {
                            page = await new SkiaImageDecoder()
                                .DecodeAsync(sheets[pageIndex].FullName, renderSize, ct);
                        }
                    }
                    // Only a page that passes IsVisual ends the scan; anything else falls through
                    // to the reset below and the next candidate.
                    if (page is not null && await Task.Run(
                        () => FolderCoverPreview.IsVisual(page.PngBytes), ct))
                    {
                        // A page that came from the local fallback while native rendering was
                        // expected makes the cover uncacheable.
                        cacheable = !native || nativeResult;
                        break;
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception)
                {
                    // One unreadable slide shouldn't lose the cover — try the next.
                }
                // Clears a non-visual or failed page so it can never leak out as the chosen result
                // after the loop.
                page = null;
            }
            ct.ThrowIfCancellationRequested();
            // No candidate passed, so the cover falls back to the frame plus the category icon,
            // exactly as when nothing was found.
            if (page is null)
            {
                return await Task.Run(
                    () => FolderCoverPreview.Compose(null, framePath, size, contents.Category),
                    ct);
            }

            byte[] png = await Task.Run(
                () => FolderCoverPreview.Compose(
                    page.PngBytes, framePath, size, string.Empty),
                ct);
            if (cacheable)
            {
                // A partial native render (blank background topped up by the
                // local fallback) is shown but deliberately not cached.
                using var result = SKBitmap.Decode(png);
                // Width and height are read back from the composed PNG, since the cover's size
                // differs from the source page.
                await StoreAsync(key, new DecodeResult(
                    png, result.Width, result.Height, null));
            }
            return png;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception)
        {
            // Any other failure yields null, and the caller then keeps the standard folder icon.
            return null;
        }
        finally
        {
            _folderGate.Release();
        }
    }

    /// <summary>Получает превью; на miss декодирует с учётом семафора и пишет в L2.</summary>
    public Task<ThumbnailResult> GetThumbnailAsync(
        FileEntry entry, int size, CancellationToken ct = default) =>
        GetThumbnailAsync(entry, size, PptxThumbMode.Slide2, 2, ct);

    /// <summary>
    /// Превью с явным режимом миниатюры слайда PPTX. Смена режима меняет ключ
    /// кэша, поэтому «первый»/«второй»/«слайд N» не делят одну запись (для
    /// других семейств поля игнорируются и кэш общий).
    /// </summary>
    public async Task<ThumbnailResult> GetThumbnailAsync(
        FileEntry entry, int size, PptxThumbMode pptxMode, int customIndex,
        CancellationToken ct = default)
    {
        // Folders and non-previewable kinds get a placeholder capped at 256 pixels, which is never
        // written to the cache.
        if (entry.IsFolder || !FileKindResolver.IsPreviewable(entry.Kind))
        {
            var placeholder = PlaceholderGenerator.Create(entry, Math.Min(size, 256));
            return ToResult(placeholder, fromCache: false);
        }

        bool usePowerPoint = entry.Kind == FileKind.Pptx && _pptxRenderer?.IsAvailable == true;
        int nativeSlide = 0;
        if (usePowerPoint)
        {
            try
            {
                // SelectSlideIndex returns a 0-based index and the renderer expects 1-based
                // numbers; any failure counting slides disables the native path for this call.
                nativeSlide = PptxDecoder.SelectSlideIndex(
                    pptxMode, customIndex, PptxDecoder.GetSlideCount(entry.FullName)) + 1;
            }
            catch (Exception)
            {
                usePowerPoint = false;
            }
        }

        // Ключ включает mtime и размер файла: смена содержимого даёт miss и
        // перерисовку. Режим слайда в ключе — только для PPTX, иначе кэш общий.
        string cacheKey = entry.CacheKey()
            + (usePowerPoint
                ? $"|slide:{nativeSlide}|{size}|{CacheVersion}|{_pptxRenderer!.CacheIdentity}"
                : $"|{pptxMode}|{customIndex}|{size}|{CacheVersion}")
            + (entry.Kind == FileKind.CadPreview
                ? (Path.GetExtension(entry.FullName).ToLowerInvariant() switch
                {
                    ".dxf" => "|dxf-ezdxf-1",
                    ".max" => "|max-embedded-1",
                    _ => "",
                })
                : "")
            + (entry.Extension.Equals(".docx", StringComparison.OrdinalIgnoreCase)
                ? "|docx-tables-1" : "");
        string key = Hash(cacheKey);
        var cached = _cache.Find(key);
        // This fast path runs before the gate, so cached thumbnails never wait behind active
        // decodes.
        if (cached is not null && File.Exists(cached.BlobPath))
        {
            byte[] blob = await File.ReadAllBytesAsync(cached.BlobPath, ct);
            return new ThumbnailResult(blob, cached.Width, cached.Height, null, FromCache: true);
        }

        await _gate.WaitAsync(ct);
        try
        {
            // Checked again after acquiring the gate, since another caller waiting on the same key
            // may have stored it in the meantime.
            cached = _cache.Find(key);
            if (cached is not null && File.Exists(cached.BlobPath))
            {
                byte[] blob = await File.ReadAllBytesAsync(cached.BlobPath, ct);
                return new ThumbnailResult(blob, cached.Width, cached.Height, null, FromCache: true);
            }

            DecodeResult? decoded = null;
            bool nativeResult = false;
            if (usePowerPoint)
            {
                try
                {
                    decoded = await _pptxRenderer!.RenderAsync(entry.FullName, nativeSlide, size, ct);
                    nativeResult = decoded is not null;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception)
                {
                    decoded = null;
                }
            }

            // Where is lazy, so SafeCanDecode runs only as the loop reaches each decoder; the
            // check below exits at once when the native render already succeeded.
            foreach (IFileDecoder decoder in _decoders.Where(d => SafeCanDecode(d, entry)))
            {
                if (decoded is not null)
                {
                    break;
                }
                ct.ThrowIfCancellationRequested();
                try
                {
                    // PptxDecoder receives the slide mode and custom index; every other decoder
                    // gets only the path and size.
                    decoded = decoder is PptxDecoder pptx
                        ? await pptx.DecodeSlideAsync(entry.FullName, 0, size, pptxMode, customIndex, ct)
                        : await decoder.DecodeAsync(entry.FullName, size, ct);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception)
                {
                    // An exception counts as the decoder declining, and the chain moves on to the
                    // next one.
                    decoded = null;
                }
                if (decoded is not null)
                {
                    break;
                }
            }

            DecodeResult result = decoded
                ?? PlaceholderGenerator.Create(entry, Math.Min(size, 256));
            // Placeholders are never stored, and neither is a fallback render made while the
            // native renderer was in use.
            if (decoded is not null && (!usePowerPoint || nativeResult))
            {
                await StoreAsync(key, result);
            }
            return ToResult(result, fromCache: false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// A decoder that throws from CanDecode is treated as unable to decode rather than aborting the
    /// chain.
    /// </summary>
    private static bool SafeCanDecode(IFileDecoder d, FileEntry e)
    {
        try
        {
            return d.CanDecode(e.Kind, e.FullName);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private async Task StoreAsync(string key, DecodeResult result)
    {
        try
        {
            // The blob is written before Save, so a failed write never leaves an index entry
            // behind; only IOException is swallowed here.
            string blobPath = Path.Combine(_cache.CacheDir, key + ".png");
            await File.WriteAllBytesAsync(blobPath, result.PngBytes);
            _cache.Save(key, blobPath, result.Width, result.Height);
        }
        catch (IOException)
        {
            // Кэш — оптимизация: недоступность диска не должна ломать показ.
        }
    }

    private static ThumbnailResult ToResult(DecodeResult d, bool fromCache) =>
        new(d.PngBytes, d.Width, d.Height, d.PageCount, fromCache);

    /// <summary>
    /// SHA-256 gives 32 bytes, which is 64 uppercase hex characters; only the first 24 (96 bits)
    /// are kept as the key and blob file name.
    /// </summary>
    private static string Hash(string input)
    {
        byte[] bytes = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(input));
        return Convert.ToHexString(bytes)[..24];
    }
}
