/*
 * Keeps recursive folder sizes for ten seconds and computes them through FolderSizeCalculator,
 * with at most two scans at once. A version counter links Invalidate to GetAsync: a scan that
 * overlaps any invalidation discards its result and scans again, so a stale size is never stored.
 */
namespace ZenneDor.Core;

public sealed class FolderSizeCache
{
    readonly TimeProvider _clock;
    readonly Dictionary<string, (long Size, DateTimeOffset Time)> _values;
    readonly SemaphoreSlim _scans;
    readonly object _sync;
    long _version;
    public FolderSizeCache(TimeProvider? timeProvider = null) { _clock = timeProvider ?? TimeProvider.System; _values = new(StringComparer.OrdinalIgnoreCase); _scans = new(2); _sync = new(); }
    public bool TryGet(string path, out long size)
    {
        lock (_sync) if (_values.TryGetValue(path, out var cached) && _clock.GetUtcNow() - cached.Time < TimeSpan.FromSeconds(10)) { size = cached.Size; return true; }
        size = 0;
        return false;
    }
    /// <summary>
    /// Invalidating C:\a\b also drops C:\a, whose size includes it, and C:\a\b\c; the version bump
    /// affects every running scan, related or not.
    /// </summary>
    public void Invalidate(params string[] paths) { lock (_sync) { _version++; foreach (var key in _values.Keys.ToArray()) if (paths.Any(path => Related(key, path))) _values.Remove(key); } }
    static bool Related(string a, string b)
    {
        a = Path.TrimEndingDirectorySeparator(Path.GetFullPath(a));
        b = Path.TrimEndingDirectorySeparator(Path.GetFullPath(b));
        return a.Equals(b, StringComparison.OrdinalIgnoreCase)
            || a.StartsWith((Path.EndsInDirectorySeparator(b) ? b : b + Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)
            || b.StartsWith((Path.EndsInDirectorySeparator(a) ? a : a + Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
    }
    public async Task<long> GetAsync(string path, CancellationToken ct)
    {
        // Checked before and again after taking a slot, because another caller may have filled the
        // entry while this one waited.
        if (TryGet(path, out var cached)) return cached;
        await _scans.WaitAsync(ct);
        try
        {
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                if (TryGet(path, out cached)) return cached;
                long version; lock (_sync) version = _version;
                var size = await Task.Run(() => FolderSizeCalculator.Compute(path, ct), ct);
                ct.ThrowIfCancellationRequested();
                // Stored under the path as given; keys compare case-insensitively but are not
                // normalised.
                lock (_sync) if (version == _version) { _values[path] = (size, _clock.GetUtcNow()); return size; }
            }
        }
        finally { _scans.Release(); }
    }
}
