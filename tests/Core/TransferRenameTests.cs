/*
 * Tests copy and move planning and execution, undo history and batch renaming against real temp
 * trees, checking disk state after each call. Plan validates sources and picks targets before
 * anything changes. ExecuteAsync performs the items, asks the optional resolver about each
 * conflict and reports completed, skipped and error details. Tests feed those details into
 * FileOperationHistory for undo. The name builders are tested apart from ApplyExact, which renames
 * on disk.
 */
using ZenneDor.Core;
using static ZenneDor.Tests.Core.TempFolder;

namespace ZenneDor.Tests.Core;

public class TransferRenameTests
{
    static string Read(string path) => File.ReadAllText(path);

    [Fact]
    public async Task Copy_with_conflict_renames_a_file_and_merges_a_folder()
    {
        using var t = new TempFolder();
        t.File("src/doc.txt", "new"); t.File("src/dir/a.txt", "new a"); t.File("src/dir/b.txt", "b");
        t.File("dst/doc.txt", "old"); t.File("dst/dir/a.txt", "old a");
        // allowConflicts lets Plan accept existing targets, leaving each decision to the resolver
        // during execution.
        var plan = FileTransfer.Plan([t["src/doc.txt"], t["src/dir"]], t["dst"], allowConflicts: true);
        var asked = new List<string>();
        var result = await FileTransfer.ExecuteAsync(plan, move: false, resolveConflict: item =>
        {
            asked.Add(Path.GetFileName(item.Target));
            return Task.FromResult(item.Target.EndsWith("doc.txt") ? TransferConflictAction.Rename : TransferConflictAction.Replace);
        });
        Assert.Null(result.Error);
        // The folder conflict is asked before its conflicting child. b.txt has no counterpart, so
        // it is never asked about.
        Assert.Equal(new[] { "doc.txt", "dir", "a.txt" }, asked);
        Assert.Equal("old", Read(t["dst/doc.txt"]));
        // Rename keeps the existing file and writes the new one under the copy-suffixed name.
        Assert.Equal("new", Read(t["dst/doc — копия.txt"]));
        // Replace on a folder merges: a clashing child is overwritten when its own conflict says
        // Replace, and new children are added.
        Assert.Equal("new a", Read(t["dst/dir/a.txt"]));
        Assert.Equal("b", Read(t["dst/dir/b.txt"]));
        Assert.Contains(result.Completed, i => i.Replaced && i.Target.EndsWith("a.txt"));
        // No '.fm-' prefixed working files remain in the merged folder.
        Assert.Empty(Directory.GetFiles(t["dst/dir"], ".fm-*"));
    }

    [Fact]
    public async Task Move_merge_keeps_source_folder_while_a_child_is_skipped()
    {
        using var t = new TempFolder();
        t.File("src/dir/a.txt", "new a"); t.File("src/dir/b.txt", "b"); t.File("dst/dir/a.txt", "old a");
        var plan = FileTransfer.Plan([t["src/dir"]], t["dst"], allowConflicts: true);
        var result = await FileTransfer.ExecuteAsync(plan, move: true, resolveConflict: item =>
            Task.FromResult(item.IsFolder ? TransferConflictAction.Replace : TransferConflictAction.Skip));
        Assert.Equal((null, 1), (result.Error, result.Skipped));
        Assert.Equal("old a", Read(t["dst/dir/a.txt"]));
        Assert.True(File.Exists(t["dst/dir/b.txt"]));
        // The skipped a.txt stays behind, so the source folder is kept after the move, while b.txt
        // moved.
        Assert.Equal(new[] { "a.txt" }, Directory.GetFiles(t["src/dir"]).Select(Path.GetFileName));
    }

    [Theory]
    [InlineData(TransferConflictAction.Cancel, "Операция отменена.")]
    [InlineData(null, "Имя уже занято")]
    public async Task Conflict_cancel_or_no_resolver_ends_the_run_with_an_error(TransferConflictAction? action, string error)
    {
        using var t = new TempFolder();
        var source = t.File("src/a.txt", "new"); t.File("dst/a.txt", "old"); t.File("src/b.txt");
        // Order matters: 0.txt completes before the conflict on a.txt ends the run, and b.txt
        // after it is never transferred.
        var plan = FileTransfer.Plan([t.File("src/0.txt"), source, t["src/b.txt"]], t["dst"], allowConflicts: true);
        // Without a resolver a conflict is an error, like an explicit Cancel; both messages begin
        // with the expected fragment.
        var result = await FileTransfer.ExecuteAsync(plan, false, resolveConflict: action is { } a ? _ => Task.FromResult(a) : null);
        Assert.StartsWith(error, result.Error);
        Assert.Equal(new[] { "0.txt" }, result.Completed.Select(i => Path.GetFileName(i.Target)));
        Assert.Equal("old", Read(t["dst/a.txt"]));
    }

