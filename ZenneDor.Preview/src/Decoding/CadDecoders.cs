/*
 * Previews of CAD and 3D scene files that need no CAD program. DxfDecoder reads an ASCII DXF as
 * group-code/value pairs and draws the line geometry of its ENTITIES section (LINE, LWPOLYLINE,
 * POLYLINE with its VERTEX list, CIRCLE, ARC) dark on white, fitted to maxDimension; block
 * references, bulges and text are not drawn. MaxPreviewDecoder returns the thumbnail 3ds Max
 * stores in a .max file: the PIDSI_THUMBNAIL property (a clipboard DIB) of the compound file's
 * SummaryInformation property set.
 */
using System.Buffers.Binary;
using System.Globalization;
using OpenMcdf;
using SkiaSharp;
using ZenneDor.Core;

namespace ZenneDor.Preview.Decoding;

/// <summary>Линии чертежа DXF (ASCII), нарисованные Skia.</summary>
public sealed class DxfDecoder : IFileDecoder
{
    public bool CanDecode(FileKind kind, string path)
        => kind == FileKind.CadPreview && Path.GetExtension(path).Equals(".dxf", StringComparison.OrdinalIgnoreCase);

    public Task<DecodeResult?> DecodeAsync(string path, int maxDimension, CancellationToken ct)
        => Task.Run(() =>
        {
            string[] lines = File.ReadAllLines(path);
            using var geometry = new SKPath();
            var values = new List<(int Code, string Value)>();
            string? type = null;
            bool inEntities = false, polylineClosed = false, firstVertex = true;
            // Pairs are a code line and a value line; an entity ends where the next code 0 begins.
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                ct.ThrowIfCancellationRequested();
                // A binary DXF or a broken file has no code on this line.
                if (!int.TryParse(lines[i].Trim(), out int code)) return null;
                string value = lines[i + 1].Trim();
                if (code != 0) { values.Add((code, value)); continue; }
                if (type == "SECTION") inEntities = values.Any(v => v.Code == 2 && v.Value == "ENTITIES");
                else if (inEntities && type is not null) Add(type);
                if (value == "ENDSEC") inEntities = false;
                type = value;
                values.Clear();
            }

            var bounds = geometry.TightBounds;
            if (geometry.IsEmpty || (bounds.Width <= 0 && bounds.Height <= 0)) return null;
            int size = Math.Clamp(maxDimension, 16, 4096);
            float margin = size * 0.04f, scale = (size - margin * 2) / Math.Max(bounds.Width, bounds.Height);
            int w = Math.Max(1, (int)Math.Ceiling(bounds.Width * scale + margin * 2));
            int h = Math.Max(1, (int)Math.Ceiling(bounds.Height * scale + margin * 2));
            // DXF's y axis points up: the largest y becomes the top margin.
            geometry.Transform(new SKMatrix(scale, 0, margin - bounds.Left * scale, 0, -scale, margin + bounds.Bottom * scale, 0, 0, 1));
            using var surface = SKSurface.Create(new SKImageInfo(w, h));
            surface.Canvas.Clear(SKColors.White);
            using var pen = new SKPaint { Color = new SKColor(45, 43, 99), IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = Math.Max(1f, size / 256f) };
            surface.Canvas.DrawPath(geometry, pen);
            using var image = surface.Snapshot();
            using var data = image.Encode(SKEncodedImageFormat.Png, 90);
            return new DecodeResult(data.ToArray(), w, h);

            float G(int code) => values.FirstOrDefault(v => v.Code == code).Value is { } s
                && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 0;
            void Add(string entity)
            {
                switch (entity)
                {
                    case "LINE": geometry.MoveTo(G(10), G(20)); geometry.LineTo(G(11), G(21)); break;
                    case "CIRCLE": geometry.AddCircle(G(10), G(20), G(40)); break;
                    case "ARC":
                        // Angles run counter-clockwise in degrees, as Skia's do in y-up coordinates.
                        float r = G(40), sweep = ((G(51) - G(50)) % 360 + 360) % 360;
                        geometry.AddArc(new SKRect(G(10) - r, G(20) - r, G(10) + r, G(20) + r), G(50), sweep == 0 ? 360 : sweep);
                        break;
                    case "LWPOLYLINE":
                        var xs = values.Where(v => v.Code == 10).ToArray();
                        var ys = values.Where(v => v.Code == 20).ToArray();
                        for (int k = 0; k < Math.Min(xs.Length, ys.Length); k++)
                        {
                            float x = float.Parse(xs[k].Value, CultureInfo.InvariantCulture), y = float.Parse(ys[k].Value, CultureInfo.InvariantCulture);
                            if (k == 0) geometry.MoveTo(x, y); else geometry.LineTo(x, y);
                        }
                        if (((int)G(70) & 1) != 0) geometry.Close();
                        break;
                    case "POLYLINE": polylineClosed = ((int)G(70) & 1) != 0; firstVertex = true; break;
                    case "VERTEX":
                        if (firstVertex) geometry.MoveTo(G(10), G(20)); else geometry.LineTo(G(10), G(20));
                        firstVertex = false;
                        break;
                    case "SEQEND": if (polylineClosed && !firstVertex) geometry.Close(); break;
                }
            }
        }, ct);
}

