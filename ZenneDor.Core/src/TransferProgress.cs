/*
 * A progress update: top-level items finished, plan size and the current entry's name.
 */
namespace ZenneDor.Core;

public sealed record TransferProgress(int Completed, int Total, string Name);
