/*
 * Renders one slide of a presentation into a PNG by painting the slide size onto a Skia surface,
 * scaled so its longer side equals the requested dimension. The background comes from the slide,
 * or else its layout, or else its master. Shapes are then drawn in painter's order: master,
 * layout, then slide. DrawTree walks each shape tree and sends groups, pictures and shapes to
 * their drawing routines. Every embedded picture goes through DecodeEmbeddedImage, which tries
 * SkiaSharp first and then Magick.NET.
 */
using ImageMagick;
using ZenneDor.Core;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using SkiaSharp;
using A = DocumentFormat.OpenXml.Drawing;

namespace ZenneDor.Preview.Decoding;

/// <summary>Renders a slide from the OOXML parts, with layout/master background fallback.</summary>
public sealed class PptxDecoder : IFileDecoder
{
    /// <summary>
    /// 914400 EMU per inch divided by 96 px per inch gives 9525, so dividing an EMU offset by this
    /// yields unscaled pixels.
    /// </summary>
    private const float EmusPerUnit = 9525f; // EMU → CSS px at 96 dpi

    public bool CanDecode(FileKind kind, string path) => kind == FileKind.Pptx;

    /// <summary>Number of slides in the deck.</summary>
    public static int GetSlideCount(string path)
    {
        using var doc = PresentationDocument.Open(path, false);
        // Counts the slide id entries in the presentation part, and returns 0 when the
        // presentation part, the presentation or the id list is absent.
        return doc.PresentationPart?.Presentation?.SlideIdList?.ChildElements.Count ?? 0;
    }

    /// <summary>0-based slide to render for a thumbnail mode; the deck's second slide is the default.</summary>
    public static int SelectSlideIndex(PptxThumbMode mode, int customIndex, int slideCount)
    {
        // For example, Custom with customIndex 5 on a 3-slide deck clamps 4 to 2, the last slide.
        // The default on a 1-slide deck gives Min(1, 0) = 0.
        if (slideCount <= 0) return 0;
        return mode switch
        {
            PptxThumbMode.Slide1 => 0,
            PptxThumbMode.Custom => Math.Clamp(customIndex - 1, 0, slideCount - 1),
            _ => Math.Min(1, slideCount - 1),
        };
    }

    /// <summary>
    /// Passing slide number 0 makes DecodeSlideAsync fall through to mode-based selection, which
    /// here picks the second slide.
    /// </summary>
    public Task<DecodeResult?> DecodeAsync(string path, int maxDimension, CancellationToken ct)
        => DecodeSlideAsync(path, 0, maxDimension, PptxThumbMode.Slide2, 2, ct);

