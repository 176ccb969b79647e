/*
 * Turns local paths into shell words for pasting. Quote handles one path, Join quotes a list such
 * as a file drop, and FromText decides whether pasted text is one existing, fully qualified path
 * to quote or text to leave alone.
 */
using System.Linq;

namespace Sic.Core.Terminals;

/// <summary>
/// Builds a pasteable argument string from local filesystem paths (file
/// drops and pasted path text). Quoting lives here, not at the call site.
/// Anything that is not a single, existing, fully qualified path falls back
/// to the raw text verbatim.
/// </summary>
public static class PathPaste
{
    /// <summary>
    /// One path as one shell word. Text made only of letters, digits and
    /// common path characters is returned as is; anything else is wrapped in
    /// single quotes with embedded single quotes doubled. Empty text becomes
    /// an empty quoted word.
    /// </summary>
    public static string Quote(string text)
    {
        if (text.Length == 0)
        {
            return "''";
        }
        // char.IsLetterOrDigit also accepts non-ASCII letters, so such names stay unquoted. A
        // space forces quoting: C:\My Docs becomes 'C:\My Docs', and it's becomes 'it''s'. PowerShell
        // also ends a quoted word at a typographic quote (‘ ’ ‚ ‛), so those are doubled too.
        if (text.All(character =>
                char.IsLetterOrDigit(character) ||
                character is '-' or '.' or '/' or ':' or '\\' or '_' or '~'))
        {
            return text;
        }
        return "'" + System.Text.RegularExpressions.Regex.Replace(text, "['\u2018\u2019\u201A\u201B]", "$0$0") + "'";
    }

    /// <summary>
    /// Quote each path and join with one space. Null and empty members are
    /// dropped so a malformed entry does not discard the rest of the selection.
    /// </summary>
    public static string Join(System.Collections.Generic.IEnumerable<string> paths)
    {
        // Example: "a b", null, "" and "c" give 'a b' c. An input with no usable members gives an
        // empty string.
        return string.Join(' ',
            paths.OfType<string>()
                 .Where(path => path.Length > 0)
                 .Select(Quote));
    }

    /// <summary>
    /// A pasted text that is one existing, fully qualified path, returned
    /// quoted; anything else -- prose, a relative path, several lines, a path
    /// that does not exist -- passes through unchanged. Surrounding whitespace
    /// and one pair of enclosing double quotes are ignored. exists defaults to
    /// the local filesystem and can be overridden.
    /// </summary>
    public static string FromText(string text, System.Func<string, bool>? exists = null)
    {
        var trimmed = text.Trim();
        if (trimmed.Length > 1 && trimmed[0] == '"' && trimmed[^1] == '"')
        {
            // Explorer's "Copy as path" wraps the path in double quotes.
            trimmed = trimmed[1..^1];
        }
        // A line break, or a double quote left after unwrapping, means the text is not a single
        // path. Fallbacks return the original text, surrounding whitespace included.
        if (trimmed.Length == 0 || trimmed.IndexOfAny(['\r', '\n', '"']) >= 0 ||
            !System.IO.Path.IsPathFullyQualified(trimmed))
        {
            return text;
        }
        exists ??= static path => System.IO.File.Exists(path) ||
                                  System.IO.Directory.Exists(path);
        // Only the trimmed, unwrapped path is quoted. On Windows, C:\Temp\a b.txt pasted inside
        // double quotes becomes 'C:\Temp\a b.txt' when that file exists.
        return exists(trimmed) ? Quote(trimmed) : text;
    }
}