    [Fact]
    public void Plan_names_copies_and_drops_nested_sources()
    {
        using var t = new TempFolder();
        var file = t.File("f.txt"); var dir = t.Dir("d"); var inner = t.File("d/x.txt"); t.File("f — копия.txt");
        // d/x.txt is dropped because its folder d is already a source, and the repeated d is
        // dropped too. Copying within the folder gives copy-suffixed names, numbered '(2)' when
        // the plain copy name is taken.
        var plan = FileTransfer.Plan([file, dir, inner, dir], t.Path, copyWithinFolder: true);
        Assert.Equal(new[] { "f — копия (2).txt", "d — копия" }, plan.Select(i => Path.GetFileName(i.Target)));
        Assert.Equal(new[] { false, true }, plan.Select(i => i.IsFolder));
        var other = t.Dir("other"); t.File("other/f.txt");
        // With uniqueCopyNames, the plain copy-suffixed name is used when the name is taken in
        // another folder.
        Assert.Equal("f — копия.txt", Path.GetFileName(FileTransfer.Plan([file], other, uniqueCopyNames: true).Single().Target));
    }

    [Theory]
    [InlineData("missing", "f.txt", "не существует")]
    [InlineData("d/sub", "d", "внутрь самой себя")]
    [InlineData("d", "d", "внутрь самой себя")]
    [InlineData("taken", "f.txt", "Имя уже занято")]
    [InlineData("taken", ".hidden", "служебный")]
    [InlineData("link", "f.txt", "без ссылок")]
    [InlineData("taken", "/", "Корень")]
    public void Plan_refuses_before_any_change(string destination, string source, string message)
    {
        using var t = new TempFolder();
        t.File("f.txt"); t.File(".hidden"); t.Dir("d/sub"); t.File("taken/f.txt");
        Directory.CreateSymbolicLink(t["link"], t.Dir("real"));
        // Plan itself throws an IOException whose message holds the fragment. The cases are a
        // missing destination, a folder into itself or its subfolder, a taken name without
        // allowConflicts, a hidden source, a destination through a symbolic link, or the root '/'.
        // Path.Combine returns a rooted second argument unchanged.
        Assert.Contains(message, Assert.ThrowsAny<IOException>(() => FileTransfer.Plan([t[source]], t[destination])).Message);
        // taken/f.txt still holds 'x', so nothing was written.
        Assert.Equal("x", Read(t["taken/f.txt"]));
    }

    [Fact]
    public async Task Undo_of_a_move_puts_the_file_back()
    {
        using var t = new TempFolder();
        var original = t.File("a/doc.txt", "data");
        var plan = FileTransfer.Plan([original], t.Dir("b"));
        var moved = await FileTransfer.ExecuteAsync(plan, move: true);
        var history = new FileOperationHistory();
        history.Record("Перемещение", moved.Completed.Select(i => new FileUndoItem(i.Source, i.Target, i.IsFolder, FileUndoKind.Move)));
        var batch = history.Latest!;
        // The emptied source folder is removed, so RestoreMove must recreate the missing parent.
        Directory.Delete(t["a"]);
        foreach (var item in batch.Items) FileOperationHistory.RestoreMove(item);
        // Completing the undo with every item removes the batch, leaving no latest batch.
        history.CompleteUndo(batch, batch.Items);
        Assert.Equal("data", Read(original));
        Assert.False(File.Exists(t["b/doc.txt"]));
        Assert.Null(history.Latest);
    }

    [Fact]
    public void History_keeps_leftovers_and_refuses_a_stale_batch()
    {
        var history = new FileOperationHistory();
        // A batch with no items is not recorded.
        history.Record("empty", []);
        Assert.Null(history.Latest);
        FileUndoItem a = new("/o/a", "/c/a", false, FileUndoKind.Move), b = new("/o/b", "/c/b", false, FileUndoKind.Move);
        history.Record("first", [a, b]);
        var first = history.Latest!;
        // A copy made with 'with' still removes a, so items are matched by value equality; b
        // remains as the latest batch.
        history.CompleteUndo(first, [a with { }]);
        Assert.Equal(new[] { b }, history.Latest!.Items);
        // The original batch object is stale once its remainder replaced it, and again after a new
        // batch is recorded, so completion throws even with no items.
        Assert.Throws<InvalidOperationException>(() => history.CompleteUndo(first, [b]));
        history.Record("second", [a]);
        Assert.Throws<InvalidOperationException>(() => history.CompleteUndo(first, []));
    }

