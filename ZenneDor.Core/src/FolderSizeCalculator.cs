/*
 * Sums file lengths under a folder recursively: a missing folder gives 0, inaccessible folders are
 * passed over, hidden and system entries count like any other, and a file whose length can't be
 * read counts as nothing.
 */
namespace ZenneDor.Core;

public static class FolderSizeCalculator
{
    static readonly EnumerationOptions Options = new() { IgnoreInaccessible = true, RecurseSubdirectories = true, AttributesToSkip = 0 };
    public static long Compute(string path, CancellationToken ct)
    {
        long size = 0; var root = new DirectoryInfo(path);
        if (!root.Exists) return 0;
        foreach (var file in root.EnumerateFiles("*", Options))
        {
            ct.ThrowIfCancellationRequested();
            try { size += file.Length; } catch (Exception) { }
        }
        return size;
    }
}
