/*
 * Draws an image's markup (the editor's ImageAnnotation list) with SkiaSharp, for the editor's
 * view and for the copy it saves. Lines, arrows, dimensions, freehand strokes, frames and text are
 * drawn in the annotation's colour; blur and redaction change the pixels under their rectangle.
 * The last crop is shown as a dashed frame and cuts the picture only when asked to. SaveCopy
 * writes a new file beside the original and never replaces an existing one.
 */
using SkiaSharp;

namespace ZenneDor.Preview;

public static class ImageMarkup
{
    /// <summary>
    /// The rectangle spanned by two points, whichever corner the drag started from.
    /// </summary>
    public static SKRect Area(SKPoint from, SKPoint to) =>
        new(Math.Min(from.X, to.X), Math.Min(from.Y, to.Y), Math.Max(from.X, to.X), Math.Max(from.Y, to.Y));

    /// <summary>
    /// Where an annotation can be picked: the extent of its points, or for text the box of its
    /// first line, widened by a few pixels so a thin line is still easy to hit.
    /// </summary>
    public static SKRect Bounds(ImageAnnotation annotation)
    {
        var points = annotation.Points;
        SKRect box;
        if (annotation.Tool == ImageEditTool.Text)
        {
            using var font = new SKFont(SKTypeface.Default, annotation.FontSize);
            box = SKRect.Create(points[0].X, points[0].Y, font.MeasureText(annotation.Text), annotation.FontSize * 1.2f);
        }
        else box = new SKRect(points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));
        box.Inflate(annotation.Thickness * 2 + 4, annotation.Thickness * 2 + 4);
        return box;
    }

    /// <summary>
    /// Returns a new BGRA premultiplied bitmap of the picture with every annotation drawn in list
    /// order, so a blur or redaction also covers the markup drawn before it. With applyCrop the
    /// result is cut to the last crop's rectangle within the picture.
    /// </summary>
    public static SKBitmap Render(SKBitmap picture, IReadOnlyList<ImageAnnotation> annotations, bool applyCrop)
    {
        var output = new SKBitmap(new SKImageInfo(picture.Width, picture.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(output))
        {
            canvas.DrawBitmap(picture, 0, 0);
            foreach (var annotation in annotations) Draw(canvas, output, annotation, applyCrop);
        }
        var crop = annotations.LastOrDefault(a => a.Tool == ImageEditTool.Crop);
        if (!applyCrop || crop is null) return output;
        var area = SKRectI.Round(Area(crop.Points[0], crop.Points[^1]));
        area.Intersect(new SKRectI(0, 0, picture.Width, picture.Height));
        if (area.IsEmpty) return output;
        var cropped = new SKBitmap(new SKImageInfo(area.Width, area.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(cropped)) canvas.DrawBitmap(output, -area.Left, -area.Top);
        output.Dispose();
        return cropped;
    }

    private static void Draw(SKCanvas canvas, SKBitmap drawn, ImageAnnotation annotation, bool applyCrop)
    {
        var points = annotation.Points;
        SKPoint from = points[0], to = points[^1];
        using var paint = new SKPaint
        {
            Color = annotation.Color, StrokeWidth = annotation.Thickness, IsAntialias = true,
            Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round
        };
        // Unit direction of the stroke and its normal, for arrow heads and dimension ticks.
        var length = Math.Max(1e-3f, SKPoint.Distance(from, to));
        var along = new SKPoint((to.X - from.X) / length, (to.Y - from.Y) / length);
        var across = new SKPoint(-along.Y, along.X);
        var reach = annotation.Thickness * 4 + 6;
        switch (annotation.Tool)
        {
            case ImageEditTool.Line:
                canvas.DrawLine(from, to, paint);
                break;
            case ImageEditTool.Arrow:
                // The head's two strokes leave the tip backwards, half as wide as they are long.
                canvas.DrawLine(from, to, paint);
                canvas.DrawLine(to, to - Scale(along, reach * 2) + Scale(across, reach), paint);
                canvas.DrawLine(to, to - Scale(along, reach * 2) - Scale(across, reach), paint);
                break;
            case ImageEditTool.Dimension:
                // A measured line with a tick across each end and its text centred above the middle.
                canvas.DrawLine(from, to, paint);
                canvas.DrawLine(from - Scale(across, reach), from + Scale(across, reach), paint);
                canvas.DrawLine(to - Scale(across, reach), to + Scale(across, reach), paint);
                DrawText(canvas, annotation, new SKPoint((from.X + to.X) / 2, (from.Y + to.Y) / 2 - reach), SKTextAlign.Center);
                break;
            case ImageEditTool.Freehand:
                using (var path = new SKPath())
                {
                    path.AddPoly(points, close: false);
                    canvas.DrawPath(path, paint);
                }
                break;
            case ImageEditTool.Frame:
                canvas.DrawRect(Area(from, to), paint);
                break;
            case ImageEditTool.Crop:
                if (applyCrop) break;
                paint.PathEffect = SKPathEffect.CreateDash([annotation.Thickness * 4, annotation.Thickness * 3], 0);
                canvas.DrawRect(Area(from, to), paint);
                break;
            case ImageEditTool.Redact:
                paint.Style = SKPaintStyle.Fill;
                paint.Color = SKColors.Black;
                canvas.DrawRect(Area(from, to), paint);
                break;
            case ImageEditTool.Blur:
            {
                // The pixels drawn so far are blurred inside the rectangle only; the blur grows with
                // the rectangle so a large area is not merely softened.
                var area = Area(from, to);
                var sigma = Math.Max(4, Math.Min(area.Width, area.Height) / 8);
                using var snapshot = SKImage.FromBitmap(drawn);
                using var blur = new SKPaint { ImageFilter = SKImageFilter.CreateBlur(sigma, sigma, SKShaderTileMode.Clamp) };
                canvas.Save();
                canvas.ClipRect(area);
                canvas.DrawImage(snapshot, 0, 0, blur);
                canvas.Restore();
                break;
            }
            case ImageEditTool.Text:
                // The point is the text's top-left corner.
                DrawText(canvas, annotation, new SKPoint(from.X, from.Y + annotation.FontSize), SKTextAlign.Left);
                break;
        }
    }

    private static SKPoint Scale(SKPoint vector, float factor) => new(vector.X * factor, vector.Y * factor);

    private static void DrawText(SKCanvas canvas, ImageAnnotation annotation, SKPoint baseline, SKTextAlign align)
    {
        using var font = new SKFont(SKTypeface.Default, annotation.FontSize);
        using var fill = new SKPaint { Color = annotation.Color, IsAntialias = true };
        canvas.DrawText(annotation.Text, baseline.X, baseline.Y, align, font, fill);
    }

    /// <summary>
    /// Renders the picture with its markup, crop applied, into stem-1, stem-2 … beside the
    /// original: as JPEG or WebP when the original is one, as PNG otherwise. CreateNew never
    /// replaces a file, so a taken name moves on to the next. Returns the new file's path.
    /// </summary>
    public static string SaveCopy(string original, SKBitmap picture, IReadOnlyList<ImageAnnotation> annotations)
    {
        using var rendered = Render(picture, annotations, applyCrop: true);
        var extension = Path.GetExtension(original).ToLowerInvariant();
        var format = extension switch
        {
            ".jpg" or ".jpeg" => SKEncodedImageFormat.Jpeg,
            ".webp" => SKEncodedImageFormat.Webp,
            _ => SKEncodedImageFormat.Png,
        };
        if (format == SKEncodedImageFormat.Png) extension = ".png";
        using var data = rendered.Encode(format, 95) ?? throw new IOException("Не удалось сохранить изображение.");
        var directory = Path.GetDirectoryName(Path.GetFullPath(original))!;
        var stem = Path.GetFileNameWithoutExtension(original);
        for (var i = 1; ; i++)
        {
            var destination = Path.Combine(directory, $"{stem}-{i}{extension}");
            FileStream stream;
            try { stream = new FileStream(destination, FileMode.CreateNew, FileAccess.Write); }
            catch (IOException) when (File.Exists(destination)) { continue; }
            using (stream) data.SaveTo(stream);
            return destination;
        }
    }
}
