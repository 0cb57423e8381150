/*
 * Filters a directory tree for entries that fail one naming or size check and, optionally, match
 * user search text and a size floor. FindAsync streams entries from
 * DirectoryScanner.SearchTreeAsync and yields only those passing Matches, the query and the size
 * test, in that order. FileSearchQuery.Parse turns the text once into an extension, wildcard,
 * plain-words or list query, which is then reused for every entry.
 */
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;

namespace ZenneDor.Core.Search;

public static class FileInspection
{
    /// <summary>
    /// An unknown check name matches nothing. The limits are inclusive, so a 100-character name
    /// counts as long. The range covers the Cyrillic and Cyrillic Supplement Unicode blocks. The
    /// empty and no-extension checks never match folders.
    /// </summary>
    public static bool Matches(FileEntry entry, string tool) => tool switch
    {
        "longNames" => entry.Name.Length >= 100,
        "cyrillic" => entry.Name.Any(c => c >= '\u0400' && c <= '\u052f'),
        "longPaths" => entry.FullName.Length >= 240,
        "empty" => !entry.IsFolder && entry.SizeBytes == 0,
        "noExtension" => !entry.IsFolder && string.IsNullOrEmpty(entry.Extension),
        _ => false
    };
    public static async IAsyncEnumerable<FileEntry> FindAsync(
        string path,
        string tool,
        FileSearchQuery? query,
        long minimumBytes,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // A null query accepts every entry. A positive minimumBytes drops folders and keeps only
        // files strictly larger: with 1024, a file of exactly 1024 bytes is skipped.
        await foreach (var entry in DirectoryScanner.SearchTreeAsync(path, ct))
            if (Matches(entry, tool) &&
                (query is null || query.Matches(entry)) &&
                (minimumBytes <= 0 || (!entry.IsFolder && entry.SizeBytes > minimumBytes)))
                yield return entry;
    }
}

public sealed partial class FileSearchQuery
{
    /// <summary>
    /// Set only for a list query; Matches then ignores Mode and Pattern and accepts an entry if any
    /// sub-query does.
    /// </summary>
    private FileSearchQuery[]? _alternatives;

    private FileSearchQuery(string raw, SearchMode mode, string pattern, Regex? regex)
    {
        RawText = raw;
        Mode = mode;
        Pattern = pattern;
        WildcardRegex = regex;
    }

    public string RawText { get; }
    public SearchMode Mode { get; }
    public string Pattern { get; }
    public Regex? WildcardRegex { get; }

    [GeneratedRegex(@"^\*(\.[A-Za-z0-9]+)$")]
    private static partial Regex ExtWildcardRegex();

    public static FileSearchQuery Parse(string text)
    {
        text = text.Trim();
        // With several parts, each is parsed again, so "*.txt; a?c*" yields an extension query and
        // a wildcard query. Empty or separator-only input stays a plain-words query with no words,
        // which matches every name.
        var alternatives = text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (alternatives.Length > 1)
            return new FileSearchQuery(text, SearchMode.Contains, text, null)
            {
                _alternatives = alternatives.Select(Parse).ToArray()
            };
        text = alternatives.Length == 1 ? alternatives[0] : "";
        // Only letters and digits may follow the dot, so "*.tar.gz" falls through to the wildcard
        // branch; the stored pattern keeps its dot.
        var extMatch = ExtWildcardRegex().Match(text);

        if (extMatch is not null && extMatch.Success)
        {
            var ext = extMatch.Groups[1].Value;
            return new FileSearchQuery(text, SearchMode.Extension, ext.ToUpperInvariant(), null);
        }

        // A bare ".log" is also read as an extension; a lone "." is not.
        if (text.StartsWith('.') && text.Length > 1 && !text.Contains(' ') && !text.Contains('*'))
        {
            return new FileSearchQuery(text, SearchMode.Extension, text.ToUpperInvariant(), null);
        }

        if (text.Contains('*') || text.Contains('?'))
        {
            // Escaping first makes other characters literal, then the escaped * and ? become .*
            // and . so "a?c*" gives ^a.c.*$, matched against the whole name without case.
            var pattern = "^" + Regex.Escape(text)
                .Replace(@"\*", ".*")
                .Replace(@"\?", ".") + "$";
            var regex = new Regex(pattern, RegexOptions.IgnoreCase);
            return new FileSearchQuery(text, SearchMode.Wildcard, text, regex);
        }

        return new FileSearchQuery(text, SearchMode.Contains, text, null);
    }

    public bool Matches(FileEntry entry)
    {
        if (_alternatives is not null)
            return _alternatives.Any(query => query.Matches(entry));
        // The default mode needs every space-separated word somewhere in Name, in any order: "my
        // report" matches "report_my.txt".
        return Mode switch
        {
            SearchMode.Extension =>
                entry.Extension.Equals(Pattern, StringComparison.OrdinalIgnoreCase),
            SearchMode.Wildcard =>
                WildcardRegex?.IsMatch(entry.Name) ?? false,
            _ =>
                Tokens(Pattern).All(t => entry.Name.Contains(t, StringComparison.OrdinalIgnoreCase))
        };
    }

    private static string[] Tokens(string text) =>
        text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
