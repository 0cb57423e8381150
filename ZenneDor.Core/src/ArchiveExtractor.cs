/*
 * Extracts a ZIP, RAR or 7z archive on the thread pool into a new folder beside it and returns
 * that folder with the file count. Every entry path is validated and resolved first, so an
 * encrypted archive, a link or an escaping path throws before the folder exists. Entries are then
 * streamed to those resolved paths, looked up by key.
 */
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace ZenneDor.Core;

public static class ArchiveExtractor
{
    public static bool Supports(string path) => Path.GetExtension(path).ToLowerInvariant() is ".zip" or ".rar" or ".7z";
    public static Task<ArchiveExtractionResult> ExtractAsync(string source, CancellationToken ct = default) => Task.Run(async () =>
    {
        ct.ThrowIfCancellationRequested();
        if (!Supports(source)) throw new NotSupportedException("Поддерживаются ZIP, RAR и 7z.");
        using var archive = ArchiveFactory.OpenArchive(source);
        var entries = archive.Entries.ToArray();
        if (entries.Any(e => e.IsEncrypted)) throw new NotSupportedException("Архив защищён паролем. Откройте его в архиваторе.");
        var desired = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(source))!, Path.GetFileNameWithoutExtension(source));
        var destination = desired;
        // A taken name, whether file or folder, gets a counter: C:\a\b.zip extracts to C:\a\b,
        // else C:\a\b (2), then C:\a\b (3).
        for (var i = 2; File.Exists(destination) || Directory.Exists(destination); i++) destination = $"{desired} ({i})";
        // The trailing separator stops a sibling such as "b (2)x" from passing the prefix check.
        var prefix = destination + Path.DirectorySeparatorChar;
        var targets = entries.Select(entry =>
        {
            ct.ThrowIfCancellationRequested();
            var relative = (entry.Key ?? "").Replace('/', Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);
            // Rejects empty keys, rooted or drive paths, links, and any segment that is . or .. or
            // ends in a space or dot.
            if (string.IsNullOrEmpty(relative) || Path.IsPathRooted(relative) || relative.Contains(':') || !string.IsNullOrEmpty(entry.LinkTarget)
                || relative.Split(Path.DirectorySeparatorChar).Any(p => p is "." or ".." || p.TrimEnd(' ', '.') != p))
                throw new InvalidDataException("Архив содержит недопустимый путь или ссылку.");
            var full = Path.GetFullPath(Path.Combine(destination, relative));
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Путь выходит за папку распаковки.");
            return (entry, full);
        }).ToArray();
        var paths = targets.ToDictionary(t => t.entry.Key!, t => t.full, StringComparer.Ordinal);
        // Created only after every entry passed, so a rejected archive leaves nothing on disk.
        Directory.CreateDirectory(destination);
        var count = 0;
        using IReader reader = archive.IsSolid || archive.Type == ArchiveType.SevenZip
            ? archive.ExtractAllEntries()
            : ReaderFactory.OpenReader(source);
        // Solid and 7z archives are read in one sequential pass of the open archive, others
        // through a fresh reader on the source file.
        while (reader.MoveToNextEntry())
        {
            ct.ThrowIfCancellationRequested();
            var target = paths[reader.Entry.Key!];
            if (reader.Entry.IsDirectory) Directory.CreateDirectory(target);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // CreateNew throws if the file already exists instead of overwriting it.
                using (var input = reader.OpenEntryStream())
                await using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true)) await input.CopyToAsync(output, ct);
                // Set after the stream is disposed so the write cannot replace the timestamp.
                if (reader.Entry.LastModifiedTime is { } modified) File.SetLastWriteTime(target, modified);
                count++;
            }
        }
        return new ArchiveExtractionResult(destination, count);
    }, ct);
}
