/*
 * Logs each file open under its containing folder, deletes rows older than 90 days after every
 * insert, and ranks folders by summing a weight per open that decays with age. Timestamps are
 * stored as round-trip "O" strings of UTC times, which share one fixed-width format, so comparing
 * them as text in SQL orders them like times.
 */
using Microsoft.Data.Sqlite;
using ZenneDor.Index;
using System.Data.Common;
using System.Globalization;

namespace ZenneDor.Metadata;

public sealed record RecentProject(string Folder, long OpenCount, DateTime LastActivityUtc, double Score);

public sealed class RecentProjectService
{
    private readonly Database _db;
    /// <summary>
    /// Each open's weight halves every 14 days: an open today counts 1, one 14 days ago 0.5, one 28
    /// days ago 0.25.
    /// </summary>
    private const double HalfLifeDays = 14.0;

    public RecentProjectService(Database db) => _db = db;

    public void LogFileOpened(string filePath)
    {
        var folder = Path.GetDirectoryName(filePath);
        // A root path or a bare file name yields no folder, so nothing is logged.
        if (string.IsNullOrEmpty(folder)) return;
        _db.Execute(
            "INSERT INTO recent_activity(folder, file_path, opened_at) VALUES(@f, @p, @t)",
            ("@f", folder), ("@p", filePath), ("@t", DateTime.UtcNow.ToString("O")));
        // Pruning on every write keeps the table to about 90 days of history.
        PruneOld();
    }

    public List<RecentProject> GetTop(int limit = 10)
    {
        // Applies the same 90-day window itself, so stale rows left by a lack of recent writes are
        // still ignored.
        var cutoff = DateTime.UtcNow.AddDays(-90).ToString("O");
        var rows = _db.Query("SELECT folder, opened_at FROM recent_activity WHERE opened_at >= @s",
            r => (folder: r.GetString(0), openedAt: r.GetString(1)),
            ("@s", cutoff));

        var now = DateTime.UtcNow;
        return rows
            .GroupBy(x => x.folder)
            .Select(g => new RecentProject(
                Folder: g.Key,
                OpenCount: g.Count(),
                LastActivityUtc: g.Max(x => DateTime.Parse(x.openedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)),
                Score: g.Sum(x =>
                {
                    // Opens 0, 14 and 28 days ago give a Score of 1.75 against an OpenCount of 3.
                    var age = (now - DateTime.Parse(x.openedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)).TotalDays;
                    return Math.Pow(0.5, age / HalfLifeDays);
                })))
            .OrderByDescending(p => p.Score)
            .Take(limit)
            .ToList();
    }

    private void PruneOld()
    {
        var cutoff = DateTime.UtcNow.AddDays(-90).ToString("O");
        _db.Execute("DELETE FROM recent_activity WHERE opened_at < @c", ("@c", cutoff));
    }
}
