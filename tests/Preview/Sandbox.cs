/*
 * Creates a unique temp folder and writes the sample files the preview tests read: pictures, PDFs,
 * Office packages, Photoshop, .clip and compound files, and plain text. Each file is built byte by
 * byte or with SkiaSharp, the Open XML SDK, SQLite or OpenMcdf. Every builder writes under Folder
 * through the indexer and returns the full path, which tests pass to Entry to get the FileEntry
 * the thumbnail service takes. Service opens its cache database inside the same folder, and
 * Dispose deletes the folder with everything in it.
 */
using System.Buffers.Binary;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Data.Sqlite;
using SkiaSharp;
using ZenneDor.Core;
using ZenneDor.Index;
using ZenneDor.Preview;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
using S = DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace ZenneDor.Tests.Preview;

/// <summary>A temp folder with builders for the sample files the preview tests read.</summary>
sealed class Sandbox : IDisposable
{
    /// <summary>
    /// A Guid-named folder under the temp path, created together with the sandbox, so tests running
    /// side by side never share files.
    /// </summary>
    public string Folder { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zd-preview-" + Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// Only joins a relative name to Folder; names may hold sub folders such as cache/zennedor.db,
    /// and the indexer itself creates nothing.
    /// </summary>
    public string this[string name] => Path.Combine(Folder, name);
    /// <summary>
    /// Each call makes a new service, but all of them open the same database path under cache/.
    /// </summary>
    public ThumbnailService Service() => new(new ThumbnailCacheStore(new Database(this["cache/zennedor.db"])));

    /// <summary>
    /// Reads the metadata from disk at call time, so a test that rewrites a file must call it again
    /// to pick up the new write time and length.
    /// </summary>
    public static FileEntry Entry(string path)
    {
        var f = new FileInfo(path);
        return new() { FullName = f.FullName, Name = f.Name, Extension = f.Extension, SizeBytes = f.Length, ModifiedUtc = f.LastWriteTimeUtc, CreatedUtc = f.CreationTimeUtc, IsFolder = false };
    }

    public static SKColor Pixel(byte[] png, int x, int y) { using var b = SKBitmap.Decode(png); return b.GetPixel(x, y); }

    /// <summary>White picture with a centred rectangle of the colour covering half of each side (or all of it).</summary>
    public string Png(string name, int w, int h, SKColor color, bool full = true, SKEncodedImageFormat format = SKEncodedImageFormat.Png)
    {
        using var bitmap = new SKBitmap(w, h);
        using (var canvas = new SKCanvas(bitmap))
        using (var paint = new SKPaint { Color = color })
        {
            canvas.Clear(SKColors.White);
            // With full false the rectangle spans w/4 to 3w/4 on each axis, for example 50 to 150
            // on a 200-pixel side, leaving a white border.
            canvas.DrawRect(full ? new SKRect(0, 0, w, h) : new SKRect(w / 4f, h / 4f, w * 3 / 4f, h * 3 / 4f), paint);
        }
        // Quality 95 only matters for lossy formats; PNG output ignores it.
        File.WriteAllBytes(this[name], bitmap.Encode(format, 95).ToArray());
        return this[name];
    }

    public string Pdf(string name, params SKColor[] pages)
    {
        using (var stream = File.Create(this[name]))
        using (var doc = SKDocument.CreatePdf(stream))
        {
            foreach (var color in pages)
            {
                // Every page is 200 by 100 points and filled edge to edge with its colour.
                var canvas = doc.BeginPage(200, 100);
                using var paint = new SKPaint { Color = color };
                canvas.DrawRect(0, 0, 200, 100, paint);
                doc.EndPage();
            }
            // Close finishes the PDF while the file stream is still open, so the file on disk is
            // complete.
            doc.Close();
        }
        return this[name];
    }

    /// <summary>
    /// Illustrator file saved without PDF content: a PDF page carrying only the warning text, and
    /// the XMP thumbnail (a PNG of the colour) after it.
    /// </summary>
    public string AiWithoutPdfContent(string name, SKColor thumbnail)
    {
        using (var stream = File.Create(this[name]))
        using (var doc = SKDocument.CreatePdf(stream))
        using (var font = new SKFont(SKTypeface.Default, 10))
        using (var paint = new SKPaint())
        {
            // Only the warning text is drawn, so the page has no coloured area of its own.
            doc.BeginPage(400, 100).DrawText("This Illustrator file was saved without PDF Content.", 10, 50, font, paint);
            doc.EndPage();
        }
        // Png also leaves xmp.png in the sandbox; its bytes become the base64 thumbnail text.
        string png = Convert.ToBase64String(File.ReadAllBytes(Png("xmp.png", 8, 4, thumbnail)));
        // The packet is appended after the finished PDF, so a PDF reader still sees only the
        // warning page, while the thumbnail sits in the trailing bytes.
        File.AppendAllText(this[name], $"""<x:xmpmeta xmlns:x="adobe:ns:meta/"><rdf:RDF xmlns:rdf="http://www.w3.org/1999/02/22-rdf-syntax-ns#"><rdf:Description xmlns:xmpGImg="http://ns.adobe.com/xap/1.0/g/img/"><xmpGImg:image>{png}</xmpGImg:image></rdf:Description></rdf:RDF></x:xmpmeta>""");
        return this[name];
    }

    /// <summary>4:3 slides, each one full-slide rectangle of its colour; media files go to ppt/media.</summary>
    public string Pptx(string name, SKColor[] slides, params string[] media)
    {
        using var doc = PresentationDocument.Create(this[name], DocumentFormat.OpenXml.PresentationDocumentType.Presentation);
        var pres = doc.AddPresentationPart();
        // 9144000 by 6858000 EMU is the 4:3 slide size, and each slide's fill shape uses the same
        // extents so it covers the whole slide.
        pres.Presentation = new P.Presentation(new P.SlideIdList(), new P.SlideSize { Cx = 9144000, Cy = 6858000 });
        // Slide ids start at 256 and rise by one per slide.
        uint id = 256;
        foreach (var color in slides)
        {
            var part = pres.AddNewPart<SlidePart>();
            // The fill colour is written as six upper-case hex digits, so red becomes FF0000.
            part.Slide = new P.Slide(new P.CommonSlideData(new P.ShapeTree(
                new P.NonVisualGroupShapeProperties(new P.NonVisualDrawingProperties { Id = 1, Name = "" }, new P.NonVisualGroupShapeDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
                new P.GroupShapeProperties(),
                new P.Shape(new P.NonVisualShapeProperties(new P.NonVisualDrawingProperties { Id = 2, Name = "fill" }, new P.NonVisualShapeDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
                    new P.ShapeProperties(new A.Transform2D(new A.Offset { X = 0, Y = 0 }, new A.Extents { Cx = 9144000, Cy = 6858000 }),
                        new A.SolidFill(new A.RgbColorModelHex { Val = $"{color.Red:X2}{color.Green:X2}{color.Blue:X2}" }))))));
            pres.Presentation.SlideIdList!.Append(new P.SlideId { Id = id++, RelationshipId = pres.GetIdOfPart(part) });
            // Every file is stored as a PNG image part, whatever its content.
            foreach (var file in media)
                using (var s = File.OpenRead(file)) part.AddImagePart(ImagePartType.Png).FeedData(s);
            // Emptying the list after the first slide means all media belong to that slide only.
            media = [];
        }
        return this[name];
    }

    public string Xlsx(string name)
    {
        using var doc = SpreadsheetDocument.Create(this[name], DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook);
        var book = doc.AddWorkbookPart();
        book.Workbook = new S.Workbook();
        var sheet = book.AddNewPart<WorksheetPart>();
        // One row: A1 holds an inline string and B1 the number 42.
        sheet.Worksheet = new S.Worksheet(new S.SheetData(new S.Row(
            new S.Cell { CellReference = "A1", DataType = S.CellValues.InlineString, InlineString = new S.InlineString(new S.Text("Итог")) },
            new S.Cell { CellReference = "B1", CellValue = new S.CellValue("42") }) { RowIndex = 1 }));
        // The Sheets list comes after the worksheet part exists, because each Sheet refers to that
        // part by its relationship id.
        book.Workbook.AppendChild(new S.Sheets(new S.Sheet { Id = book.GetIdOfPart(sheet), SheetId = 1, Name = "Данные" }));
        return this[name];
    }

    public string Docx(string name, params string[] paragraphs)
    {
        using var doc = WordprocessingDocument.Create(this[name], DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        // Each string becomes one paragraph with one run; with no strings the body is empty.
        doc.AddMainDocumentPart().Document = new W.Document(new W.Body(paragraphs.Select(p => new W.Paragraph(new W.Run(new W.Text(p))))));
        return this[name];
    }

    /// <summary>
    /// 8-bit RGB Photoshop file with a composite of one colour: raw, or with rle PackBits rows
    /// (one repeat packet a row, w ≤ 128) and opaque extra channels after the blue one.
    /// </summary>
    public string Psd(string name, int w, int h, SKColor color, int extraChannels = 0, bool rle = false)
    {
        var data = new List<byte>();
        // Appends v as n bytes, most significant first, as the header and tables need.
        void Be(long v, int n) { for (int i = n - 1; i >= 0; i--) data.Add((byte)(v >> (i * 8))); }
        // Planes are red, green, blue, then each extra channel at 255; planes.Length is the
        // channel count written into the header.
        byte[] planes = [color.Red, color.Green, color.Blue, .. Enumerable.Repeat((byte)255, extraChannels)];
        // Header: signature, version 1, six reserved zero bytes, channel count, height, width, 8
        // bits per channel and colour mode 3 for RGB.
        data.AddRange("8BPS"u8.ToArray()); Be(1, 2); Be(0, 6); Be(planes.Length, 2); Be(h, 4); Be(w, 4); Be(8, 2); Be(3, 2);
        // Three empty sections, each only a four-byte zero length, then the compression flag: 1
        // for PackBits, 0 for raw.
        Be(0, 4); Be(0, 4); Be(0, 4); Be(rle ? 1 : 0, 2);
        // The row-length table has one two-byte count for each row of every channel, and each row
        // is two bytes long.
        if (rle) for (int i = 0; i < planes.Length * h; i++) Be(2, 2);
        foreach (var c in planes)
            if (rle) for (int r = 0; r < h; r++) data.AddRange([(byte)(1 - w), c]);
            else data.AddRange(Enumerable.Repeat(c, w * h));
        File.WriteAllBytes(this[name], data.ToArray());
        return this[name];
    }

    /// <summary>.clip chunk chain whose SQLite chunk holds a CanvasPreview row with the PNG.</summary>
    public string Clip(string name, byte[] preview)
    {
        string db = this["clip.sqlite"];
        // Pooling=False lets the connection really close, so the file can be read right after and
        // deleted later.
        using (var c = new SqliteConnection($"Data Source={db};Pooling=False"))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "CREATE TABLE CanvasPreview(ImageData BLOB); INSERT INTO CanvasPreview VALUES(@p)";
            cmd.Parameters.AddWithValue("@p", preview);
            cmd.ExecuteNonQuery();
        }
        byte[] sqlite = File.ReadAllBytes(db);
        var file = new List<byte>();
        // Each chunk is an ASCII tag, an eight-byte big-endian body length, then the body.
        void Chunk(string id, byte[] body) { file.AddRange(System.Text.Encoding.ASCII.GetBytes(id)); var n = new byte[8]; BinaryPrimitives.WriteUInt64BigEndian(n, (ulong)body.Length); file.AddRange(n); file.AddRange(body); }
        // Only the SQLite chunk carries data; the others are zero-filled or empty bodies around
        // it.
        Chunk("CSFCHUNK", new byte[8]);
        Chunk("CHNKHead", new byte[40]);
        Chunk("CHNKSQLi", sqlite);
        Chunk("CHNKFoot", []);
        File.WriteAllBytes(this[name], file.ToArray());
        return this[name];
    }

    /// <summary>Compound file with a SummaryInformation stream whose thumbnail is a 2×2 24-bit DIB.</summary>
    public string Max(string name, SKColor color)
    {
        // 40 header bytes plus two rows of 8 bytes each: 2 pixels of 3 bytes make 6, padded to the
        // 4-byte row boundary.
        var dib = new byte[40 + 16];
        BinaryPrimitives.WriteInt32LittleEndian(dib, 40); BinaryPrimitives.WriteInt32LittleEndian(dib.AsSpan(4), 2);
        // Width and height are 2, with one plane and 24 bits per pixel; the rest of the header
        // stays zero.
        BinaryPrimitives.WriteInt32LittleEndian(dib.AsSpan(8), 2); dib[12] = 1; dib[14] = 24;
        // Pixels are stored blue, green, red, and row r starts at byte 40 + r * 8.
        for (int row = 0; row < 2; row++) for (int x = 0; x < 2; x++) { int at = 40 + row * 8 + x * 3; dib[at] = color.Blue; dib[at + 1] = color.Green; dib[at + 2] = color.Red; }
        // The buffer holds 80 bytes of property-set fields, then the DIB, which is copied in at
        // offset 80.
        var info = new byte[64 + 16 + dib.Length];
        info[0] = 0xFE; info[1] = 0xFF; info[24] = 1; info[44] = 48;
        BinaryPrimitives.WriteInt32LittleEndian(info.AsSpan(52), 1);
        BinaryPrimitives.WriteInt32LittleEndian(info.AsSpan(56), 17); BinaryPrimitives.WriteInt32LittleEndian(info.AsSpan(60), 16);
        info[64] = 71; BinaryPrimitives.WriteInt32LittleEndian(info.AsSpan(68), dib.Length + 8);
        BinaryPrimitives.WriteInt32LittleEndian(info.AsSpan(72), -1); info[76] = 8;
        dib.CopyTo(info, 80);
        using var root = OpenMcdf.RootStorage.Create(this[name]);
        using var stream = root.CreateStream("\u0005SummaryInformation");
        stream.Write(info);
        return this[name];
    }

    public string Text(string name, string text) { File.WriteAllText(this[name], text); return this[name]; }

    public void Dispose()
    {
        // A pooled SQLite connection could keep a database file open, so the pools are cleared
        // before the recursive delete.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, true);
    }
}
