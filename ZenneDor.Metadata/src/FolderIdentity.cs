/*
 * Gives a local folder an identity that survives renames and moves, and later finds its current
 * path again. Capture opens the folder and records the volume name, file ID, volume serial and
 * creation time. Resolve opens that volume, reopens the folder by its ID and checks that the
 * serial and creation time still match before returning the path. Both return null off Windows and
 * whenever a step fails.
 */
using Microsoft.Win32.SafeHandles;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ZenneDor.Metadata;

internal sealed record FolderIdentity(string Volume, string FileId, uint Serial,
                                        long Created);

internal static class WindowsFolderIdentity
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security,
                                                    uint disposition, uint flags, IntPtr template);
    [DllImport("kernel32.dll")]
    private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out FileInformation information);
    [DllImport("kernel32.dll")]
    private static extern SafeFileHandle OpenFileById(SafeFileHandle volume, ref FileIdDescriptor id,
                                                      uint access, uint share, IntPtr security, uint flags);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandle(SafeFileHandle handle, StringBuilder path,
                                                        int size, uint flags);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetVolumeNameForVolumeMountPoint(string root, StringBuilder name, int size);

    [StructLayout(LayoutKind.Sequential)]
    private struct FileInformation
    {
        public uint Attributes, CreatedLow, CreatedHigh, AccessLow, AccessHigh;
        public uint WriteLow, WriteHigh, Serial, SizeHigh, SizeLow, Links;
        public uint IndexHigh, IndexLow;
        /// <summary>
        /// Joins the two halves of the creation time into one 64-bit value, so it can be compared
        /// directly in Resolve.
        /// </summary>
        public readonly long Created => ((long)CreatedHigh << 32) | CreatedLow;
    }

    /// <summary>
    /// The 24-byte descriptor that OpenFileById takes; Type is left at 0, which selects the 64-bit
    /// ID held in Id.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    private struct FileIdDescriptor
    {
        [FieldOffset(0)] public uint Size;
        [FieldOffset(4)] public uint Type;
        [FieldOffset(8)] public long Id;
    }

    public static FolderIdentity? Capture(string path)
    {
        if (!OperatingSystem.IsWindows()) return null;
        // Only local volumes are fingerprinted; UNC and network drive paths return null.
        if (path.StartsWith(@"\\", StringComparison.Ordinal) ||
            new DriveInfo(Path.GetPathRoot(path)!).DriveType == DriveType.Network) return null;
        using var handle = Open(path);
        if (handle.IsInvalid || !GetFileInformationByHandle(handle, out var info) ||
            (info.Attributes & 0x10) == 0) return null;
        var volume = Path.GetPathRoot(path)!;
        var name = new StringBuilder(128);
        // The volume GUID name stays valid if the drive letter changes; when the lookup fails, the
        // root such as "C:\" is kept.
        if (GetVolumeNameForVolumeMountPoint(volume, name, name.Capacity)) volume = name.ToString();
        // IndexHigh 0x1 and IndexLow 0x2A become "000000010000002A", which Resolve parses back
        // into a 64-bit ID.
        return new(volume, $"{info.IndexHigh:X8}{info.IndexLow:X8}", info.Serial, info.Created);
    }

    public static string? Resolve(FolderIdentity identity)
    {
        if (!OperatingSystem.IsWindows()) return null;
        using var volume = Open(identity.Volume);
        if (volume.IsInvalid) return null;
        // A FileId that is not valid hex makes Convert throw rather than return null.
        var descriptor = new FileIdDescriptor { Size = 24, Id = (long)Convert.ToUInt64(identity.FileId, 16) };
        using var handle = OpenFileById(volume, ref descriptor, 0x80, 7, IntPtr.Zero, 0x02000000);
        // The ID alone could now belong to a different folder, so the serial and the creation time
        // must match as well.
        if (handle.IsInvalid || !GetFileInformationByHandle(handle, out var actual) ||
            (actual.Attributes & 0x10) == 0 || actual.Serial != identity.Serial ||
            actual.Created != identity.Created) return null;
        var result = new StringBuilder(32768);
        uint length = GetFinalPathNameByHandle(handle, result, result.Capacity, 0);
        // Zero means the call failed, and a length at or above the capacity means the path did not
        // fit in the buffer.
        if (length == 0 || length >= result.Capacity) return null;
        var current = result.ToString();
        // Strips the extended-length prefix: "\\?\C:\Work" becomes "C:\Work", and
        // "\\?\UNC\srv\share" becomes "\\srv\share".
        if (current.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
            current = @"\\" + current[8..];
        else if (current.StartsWith(@"\\?\", StringComparison.Ordinal))
            current = current[4..];
        return Directory.Exists(current) ? Path.TrimEndingDirectorySeparator(current) : null;
    }

    /// <summary>
    /// Opens with no access rights and full sharing; 0x02000000 lets a directory or volume root be
    /// opened.
    /// </summary>
    private static SafeFileHandle Open(string path) => CreateFile(path, 0, 7, IntPtr.Zero, 3, 0x02000000, IntPtr.Zero);
}
