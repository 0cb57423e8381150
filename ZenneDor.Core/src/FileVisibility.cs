/*
 * Decides which entries the manager treats as internal and keeps out of view; FileTransfer.Plan
 * also uses it to refuse such entries as sources.
 */
namespace ZenneDor.Core;

public static class FileVisibility
{
    public static bool IsServicePath(string path) => path.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Any(part =>
        part.Equals(".git", StringComparison.OrdinalIgnoreCase) || part.Equals(".dotnet", StringComparison.OrdinalIgnoreCase)
        || part.Equals("node_modules", StringComparison.OrdinalIgnoreCase) || part.Equals("obj", StringComparison.OrdinalIgnoreCase)
        || part.Equals("$Recycle.Bin", StringComparison.OrdinalIgnoreCase) || part.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase)
        || part.StartsWith("webcache_", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// showHiddenSystem turns every check off. Otherwise an entry is hidden for hidden, system or
    /// reparse-point attributes, for two shell file names, for the .fm- temporary prefix, or for a
    /// service folder anywhere in its full path.
    /// </summary>
    public static bool ShouldHide(FileSystemInfo info, bool showHiddenSystem = false) =>
        !showHiddenSystem && ((info.Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0
            || info.Name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase) || info.Name.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase)
            || info.Name.StartsWith(".fm-", StringComparison.OrdinalIgnoreCase) || IsServicePath(info.FullName));
}