    [Theory]
    [InlineData("missing", "уже отсутствует")]
    [InlineData("occupied", "Исходное имя занято")]
    [InlineData("changed", "изменён")]
    [InlineData("no fingerprint", "изменён")]
    [InlineData("link", "через ссылку")]
    public void Undo_validation_refuses(string reason, string message)
    {
        using var t = new TempFolder();
        var current = t.File("cur/f.txt", "v1");
        // The fingerprint is taken from the 'v1' content before any change.
        var fingerprint = FileOperationHistory.Fingerprint(current);
        var original = t["orig/f.txt"];
        FileUndoItem item = new(original, current, false, FileUndoKind.Move);
        switch (reason)
        {
            case "missing": File.Delete(current); break;
            case "occupied": t.File("orig/f.txt"); break;
            // A Created item's content must match its fingerprint. After the write of 'v2' it no
            // longer does, and an item with no fingerprint is refused the same way.
            case "changed": File.WriteAllText(current, "v2"); item = item with { Kind = FileUndoKind.Created, Fingerprint = fingerprint }; break;
            case "no fingerprint": item = item with { Kind = FileUndoKind.Created }; break;
            // Current now goes through a symbolic link to cur, which is refused.
            case "link": Directory.CreateSymbolicLink(t["ln"], t["cur"]); item = item with { Current = t["ln/f.txt"] }; break;
        }
        Assert.Contains(message, Assert.ThrowsAny<IOException>(() => FileOperationHistory.RestoreMove(item)).Message);
        // The same item marked Recycled passes Validate in every row, even when the file is
        // missing or the original name is taken.
        FileOperationHistory.Validate(item with { Kind = FileUndoKind.Recycled });
    }

    [Fact]
    public void Batch_rename_plans_and_exact_rename_moves()
    {
        using var t = new TempFolder();
        var entries = new[] { Entry(t.File("Щука.jpg")), Entry(t.File("b.png")), Entry(t.Dir("Папка"), true) };
        // manual mode trims the base name and numbers from 8 with 2 digits, giving 08, 09 and 10.
        // Each file keeps its extension, and the folder gets none.
        Assert.Equal(new[] { "Trip_08.jpg", "Trip_09.png", "Trip_10" }, RenamePlan.Create(entries, "manual", " Trip ", 2, 8, 0).Select(i => Path.GetFileName(i.Target)));
        // latin transliterates Cyrillic and leaves Latin names alone; short cuts each stem to the
        // given 2 characters.
        Assert.Equal(new[] { "Shchuka.jpg", "b.png", "Papka" }, RenamePlan.Create(entries, "latin", "", 0, 0, 0).Select(i => Path.GetFileName(i.Target)));
        Assert.Equal(new[] { "Щу.jpg", "b.png", "Па" }, RenamePlan.Create(entries, "short", "", 0, 0, 2).Select(i => Path.GetFileName(i.Target)));
        // Edited stems are applied in order, keeping the original extensions.
        Assert.Equal(new[] { "x.jpg", "y.png", "z" }, RenamePlan.CreateEdited(entries, ["x", "y", "z"]).Select(i => Path.GetFileName(i.Target)));

        var renamed = RenamePlan.ApplyExact(entries[1], "c.webp");
        // ApplyExact renames on disk and returns a new entry with the updated name and extension;
        // the same name returns the same instance.
        Assert.Equal((".webp", t["c.webp"]), (renamed.Extension, renamed.FullName));
        Assert.True(File.Exists(renamed.FullName));
        Assert.False(File.Exists(entries[1].FullName));
        Assert.Same(renamed, RenamePlan.ApplyExact(renamed, "c.webp"));
    }

