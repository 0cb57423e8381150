/*
 * Draws a square PNG of the requested size on a transparent background for entries that have no
 * preview. Folders get a tab-and-body folder drawing; other files get a filled rounded card. On
 * the card, icons of 32 pixels or less show three short lines in place of a real extension. Larger
 * icons, and small ones with no extension, show the label as text shrunk to fit. The surface is
 * snapshotted and encoded once drawing ends, and the result reports size as both width and height.
 */
using ZenneDor.Core;
using SkiaSharp;

namespace ZenneDor.Preview.Decoding;

/// <summary>
/// Generates an icon for an unrecognized file when no thumbnail can be offered:
/// a folder icon for directories and a rounded card with the file's extension otherwise.
/// </summary>
public static class PlaceholderGenerator
{
    public static DecodeResult Create(FileEntry entry, int size)
    {
        var info = new SKImageInfo(size, size, SKColorType.Bgra8888, SKAlphaType.Premul);
        using var surface = SKSurface.Create(info);
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.Transparent);

        if (entry.IsFolder)
        {
            DrawFolderIcon(canvas, size);
        }
        else
        {
            using var paint = new SKPaint { Color = new SKColor(45, 43, 99), IsAntialias = true };
            // The margin shrinks at small sizes to leave more card. At size 32 it is 1.92 pixels;
            // at 256 it is 40.96, giving a card 174.08 wide with a corner radius of 25.6.
            float edge = size <= 32 ? size * 0.06f : size * 0.16f;
            canvas.DrawRoundRect(edge, edge, size - edge * 2, size - edge * 2, size * 0.1f, size * 0.1f, paint);
            // At 32 pixels or less, the larger 0.42 factor only matters for the "?" label, because
            // real extensions there are drawn as lines.
            using var text = new SKPaint { Color = new SKColor(230, 227, 241), IsAntialias = true, TextSize = size * (size <= 32 ? 0.42f : 0.20f), Typeface = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold), TextAlign = SKTextAlign.Center };
            // Small icons can't fit a word (at tiny sizes the glyphs are unreadable
            // and a maxWidth-scaled run looks like noise), so draw it as three short
            // parallel lines there; larger icons show the extension itself.
            string label = string.IsNullOrEmpty(entry.Extension) ? "?" : entry.Extension.TrimStart('.').ToUpperInvariant();
            if (size <= 32 && label != "?")
            {
                using var line = new SKPaint { Color = text.Color, StrokeWidth = 1.4f, IsAntialias = true };
                // The lines run from 27% to 73% of the width, at 32%, 49% and 66% of the height;
                // at size 32 that puts them at y = 10.24, 15.68 and 21.12.
                for (int i = 0; i < 3; i++)
                    canvas.DrawLine(size * 0.27f, size * (0.32f + i * 0.17f), size * 0.73f, size * (0.32f + i * 0.17f), line);
            }
            else
            {
                // Shrinks the font so the label spans at most 60% of the icon. A label 90 pixels
                // wide on a 100-pixel icon scales TextSize by 60/90.
                if (text.MeasureText(label) > size * 0.6f) text.TextSize *= size * 0.6f / text.MeasureText(label);
                var metrics = text.FontMetrics;
                // Ascent is negative and Descent positive, so subtracting half their sum moves the
                // baseline down until the glyphs' vertical middle sits at the icon's centre.
                canvas.DrawText(label, size / 2f, size / 2f - (metrics.Ascent + metrics.Descent) / 2f, text);
            }
        }

        using var snapshot = surface.Snapshot();
        using var encoded = snapshot.Encode(SKEncodedImageFormat.Png, 90);
        return new DecodeResult(encoded.ToArray(), size, size);
    }

    /// <summary>A simple SKIA-drawn folder glyph: a back tab and a front body.</summary>
    private static void DrawFolderIcon(SKCanvas canvas, int size)
    {
        // At size 100 the tab spans x 12–54 and y 16–28 and sits on the body's top edge at y 28.
        // The body reaches x 88 and y 78.
        float tabW = size * 0.42f, tabH = size * 0.12f, x = size * 0.12f, top = size * 0.28f;
        float bodyRight = size * 0.88f, bottom = size * 0.78f, r = size * 0.05f;
        using var paint = new SKPaint { Color = new SKColor(245, 194, 75), IsAntialias = true };
        var tabRect = new SKRoundRect(new SKRect(x, top - tabH, x + tabW, top), r);
        canvas.DrawRoundRect(tabRect, paint);
        var bodyRect = new SKRoundRect(new SKRect(x, top, bodyRight, bottom), r);
        canvas.DrawRoundRect(bodyRect, paint);

        // A thin darker outline keeps the folder readable on light backgrounds.
        using var outline = new SKPaint
        {
            Color = new SKColor(217, 165, 33), IsAntialias = true,
            Style = SKPaintStyle.Stroke, StrokeWidth = size * 0.02f,
        };
        // Outlines are stroked after both fills so they sit on top of them, and the edge shared at
        // y = top is stroked twice.
        canvas.DrawRoundRect(tabRect, outline);
        canvas.DrawRoundRect(bodyRect, outline);
    }
}
