/*
 * Produces FileEntry records for a folder view and for searches, either one directory level
 * (EnumerateAsync) or a whole tree (SearchTreeAsync). FindAsync picks between them and filters the
 * result. All three are lazy async iterators that share FileVisibility for hiding items. Entries
 * that throw while being read are skipped, so one bad item never ends a listing.
 */
using System.Runtime.CompilerServices;
using ZenneDor.Core.Search;

namespace ZenneDor.Core;

/// <summary>
/// Async enumeration of directory entries while <b>cancellation is observed between items</b> (and inside directory reads).
/// <para>None of these methods synchronously enumerate the entire tree before returning items—each yields async, so a
/// consumer abandoning the loop stops funding further I/O.</para>
/// </summary>
public static class DirectoryScanner
{
    /// <summary>
    /// Lists one level only, with all folders first and then all files, in the order the file
    /// system returns them.
    /// </summary>
    public static async IAsyncEnumerable<FileEntry> EnumerateAsync(
        string path,
        [EnumeratorCancellation] CancellationToken ct = default,
        bool showHiddenSystem = false)
    {
        var dir = new DirectoryInfo(path);

        // This loop is outside any try, so a missing or unreadable path throws to the caller at
        // the first MoveNextAsync.
        foreach (var d in dir.EnumerateDirectories())
        {
            ct.ThrowIfCancellationRequested();

            FileEntry? entry;
            try
            {
                // Reading attributes or times can throw for an item that was deleted or is locked.
                // The catch then drops only that item.
                if (FileVisibility.ShouldHide(d, showHiddenSystem)) continue;
                entry = new FileEntry
                {
                    FullName = d.FullName,
                    Name = d.Name,
                    Extension = string.Empty,
                    SizeBytes = 0,
                    ModifiedUtc = d.LastWriteTimeUtc,
                    CreatedUtc = d.CreationTimeUtc,
                    IsFolder = true,
                };
            }
            catch (Exception)
            {
                continue;
            }

            if (entry is not null)
                yield return entry;
        }

        foreach (var f in dir.EnumerateFiles())
        {
            ct.ThrowIfCancellationRequested();

            FileEntry? entry;
            try
            {
                if (FileVisibility.ShouldHide(f, showHiddenSystem)) continue;
                // Length is read here, inside the try, because it can fail for a file that
                // vanished after it was enumerated.
                entry = new FileEntry
                {
                    FullName = f.FullName,
                    Name = f.Name,
                    Extension = f.Extension,
                    SizeBytes = f.Length,
                    ModifiedUtc = f.LastWriteTimeUtc,
                    CreatedUtc = f.CreationTimeUtc,
                    IsFolder = false,
                };
            }
            catch (Exception)
            {
                continue;
            }

            if (entry is not null)
                yield return entry;
        }

        // Nothing above is really asynchronous. This await only fills out the async iterator form.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Walks the full tree iteratively, pulling one <see cref="FileEntry.FullName"/> at a time.
    /// <para>Does not buffer every path before yielding: pressing Stop mid-walk leaves the rest of the directory
    /// untouched on disk.</para>
    /// </summary>
    public static async IAsyncEnumerable<FileEntry> SearchTreeAsync(
        string path,
        [EnumeratorCancellation] CancellationToken ct = default,
        bool showHiddenSystem = false)
    {
        // Skipping reparse points keeps the walk from following junctions or links, which could
        // loop back up the tree. IgnoreInaccessible drops unreadable entries instead of throwing.
        var options = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint | (showHiddenSystem ? 0 : FileAttributes.Hidden | FileAttributes.System),
        };

        // The stack makes the walk depth-first. The root itself is never yielded, only what lies
        // below it.
        var stack = new Stack<string>();
        // A root that counts as a service path yields nothing unless hidden and system items are
        // shown.
        if (showHiddenSystem || !FileVisibility.IsServicePath(path))
            stack.Push(path);

        while (stack.TryPop(out var currentPath))
        {
            ct.ThrowIfCancellationRequested();

            FileSystemInfo[] children;
            try
            {
                var dir = new DirectoryInfo(currentPath);
                // Only one directory's children are buffered at a time, never the whole tree.
                children = dir.GetFileSystemInfos("*", options);
            }
            catch (IOException)
            {
                continue;
            }
            catch (UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var child in children)
            {
                ct.ThrowIfCancellationRequested();

                FileEntry entry;
                try
                {
                    // A hidden folder is dropped before it is pushed, so its whole subtree is
                    // pruned.
                    if (FileVisibility.ShouldHide(child, showHiddenSystem)) continue;
                    // The folder is pushed before its entry is built. If building the entry
                    // throws, the folder is still walked but not yielded.
                    if (child is DirectoryInfo)
                        stack.Push(child.FullName);

                    entry = new FileEntry
                    {
                        FullName = child.FullName,
                        Name = child.Name,
                        Extension = child is FileInfo ? child.Extension : string.Empty,
                        IsFolder = child is DirectoryInfo,
                        SizeBytes = child is FileInfo fi ? fi.Length : 0,
                        ModifiedUtc = child.LastWriteTimeUtc,
                        CreatedUtc = child.CreationTimeUtc,
                    };
                }
                catch (IOException)
                {
                    continue;
                }
                catch (UnauthorizedAccessException)
                {
                    continue;
                }

                yield return entry;
            }
        }

        await Task.CompletedTask;
    }

    /// <inheritdoc cref="SearchTreeAsync" />
    /// <param name="query">Parsed search query; null means no query filter is applied.</param>
    /// <param name="minimumBytes">Exclusive lower bound for regular file size (after <paramref name="query" />).</param>
    public static async IAsyncEnumerable<FileEntry> FindAsync(
        string path,
        FileSearchQuery? query,
        long minimumBytes,
        [EnumeratorCancellation] CancellationToken ct = default,
        bool showHiddenSystem = false)
    {
        // The recursive walk runs only when a filter is active. With no query and minimumBytes of
        // zero or below, this returns the same single-level listing as EnumerateAsync.
        var source = query is not null || minimumBytes > 0
            ? SearchTreeAsync(path, ct, showHiddenSystem)
            : EnumerateAsync(path, ct, showHiddenSystem);

        await foreach (var entry in source)
        {
            if (query is not null && !query.Matches(entry)) continue;
            // A size filter drops every folder. With minimumBytes 100, a 100-byte file is skipped
            // and a 101-byte file is kept.
            if (minimumBytes > 0 && (entry.IsFolder || entry.SizeBytes <= minimumBytes)) continue;

            yield return entry;
        }
    }
}
