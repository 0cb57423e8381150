/*
 * Supplies the roots for the "Этот компьютер" view. Read queries every drive in name order and
 * turns each into a DriveLocation with a display name and optional sizes. ParentLocation moves a
 * path one level up and returns the Computer pseudo-location once a drive root is reached, so
 * upward navigation ends at the drive list.
 */
using System.IO;
using System.Linq;
using System.Security;

namespace ZenneDor.Core;

public sealed record DriveLocation(
    string Path,
    string Name,
    DriveType Type,
    bool IsReady,
    long? FreeBytes,
    long? TotalBytes);

/// <summary>Доступные корни навигации в папке «Этот компьютер».</summary>
public static class DriveCatalog
{
    public const string Computer = "fm://computer";
    public const string ComputerName = "Этот компьютер";

    /// <summary>
    /// Returns null only for Computer itself. For C:\Users\ the trimmed path is not the root, so
    /// the result is C:\; for C:\ the path equals its own root and the result is Computer.
    /// </summary>
    public static string? ParentLocation(string path)
    {
        if (path == Computer) return null;
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full);
        return Path.TrimEndingDirectorySeparator(full)
            .Equals(Path.TrimEndingDirectorySeparator(root!), StringComparison.OrdinalIgnoreCase)
            ? Computer : Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(full));
    }

    public static IReadOnlyList<DriveLocation> Read(CancellationToken ct = default)
    {
        var result = new List<DriveLocation>();
        foreach (var drive in DriveInfo.GetDrives().OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Checked before each drive is queried, so cancellation takes effect between drives.
            ct.ThrowIfCancellationRequested();
            var label = "";
            var name = drive.Name;
            var type = DriveType.Unknown;
            var ready = false;
            long? free = null;
            long? total = null;
            // A drive that fails while being queried still appears in the list, keeping whatever
            // was read before the failure; if nothing was read it has Unknown type, is not ready
            // and has null sizes.
            try
            {
                type = drive.DriveType;
                ready = drive.IsReady;
                if (ready)
                {
                    label = drive.VolumeLabel;
                    free = drive.AvailableFreeSpace;
                    total = drive.TotalSize;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException) { }
            // Volumes without a label, and drives that are not ready, are named by their type
            // instead.
            if (string.IsNullOrWhiteSpace(label)) label = TypeName(type);
            result.Add(new DriveLocation(name, $"{label} ({name.TrimEnd('\\')})", type, ready, free, total));
        }
        return result;
    }

    public static string TypeName(DriveType type) => type switch
    {
        DriveType.Fixed => "Локальный диск",
        DriveType.Removable => "Съёмный диск",
        DriveType.Network => "Сетевой диск",
        DriveType.CDRom => "CD/DVD",
        DriveType.Ram => "RAM-диск",
        _ => "Накопитель"
    };
}