    public Task<DecodeResult?> DecodeSlideAsync(string path, int slideNumber, int maxDimension,
        PptxThumbMode mode, int customIndex, CancellationToken ct)
        => Task.Run(() =>
        {
            // The whole open, render and encode sequence runs on a pool thread. The token is also
            // checked for each shape element while drawing.
            using var doc = PresentationDocument.Open(path, false);
            var presPart = doc.PresentationPart ?? throw new InvalidOperationException("No presentation part");
            var pres = presPart.Presentation ?? throw new InvalidOperationException("No presentation");

            var slides = pres.SlideIdList?.Elements<SlideId>()
                             .Select(id => (SlidePart)presPart.GetPartById(id.RelationshipId!)).ToList() ?? [];
            int count = slides.Count;
            // A deck without slides yields null rather than a blank image.
            if (count == 0) return null;

            // slideNumber is 1-based; <1 falls back to the mode-based selection
            int index = slideNumber >= 1
                ? Math.Clamp(slideNumber - 1, 0, count - 1)
                : PptxDecoder.SelectSlideIndex(mode, customIndex, count);
            var slidePart = slides[index];
            var slide = slidePart.Slide ?? throw new InvalidOperationException("No slide");
            // Missing slide sizes default to 12192000 by 6858000 EMU.
            long cx = (int)(pres.SlideSize?.Cx ?? 12192000);
            long cy = (int)(pres.SlideSize?.Cy ?? 6858000);
            // With those defaults and maxDimension 256, the scale is 256/12192000, giving a
            // 256×144 surface. The Max(1, …) guards keep each side at least one pixel.
            float scale = (float)maxDimension / Math.Max(cx, cy);
            int w = Math.Max(1, (int)(cx * scale)), h = Math.Max(1, (int)(cy * scale));

            var info = new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Opaque);
            using var surface = SKSurface.Create(info);
            var canvas = surface.Canvas;
            canvas.Clear(SKColors.White);

            var layout = slidePart.SlideLayoutPart;
            var master = layout?.SlideMasterPart;

            // Background: slide → layout → master
            var bg = slide.CommonSlideData?.Background;
            // Tracks which part supplied the background, because a picture's relationship id only
            // resolves against that part's own relationships.
            OpenXmlPart owner = slidePart;
            if (bg == null) { bg = layout?.SlideLayout?.CommonSlideData?.Background; if (layout != null) owner = layout; }
            if (bg == null) { bg = master?.SlideMaster?.CommonSlideData?.Background; if (master != null) owner = master; }
            // Only the first literal RGB hex colour in the background is used. Any other colour
            // form leaves the white clear in place.
            var colorHex = bg?.Descendants<A.RgbColorModelHex>().FirstOrDefault()?.Val?.Value;
            if (colorHex != null && SKColor.TryParse("#" + colorHex, out var bgColor)) canvas.Clear(bgColor);
            var bgImg = bg?.Descendants<A.Blip>().FirstOrDefault();
            // The background picture is drawn before the canvas scale is applied, so it uses pixel
            // coordinates that cover the full surface.
            if (bgImg != null) DrawImage(canvas, bgImg, owner, new SKRect(0, 0, w, h), null);

            // From here on, shape coordinates of EMU / 9525 are multiplied by scale × 9525, so an
            // EMU value e lands at pixel e × scale.
            canvas.Scale(scale * EmusPerUnit);

            // Master shapes first (when not suppressed), then layout, then slide
            if (slide.ShowMasterShapes is not { Value: false } && master != null)
                PptxDecoder.DrawTree(canvas, master.SlideMaster?.CommonSlideData?.ShapeTree, master, ct, inherited: true);
            if (layout != null)
                PptxDecoder.DrawTree(canvas, layout.SlideLayout?.CommonSlideData?.ShapeTree, layout, ct, inherited: true);
            PptxDecoder.DrawTree(canvas, slide.CommonSlideData?.ShapeTree, slidePart, ct);

            // The rendered surface goes through SkiaImageDecoder.ScaleTo before PNG encoding, and
            // the total slide count is returned with the image.
            using var snap = surface.Snapshot();
            using var bmp = SKBitmap.FromImage(snap);
            using var scaled = SkiaImageDecoder.ScaleTo(bmp, maxDimension);
            using var data = scaled.Encode(SKEncodedImageFormat.Png, 90);
            return new DecodeResult(data.ToArray(), scaled.Width, scaled.Height, count);
        }, ct);

    /// <summary>
    /// Elements are drawn in document order, so later siblings paint over earlier ones. The
    /// inherited flag propagates into nested groups.
    /// </summary>
    private static void DrawTree(SKCanvas canvas, OpenXmlCompositeElement? tree, OpenXmlPart owner, CancellationToken ct, bool inherited = false)
    {
        if (tree == null) return;
        foreach (var el in tree.ChildElements)
        {
            ct.ThrowIfCancellationRequested();
            // Inherited background/master shapes only supply fills and pictures; placeholder
            // shapes (title/date/etc.) in them render their prompt text and must be skipped.
            if (inherited && el.Descendants<PlaceholderShape>().Any()) continue;
            if (el is GroupShape group)
            {
                // A group maps its child coordinate space onto its own box. It translates to the
                // group offset, scales by extents over child extents, then shifts back by the
                // child offset. For example, extents of 2000 over child extents of 1000 doubles
                // child sizes.
                var xf = group.GroupShapeProperties?.TransformGroup;
                canvas.Save();
                canvas.Translate((xf?.Offset?.X ?? 0) / EmusPerUnit, (xf?.Offset?.Y ?? 0) / EmusPerUnit);
                canvas.Scale((float)(xf?.Extents?.Cx ?? 1) / Math.Max(1, (long)(xf?.ChildExtents?.Cx ?? 1)),
                             (float)(xf?.Extents?.Cy ?? 1) / Math.Max(1, (long)(xf?.ChildExtents?.Cy ?? 1)));
                canvas.Translate(-(xf?.ChildOffset?.X ?? 0) / EmusPerUnit, -(xf?.ChildOffset?.Y ?? 0) / EmusPerUnit);
                PptxDecoder.DrawTree(canvas, group, owner, ct, inherited);
                canvas.Restore();
            }
            else if (el is Picture pic)
            {
                // Pictures are drawn about their centre, so rotation and flips pivot on the middle
                // of the frame.
                var xf = pic.ShapeProperties?.Transform2D;
                float x = (xf?.Offset?.X ?? 0) / EmusPerUnit, y = (xf?.Offset?.Y ?? 0) / EmusPerUnit;
                float cx = (xf?.Extents?.Cx ?? 0) / EmusPerUnit, cy = (xf?.Extents?.Cy ?? 0) / EmusPerUnit;
                // Pictures with zero or negative size, or with no blip, are skipped.
                if (cx <= 0 || cy <= 0 || pic.BlipFill?.Blip == null) continue;

                canvas.Save();
                canvas.Translate(x + cx / 2f, y + cy / 2f);
                // Rotation is stored in 60000ths of a degree, so 5400000 becomes 90°.
                canvas.RotateDegrees((xf?.Rotation?.Value ?? 0) / 60000f);
                canvas.Scale(xf?.HorizontalFlip?.Value == true ? -1 : 1, xf?.VerticalFlip?.Value == true ? -1 : 1);
                PptxDecoder.DrawImage(canvas, pic.BlipFill.Blip, owner, new SKRect(-cx / 2, -cy / 2, cx / 2, cy / 2),
                    pic.BlipFill.SourceRectangle);
                canvas.Restore();
            }
            else if (el is DocumentFormat.OpenXml.Presentation.Shape shape) DrawShape(canvas, shape, owner);
        }
    }

    private static void DrawImage(SKCanvas canvas, A.Blip blip, OpenXmlPart owner, SKRect rect, A.SourceRectangle? crop)
    {
        // The blip's relationship id is looked up in the owning part. An unknown id or an image
        // that cannot be decoded draws nothing.
        var rid = blip.Embed?.Value;
        if (rid == null || !owner.TryGetPartById(rid, out var imgPart)) return;
        using var stream = imgPart.GetStream();
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        using var bmp = PptxDecoder.DecodeEmbeddedImage(ms.ToArray());
        if (bmp == null) return;

        // Crop edges are fractions in 100000ths. A Left of 25000 on a 400-px-wide image starts the
        // source rectangle at x = 100.
        var src = new SKRect(
            bmp.Width * (crop?.Left?.Value ?? 0) / 100000f,
            bmp.Height * (crop?.Top?.Value ?? 0) / 100000f,
            bmp.Width * (1f - (crop?.Right?.Value ?? 0) / 100000f),
            bmp.Height * (1f - (crop?.Bottom?.Value ?? 0) / 100000f));
        using var paint = new SKPaint { IsAntialias = true, FilterQuality = SKFilterQuality.High };
        canvas.DrawBitmap(bmp, src, rect, paint);
    }

    /// <summary>
    /// Decodes an embedded picture with SkiaSharp, falling back to Magick.NET (first frame)
    /// when SkiaSharp cannot read it.
    /// </summary>
    private static SKBitmap? DecodeEmbeddedImage(byte[] bytes)
    {
        using var data = SKData.CreateCopy(bytes);
        using var codecProbe = SKCodec.Create(data);
        // SKCodec.Create returns null for formats Skia does not recognise, which sends the bytes
        // to the Magick.NET path.
        var skBmp = codecProbe is null ? null : SKBitmap.Decode(codecProbe);
        if (skBmp is not null) return skBmp;

        try
        {
            // Only the first frame is read. The image is oriented from its metadata, converted to
            // sRGB and shrunk only when a side exceeds 4096. It is then re-encoded as PNG so Skia
            // can load it.
            using var mi = new MagickImage(bytes, new MagickReadSettings { FrameIndex = 0, FrameCount = 1 });
            mi.AutoOrient();
            mi.ColorSpace = ColorSpace.sRGB;
            mi.Resize(new MagickGeometry(4096, 4096) { Greater = true });
            return SKBitmap.Decode(mi.ToByteArray(MagickFormat.Png32));
        }
        catch (MagickException) { return null; }
    }

    /// <summary>
    /// The part parameter may be a layout or master rather than a slide. Image ids inside the shape
    /// resolve against whichever part owns the tree.
    /// </summary>
    private static void DrawShape(SKCanvas canvas, DocumentFormat.OpenXml.Presentation.Shape shape, OpenXmlPart slidePart)
    {
        var xf = shape.ShapeProperties?.Transform2D;
        float x = (xf?.Offset?.X ?? 0) / EmusPerUnit, y = (xf?.Offset?.Y ?? 0) / EmusPerUnit;
        float cx = (xf?.Extents?.Cx ?? 0) / EmusPerUnit, cy = (xf?.Extents?.Cy ?? 0) / EmusPerUnit;
        if (cx <= 0 || cy <= 0) return;
        var rect = new SKRect(x, y, x + cx, y + cy);

        // Embedded picture in the shape: stretch it over the shape's bounds
        var imgRid = shape.Descendants<A.Blip>().FirstOrDefault()?.Embed?.Value;
        // A shape whose first blip decodes is drawn as that picture, stretched to its bounds with
        // no crop, and its text and fill are not drawn. If decoding fails, the normal fill and
        // text drawing runs instead.
        if (imgRid != null)
        {
            slidePart.TryGetPartById(imgRid, out var imgHost);
            if (imgHost != null)
            {
                using var ms = new MemoryStream();
                using var stream = imgHost.GetStream();
                stream.CopyTo(ms);
                using var bmp = PptxDecoder.DecodeEmbeddedImage(ms.ToArray());
                if (bmp != null)
                {
                    canvas.DrawBitmap(bmp, rect);
                    return;
                }
            }
        }

        var tb = shape.TextBody;
        using var paint = new SKPaint { Color = new SKColor(0x2B, 0x57, 0x9A), IsAntialias = true };
        // Only a direct solid fill with a literal hex colour on the shape properties is painted.
        var spHex = shape.ShapeProperties?.GetFirstChild<A.SolidFill>()?.RgbColorModelHex?.Val?.Value;
        if (spHex != null && SKColor.TryParse("#" + spHex, out var fillColor))
        {
            paint.Color = fillColor;
            canvas.DrawRect(rect, paint);
        }
        if (tb != null)
        {
            // Rough text render: font size per paragraph, dark text, fits width
            float fontSize = 28;
            using var tp = new SKPaint { Color = SKColors.Black, IsAntialias = true, TextSize = fontSize, Typeface = SKTypeface.FromFamilyName("Segoe UI") };
            var paras = tb.Elements<A.Paragraph>().ToList();
            float ty = rect.Top;
            foreach (var para in paras)
            {
                var text = string.Concat(para.Descendants<A.Text>().Select(t => t.Text));
                // An empty paragraph still advances by the current size, which is 28 before any
                // sized paragraph or the previous paragraph's size afterwards.
                if (text.Length == 0) { ty += fontSize * 1.4f; continue; }
                var rp = para.Descendants<A.RunProperties>().FirstOrDefault();
                // Only the paragraph's first run properties are read. The default of 2100 is 21
                // pt, which converts to 28 px.
                fontSize = (rp?.FontSize?.Value ?? 2100) / 100f * 4f / 3f; // hundredths of a point → CSS px
                tp.TextSize = fontSize;
                tp.Color = rp?.GetFirstChild<A.SolidFill>()?.RgbColorModelHex?.Val?.Value is { } hex
                    && SKColor.TryParse("#" + hex, out var c) ? c : SKColors.Black;
                // The font shrinks one pixel at a time until the text fits the width minus 10 px
                // of padding on each side, but it never goes below 8.
                while (tp.MeasureText(text) > rect.Width - 20 && fontSize > 8)
                {
                    fontSize -= 1f;
                    tp.TextSize = fontSize;
                }
                // DrawText takes a baseline, so adding the font size puts the top of the line near
                // ty.
                canvas.DrawText(text, rect.Left + 10, ty + fontSize, tp);
                ty += fontSize * 1.4f;
                // Text stops once the next line's start passes the bottom of the shape, although
                // the last line drawn may overflow it.
                if (ty > rect.Bottom) break;
            }
        }
        else if (spHex == null)
        {
            // Shape with no text and no fill colour: draw a thin border so the
            // slide still shows the layout structure instead of being blank.
            paint.Style = SKPaintStyle.Stroke;
            // The stroke width is in unscaled pixel units, so the border thins along with the
            // slide's scale.
            paint.StrokeWidth = 2f;
            paint.Color = new SKColor(0x99, 0x99, 0x99);
            canvas.DrawRect(rect, paint);
        }
    }
}
