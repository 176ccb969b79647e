/*
 * What a terminal starts a process from: the executable, its arguments, the directory, the first
 * size in cells and the variables to set. A null variable value removes that variable.
 */
namespace Sic.Core.Terminals;

public sealed record TerminalLaunchRequest(
    string FileName,
    IReadOnlyList<string> Arguments,
    string WorkingDirectory,
    int Columns,
    int Rows,
    IReadOnlyDictionary<string, string>? Environment = null);
