/*
 * Draws the shapes of an Illustrator file that holds no PDF content: the PostScript-based format
 * of Illustrator 8 and earlier. The page is the %%BoundingBox; the body after %%EndSetup is read
 * as a stream of numbers and Illustrator's one-letter operators: path construction (m, l, c, v, y),
 * painting (f, s, b, n, h and their upper-case forms) and colour (g, k, x, Xa, with upper case for
 * the stroke) plus the line width w. Other operators and comment lines are skipped. Shapes are
 * painted in file order on white, scaled so the longer side of the page is maxDimension.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using SkiaSharp;
using ZenneDor.Core;

namespace ZenneDor.Preview.Decoding;

/// <summary>AI без PDF-части (PostScript-формат Illustrator): контуры и заливки через Skia.</summary>
public sealed class AiShapeDecoder : IFileDecoder
{
    public bool CanDecode(FileKind kind, string path)
    {
        if (kind != FileKind.Ai || PdfDecoder.LooksLikePdf(path)) return false;
        using var fs = File.OpenRead(path);
        Span<byte> magic = stackalloc byte[10];
        return fs.Read(magic) == 10 && magic.SequenceEqual("%!PS-Adobe"u8);
    }

    public Task<DecodeResult?> DecodeAsync(string path, int maxDimension, CancellationToken ct)
        => Task.Run(() =>
        {
            string text = File.ReadAllText(path, Encoding.Latin1);
            var box = Regex.Match(text, @"%%BoundingBox:\s*(-?[\d.]+)\s+(-?[\d.]+)\s+(-?[\d.]+)\s+(-?[\d.]+)");
            if (!box.Success) return null;
            float[] b = [.. Enumerable.Range(1, 4).Select(i => float.Parse(box.Groups[i].Value, CultureInfo.InvariantCulture))];
            float width = b[2] - b[0], height = b[3] - b[1];
            if (width <= 0 || height <= 0) return null;
            float scale = maxDimension / Math.Max(width, height);
            int w = Math.Max(1, (int)(width * scale)), h = Math.Max(1, (int)(height * scale));
            using var surface = SKSurface.Create(new SKImageInfo(w, h));
            var canvas = surface.Canvas;
            canvas.Clear(SKColors.White);
            // PostScript's y axis points up: flip it and move the box's lower-left corner to the
            // bottom of the image.
            canvas.Translate(0, h);
            canvas.Scale(scale, -scale);
            canvas.Translate(-b[0], -b[1]);

            using var fill = new SKPaint { Color = SKColors.Black, IsAntialias = true };
            using var stroke = new SKPaint { Color = SKColors.Black, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1 };
            using var outline = new SKPath();
            var stack = new List<float>();
            float cx = 0, cy = 0;
            int body = text.IndexOf("%%EndSetup", StringComparison.Ordinal);
            foreach (string line in text[Math.Max(0, body)..].Split('\n', '\r'))
            {
                ct.ThrowIfCancellationRequested();
                if (line.StartsWith('%')) continue;
                // Strings such as the names of custom colours are dropped, so their words are not
                // read as operators.
                foreach (string token in Regex.Replace(line, @"\((?:\\.|[^\\)])*\)", " ").Split(' ', '\t', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (float.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out float number)) { stack.Add(number); continue; }
                    Apply(token);
                    stack.Clear();
                }
            }

            using var image = surface.Snapshot();
            using var data = image.Encode(SKEncodedImageFormat.Png, 90);
            return new DecodeResult(data.ToArray(), w, h);

            // Operands are taken from the end of the stack; an operator short of them is skipped.
            void Apply(string op)
            {
                float A(int fromEnd) => stack[^fromEnd];
                int n = stack.Count;
                switch (op)
                {
                    case "m" when n >= 2: outline.MoveTo(cx = A(2), cy = A(1)); break;
                    case "l" or "L" when n >= 2: outline.LineTo(cx = A(2), cy = A(1)); break;
                    case "c" or "C" when n >= 6: outline.CubicTo(A(6), A(5), A(4), A(3), cx = A(2), cy = A(1)); break;
                    // v: the first control point is the current point; y: the second is the end.
                    case "v" or "V" when n >= 4: outline.CubicTo(cx, cy, A(4), A(3), cx = A(2), cy = A(1)); break;
                    case "y" or "Y" when n >= 4: outline.CubicTo(A(4), A(3), A(2), A(1), cx = A(2), cy = A(1)); break;
                    case "g" when n >= 1: fill.Color = Gray(A(1)); break;
                    case "G" when n >= 1: stroke.Color = Gray(A(1)); break;
                    case "k" when n >= 4: fill.Color = Cmyk(A(4), A(3), A(2), A(1)); break;
                    case "K" when n >= 4: stroke.Color = Cmyk(A(4), A(3), A(2), A(1)); break;
                    // Custom colours carry a tint after the CMYK values (the name is already gone).
                    case "x" when n >= 5: fill.Color = Cmyk(A(5), A(4), A(3), A(2)); break;
                    case "X" when n >= 5: stroke.Color = Cmyk(A(5), A(4), A(3), A(2)); break;
                    case "Xa" when n >= 3: fill.Color = Rgb(A(3), A(2), A(1)); break;
                    case "XA" when n >= 3: stroke.Color = Rgb(A(3), A(2), A(1)); break;
                    case "w" when n >= 1: stroke.StrokeWidth = A(1); break;
                    // Lower case closes the path before painting; every painting operator ends it.
                    case "f" or "s" or "b" or "n" or "h" or "F" or "S" or "B" or "N" or "H":
                        if (char.IsLower(op[0])) outline.Close();
                        if (op is "f" or "F" or "b" or "B") canvas.DrawPath(outline, fill);
                        if (op is "s" or "S" or "b" or "B") canvas.DrawPath(outline, stroke);
                        outline.Reset();
                        break;
                }
            }
        }, ct);

    private static SKColor Gray(float g) => new((byte)(g * 255), (byte)(g * 255), (byte)(g * 255));
    private static SKColor Rgb(float r, float g, float b) => new((byte)(r * 255), (byte)(g * 255), (byte)(b * 255));
    private static SKColor Cmyk(float c, float m, float y, float k)
        => new((byte)(255 * (1 - c) * (1 - k)), (byte)(255 * (1 - m) * (1 - k)), (byte)(255 * (1 - y) * (1 - k)));
}
