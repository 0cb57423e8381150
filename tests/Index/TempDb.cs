using Microsoft.Data.Sqlite;
using ZenneDor.Index;

namespace ZenneDor.Tests.Index;

/// <summary>A database file in a fresh temp folder; pools are cleared before the folder goes.</summary>
sealed class TempDb : IDisposable
{
    public string Folder { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zd-index-" + Guid.NewGuid().ToString("N"));
    public string File => System.IO.Path.Combine(Folder, "zennedor.db");
    public Database Db { get; }
    public TempDb() => Db = new Database(File);
    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
    }
}