    [Theory]
    [InlineData("a/b")]
    [InlineData("name.")]
    [InlineData("com1.txt")]
    [InlineData("NUL")]
    [InlineData("taken.txt")]
    [InlineData("   ")]
    public void Exact_rename_refuses_bad_or_taken_names(string name)
    {
        using var t = new TempFolder();
        t.File("taken.txt");
        var entry = Entry(t.File("a.txt"));
        // Refused: a path separator, a trailing dot, reserved device names in any case or with an
        // extension, an existing name and a blank name. The file keeps its name.
        Assert.Throws<IOException>(() => RenamePlan.ApplyExact(entry, name));
        Assert.True(File.Exists(entry.FullName));
    }

    [Fact]
    public void Rename_refuses_clashes_a_folder_with_its_content_and_service_entries()
    {
        using var t = new TempFolder();
        var folder = Entry(t.Dir("d"), true);
        var file = Entry(t.File("d/x.txt"));
        // A folder and a file inside it cannot share one rename batch.
        Assert.Throws<IOException>(() => RenamePlan.Create([folder, file], "latin", "", 0, 0, 0));
        Assert.Throws<IOException>(() => RenamePlan.CreateEdited([file, Entry(t.File("d/y.txt"))], ["same", "same"]));
        Assert.Throws<IOException>(() => RenamePlan.Create([Entry(t.File(".fm-tmp"))], "exact", "y", 0, 0, 0));
        // An unknown mode name, or an edited-name list whose length differs from the entries, is
        // an argument error rather than an IOException.
        Assert.Throws<ArgumentException>(() => RenamePlan.Create([file], "odd", "", 0, 0, 0));
        Assert.Throws<ArgumentException>(() => RenamePlan.CreateEdited([folder], []));
    }

    /// <summary>
    /// Start 1 plus index 4 gives 05, and limit 10 leaves 7 characters before '_05'. With limit 5
    /// only 2 characters fit before '_01'. That cut would split the emoji's surrogate pair, so it
    /// backs off to 'a'.
    /// </summary>
    [Theory]
    [InlineData("Фото", 2, 1, 4, false, null, "Фото_05")]
    [InlineData("Фото", 3, 0, 0, true, null, "Foto_000")]
    [InlineData("Longname", 2, 1, 4, false, 10, "Longnam_05")]
    [InlineData("a\U0001F600b", 2, 0, 1, false, 5, "a_01")]
    public void NumberedStem_builds_and_shortens(string stem, int digits, int start, int index, bool latin, int? limit, string expected) =>
        Assert.Equal(expected, RenamePlan.NumberedStem(stem, digits, start, index, latin, limit));

    [Fact]
    public void NumberedStem_refuses_bad_numbering_and_stems()
    {
        // Rejected: 4 digits, a negative start, a limit of 251, a blank stem, and a limit of 3,
        // which cannot fit one character plus '_00'.
        Assert.Throws<ArgumentOutOfRangeException>(() => RenamePlan.NumberedStem("a", 4, 0, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => RenamePlan.NumberedStem("a", 2, -1, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => RenamePlan.NumberedStem("a", 2, 0, 0, limit: 251));
        Assert.Throws<IOException>(() => RenamePlan.NumberedStem(" ", 2, 0, 0));
        Assert.Throws<IOException>(() => RenamePlan.NumberedStem("a", 2, 0, 0, limit: 3));
    }

    /// <summary>
    /// SetDate puts a space and the date before the given extension. A name already carrying that
    /// date is left alone, comparing the extension case-insensitively, and removal strips the date.
    /// A name lacking the extension gains it when a date is added, and input is trimmed. A name
    /// holding only the date becomes empty, and a different date already present is kept.
    /// </summary>
    [Theory]
    [InlineData("Отчёт.docx", ".docx", true, "Отчёт 05.03.2024.docx")]
    [InlineData("Отчёт 05.03.2024.DOCX", ".docx", true, "Отчёт 05.03.2024.DOCX")]
    [InlineData("Отчёт 05.03.2024.docx", ".docx", false, "Отчёт.docx")]
    [InlineData("Report", ".txt", true, "Report 05.03.2024.txt")]
    [InlineData("Report", ".txt", false, "Report")]
    [InlineData(" Папка ", "", true, "Папка 05.03.2024")]
    [InlineData("05.03.2024.txt", ".txt", false, "")]
    [InlineData("Report 04.03.2024", "", true, "Report 04.03.2024 05.03.2024")]
    public void DatedName_adds_or_removes_the_date(string name, string extension, bool include, string expected) =>
        Assert.Equal(expected, DatedItemName.SetDate(name, extension, new DateOnly(2024, 3, 5), include));
}
