/*
 * Keeps an undo stack of labeled batches and checks each item before it is reversed. Callers take
 * Latest, check and undo its items through Validate or RestoreMove, then report the finished items
 * to CompleteUndo. CompleteUndo removes the batch or keeps only its leftover items. Validate
 * refuses to act through reparse points, to overwrite an occupied original name, or to remove a
 * created object whose content fingerprint no longer matches.
 */
using System.Security.Cryptography;
using System.Text;

namespace ZenneDor.Core;

public sealed record FileUndoItem(string Original, string Current, bool IsFolder, FileUndoKind Kind, string? Fingerprint = null);
public sealed record FileUndoBatch(string Label, IReadOnlyList<FileUndoItem> Items);

public sealed class FileOperationHistory
{
    private readonly Stack<FileUndoBatch> _batches = new();
    public FileUndoBatch? Latest => _batches.TryPeek(out var b) ? b : null;
    public void Record(string label, IEnumerable<FileUndoItem> items)
    {
        // Items are copied into an array, so later changes to the source sequence do not reach the
        // stored batch; empty batches are never pushed.
        var stored = items.ToArray();
        if (stored.Length != 0) _batches.Push(new FileUndoBatch(label, stored));
    }
    public void CompleteUndo(FileUndoBatch batch, IEnumerable<FileUndoItem> completed)
    {
        // This is a reference comparison: if a batch was recorded in the meantime, or this batch
        // was already completed, the call throws before anything is removed.
        if (!ReferenceEquals(Latest, batch)) throw new InvalidOperationException("История операций изменилась.");
        // Items are records, so matching is by value. If 2 of 3 items succeed, the batch is pushed
        // back holding only the 1 left.
        var done = completed.ToHashSet();
        var remaining = batch.Items.Where(item => !done.Contains(item)).ToArray();
        _batches.Pop();
        if (remaining.Length != 0) _batches.Push(batch with { Items = remaining });
    }

    public static void Validate(FileUndoItem item)
    {
        // Recycled items skip every check here.
        if (item.Kind == FileUndoKind.Recycled) return;
        if (!File.Exists(item.Current) && !Directory.Exists(item.Current)) throw new IOException("Объект уже отсутствует: " + item.Current);
        RejectLinks(item.Current);
        // A created object may be deleted only if its fingerprint still matches the recorded one.
        // For other kinds, the original name must be free unless it differs from the current name
        // only by letter case.
        if (item.Kind == FileUndoKind.Created)
        {
            if (item.Fingerprint is null || Fingerprint(item.Current) != item.Fingerprint) throw new IOException("Созданный объект изменён. Отмена не удалит ваши изменения: " + item.Current);
        } else if (!item.Current.Equals(item.Original, StringComparison.OrdinalIgnoreCase) && (File.Exists(item.Original) || Directory.Exists(item.Original))) throw new IOException("Исходное имя занято. Ничего не перезаписано: " + item.Original);
        if (item.Kind == FileUndoKind.Move)
        {
            // Walks up to the nearest existing ancestor of the original path, which
            // CreateDirectory in RestoreMove builds on, and rejects links there.
            var parent = Directory.GetParent(item.Original); while (parent is not null && !parent.Exists) parent = parent.Parent;
            if (parent is not null) RejectLinks(parent.FullName);
        }
    }
    public static void RestoreMove(FileUndoItem item)
    {
        Validate(item);
        Directory.CreateDirectory(Path.GetDirectoryName(item.Original)!);
        // Moves without overwriting, so a name taken after Validate makes the move fail instead of
        // replacing data.
        if (item.IsFolder) Directory.Move(item.Current, item.Original); else File.Move(item.Current, item.Original, false);
    }
    /// <summary>
    /// For each entry the hash takes its path relative to the root plus a NUL separator, then
    /// either the SHA-256 of the file content or a single zero byte for a folder. Folder contents
    /// are visited in case-insensitive sorted order so the result is stable, and renames, edits,
    /// additions and removals inside all change it.
    /// </summary>
    public static string Fingerprint(string path)
    {
        RejectLinks(path);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        if (File.Exists(path)) HashEntry(path, hash, path);
        else HashFolder(path, hash, path);
        return Convert.ToHexString(hash.GetHashAndReset());
    }
    private static void HashEntry(string file, IncrementalHash hash, string root)
    {
        RejectLinks(file);
        hash.AppendData(Encoding.UTF8.GetBytes(Path.GetRelativePath(root, file) + "\0"));
        if (Directory.Exists(file)) { hash.AppendData(new byte[] { 0 }); return; }
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        hash.AppendData(SHA256.HashData(stream));
    }
    private static void HashFolder(string folder, IncrementalHash hash, string root)
    {
        foreach (var item in Directory.EnumerateFileSystemEntries(folder).Order(StringComparer.OrdinalIgnoreCase))
        { HashEntry(item, hash, root); if (Directory.Exists(item)) HashFolder(item, hash, root); }
    }
    private static void RejectLinks(string path)
    {
        FileSystemInfo item = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
        // Checks the path and every ancestor up to the root; a reparse point anywhere along the
        // way throws.
        for (FileSystemInfo? link = item; link is not null;
            link = link is DirectoryInfo d ? d.Parent : ((FileInfo)link).Directory)
            if ((link.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Отмена через ссылку запрещена: " + path);
    }
}
