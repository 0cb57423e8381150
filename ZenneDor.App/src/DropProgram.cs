/*
 * Value-equal record naming an executable, its arguments and working directory.
 */
namespace ZenneDor.App;

internal sealed record DropProgram(
    string Executable,
    string Arguments,
    string WorkingDirectory
);
