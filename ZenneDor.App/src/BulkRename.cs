/*
 * The engine of the context menu's "Переименовать…" dialog. Each request is one selected path and
 * its new number; Create reads the trailing number of the current name, and UpdatePrecomputed
 * builds every new name in place from the dialog's options: names from a CSV list, or the old
 * name with characters, phrases, leading and trailing parts removed, its case changed and its
 * trailing number renumbered. FileOperationsService moves one item through Core's RenamePlan,
 * which checks the new name once more before anything is moved.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ZenneDor.App;
using ZenneDor.Core;

namespace ZenneDor.Operations;

/// <summary>The order matches the dialog's case list.</summary>
public enum BulkRenameCase { AsIs, Lower, Upper, Sentence, Title, Camel, ExtraUpper }

public sealed class BulkRenameRequest(string path, Func<int> number)
{
    public string Path { get; } = path;
    public int Number { get; set; } = number();
}

public sealed class BulkRenamePlan
{
    public required BulkRenameRequest Request { get; init; }
    public required string OldPath { get; init; }
    public required string Directory { get; init; }
    /// <summary>The digits the current name ends with, or "" when it ends otherwise.</summary>
    public required string Number { get; init; }
    public string NewName { get; private set; } = "";
    public bool CanRename { get; private set; }

    public static BulkRenamePlan Create(BulkRenameRequest request)
    {
        var name = System.IO.Path.GetFileName(request.Path);
        return new BulkRenamePlan { Request = request, OldPath = request.Path, Directory = System.IO.Path.GetDirectoryName(request.Path) ?? "", Number = Regex.Match(Stem(request.Path), @"\d+$").Value, NewName = name };
    }

    /// <summary>
    /// Updates the plans in place and returns them. A CSV list gives the new names line by line in
    /// selection order, its first field each. Without one, "IMG_Лето_0042" with head "IMG_", lower
    /// case, number 7 and two digits becomes "лето_07". A plan can rename only when its new name is
    /// a valid name that differs from the old one.
    /// </summary>
    public static IEnumerable<BulkRenamePlan> UpdatePrecomputed(BulkRenamePlan[] plans, int digits, char[] charsToRemove, string[] phrases, string[] head, string[] tail, BulkRenameCase nameCase, string? csv)
    {
        var lines = csv is null ? null : File.ReadAllLines(csv).Select(line => line.Split(',', ';')[0].Trim().Trim('"')).Where(line => line.Length > 0).ToArray();
        for (var index = 0; index < plans.Length; index++)
        {
            var plan = plans[index];
            var oldName = System.IO.Path.GetFileName(plan.OldPath);
            var extension = System.IO.Directory.Exists(plan.OldPath) ? "" : System.IO.Path.GetExtension(oldName);
            string stem;
            if (lines is not null) stem = index < lines.Length ? System.IO.Path.GetFileNameWithoutExtension(lines[index]) : "";
            else
            {
                stem = Stem(plan.OldPath);
                // The old number is set aside first, so removing characters cannot eat into it.
                if (plan.Number.Length > 0) stem = stem[..^plan.Number.Length];
                foreach (var phrase in phrases) stem = stem.Replace(phrase, "", StringComparison.OrdinalIgnoreCase);
                stem = new string(stem.Where(c => !charsToRemove.Contains(c)).ToArray());
                if (head.FirstOrDefault(part => part.Length > 0 && stem.StartsWith(part, StringComparison.OrdinalIgnoreCase)) is { } start) stem = stem[start.Length..];
                if (tail.FirstOrDefault(part => part.Length > 0 && stem.EndsWith(part, StringComparison.OrdinalIgnoreCase)) is { } end) stem = stem[..^end.Length];
                stem = ChangeCase(stem.Trim(), nameCase);
                if (plan.Number.Length > 0) stem += plan.Request.Number.ToString("D" + digits, CultureInfo.InvariantCulture);
            }
            plan.NewName = stem + extension;
            plan.CanRename = stem.Trim().Length > 0 && DocumentFileNameSanitizer.IsValidFileName(plan.NewName) && plan.NewName != oldName;
        }
        return plans;
    }

    static string Stem(string path) => System.IO.Directory.Exists(path) ? System.IO.Path.GetFileName(path) : System.IO.Path.GetFileNameWithoutExtension(path);

    static string ChangeCase(string text, BulkRenameCase nameCase)
    {
        var words = Regex.Split(text, @"[^\p{L}\p{N}]+").Where(word => word.Length > 0).ToArray();
        return nameCase switch
        {
            BulkRenameCase.Lower => text.ToLowerInvariant(),
            BulkRenameCase.Upper => text.ToUpperInvariant(),
            BulkRenameCase.Sentence => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..].ToLowerInvariant(),
            BulkRenameCase.Title => CultureInfo.CurrentCulture.TextInfo.ToTitleCase(text.ToLowerInvariant()),
            BulkRenameCase.Camel => string.Concat(words.Select((word, i) => i == 0 ? word.ToLowerInvariant() : char.ToUpperInvariant(word[0]) + word[1..].ToLowerInvariant())),
            BulkRenameCase.ExtraUpper => string.Join('_', words).ToUpperInvariant(),
            _ => text,
        };
    }
}

public sealed record FileOperationResult(bool Success);

public sealed class FileOperationsService
{
    /// <summary>
    /// RenamePlan refuses invalid, taken and service names with an IOException; a path that is
    /// already gone throws FileNotFoundException. Success means the item now has the new name.
    /// </summary>
    public FileOperationResult Rename(string oldPath, string newName)
    {
        FileSystemInfo info = System.IO.Directory.Exists(oldPath) ? new DirectoryInfo(oldPath) : new FileInfo(oldPath);
        if (!info.Exists) throw new FileNotFoundException("Объект уже отсутствует: " + oldPath, oldPath);
        var entry = new FileEntry { FullName = info.FullName, Name = info.Name, Extension = info is FileInfo ? info.Extension : "", IsFolder = info is DirectoryInfo, SizeBytes = info is FileInfo file ? file.Length : 0, ModifiedUtc = info.LastWriteTimeUtc, CreatedUtc = info.CreationTimeUtc };
        var renamed = RenamePlan.ApplyExact(entry, newName);
        return new FileOperationResult(File.Exists(renamed.FullName) || System.IO.Directory.Exists(renamed.FullName));
    }
}
