/*
 * Index of rendered thumbnails. The PNG blobs live as files in CacheDir, a "thumbnails" folder
 * beside the database; each row maps a cache key to its blob and the image size. ClearAll drops
 * the rows and deletes the blobs.
 */
namespace ZenneDor.Index;

public sealed record ThumbnailCacheEntry(string Key, string BlobPath, int Width, int Height);

public sealed class ThumbnailCacheStore
{
    private readonly Database _db;

    public ThumbnailCacheStore(Database db)
    {
        _db = db;
        CacheDir = Path.Combine(Path.GetDirectoryName(db.Path)!, "thumbnails");
        Directory.CreateDirectory(CacheDir);
    }

    public string CacheDir { get; }

    public ThumbnailCacheEntry? Find(string key) => _db.Query(
        "SELECT key, blob_path, width, height FROM thumbnail_cache WHERE key = @k",
        r => new ThumbnailCacheEntry(r.GetString(0), r.GetString(1), r.GetInt32(2), r.GetInt32(3)),
        ("@k", key)).FirstOrDefault();

    public void Save(string key, string blobPath, int width, int height) => _db.Execute(
        "INSERT OR REPLACE INTO thumbnail_cache(key, blob_path, width, height, created_at) VALUES(@k, @b, @w, @h, @t)",
        ("@k", key), ("@b", blobPath), ("@w", width), ("@h", height), ("@t", DateTime.UtcNow.ToString("O")));

    public void ClearAll()
    {
        _db.Execute("DELETE FROM thumbnail_cache");
        // Blobs still open elsewhere stay behind; the next ClearAll tries them again.
        foreach (var file in Directory.EnumerateFiles(CacheDir))
        {
            try { File.Delete(file); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
