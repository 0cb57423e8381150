/*
 * Key/value settings of the program, kept as text in the settings table. A key never set reads as
 * null (or the given fallback); Set overwrites.
 */
namespace ZenneDor.Index;

public sealed class SettingsStore
{
    private readonly Database _db;
    public SettingsStore(Database db) => _db = db;

    public string? Get(string key) => _db.Scalar<string?>("SELECT value FROM settings WHERE key = @k", ("@k", key));
    public string Get(string key, string fallback) => Get(key) ?? fallback;
    public void Set(string key, string value) => _db.Execute("INSERT OR REPLACE INTO settings(key, value) VALUES(@k, @v)", ("@k", key), ("@v", value));

    /// <summary>On unless "folders.explorerColors" is "0", as the settings dialog toggles it.</summary>
    public bool ApplyFolderColorsToExplorer => Get("folders.explorerColors") != "0";
    /// <summary>Saved answer to copy conflicts: "skip", "replace", or null to ask each time.</summary>
    public string? ConflictPreference => Get("transfer.conflict");
}