/// <summary>Миниатюра, которую 3ds Max сохраняет в самом файле .max.</summary>
public sealed class MaxPreviewDecoder : IFileDecoder
{
    private const int ThumbnailProperty = 17, ClipboardType = 71, DibFormat = 8;

    public bool CanDecode(FileKind kind, string path)
        => kind == FileKind.CadPreview && Path.GetExtension(path).Equals(".max", StringComparison.OrdinalIgnoreCase);

    public Task<DecodeResult?> DecodeAsync(string path, int maxDimension, CancellationToken ct)
        => Task.Run(() =>
        {
            byte[] info;
            using (var root = RootStorage.OpenRead(path))
            {
                if (!root.TryOpenStream("\u0005SummaryInformation", out var stream)) return null;
                using (stream) { info = new byte[stream.Length]; stream.ReadExactly(info); }
            }
            byte[]? dib = ThumbnailDib(info);
            if (dib is null || dib.Length < 40) return null;
            // A DIB is a BMP file without its 14-byte file header; the pixels follow the info
            // header, the palette and, for BI_BITFIELDS with a 40-byte header, three masks.
            int headerSize = BinaryPrimitives.ReadInt32LittleEndian(dib), bits = BinaryPrimitives.ReadUInt16LittleEndian(dib.AsSpan(14));
            int used = BinaryPrimitives.ReadInt32LittleEndian(dib.AsSpan(32)), compression = BinaryPrimitives.ReadInt32LittleEndian(dib.AsSpan(16));
            int colors = used != 0 ? used : bits <= 8 ? 1 << bits : 0;
            var bmp = new byte[14 + dib.Length];
            "BM"u8.CopyTo(bmp);
            BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(2), bmp.Length);
            BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(10), 14 + headerSize + colors * 4 + (compression == 3 && headerSize == 40 ? 12 : 0));
            dib.CopyTo(bmp, 14);
            using var bitmap = SKBitmap.Decode(bmp);
            if (bitmap is null) return null;
            using var scaled = SkiaImageDecoder.ScaleTo(bitmap, maxDimension);
            using var data = scaled.Encode(SKEncodedImageFormat.Png, 90);
            return new DecodeResult(data.ToArray(), scaled.Width, scaled.Height);
        }, ct);

    /// <summary>
    /// Reads the first section of the property set (its offset sits at byte 44) and returns the
    /// DIB of the thumbnail property: type VT_CF, then the clipboard size, the Windows format tag
    /// -1 and the format CF_DIB, then the data. Null when any part is missing or out of range.
    /// </summary>
    private static byte[]? ThumbnailDib(byte[] info)
    {
        if (info.Length < 48) return null;
        int section = BinaryPrimitives.ReadInt32LittleEndian(info.AsSpan(44));
        if (section < 0 || section > info.Length - 8) return null;
        int count = BinaryPrimitives.ReadInt32LittleEndian(info.AsSpan(section + 4));
        for (int i = 0; i < count && section + 16 + i * 8 <= info.Length; i++)
        {
            if (BinaryPrimitives.ReadInt32LittleEndian(info.AsSpan(section + 8 + i * 8)) != ThumbnailProperty) continue;
            int at = section + BinaryPrimitives.ReadInt32LittleEndian(info.AsSpan(section + 12 + i * 8));
            if (at < 0 || at > info.Length - 16 || BinaryPrimitives.ReadUInt16LittleEndian(info.AsSpan(at)) != ClipboardType) return null;
            int size = BinaryPrimitives.ReadInt32LittleEndian(info.AsSpan(at + 4));
            if (BinaryPrimitives.ReadInt32LittleEndian(info.AsSpan(at + 8)) != -1
                || BinaryPrimitives.ReadInt32LittleEndian(info.AsSpan(at + 12)) != DibFormat
                || size < 8 || size - 8 > info.Length - at - 16) return null;
            return info.AsSpan(at + 16, size - 8).ToArray();
        }
        return null;
    }
}
