/*
 * Holds one listed file or folder, derives its preview category and a readable size, and builds a
 * cache key that changes when the size or modification time changes.
 */
namespace ZenneDor.Core;

/// <summary>Элемент файлового менеджера: файл либо папка с краткими метаданными.</summary>
public sealed class FileEntry
{
    public required string FullName { get; init; }
    public required string Name { get; init; }
    public required string Extension { get; init; }
    public required long SizeBytes { get; init; }
    public required DateTime ModifiedUtc { get; init; }
    public required DateTime CreatedUtc { get; init; }
    public required bool IsFolder { get; init; }

    /// <summary>
    /// Folders are always Other, whatever their extension.
    /// </summary>
    public FileKind Kind => IsFolder ? FileKind.Other : FileKindResolver.Resolve(Extension);

    public string HumanSize => FormatSize(SizeBytes);

    public static string FormatSize(long bytes)
    {
        var value = (double)bytes;
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        var i = 0;
        // Divides by 1024 until the value drops below it, stopping at TB. For example, 1536 gives
        // 1.5 KB and 500 gives 500 B.
        while (value >= 1024 && i < units.Length - 1) { value /= 1024; i++; }
        return i == 0 ? $"{value:0} B" : $"{value:0.#} {units[i]}";
    }

    /// <summary>Ключ кэша: полный путь + размер + время изменения.</summary>
    public string CacheKey() => $"{FullName}|{SizeBytes}|{ModifiedUtc.Ticks}";
}
