/*
 * Decides that a deletion must bypass the recycle bin when Shift is held, when the path is on a
 * UNC share, or when its drive is not fixed.
 */
namespace ZenneDor.Core;

public static class FileDeletionPolicy
{
    public static bool RequiresPermanentDelete(string path, bool shiftDelete = false)
    {
        if (shiftDelete) return true;
        var root = Path.GetPathRoot(Path.GetFullPath(path));
        return root.StartsWith(@"\\", StringComparison.Ordinal) ||
               new DriveInfo(root).DriveType != DriveType.Fixed;
    }
}
