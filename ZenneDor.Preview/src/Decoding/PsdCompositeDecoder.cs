/*
 * Turns the flattened composite image stored at the end of a Photoshop document into a PNG
 * preview. CanDecode probes the signature. DecodeAsync then reads the big-endian header and skips
 * the three length-prefixed sections that come before the image data. It reads planar channels
 * either raw or PackBits-compressed, interleaves them into BGRA, and scales the result through
 * SkiaImageDecoder.ScaleTo. An unsupported header, channel count or compression ends in a null
 * result.
 */
using System.Buffers.Binary;
using SkiaSharp;
using ZenneDor.Core;

namespace ZenneDor.Preview.Decoding;

/// <summary>
/// PSD flat composite decoder. Photoshop хранит merged composite-image в Image Data Section
/// (после color/resource/layer sections).
/// Мы поддерживаем Raw и RLE (PackBits).
/// </summary>
public sealed class PsdCompositeDecoder : IFileDecoder
{
    public bool CanDecode(FileKind kind, string path)
        => kind == FileKind.Psd && HasPsdSignature(path);

    /// <summary>Cheap probe: checks the "8BPS" signature.</summary>
    private static bool HasPsdSignature(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            Span<byte> magic = stackalloc byte[4];
            // A short file can return fewer than four bytes, so the count is checked before the
            // comparison.
            return fs.Read(magic) == 4 && magic.SequenceEqual("8BPS"u8);
        }
        catch (IOException) { return false; }
    }

    public unsafe Task<DecodeResult?> DecodeAsync(string path, int maxDimension, CancellationToken ct)
        => Task.Run(() =>
        {
            using var fs = File.OpenRead(path);
            using var br = new BinaryReader(fs);

            // Header: signature ("8BPS"), version (=1), reserved(6), channels, height, width, depth, mode
            if (BinaryPrimitives.ReadUInt32BigEndian(br.ReadBytes(4)) != 0x38425053) return null; // "8BPS"
            if (BinaryPrimitives.ReadUInt16BigEndian(br.ReadBytes(2)) != 1) return null;
            br.ReadBytes(6);
            ushort channels = BinaryPrimitives.ReadUInt16BigEndian(br.ReadBytes(2));
            int height = BinaryPrimitives.ReadInt32BigEndian(br.ReadBytes(4));
            int width = BinaryPrimitives.ReadInt32BigEndian(br.ReadBytes(4));
            ushort depth = BinaryPrimitives.ReadUInt16BigEndian(br.ReadBytes(2));
            ushort mode = BinaryPrimitives.ReadUInt16BigEndian(br.ReadBytes(2));

            // Поддерживаем только 8-bit RGB.
            if (depth != 8 || mode != 3 || width <= 0 || height <= 0) return null;
            // PSD (version 1) ограничивает размеры 30000 px по каждой стороне.
            if (width > MaxPsdDimension || height > MaxPsdDimension) return null;
            // The interleaved buffer needs four bytes per pixel. Even within the dimension cap,
            // 30000×30000×4 is 3.6 billion bytes, more than an array can hold, so this check is
            // separate. It also keeps px*4 below from overflowing.
            if ((long)width * height * 4 > Array.MaxLength) return null;

            // Color Mode Data section
            int colorDataLen = BinaryPrimitives.ReadInt32BigEndian(br.ReadBytes(4));
            // Each section starts with a 32-bit big-endian length, and seeking past that many
            // bytes lands on the next section's length field.
            fs.Seek(colorDataLen, SeekOrigin.Current);

            // Image Resources section — пропускаем
            int resLen = BinaryPrimitives.ReadInt32BigEndian(br.ReadBytes(4));
            fs.Seek(resLen, SeekOrigin.Current);

            // Layer & Mask section — пропускаем (раскладка слоёв нам не нужна)
            int layerLen = BinaryPrimitives.ReadInt32BigEndian(br.ReadBytes(4));
            fs.Seek(layerLen, SeekOrigin.Current);

            ushort compression = BinaryPrimitives.ReadUInt16BigEndian(br.ReadBytes(2));
            // Channels after the fourth are not read. With fewer than three channels there are no
            // red, green and blue planes to interleave.
            int writeCh = Math.Min((int)channels, 4);
            if (writeCh < 3) return null;

            // Читаем composite image data: width*height*writeCh байт, уже с правильной compression.
            byte[][]? planar = compression switch
            {
                0 => ReadRaw(br, width, height, writeCh),
                1 => ReadRle(br, width, height, writeCh, channels),
                _ => null,
            };
            if (planar is null) return null;

            // Planar RGB(A) -> interleaved BGRA8 (SKColorType.Bgra8888).
            int px = width * height;
            var bgra = new byte[px * 4];
            bool hasAlpha = writeCh >= 4;
            for (int i = 0; i < px; i++)
            {
                // Planes are stored red, green, blue, then alpha, and are written in reverse order
                // to match Bgra8888 byte order. Three-channel images get opaque alpha.
                bgra[i * 4 + 0] = planar[2][i];  // B
                bgra[i * 4 + 1] = planar[1][i];  // G
                bgra[i * 4 + 2] = planar[0][i];  // R
                bgra[i * 4 + 3] = hasAlpha ? planar[3][i] : (byte)255;
            }

            // The bitmap is declared unpremultiplied because the colour bytes are copied as read,
            // without being multiplied by alpha.
            var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
            using var bmp = new SKBitmap(info);
            // Pinned so the garbage collector cannot move the array while it is copied.
            fixed (byte* source = bgra)
                System.Runtime.CompilerServices.Unsafe.CopyBlock(
                    (void*)bmp.GetPixels(),
                    source,
                    (uint)(px * 4));

            // For example, a 1000×500 composite with maxDimension 256 is encoded at 256×128.
            using var final = SkiaImageDecoder.ScaleTo(bmp, maxDimension);
            using var data = final.Encode(SKEncodedImageFormat.Png, 90);
            return new DecodeResult(data.ToArray(), final.Width, final.Height);
        }, ct);

    private const int MaxPsdDimension = 30000;

    private static byte[][]? ReadRaw(BinaryReader br, int width, int height, int chCount)
    {
        var planar = new byte[chCount][];
        // Raw data holds each channel as one full width*height plane, one after another.
        int planeSize = width * height;
        for (int ch = 0; ch < chCount; ch++)
        {
            byte[] plane = br.ReadBytes(planeSize);
            // A short read means the file ended early, so the whole decode fails instead of
            // keeping a partial plane.
            if (plane.Length < planeSize) return null;
            planar[ch] = plane;
        }
        return planar;
    }

    private static byte[][]? ReadRle(BinaryReader br, int width, int height, int chCount, int tableChannels)
    {
        // Per-channel row-length table: tableChannels * height uint16. It covers every channel of
        // the file, also those after the fourth that are not decoded, and the row data follows it.
        var rowsPerChannel = new ushort[tableChannels][];
        for (int ch = 0; ch < tableChannels; ch++)
        {
            rowsPerChannel[ch] = new ushort[height];
            for (int r = 0; r < height; r++)
                rowsPerChannel[ch][r] = BinaryPrimitives.ReadUInt16BigEndian(br.ReadBytes(2));
        }

        var result = new byte[chCount][];
        for (int ch = 0; ch < chCount; ch++)
        {
            // pos runs across every row of the plane, so row r starts at r*width.
            var plane = new byte[width * height];
            int pos = 0;
            for (int r = 0; r < height; r++)
            {
                if (!UnpackRow(br, width, plane, ref pos)) return null;
            }
            result[ch] = plane;
        }
        return result;
    }

    private static bool UnpackRow(BinaryReader br, int rowBytes, byte[] output, ref int pos)
    {
        // Reads PackBits packets until exactly rowBytes bytes are produced. written counts bytes
        // within this row, while pos moves through the whole plane.
        int written = 0;
        while (written < rowBytes)
        {
            sbyte control = br.ReadSByte();
            // A control byte from 0 to 127 means control+1 literal bytes follow; for example,
            // control 2 copies the next three bytes.
            if (control >= 0)
            {
                int n = control + 1;
                // A packet that would run past the row end counts as corrupt, which also keeps
                // writes inside the plane.
                if (n > rowBytes - written) return false;
                byte[]? literal = br.ReadBytes(n);
                if (literal.Length < n) return false;
                Array.Copy(literal, 0, output, pos, n);
                pos += n;
                written += n;
            }
            else if (control > -128)
            {
                // A control byte from -1 to -127 repeats the next byte 1-control times; for
                // example, -3 writes it four times.
                int n = 1 - control;
                if (n > rowBytes - written) return false;
                byte value = br.ReadByte();
                for (int i = 0; i < n; i++) output[pos++] = value;
                written += n;
            }
            // control == -128 (0x80) = no-op
        }
        return true;
    }
}
