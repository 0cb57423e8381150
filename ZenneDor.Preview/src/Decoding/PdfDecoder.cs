/*
 * Finds where a PDF really begins inside a file and renders its pages to PNG through PDFtoImage
 * and SkiaSharp. FindPdfOffset locates the signature, and OpenPdfStream loads the whole file and
 * exposes a read-only window that starts there; rendering, page sizing and page counting all read
 * from such windows. Each render first asks AiEmbeddedPreview.ReadIfPdfIsWarning and returns its
 * result when it is non-null. Otherwise ProportionalOptions sizes the page, PDFium rasterizes it,
 * and the bitmap is scaled and PNG-encoded.
 */
using ZenneDor.Core;
using PDFtoImage;
using SkiaSharp;

namespace ZenneDor.Preview.Decoding;

/// <summary>
/// Decodes PDF documents with PDFtoImage (PDFium). Pages render at 300 dpi and
/// are scaled to fit, keeping a bounded memory footprint.
/// </summary>
public sealed class PdfDecoder : IFileDecoder
{
    /// <summary>
    /// Scanning continues only while the start of the next pass is below this bound, so a signature
    /// a little past it can still be found in the final buffer.
    /// </summary>
    private const int HeaderScanLimit = 8388608;

    public bool CanDecode(FileKind kind, string path) => kind is FileKind.Pdf or FileKind.Ai && LooksLikePdf(path);

    /// <summary>
    /// Reports whether the file is a PDF: true when a "%PDF" signature appears near the
    /// start of the file. Some generators (e.g. Illustrator with PDF compatibility)
    /// prepend a binary preamble, so the signature need not be at byte 0; the offset of
    /// the signature (used by <see cref="OpenPdfStream"/>) is where the PDF really begins.
    /// </summary>
    public static bool LooksLikePdf(string path) => FindPdfOffset(path) >= 0;

    // Offset of the "%PDF" signature, scanning the first 8 MiB of the file;
    // -1 when the file is not a PDF.
    private static long FindPdfOffset(string path)
    {
        // Only IOException is caught; other exceptions from opening or reading propagate to the
        // caller.
        try
        {
            using var fs = File.OpenRead(path);
            byte[] b = new byte[65536];
            long absStart = 0;
            // Number of bytes kept at the head of the buffer from the previous pass; the next read
            // fills in after them.
            int carried = 0;
            while (absStart < HeaderScanLimit)
            {
                int r = fs.Read(b, carried, b.Length - carried);
                if (r == 0) return -1;
                int total = carried + r;
                // The loop stops 3 short of total so that b[i + 3] stays within the bytes actually
                // read.
                for (int i = 0; i <= total - 4; i++)
                {
                    if (b[i] == (byte)'%' && b[i + 1] == (byte)'P' && b[i + 2] == (byte)'D' && b[i + 3] == (byte)'F')
                        return absStart + i;
                }
                // On the first pass this means the read ended before a whole signature could fit;
                // later passes always hold at least the 3 carried bytes plus one new byte.
                if (total < 4) return -1;
                // Keeps the last 3 bytes so a signature split across two reads still matches: if
                // it starts at 65534, the first pass checks i only up to 65532, bytes 65533–65535
                // move to the head, absStart becomes 65533, and the next pass finds it at i = 1,
                // giving 65534.
                Array.Copy(b, total - 3, b, 0, 3);
                absStart += total - 3;
                carried = 3;
            }
            return -1;
        }
        catch (IOException) { return -1; }
    }

    // In-memory view of the PDF starting at the real "%PDF" signature (skipping any preamble).
    private static MemoryStream? OpenPdfStream(string path)
    {
        long offset = FindPdfOffset(path);
        if (offset < 0) return null;
        // The offset comes from its own open and scan, and the whole file is then read into memory
        // wherever the signature sits.
        byte[] data = File.ReadAllBytes(path);
        // The int casts stay in range because the offset can be at most just past the scan limit.
        // Position 0 of the stream is the '%' of the signature.
        return new MemoryStream(data, (int)offset, data.Length - (int)offset, writable: false);
    }

