/*
 * Brings typed search text and stored labels to one form before they are compared: a leading '#'
 * and the outer spaces go, and runs of spaces become one, as FileSearch splits its tokens.
 */
namespace ZenneDor.App;

internal static class TextSearchTokenizer
{
    /// <summary>Example: "  #Иван   Иванов " becomes "Иван Иванов".</summary>
    public static string Normalize(string text)
        => string.Join(' ', text.Trim().TrimStart('#').Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
}
