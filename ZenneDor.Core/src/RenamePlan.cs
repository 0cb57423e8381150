/*
 * Plans batch renames: each FileEntry becomes a RenameItem that pairs its full path with a new
 * path in the same folder. Create builds and checks every plan. NumberedStem and SuggestStem
 * prepare stems, and CreateEdited and ApplyExact send their names through Create. Only ApplyExact
 * moves anything on disk.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace ZenneDor.Core;

public sealed record RenameItem(string Source, string Target, bool IsFolder);

public static class RenamePlan
{
    /// <summary>
    /// Example: digits 2, start 1 and index 4 give the suffix "_05"; with limit 10, the stem may
    /// keep 7 characters.
    /// </summary>
    public static string NumberedStem(string stem, int digits, int start, int index, bool latin = false, int? limit = null)
    {
        if (digits is < 2 or > 3 || start < 0 || index < 0) throw new ArgumentOutOfRangeException(nameof(start));
        if (limit is <=0 or > 250) throw new ArgumentOutOfRangeException(nameof(limit));
        if (string.IsNullOrWhiteSpace(stem)) throw new IOException("Введите общее имя.");
        var suffix = "_" + checked(start + index).ToString("D" + digits);
        // The limit must leave room for at least one stem character; a null limit stays null after
        // the subtraction and disables shortening.
        if (limit is int maxLength && maxLength <= suffix.Length) throw new IOException($"Для имени с нумерацией нужно минимум {suffix.Length + 1} символов.");
        return SuggestStem(stem.Trim(), latin, limit - suffix.Length) + suffix;
    }
    public static string SuggestStem(string stem, bool latin, int? limit)
    {
        if (limit is <=0 or > 250) throw new ArgumentOutOfRangeException(nameof(limit));
        var result = latin ? Transliterate(stem) : stem;
        // Steps back one character rather than split a surrogate pair, so the result can be one
        // shorter than the limit.
        if (limit is int max && result.Length > max) { if (char.IsHighSurrogate(result[max - 1])) max--; result = result[..max]; }
        return result;
    }
    public static List<RenameItem> CreateEdited(IReadOnlyList<FileEntry> entries, IReadOnlyList<string> stems)
    {
        if (entries.Count != stems.Count) throw new ArgumentException("Количество новых имён не совпадает с количеством объектов.");
        var result = new List<RenameItem>();
        for (var i = 0; i < entries.Count; i++)
        {
            if (string.IsNullOrWhiteSpace(stems[i])) throw new IOException("Введите новое имя: " + entries[i].Name);
            // Files keep their original extension; exact mode in Create then validates the full
            // name.
            var name = stems[i] + (entries[i].IsFolder ? "" : Path.GetExtension(entries[i].Name));
            result.AddRange(Create(new[] { entries[i] }, "exact", name, 0, 0, 0));
        }
        // Create only checked one-item batches, so clashes across the edited entries are caught
        // here.
        ValidateBatch(result);
        return result;
    }
    public static FileEntry ApplyExact(FileEntry entry, string name)
    {
        var item = Create(new[] { entry }, "exact", name, 0, 0, 0).Single();
        // The comparison is ordinal, so a change of letter case alone still moves the item.
        if (item.Source == item.Target) return entry;
        if (item.IsFolder) Directory.Move(item.Source, item.Target); else File.Move(item.Source, item.Target);
        return new FileEntry { FullName = item.Target, Name = Path.GetFileName(item.Target), Extension = entry.IsFolder ? "" : Path.GetExtension(item.Target), IsFolder = entry.IsFolder, SizeBytes = entry.SizeBytes, ModifiedUtc = entry.ModifiedUtc, CreatedUtc = entry.CreatedUtc };
    }
    /// <summary>
    /// Each Cyrillic letter maps to the string at the same position in map, so both sequences must
    /// keep the same order and length; other characters pass through. Only the first output
    /// character of an uppercase letter is raised, so Щ becomes Shch.
    /// </summary>
    public static string Transliterate(string name)
    {
        var map = new[] { "a","b","v","g","d","e","yo","zh","z","i","y","k","l","m","n","o","p","r","s","t","u","f","kh","ts","ch","sh","shch","","y","","e","yu","ya","i","yi","ye","g" };
        var letters = "абвгдеёжзийклмнопрстуфхцчшщъыьэюяіїєґ";
        var result = new StringBuilder();
        foreach (var c in name)
        {
            var index = letters.IndexOf(char.ToLowerInvariant(c));
            var value = index < 0 ? c.ToString() : map[index];
            if (char.IsUpper(c) && value.Length > 0) value = char.ToUpperInvariant(value[0]) + value[1..];
            result.Append(value);
        }
        return result.ToString();
    }
    public static List<RenameItem> Create(IReadOnlyList<FileEntry> entries, string mode, string text, int digits, int start, int length)
    {
        var result = new List<RenameItem>();
        for (var i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            var source = Path.GetFullPath(e.FullName);
            var stem = e.IsFolder ? e.Name : Path.GetFileNameWithoutExtension(e.Name);
            // Manual numbering adds the list position to start; short keeps at most length leading
            // characters; exact uses text as the whole name, extension included.
            var name = mode switch { "exact" => text, "manual" => text.Trim() + "_" + checked(start + i).ToString("D" + digits), "short" => stem[..Math.Min(stem.Length, length)], "latin" => Transliterate(stem), _ => throw new ArgumentException("Неизвестный режим переименования.") };
            if (!e.IsFolder && mode != "exact") name += Path.GetExtension(e.Name);
            // Reserved device names are refused with or without an extension, such as NUL or
            // com1.txt.
            if (string.IsNullOrWhiteSpace(name) || name.EndsWith('.') || name.EndsWith(' ') || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Length > 255 || Regex.IsMatch(name, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|$)", RegexOptions.IgnoreCase)) throw new IOException("Недопустимое имя: " + name);
            var target = Path.Combine(Path.GetDirectoryName(source) ?? throw new IOException("Корень диска переименовать нельзя."), name);
            if (FileVisibility.ShouldHide(new FileInfo(source), false)) throw new IOException("Служебный объект исключён: " + source);
            // A target that differs from the source only in letter case is not a conflict.
            if (!source.Equals(target, StringComparison.OrdinalIgnoreCase) && (File.Exists(target) || Directory.Exists(target))) throw new IOException("Такое имя уже существует: " + target);
            result.Add(new RenameItem(source, target, e.IsFolder));
        }
        ValidateBatch(result);
        return result;
    }
    private static void ValidateBatch(List<RenameItem> result)
    {
        if (result.Select(x => x.Target).Distinct(StringComparer.OrdinalIgnoreCase).Count() != result.Count) throw new IOException("Несколько объектов получат одно имя. Измените настройки.");
        // A folder cannot be renamed together with anything beneath it, because moving the folder
        // would change their source paths.
        if (result.Any(a => a.IsFolder && result.Any(b => b.Source.StartsWith(a.Source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))) throw new IOException("Выберите папку или её содержимое отдельно, а не одновременно.");
    }
}
