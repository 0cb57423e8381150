/*
 * Turns a selection of files and folders into a checked list of source–target pairs, then copies
 * or moves them on a background task. Plan validates everything and throws before any disk change.
 * ExecuteAsync checks each target again when it runs, asks the caller how to handle a collision
 * and recurses into folder merges. Expected I/O failures end the run but come back as a result
 * holding the items already finished.
 */
using Microsoft.VisualBasic.FileIO;

namespace ZenneDor.Core;

public static class FileTransfer
{
    public static IReadOnlyList<TransferItem> Plan(IEnumerable<string> sources, string destination, bool copyWithinFolder = false, bool uniqueCopyNames = false, bool allowConflicts = false)
    {
        destination = Path.GetFullPath(destination);
        if (!Directory.Exists(destination)) throw new IOException("Папка назначения не существует.");
        // Walks from destination up to its root and refuses if any level is a reparse point, so a
        // plan never writes through a link.
        for (var parent = new DirectoryInfo(destination); parent is not null; parent = parent.Parent)
            if (parent.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Выберите прямой путь к папке назначения, без ссылок.");
        var unique = sources.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var plan = new List<TransferItem>();
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in unique)
        {
            var folder = Directory.Exists(source);
            FileSystemInfo info = folder ? new DirectoryInfo(source) : new FileInfo(source);
            if (!info.Exists || FileVisibility.ShouldHide(info)) throw new IOException("Объект недоступен или служебный: " + source);
            if (Path.TrimEndingDirectorySeparator(source).Equals(Path.TrimEndingDirectorySeparator(Path.GetPathRoot(source)!), StringComparison.OrdinalIgnoreCase)) throw new IOException("Корень диска переносить нельзя.");
            // A source inside another selected folder is dropped, because that folder carries it
            // along: selecting C:\a and C:\a\b plans only C:\a.
            if (unique.Any(p => !p.Equals(source, StringComparison.OrdinalIgnoreCase) && Directory.Exists(p) && Within(source, p))) continue;
            // Within also holds for equal paths, so a folder can't go into itself or into any of
            // its descendants.
            if (folder && Within(destination, source)) throw new IOException("Нельзя поместить папку внутрь самой себя: " + source);
            var target = Path.Combine(destination, info.Name);
            // && binds tighter than ||, so a name is generated in two cases: a copy onto itself
            // with copyWithinFolder, or, with uniqueCopyNames, a name already used on disk or
            // earlier in this plan.
            if (copyWithinFolder && target.Equals(source, StringComparison.OrdinalIgnoreCase)
                || uniqueCopyNames && (targets.Contains(target) || File.Exists(target) || Directory.Exists(target)))
            {
                var extension = folder ? "" : Path.GetExtension(info.Name);
                var stem = folder ? info.Name : Path.GetFileNameWithoutExtension(info.Name);
                // Tries "name — копия.ext", then "name — копия (2).ext" and upward until a name is
                // free; folders keep any dot because no extension is split off.
                for (var number = 1; ; number++)
                {
                    target = Path.Combine(destination, stem + (number == 1 ? " — копия" : $" — копия ({number})") + extension);
                    if (!targets.Contains(target) && !File.Exists(target) && !Directory.Exists(target)) break;
                }
            }
            // targets.Add runs first, so the target is recorded even when allowConflicts lets the
            // clash through and leaves it for ExecuteAsync to resolve.
            if ((!targets.Add(target) || File.Exists(target) || Directory.Exists(target)) && !allowConflicts) throw new IOException("Имя уже занято: " + target + ". Ничего не перезаписано.");
            plan.Add(new(source, target, folder));
        }
        return plan;
    }
    /// <summary>
    /// Containment by whole path segments: C:\ab is not within C:\a, because the prefix tested is
    /// C:\a plus a separator.
    /// </summary>
    static bool Within(string path, string parent) => path.Equals(parent, StringComparison.OrdinalIgnoreCase) || path.StartsWith(Path.TrimEndingDirectorySeparator(parent) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    public static Task<TransferResult> ExecuteAsync(IReadOnlyList<TransferItem> plan, bool move, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default, Func<TransferItem, Task<TransferConflictAction>>? resolveConflict = null) => Task.Run<TransferResult>(async () =>
    {
        var done = new List<TransferItem>();
        var skipped = 0;
        var processed = 0;
        // Handles one item and calls itself for merge children and renamed retries; processed
        // counts only top-level plan items, so nested calls report the same count.
        async Task One(TransferItem item)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new(processed, plan.Count, Path.GetFileName(item.Source)));
            if (item.Source.Equals(item.Target, StringComparison.OrdinalIgnoreCase)) { skipped++; return; }
            // Checked again because the disk may have changed since Plan, and merge children were
            // never planned.
            if (File.Exists(item.Target) || Directory.Exists(item.Target))
            {
                if (resolveConflict is null) throw new IOException("Имя уже занято: " + item.Target);
                var action = await resolveConflict(item);
                cancellationToken.ThrowIfCancellationRequested();
                if (action == TransferConflictAction.Cancel) throw new OperationCanceledException("Операция отменена.");
                if (action == TransferConflictAction.Skip) { skipped++; return; }
                if (action == TransferConflictAction.Rename)
                {
                    var name = Path.GetFileName(item.Target);
                    var folder = Path.GetDirectoryName(item.Target)!;
                    var extension = item.IsFolder ? "" : Path.GetExtension(name);
                    var stem = item.IsFolder ? name : Path.GetFileNameWithoutExtension(name);
                    for (var number = 1; ; number++)
                    {
                        // Uses the same naming sequence as Plan but checks only the disk; the
                        // renamed item passes through One again, so a new clash still reaches the
                        // conflict handling.
                        var target = Path.Combine(folder, stem + (number == 1 ? " — копия" : $" — копия ({number})") + extension);
                        if (File.Exists(target) || Directory.Exists(target)) continue;
                        await One(item with { Target = target }); return;
                    }
                }
                // Merge: each child of the source becomes its own item against the existing
                // folder, so child collisions reach resolveConflict one by one.
                if (item.IsFolder && Directory.Exists(item.Target))
                {
                    if (File.GetAttributes(item.Source).HasFlag(FileAttributes.ReparsePoint) || File.GetAttributes(item.Target).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Объединение через ссылку запрещено: " + item.Target);
                    foreach (var child in Directory.GetFileSystemEntries(item.Source)) await One(new(child, Path.Combine(item.Target, Path.GetFileName(child)), Directory.Exists(child)));
                    // On a move the source folder is removed only once it is empty, so skipped
                    // children keep it in place.
                    if (move && !Directory.EnumerateFileSystemEntries(item.Source).Any()) Directory.Delete(item.Source);
                    return;
                }
                if (item.IsFolder || Directory.Exists(item.Target)) throw new IOException("Файл и папку нельзя заменить друг другом. Выберите другое имя.");
                if (File.GetAttributes(item.Target).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Замена через ссылку запрещена: " + item.Target);
                item = item with { Replaced = true };
            }
            if (item.IsFolder) { if (move) FileSystem.MoveDirectory(item.Source, item.Target); else FileSystem.CopyDirectory(item.Source, item.Target); }
            else
            {
                if (move) File.Move(item.Source, item.Target, item.Replaced);
                else if (item.Replaced)
                {
                    // A replacing copy writes to a temporary file beside the target and then swaps
                    // it in, so the old file survives a failed or cancelled copy; the .fm- prefix
                    // makes FileVisibility.ShouldHide hide it.
                    var temporary = Path.Combine(Path.GetDirectoryName(item.Target)!, ".fm-copy-" + Guid.NewGuid().ToString("N") + ".tmp");
                    try { File.Copy(item.Source, temporary); cancellationToken.ThrowIfCancellationRequested(); File.Move(temporary, item.Target, true); }
                    finally { if (File.Exists(temporary)) File.Delete(temporary); }
                }
                else File.Copy(item.Source, item.Target, item.Replaced);
            }
            done.Add(item);
        };
        // The listed exception kinds, cancellation included, become an Error message next to the
        // items done so far; other exceptions propagate from the task.
        try { foreach (var i in plan) { await One(i); progress?.Report(new(++processed, plan.Count, Path.GetFileName(i.Source))); } return new(done, null, skipped); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or OperationCanceledException) { return new(done, ex.Message, skipped); }
    });
}
