/*
 * A planned copy or move of one entry; Replaced marks an overwrite decided while running.
 */
namespace ZenneDor.Core;

public sealed record TransferItem(string Source, string Target, bool IsFolder, bool Replaced = false)
{
    /// <summary>Имя цели, как его видит пользователь в вопросе о конфликте.</summary>
    public string Name => Path.GetFileName(Target);
    /// <summary>Источник и цель на одном диске: перенос там — это переименование.</summary>
    public bool SameRoot => string.Equals(Path.GetPathRoot(Source), Path.GetPathRoot(Target), StringComparison.OrdinalIgnoreCase);
}
