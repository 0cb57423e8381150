/*
 * Test helpers map relative paths into the folder: the indexer only combines paths, while File and
 * Dir also create them on disk. Entry builds FileEntry values in memory without touching the disk.
 */
namespace ZenneDor.Tests.Core;

/// <summary>A fresh folder under the system temp path, removed on dispose.</summary>
sealed class TempFolder : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps parallel tests from sharing a folder.
    /// </summary>
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zd-core-" + Guid.NewGuid().ToString("N"));
    public string this[string relative] => System.IO.Path.Combine(Path, relative);
    public TempFolder() => Directory.CreateDirectory(Path);
    /// <summary>
    /// Creates missing parent folders, writes text (default 'x') and returns the full path, so
    /// calls can nest inside other expressions.
    /// </summary>
    public string File(string relative, string text = "x")
    {
        var full = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        System.IO.File.WriteAllText(full, text);
        return full;
    }
    public string Dir(string relative) => Directory.CreateDirectory(System.IO.Path.Combine(Path, relative)).FullName;
    /// <summary>
    /// SizeBytes is fixed at 1 and times left default; folders get an empty Extension even if the
    /// name has a dot.
    /// </summary>
    public static ZenneDor.Core.FileEntry Entry(string path, bool folder = false) => new()
    {
        FullName = path, Name = System.IO.Path.GetFileName(path), Extension = folder ? "" : System.IO.Path.GetExtension(path),
        IsFolder = folder, SizeBytes = 1, ModifiedUtc = default, CreatedUtc = default,
    };
    public void Dispose() { if (Directory.Exists(Path)) Directory.Delete(Path, true); }
}
