/*
 * Colours folders in Windows Explorer the way Explorer itself customises a folder: a desktop.ini
 * inside it names an icon under [.ShellClassInfo] (IconResource), and the folder carries the
 * read-only attribute, which is what tells Explorer to read that file. The icon is a folder shape
 * in the tag colour, drawn once per colour into the app's data directory, so HasColor can tell the
 * app's own colouring from any other customisation. The app's colour tag is written together with
 * the icon, so the sidebar and the tiles show the same colour as Explorer.
 */
using System.Runtime.InteropServices;
using System.Text;
using SkiaSharp;
using ZenneDor.Metadata;

namespace ZenneDor.App;

internal static class FolderColorPolicy
{
    /// <summary>
    /// Only when the setting allows it, and only for an existing folder that is not a drive root:
    /// Explorer takes a drive's icon from elsewhere, so a desktop.ini there would change nothing.
    /// </summary>
    public static bool CanApplyToExplorer(string folderPath, bool explorerColorsEnabled)
    {
        if (!explorerColorsEnabled || !Directory.Exists(folderPath)) return false;
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folderPath));
        return !string.Equals(full, Path.TrimEndingDirectorySeparator(Path.GetPathRoot(full) ?? ""), StringComparison.OrdinalIgnoreCase);
    }
}

internal sealed class ExplorerFolderColors(ColorTagService tags)
{
    private const string Section = "[.ShellClassInfo]";
    private const string IconKey = "IconResource=";
    private static string IconDirectory => Path.Combine(FileTouchStartupState.DataDirectory, "FolderColors");

    /// <summary>
    /// A null colour removes both the tag and the Explorer icon; otherwise both are set. Explorer
    /// is told the folder changed, so an open window redraws it at once. A folder that refuses the
    /// desktop.ini keeps the app's tag, and the failure is only logged.
    /// </summary>
    public void Apply(string folderPath, string? color)
    {
        if (color is null) tags.Remove(folderPath);
        else tags.Set(folderPath, color);
        try
        {
            WriteIcon(folderPath, color is null ? null : IconFor(color));
            SHChangeNotify(0x00002000 /* SHCNE_UPDATEITEM */, 0x0005 /* SHCNF_PATHW */, folderPath, 0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { App.Log("explorer folder color: " + ex.Message); }
    }

    /// <summary>True when the folder's desktop.ini points at one of the app's colour icons.</summary>
    public static bool HasColor(string folderPath)
    {
        var ini = Path.Combine(folderPath, "desktop.ini");
        try
        {
            return File.Exists(ini) && File.ReadLines(ini).Any(line => line.Trim().StartsWith(IconKey, StringComparison.OrdinalIgnoreCase)
                && line.Contains(IconDirectory, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Rewrites only the IconResource line of the folder's desktop.ini and keeps every other line.
    /// When removing leaves nothing but the section header, the file goes and the folder loses the
    /// read-only mark again.
    /// </summary>
    private static void WriteIcon(string folderPath, string? icon)
    {
        var ini = Path.Combine(folderPath, "desktop.ini");
        var lines = File.Exists(ini) ? File.ReadAllLines(ini).ToList() : new List<string>();
        lines.RemoveAll(line => line.Trim().StartsWith(IconKey, StringComparison.OrdinalIgnoreCase));
        var section = lines.FindIndex(line => line.Trim().Equals(Section, StringComparison.OrdinalIgnoreCase));
        if (icon != null)
        {
            if (section < 0) { lines.Insert(0, Section); section = 0; }
            lines.Insert(section + 1, IconKey + icon + ",0");
        }
        // A hidden system file cannot be overwritten in place, so its attributes are cleared first.
        if (File.Exists(ini)) File.SetAttributes(ini, FileAttributes.Normal);
        var folder = new DirectoryInfo(folderPath);
        if (icon == null && lines.All(line => line.Trim().Length == 0 || line.Trim().Equals(Section, StringComparison.OrdinalIgnoreCase)))
        {
            if (File.Exists(ini)) File.Delete(ini);
            folder.Attributes &= ~FileAttributes.ReadOnly;
            return;
        }
        // UTF-16 with a byte-order mark, so Explorer reads icon paths with Cyrillic names intact.
        File.WriteAllLines(ini, lines, Encoding.Unicode);
        File.SetAttributes(ini, FileAttributes.Hidden | FileAttributes.System);
        folder.Attributes |= FileAttributes.ReadOnly;
    }

    /// <summary>
    /// "#FF5C8A" gives FolderColors\FF5C8A.ico. The icon holds PNG images at 16, 32, 48 and 256
    /// pixels, the sizes Explorer's views ask for.
    /// </summary>
    private static string IconFor(string color)
    {
        var path = Path.Combine(IconDirectory, color.TrimStart('#').ToUpperInvariant() + ".ico");
        if (File.Exists(path)) return path;
        Directory.CreateDirectory(IconDirectory);
        var fill = SKColor.Parse(color);
        int[] sizes = [16, 32, 48, 256];
        var images = sizes.Select(size => DrawFolder(size, fill)).ToArray();
        using var icon = new MemoryStream();
        using (var writer = new BinaryWriter(icon, Encoding.UTF8, leaveOpen: true))
        {
            // ICONDIR, then one 16-byte ICONDIRENTRY per image; a width or height of 0 means 256.
            writer.Write((short)0); writer.Write((short)1); writer.Write((short)images.Length);
            var offset = 6 + 16 * images.Length;
            for (int i = 0; i < images.Length; i++)
            {
                writer.Write((byte)(sizes[i] % 256)); writer.Write((byte)(sizes[i] % 256));
                writer.Write((byte)0); writer.Write((byte)0); writer.Write((short)1); writer.Write((short)32);
                writer.Write(images[i].Length); writer.Write(offset);
                offset += images[i].Length;
            }
            foreach (var image in images) writer.Write(image);
        }
        // Written beside and then moved, so a half-written icon is never picked up.
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, icon.ToArray());
        File.Move(temp, path, overwrite: true);
        return path;
    }

    /// <summary>A folder with its tab: the back in a darker shade, the front in the colour itself.</summary>
    private static byte[] DrawFolder(int size, SKColor fill)
    {
        using var surface = SKSurface.Create(new SKImageInfo(size, size, SKColorType.Bgra8888, SKAlphaType.Premul));
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.Transparent);
        float s = size / 16f;
        fill.ToHsl(out var hue, out var saturation, out var lightness);
        using var back = new SKPaint { IsAntialias = true, Color = SKColor.FromHsl(hue, saturation, Math.Max(0, lightness - 12)) };
        using var front = new SKPaint { IsAntialias = true, Color = fill };
        canvas.DrawRoundRect(new SKRect(1 * s, 2 * s, 7 * s, 5 * s), 1 * s, 1 * s, back);
        canvas.DrawRoundRect(new SKRect(1 * s, 3 * s, 15 * s, 13 * s), 1 * s, 1 * s, back);
        canvas.DrawRoundRect(new SKRect(1 * s, 5 * s, 15 * s, 14 * s), 1 * s, 1 * s, front);
        using var image = surface.Snapshot();
        using var png = image.Encode(SKEncodedImageFormat.Png, 100);
        return png.ToArray();
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern void SHChangeNotify(int eventId, uint flags, string item1, nint item2);
}