    public Task<DecodeResult?> DecodeAsync(string path, int maxDimension, CancellationToken ct)
    {
        return Task.Run(() =>
        {
            // An .ai file saved without PDF content renders only a warning page; its
            // embedded XMP thumbnail is used instead when it is intact. Otherwise fall through.
            var warning = AiEmbeddedPreview.ReadIfPdfIsWarning(path, maxDimension);
            if (warning != null) return warning;

            using var pdf = OpenPdfStream(path);
            if (pdf == null) return null;
            // ProportionalOptions runs while the arguments are evaluated, before rendering starts,
            // and it rewinds the stream it has just read.
            using var bitmap = Conversion.ToImage(pdf, new System.Index(0), false, null, options: ProportionalOptions(pdf, 0, maxDimension));
            if (bitmap == null) return null;
            using var scaled = SkiaImageDecoder.ScaleTo(bitmap, maxDimension);
            // The page count opens and reads the file again through its own stream rather than
            // reusing pdf.
            int pages = CountPages(path);
            using var data = scaled.Encode(SKEncodedImageFormat.Png, 90);
            return new DecodeResult(data.ToArray(), scaled.Width, scaled.Height, pages);
        }, ct);
    }

    /// <summary>
    /// Renders a single page (0-based) with the same proportional sizing, returning
    /// an encoded PNG. Used by the PDF viewer to switch pages without re-opening.
    /// </summary>
    public static Task<DecodeResult?> RenderPageAsync(string path, int pageIndex, int maxDimension, CancellationToken ct)
    {
        return Task.Run(() =>
        {
            // See DecodeAsync: the embedded thumbnail stands in for the warning page only.
            // The check is made for page 1 only, where the warning sits, so
            // navigating past page 1 renders the full real page even for a Warning PDF.
            var warning = pageIndex == 0 ? AiEmbeddedPreview.ReadIfPdfIsWarning(path, maxDimension) : null;
            if (warning != null) return warning;

            using var pdf = OpenPdfStream(path);
            if (pdf == null) return null;
            using var bitmap = Conversion.ToImage(pdf, new System.Index(pageIndex), false, null, options: ProportionalOptions(pdf, pageIndex, maxDimension));
            if (bitmap == null) return null;
            using var scaled = SkiaImageDecoder.ScaleTo(bitmap, maxDimension);
            // Unlike DecodeAsync, no page count is passed here.
            using var data = scaled.Encode(SKEncodedImageFormat.Png, 90);
            return new DecodeResult(data.ToArray(), scaled.Width, scaled.Height);
        }, ct);
    }

    /// <summary>
    /// Builds render options so the page is rasterized proportionally: for a
    /// landscape page (width >= height) we pin the limit to the width, for a
    /// portrait page to the height. This avoids stretching when PDFtoImage would
    /// otherwise treat the fixed target dimensions as independent.
    /// </summary>
    private static RenderOptions ProportionalOptions(Stream pdf, int pageIndex, int maxDimension)
    {
        var size = Conversion.GetPageSize(pdf, new System.Index(pageIndex), true);
        // Reading the page size moves the stream position; rewinding to 0 lets the later render
        // read the document from its start.
        pdf.Position = 0;
        // Example: a 612x792 portrait page with maxDimension 400 pins Height to 400 and lets the
        // width follow the aspect ratio. A square page counts as landscape and pins Width.
        return size.Width >= size.Height
            ? new RenderOptions(Width: maxDimension, Height: null, Dpi: 300, WithAspectRatio: true)
            : new RenderOptions(Width: null, Height: maxDimension, Dpi: 300, WithAspectRatio: true);
    }

    public static int CountPages(string path)
    {
        using var pdf = OpenPdfStream(path);
        // Returns 0 when no signature is found, so a non-PDF reports zero pages rather than
        // failing.
        return pdf == null ? 0 : Conversion.GetPageCount(pdf);
    }
}
