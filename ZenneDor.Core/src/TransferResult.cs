/*
 * Outcome of a run: finished items, an error message if it stopped early, and the skipped count.
 */
namespace ZenneDor.Core;

public sealed record TransferResult(IReadOnlyList<TransferItem> Completed, string? Error, int Skipped = 0);
