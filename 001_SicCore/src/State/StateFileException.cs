/*
 * Wraps a System.Text.Json parse failure for a named state file. FromJson strips the parser's
 * appended location text from its message, turns the zero-based line and byte position into
 * one-based ones, and keeps the JSON path without its "$." root. Notice then formats those fields
 * into the startup message.
 */
using System.IO;
using System.Text.Json;

namespace Sic.Core.State;

/// <summary>
/// Names the offending file and the parser's own location and complaint, as
/// far as the parser gives them.
/// </summary>
public sealed partial class StateFileException : IOException
{
    public string FilePath { get; }
    public string Problem { get; }
    public long? Line { get; }
    public long? Position { get; }
    public string? Where { get; }

    private StateFileException(string filePath, string problem, long? line, long? position, string? where, Exception inner)
        : base(problem, inner) => (FilePath, Problem, Line, Position, Where) = (filePath, problem, line, position, where);

    public static StateFileException FromJson(string filePath, JsonException exception)
    {
        var message = exception.Message;
        // The parser appends " Path: … | LineNumber: …" to its message, so the text is cut at "
        // Path: " or, failing that, at " LineNumber: ".
        var context = message.IndexOf(" Path: ", StringComparison.Ordinal);
        if (context < 0) context = message.IndexOf(" LineNumber: ", StringComparison.Ordinal);
        if (context > 0) message = message[..context];
        // Example: "$.profiles[0].name" becomes "profiles[0].name", while "$" alone or "$[0]"
        // gives null.
        var path = exception.Path is { Length: > 1 } p && p.StartsWith("$.", StringComparison.Ordinal)
            ? p[2..] : null;
        return new StateFileException(
            filePath, message.Trim(),
            exception.LineNumber is { } line ? line + 1 : null,
            exception.BytePositionInLine is { } position ? position + 1 : null,
            path, exception);
    }

    /// <summary>
    /// The message shown for the unreadable file: which file, where and what
    /// the problem is, and that the file was left unchanged.
    /// </summary>
    public string Notice
    {
        get
        {
            var name = Path.GetFileName(FilePath);
            var kind = name.Equals("settings.json", StringComparison.OrdinalIgnoreCase)
                ? "settings file"
                : name.Equals("layout.json", StringComparison.OrdinalIgnoreCase)
                    ? "layout file"
                    : "file " + name;
            var where = Line is { } line ? "Line " + line + (Where is null ? "" : $" ({Where})") + ": " : "";
            return "SicTerm could not read its " + kind + " and did not start." + Environment.NewLine +
                Environment.NewLine + FilePath + Environment.NewLine + where + Problem +
                Environment.NewLine + Environment.NewLine +
                "The file has not been changed.";
        }
    }
}
