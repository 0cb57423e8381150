/*
 * Reads the canvas preview that Clip Studio Paint stores inside a .clip file. The file is a chain
 * of chunks: "CSFCHUNK" with a 24-byte file header, then chunks of an 8-byte name and a big-endian
 * 64-bit length. The "CHNKSQLi" chunk is a whole SQLite database; its CanvasPreview table holds
 * the preview as a PNG. The database is copied to a temporary file, queried read-only and deleted.
 */
using System.Buffers.Binary;
using Microsoft.Data.Sqlite;
using SkiaSharp;
using ZenneDor.Core;

namespace ZenneDor.Preview.Decoding;

/// <summary>Превью холста CLIP STUDIO PAINT из встроенной базы SQLite.</summary>
public sealed class ClipPreviewDecoder : IFileDecoder
{
    public bool CanDecode(FileKind kind, string path) => kind == FileKind.Clip;

    public Task<DecodeResult?> DecodeAsync(string path, int maxDimension, CancellationToken ct)
        => Task.Run(() =>
        {
            byte[]? database = ReadSqliteChunk(path);
            if (database is null) return null;
            string temp = Path.Combine(Path.GetTempPath(), $"fm-clip-{Guid.NewGuid():N}.sqlite");
            try
            {
                File.WriteAllBytes(temp, database);
                byte[]? png;
                // Pooling off, so no pooled handle keeps the temporary file open for the delete.
                using (var connection = new SqliteConnection($"Data Source={temp};Mode=ReadOnly;Pooling=False"))
                {
                    connection.Open();
                    using var command = connection.CreateCommand();
                    command.CommandText = "SELECT ImageData FROM CanvasPreview LIMIT 1";
                    png = command.ExecuteScalar() as byte[];
                }
                if (png is null) return null;
                using var bitmap = SKBitmap.Decode(png);
                if (bitmap is null) return null;
                using var scaled = SkiaImageDecoder.ScaleTo(bitmap, maxDimension);
                using var data = scaled.Encode(SKEncodedImageFormat.Png, 90);
                return new DecodeResult(data.ToArray(), scaled.Width, scaled.Height);
            }
            finally { File.Delete(temp); }
        }, ct);

    /// <summary>Walks the chunk chain; null when the file is not a .clip or has no SQLite chunk.</summary>
    private static byte[]? ReadSqliteChunk(string path)
    {
        using var fs = File.OpenRead(path);
        Span<byte> head = stackalloc byte[16];
        if (fs.Read(head) < 16 || !head[..8].SequenceEqual("CSFCHUNK"u8)) return null;
        for (long position = 24; position + 16 <= fs.Length; )
        {
            fs.Position = position;
            fs.ReadExactly(head);
            long length = (long)BinaryPrimitives.ReadUInt64BigEndian(head[8..]);
            if (length < 0 || length > fs.Length - position - 16) return null;
            if (head[..8].SequenceEqual("CHNKSQLi"u8))
            {
                var database = new byte[length];
                fs.ReadExactly(database);
                return database;
            }
            position += 16 + length;
        }
        return null;
    }
}
