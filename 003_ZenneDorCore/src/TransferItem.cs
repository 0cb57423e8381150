/*
 * A planned copy or move of one entry; Replaced marks an overwrite decided while running.
 */
namespace ZenneDor.Core;

public sealed record TransferItem(string Source, string Target, bool IsFolder, bool Replaced = false);
