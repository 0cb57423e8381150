/*
 * Streams groups of byte-identical files under a folder, each group yielded as soon as its size
 * bucket is done. Files, minus folders and empty files, are bucketed by size. Each bucket with
 * more than one file is split by SHA-256 hash, and each hash bucket by byte comparison. A file
 * that can't be opened, or whose length or last write time no longer matches its scanned entry, is
 * dropped.
 */
using System.Security.Cryptography;

namespace ZenneDor.Core.Search;

public static class DuplicateFinder {
    public static async IAsyncEnumerable<IReadOnlyList<FileEntry>> FindAsync(string path, FileSearchQuery? query = null, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default) {
        var bySize = new Dictionary<long, List<FileEntry>>();
        await foreach (var file in DirectoryScanner.SearchTreeAsync(path, ct))
            if (!file.IsFolder && file.SizeBytes != 0) { if (!bySize.TryGetValue(file.SizeBytes, out var files)) bySize[file.SizeBytes] = files = new(); files.Add(file); }
        foreach (var sameSize in bySize.Values.Where(files => files.Count > 1)) {
            var byHash = new Dictionary<string, List<FileEntry>>();
            foreach (var file in sameSize) {
                ct.ThrowIfCancellationRequested();
                try {
                    using var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
                    // A file changed since the scan is left out, so its recorded size and time
                    // always describe the bytes that get hashed.
                    if (stream.Length != file.SizeBytes || File.GetLastWriteTimeUtc(file.FullName) != file.ModifiedUtc) continue;
                    var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, ct));
                    if (!byHash.TryGetValue(hash, out var files)) byHash[hash] = files = new();
                    files.Add(file);
                }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }
            }
            foreach (var sameHash in byHash.Values.Where(files => files.Count > 1)) {
                var groups = new List<List<FileEntry>>();
                foreach (var candidate in sameHash) {
                    bool found = false;
                    // Each candidate is compared only with the group's first file, since byte
                    // equality is transitive. For candidates A, B, C where only A and C match, B
                    // fails against A and starts its own group, then C joins A.
                    foreach (var group in groups) if (await EqualAsync(group[0], candidate, ct)) { group.Add(candidate); found = true; break; }
                    if (!found) groups.Add(new(1) { candidate });
                }
                // Single-file groups are dropped, and with a query a group is kept when at least
                // one member matches.
                foreach (var group in groups.Where(g => g.Count > 1 && (query is null || g.Any(query.Matches)))) yield return group;
            }
        }
    }
    private static async Task<bool> EqualAsync(FileEntry a, FileEntry b, CancellationToken ct) {
        const int bufferSize = 64 * 1024;
        try {
            using var left = new FileStream(a.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize, true);
            using var right = new FileStream(b.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize, true);
            // Files are checked again here, because they can change between hashing and
            // comparison.
            if (left.Length != a.SizeBytes || right.Length != b.SizeBytes || File.GetLastWriteTimeUtc(a.FullName) != a.ModifiedUtc || File.GetLastWriteTimeUtc(b.FullName) != b.ModifiedUtc) return false;
            var x = new byte[bufferSize];
            var y = new byte[bufferSize];
            // Both files have the size recorded at scan time, so one counter serves both. A
            // 150,000-byte file is read as 65,536, 65,536, then 18,928 bytes.
            for (var remaining = a.SizeBytes; remaining > 0;) { ct.ThrowIfCancellationRequested(); int count = (int)Math.Min(remaining, bufferSize); await left.ReadExactlyAsync(x.AsMemory(0, count), ct); await right.ReadExactlyAsync(y.AsMemory(0, count), ct); if (!x.AsSpan(0, count).SequenceEqual(y.AsSpan(0, count))) return false; remaining -= count; }
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
}
