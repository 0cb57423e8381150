/*
 * Checks the names typed into the new-item dialog. Clean only tidies spacing and the trailing
 * characters Windows would drop, and leaves forbidden characters in place, so IsValidFileName can
 * still refuse them with the hint the dialog shows.
 */
using System.Text.RegularExpressions;

namespace ZenneDor.App;

internal static class DocumentFileNameSanitizer
{
    public const string InvalidCharactersHint = "имя без знаков \\ / : * ? \" < > | и без точки или пробела в конце";

    /// <summary>Example: "  Отчёт   за  май. " becomes "Отчёт за май".</summary>
    public static string Clean(string name) => Regex.Replace(name.Trim(), @"\s+", " ").TrimEnd('.', ' ');

    public static string StripExtension(string name) => Path.GetFileNameWithoutExtension(name.Trim());

    /// <summary>
    /// The same rules RenamePlan applies to a new name: not blank, no forbidden character, no
    /// trailing dot or space, at most 255 characters and no reserved device name such as NUL or
    /// com1.txt.
    /// </summary>
    public static bool IsValidFileName(string name)
        => !string.IsNullOrWhiteSpace(name) && !name.EndsWith('.') && !name.EndsWith(' ') && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && name.Length <= 255
           && !Regex.IsMatch(name, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|$)", RegexOptions.IgnoreCase);

    /// <summary>A shortcut may point only at a file or folder that exists.</summary>
    public static bool IsValidShortcutTarget(string target)
    {
        if (string.IsNullOrWhiteSpace(target)) return false;
        try { var full = Path.GetFullPath(target.Trim()); return File.Exists(full) || Directory.Exists(full); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }
}
