/*
 * Checks .ai files that embed a PDF for the case where PDFium's first page is only a warning that
 * the file was saved without PDF content, and in that case returns the thumbnail image stored in
 * the XMP metadata instead. In every other case it returns null, leaving normal rendering to other
 * code. It reads the whole file, extracts the XMP packet by regex, calls PDFium's text API
 * directly to read the first page's text, and matches English or Russian wording of the warning
 * before decoding and scaling the embedded base64 image.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using PDFtoImage;
using SkiaSharp;

namespace ZenneDor.Preview.Decoding;

/// <summary>
/// PDF-compatible Adobe Illustrator exports between the PDF header and Actual
/// PDF. When Illustrator stripped that content, PDFium renders the blank PDF;
/// the same file's Photoshop thumbnail is then the useful preview.
/// </summary>
internal static class AiEmbeddedPreview
{
    /// <summary>
    /// Direct PDFium text-extraction entry points; every handle they return is closed in the
    /// finally block in reverse order of opening.
    /// </summary>
    [DllImport("pdfium", EntryPoint = "FPDF_LoadMemDocument64")]
    private static extern nint FPDF_LoadMemDocument64(nint data, ulong size, nint password);
    [DllImport("pdfium", EntryPoint = "FPDF_LoadPage")] private static extern nint FPDF_LoadPage(nint document, int index);
    [DllImport("pdfium", EntryPoint = "FPDFText_LoadPage")] private static extern nint FPDFText_LoadPage(nint page);
    [DllImport("pdfium", EntryPoint = "FPDFText_CountChars")] private static extern int FPDFText_CountChars(nint page);
    [DllImport("pdfium", EntryPoint = "FPDFText_GetText")] private static extern int FPDFText_GetText(nint page, int start, int count, [Out] ushort[] result);
    [DllImport("pdfium", EntryPoint = "FPDFText_ClosePage")] private static extern void FPDFText_ClosePage(nint page);
    [DllImport("pdfium", EntryPoint = "FPDF_ClosePage")] private static extern void FPDF_ClosePage(nint page);
    [DllImport("pdfium", EntryPoint = "FPDF_CloseDocument")] private static extern void FPDF_CloseDocument(nint document);

    public static DecodeResult? ReadIfPdfIsWarning(string path, int maxDimension)
    {
        // The extension test comes first so other files are never read into memory.
        if (!Path.GetExtension(path).Equals(".ai", StringComparison.OrdinalIgnoreCase)) return null;
        byte[] bytes = File.ReadAllBytes(path);
        // The whole file is decoded as UTF-8 text, and the non-greedy single-line match captures
        // only the first XMP packet.
        var x = Regex.Match(System.Text.Encoding.UTF8.GetString(bytes), @"<x:xmpmeta\b.*?</x:xmpmeta>", RegexOptions.Singleline);
        if (!x.Success) return null;
        // A malformed packet gives null, so the caller renders the PDF as usual.
        XDocument xml;
        try { xml = XDocument.Parse(x.Value); }
        catch (System.Xml.XmlException) { return null; }
        // The first XMP thumbnail image element carries the preview as base64 text; without it
        // there is nothing to substitute.
        string? encoded = xml.Descendants(XName.Get("image", "http://ns.adobe.com/xap/1.0/g/img/")).FirstOrDefault()?.Value;
        if (string.IsNullOrWhiteSpace(encoded)) return null;
        if (Conversion.GetPageCount(bytes) < 1) return null;
        // Pinned so the address given to PDFium stays valid while the document is open; it is
        // freed only after the document is closed.
        GCHandle pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        IntPtr document = IntPtr.Zero, page = IntPtr.Zero, text = IntPtr.Zero;
        try
        {
            document = FPDF_LoadMemDocument64(pin.AddrOfPinnedObject(), (ulong)bytes.Length, IntPtr.Zero);
            if (document == IntPtr.Zero) return null;
            page = FPDF_LoadPage(document, 0);
            if (page == IntPtr.Zero) return null;
            text = FPDFText_LoadPage(page);
            if (text == IntPtr.Zero) return null;
            // Capped at 16,384 characters, since only the warning phrase has to be found.
            int count = Math.Min(16_384, FPDFText_CountChars(text));
            if (count <= 0) return null;
            // One extra slot holds the terminating zero that GetText writes and includes in its
            // returned count, which is why written - 1 characters are kept.
            var buffer = new ushort[count + 1];
            int written = FPDFText_GetText(text, 0, count, buffer);
            // Whitespace runs are collapsed to single spaces so a line break inside the warning
            // cannot split the phrase.
            string renderedText = Regex.Replace(new string(buffer.Take(Math.Max(0, written - 1)).Select(c => (char)c).ToArray()), @"\s+", " ");
            if (!renderedText.Contains("saved without PDF Content", StringComparison.OrdinalIgnoreCase)
                && !renderedText.Contains("сохранен без содержимого PDF", StringComparison.OrdinalIgnoreCase)
                && !renderedText.Contains("сохранён без содержимого PDF", StringComparison.OrdinalIgnoreCase)) return null;
            // An undecodable embedded image, or text that is not base64, gives null, so the caller
            // renders the PDF as usual.
            byte[] image;
            try { image = Convert.FromBase64String(encoded); }
            catch (FormatException) { return null; }
            using var bitmap = SKBitmap.Decode(image);
            if (bitmap is null) return null;
            using var scaled = SkiaImageDecoder.ScaleTo(bitmap, maxDimension);
            using SKData data = scaled.Encode(SKEncodedImageFormat.Png, 100);
            // Page count is reported as 1, since only the embedded thumbnail is returned.
            return new DecodeResult(data.ToArray(), scaled.Width, scaled.Height, 1);
        }
        finally
        {
            if (text != IntPtr.Zero) FPDFText_ClosePage(text);
            if (page != IntPtr.Zero) FPDF_ClosePage(page);
            if (document != IntPtr.Zero) FPDF_CloseDocument(document);
            pin.Free();
        }
    }
}
