/*
 * IsAppleDouble is true only for a file whose name starts with "._" (case-sensitive) and whose
 * first four bytes match a fixed signature; short or unreadable files give false.
 */
namespace ZenneDor.Core;

public static class MacMetadata
{
    public static bool IsAppleDouble(FileEntry entry)
    {
        if (entry.IsFolder || !entry.Name.StartsWith("._", StringComparison.Ordinal)) return false;
        try { using var f = File.OpenRead(entry.FullName); Span<byte> h = stackalloc byte[4]; return f.Read(h) == 4 && h.SequenceEqual(new byte[] { 0, 5, 22, 7 }); }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
}
