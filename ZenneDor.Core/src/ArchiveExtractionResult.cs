/*
 * Carries the folder an extraction wrote into and its file count.
 */
namespace ZenneDor.Core;

public sealed record ArchiveExtractionResult(string Directory, int FileCount);
