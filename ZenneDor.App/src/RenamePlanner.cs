/*
 * Serves the rename dialog of MainWindow.RenameDialog.cs: RenamePolicy holds its options, and RenamePlanner turns
 * them into a RenamePlanResult through Core's RenamePlan, which builds the stems and checks every
 * target. ProjectCount counts the recent-project records that the rename will move to the new
 * paths, and Apply moves the items one at a time and records what it moved in the undo history.
 */
using ZenneDor.Core;
using ZenneDor.Index;

namespace ZenneDor.App;

/// <summary>
/// CommonName is null when every item keeps its own name. Digits is 2 or 3, as RenamePlan's
/// numbering accepts; MaximumLength counts only when Shorten is set.
/// </summary>
public sealed record RenamePolicy(string? CommonName, int Digits, int FirstNumber, bool Latin, bool Shorten, int MaximumLength)
{
    public bool NumberTwoDigits => Digits == 2;
}

/// <summary>
/// Names holds one stem per entry, in entry order, even when the plan is invalid. Items is empty
/// unless the plan is valid, and FinalName is the first stem that differs from its old one.
/// </summary>
public sealed record RenamePlanResult(RenamePolicy Policy, IReadOnlyList<string> Names, IReadOnlyList<RenameItem> Items, bool IsValid, string Message, string? FinalName);

public static class RenamePlanner
{
    /// <summary>
    /// A cap of zero or less leaves the names unshortened. Any error of RenamePlan becomes the
    /// message of an invalid plan, so the dialog's background passes never throw.
    /// </summary>
    public static (RenamePlanResult plan, bool capped) BuildCapped(FileEntry[] entries, string[] manual, RenamePolicy policy, int elementCap)
    {
        int? cap = elementCap > 0 ? elementCap : null;
        var names = manual.ToArray();
        try
        {
            for (var index = 0; index < entries.Length; index++)
                names[index] = policy.CommonName is { } common
                    ? RenamePlan.NumberedStem(common, policy.Digits, policy.FirstNumber, index, policy.Latin, cap)
                    : RenamePlan.SuggestStem(manual[index], policy.Latin, cap);
            var items = RenamePlan.CreateEdited(entries, names);
            // As in the other rename dialog, a change of letter case alone is not a rename.
            var changed = items.Where(item => !item.Source.Equals(item.Target, StringComparison.OrdinalIgnoreCase)).ToArray();
            var capped = cap is not null && names.Where((name, index) => name.Length < manual[index].Length).Any();
            var finalName = names.Where((name, index) => name != Stem(entries[index])).FirstOrDefault();
            return changed.Length == 0
                ? (new RenamePlanResult(policy, names, [], false, "Новые имена совпадают с текущими.", null), capped)
                : (new RenamePlanResult(policy, names, items, true, $"Будет переименовано: {changed.Length} из {entries.Length}", finalName), capped);
        }
        catch (Exception exception) { return (new RenamePlanResult(policy, names, [], false, exception.Message, null), false); }
    }

    /// <summary>
    /// Counts the rows of recent_activity that sit at or under an entry whose name changes: the
    /// records that RemapRenamedPath moves to the new path after the rename.
    /// </summary>
    public static int ProjectCount(Database db, FileEntry[] entries, string[] manual, RenamePolicy policy)
    {
        var plan = BuildCapped(entries, manual, policy, policy.Shorten ? policy.MaximumLength : -1).plan;
        return entries.Where((entry, index) => plan.Names[index] != Stem(entry)).Sum(entry => (int)db.Scalar<long>(
            "SELECT COUNT(*) FROM recent_activity WHERE folder = @old COLLATE NOCASE OR substr(folder, 1, length(@old) + 1) = @old || char(92) COLLATE NOCASE OR file_path = @old COLLATE NOCASE OR substr(file_path, 1, length(@old) + 1) = @old || char(92) COLLATE NOCASE",
            ("@old", entry.FullName)));
    }

    /// <summary>The times this file was opened as part of a recent project, newest first.</summary>
    public static IReadOnlyList<string> ProjectReferences(Database db, FileEntry item)
        => db.Query("SELECT opened_at FROM recent_activity WHERE file_path = @p COLLATE NOCASE ORDER BY opened_at DESC", r => r.GetString(0), ("@p", item.FullName));

    /// <summary>
    /// Moves the plan's items in order and stops at the first error or at cancellation between
    /// items. The moves that succeeded are recorded in history either way.
    /// </summary>
    public static void Apply(FileOperationHistory history, RenamePlanResult plan, CancellationToken token)
    {
        var undo = new List<FileUndoItem>();
        try
        {
            foreach (var item in plan.Items)
            {
                token.ThrowIfCancellationRequested();
                if (item.Source.Equals(item.Target, StringComparison.OrdinalIgnoreCase)) continue;
                if (FileVisibility.ShouldHide(new FileInfo(item.Source))) throw new IOException("Объект стал служебным или недоступен: " + item.Source);
                if (item.IsFolder) Directory.Move(item.Source, item.Target); else File.Move(item.Source, item.Target, false);
                undo.Add(new FileUndoItem(item.Source, item.Target, item.IsFolder, FileUndoKind.Move));
            }
        }
        finally { history.Record("переименование", undo); }
    }

    static string Stem(FileEntry entry) => entry.IsFolder ? entry.Name : Path.GetFileNameWithoutExtension(entry.Name);
}
