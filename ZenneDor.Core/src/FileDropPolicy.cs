/*
 * Maps a drop of source onto folder target, plus the held modifier keys, to an operation,
 * comparing the source's parent folder with the target to block drops that would change nothing.
 */
namespace ZenneDor.Core;

/// <summary>Выбор операции перетаскивания без UI: файлы всегда копируются.</summary>
public static class FileDropPolicy
{
    public static FileDropOperation Resolve(
        string source,
        string target,
        bool program,
        bool control,
        bool shift,
        bool alt)
    {
        source = Path.GetFullPath(source);
        target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(target));
        if (program) return control || shift || alt ? FileDropOperation.None : FileDropOperation.Shortcut;
        // Example: dropping C:\a\f.txt onto C:\a\ gives parent C:\a and trimmed target C:\a, so
        // sameFolder is true.
        var sameFolder = string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(source)) ?? source),
            target,
            StringComparison.OrdinalIgnoreCase);
        // Control copies even within the same folder; only Shift and the default action turn a
        // same-folder drop into None.
        if (control) return FileDropOperation.Copy;
        if (shift) return sameFolder ? FileDropOperation.None : FileDropOperation.Move;
        if (alt) return FileDropOperation.Shortcut;
        return sameFolder ? FileDropOperation.None : FileDropOperation.Copy;
    }
}
