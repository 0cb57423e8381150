/*
 * Reads the first 12,000 characters of a text file, or the text of the first 80 paragraphs of a
 * DOCX, and draws it as a portrait page image whose size comes from maxDimension. It returns the
 * PNG bytes together with the page size. Empty, binary or oversized input yields null instead of
 * an image. The work runs on the thread pool, and cancellation is checked before reading and once
 * per source line.
 */
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ZenneDor.Core;
using SkiaSharp;

namespace ZenneDor.Preview.Decoding;

/// <summary>
/// Renders TXT/LOG/JSON/XML/CSV and plain-text DOCX content as readable paper pages.
/// Pure managed (SkiaSharp).
/// </summary>
public sealed class TextDocumentDecoder : IFileDecoder
{
    public bool CanDecode(FileKind kind, string path) => kind == FileKind.TextDocument;

    public Task<DecodeResult> DecodeAsync(string path, int maxDimension, CancellationToken ct)
        => Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();

            string text;
            // DOCX is chosen by extension alone, ignoring case, and every other extension is read
            // as plain text.
            if (Path.GetExtension(path).Equals(".docx", StringComparison.OrdinalIgnoreCase))
            {
                if (new FileInfo(path).Length > 32L * 1024 * 1024) return null; // don't parse huge pkgs
                using WordprocessingDocument doc = WordprocessingDocument.Open(path, false,
                    new OpenSettings { MaxCharactersInPart = 4_000_000 });
                // Each paragraph's InnerText becomes one line, so the layout loop wraps it like
                // any text line. A package without a body gives an empty string, which the
                // whitespace check turns into null.
                string body = doc.MainDocumentPart?.Document?.Body is { } b
                    ? string.Join('\n', b.Descendants<Paragraph>().Take(80)
                        .Select(p => p.InnerText))
                    : string.Empty;
                text = body;
            }
            else
            {
                // The reader honours a byte-order mark and otherwise decodes as UTF-8.
                using var sr = new StreamReader(path, Encoding.UTF8, true);
                char[] buf = new char[12_000];
                // Long files show only their start, and n is smaller than the buffer for short
                // files.
                int n = sr.ReadBlock(buf, 0, buf.Length);
                text = new string(buf, 0, n);
                if (text.Contains('\0')) return null; // actually binary, not text
            }

            if (string.IsNullOrWhiteSpace(text)) return null;

            // For example, 256 gives a 192x256 page, while 10 is raised to 24 and gives 18x24.
            int height = Math.Clamp(maxDimension, 24, 1600);
            int width = Math.Max(16, height * 3 / 4); // portrait page
            using var surface = SKSurface.Create(new SKImageInfo(width, height));
            var canvas = surface.Canvas;
            canvas.Clear(new SKColor(230, 227, 241));

            // The font scales with page height: at 256 the text size is about 6.1 px and each line
            // advances about 8.5 px.
            using var paint = new SKPaint
            {
                Color = new SKColor(45, 43, 99),
                TextSize = height / 42f,
                IsAntialias = true,
                Typeface = SKTypeface.FromFamilyName("Segoe UI"),
            };

            // Simple character-wrap layout, top-down, clipped to the page.
            float margin = width * 0.08f;
            float y = margin + paint.TextSize;
            // Removing CR lets CRLF and LF files split the same way.
            foreach (string rawLine in text.Replace("\r", "").Split('\n'))
            {
                ct.ThrowIfCancellationRequested();
                string line = rawLine.Replace('\t', ' ');
                var current = new StringBuilder();
                foreach (char c in line)
                {
                    // The pending run plus the next character is remeasured each time, so wrapping
                    // happens at the character that would pass the usable width, about 161 px in
                    // the 256 example.
                    if (paint.MeasureText(current.ToString() + c) > width - margin * 2)
                    {
                        canvas.DrawText(current.ToString(), margin, y, paint);
                        y += paint.TextSize * 1.4f;
                        current.Clear();
                        // This inner break only leaves the character loop, and the check below
                        // then ends the outer loop, so text is clipped at the bottom margin.
                        if (y > height - margin) break;
                    }
                    current.Append(c);
                }
                if (y > height - margin) break;
                // The leftover run is drawn even when it is empty, so blank lines still move the
                // baseline down.
                canvas.DrawText(current.ToString(), margin, y, paint);
                y += paint.TextSize * 1.4f;
            }

            using SKImage img = surface.Snapshot();
            using var encoded = img.Encode(SKEncodedImageFormat.Png, 90);
            // The last field is always null here.
            return new DecodeResult(encoded.ToArray(), width, height, null);
        }, ct);
}
