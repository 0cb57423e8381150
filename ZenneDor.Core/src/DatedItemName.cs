/*
 * Adds or removes a trailing dd.MM.yyyy date, kept before a matching extension. The same date
 * already there, alone or after a space, is stripped first, so repeat calls never double it.
 */
using System.Globalization;

namespace ZenneDor.Core;

public static class DatedItemName
{
    public static string SetDate(string name, string extension, DateOnly date, bool include)
    {
        var clean = name.Trim();
        var hasExtension = extension.Length > 0 && clean.EndsWith(extension, StringComparison.OrdinalIgnoreCase);
        var suffix = hasExtension ? clean[^extension.Length..] : extension;
        var body = hasExtension ? clean[..^extension.Length] : clean;
        var dateText = date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        if (body == dateText) body = "";
        else if (body.EndsWith(" " + dateText, StringComparison.Ordinal)) body = body[..^(dateText.Length + 1)];
        if (include) body = body.Length == 0 ? dateText : body + " " + dateText;
        // An emptied name yields "", and a missing extension is appended only when the date is
        // added.
        return body.Length == 0 ? "" : body + (hasExtension || include ? suffix : "");
    }
}
