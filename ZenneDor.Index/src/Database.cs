/*
 * The program's shared SQLite database. Opening it creates the file and every table the stores,
 * the metadata services and the app use. Each call opens its own pooled connection, so stores can
 * be used from several threads; values always travel as ("@name", value) parameters.
 */
using Microsoft.Data.Sqlite;

namespace ZenneDor.Index;

public sealed class Database
{
    private readonly string _connectionString;

    /// <summary>Null opens the program's default database under LocalApplicationData\ZenneDor.</summary>
    public Database(string? path)
    {
        Path = System.IO.Path.GetFullPath(path ?? System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenneDor", "zennedor.db"));
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        _connectionString = new SqliteConnectionStringBuilder { DataSource = Path, Mode = SqliteOpenMode.ReadWriteCreate }.ToString();
        // Paths are the keys of the per-path tables; UPDATE OR REPLACE in the remap code relies on
        // them being unique.
        Execute("""
            PRAGMA journal_mode = WAL;
            CREATE TABLE IF NOT EXISTS settings(key TEXT PRIMARY KEY, value TEXT);
            CREATE TABLE IF NOT EXISTS thumbnail_cache(key TEXT PRIMARY KEY, blob_path TEXT NOT NULL, width INTEGER NOT NULL, height INTEGER NOT NULL, created_at TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS work_locations(path TEXT PRIMARY KEY, sort_order INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS favorites(path TEXT PRIMARY KEY, added_at TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS color_tags(path TEXT PRIMARY KEY, color TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS color_categories(color TEXT PRIMARY KEY, name TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS folder_labels(path TEXT PRIMARY KEY, label TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS folder_label_identity(path TEXT PRIMARY KEY, volume TEXT NOT NULL, file_id TEXT NOT NULL, serial INTEGER NOT NULL, created INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS recent_activity(id INTEGER PRIMARY KEY AUTOINCREMENT, folder TEXT NOT NULL, file_path TEXT NOT NULL, opened_at TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS recent_activity_opened ON recent_activity(opened_at);
            """);
    }

    /// <summary>Full path of the database file.</summary>
    public string Path { get; }

    public int Execute(string sql, params (string Name, object? Value)[] args)
    {
        using var connection = Open();
        using var command = Command(connection, sql, args);
        return command.ExecuteNonQuery();
    }

    public List<T> Query<T>(string sql, Func<SqliteDataReader, T> map, params (string Name, object? Value)[] args)
    {
        using var connection = Open();
        using var command = Command(connection, sql, args);
        using var reader = command.ExecuteReader();
        var rows = new List<T>();
        while (reader.Read()) rows.Add(map(reader));
        return rows;
    }

    /// <summary>First column of the first row; no row or NULL gives default(T).</summary>
    public T Scalar<T>(string sql, params (string Name, object? Value)[] args)
    {
        using var connection = Open();
        using var command = Command(connection, sql, args);
        object? value = command.ExecuteScalar();
        if (value is null or DBNull) return default!;
        return (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), System.Globalization.CultureInfo.InvariantCulture);
    }

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    private static SqliteCommand Command(SqliteConnection connection, string sql, (string Name, object? Value)[] args)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in args) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }
}
