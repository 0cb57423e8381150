/*
 * The sidebar's work locations: folder paths in the user's own order. Add appends a path once;
 * SetOrder stores a reordered list.
 */
namespace ZenneDor.Index;

public sealed class WorkLocationStore
{
    private readonly Database _db;
    public WorkLocationStore(Database db) => _db = db;

    public List<string> GetAll() => _db.Query("SELECT path FROM work_locations ORDER BY sort_order, path", r => r.GetString(0));

    /// <summary>A path already listed keeps its place.</summary>
    public void Add(string path) => _db.Execute(
        "INSERT OR IGNORE INTO work_locations(path, sort_order) VALUES(@p, (SELECT IFNULL(MAX(sort_order), -1) + 1 FROM work_locations))", ("@p", path));

    public void Remove(string path) => _db.Execute("DELETE FROM work_locations WHERE path = @p", ("@p", path));

    /// <summary>Each listed path takes its index as its place; paths not listed keep theirs.</summary>
    public void SetOrder(IReadOnlyList<string> paths)
    {
        for (int i = 0; i < paths.Count; i++)
            _db.Execute("UPDATE work_locations SET sort_order = @o WHERE path = @p", ("@o", i), ("@p", paths[i]));
    }
}
