/*
 * The rules a paste follows before it reaches the terminal page. ForPaste keeps the printable text,
 * tabs and line breaks and drops the other control characters, so a pasted escape sequence cannot
 * act on the terminal. Line breaks are left for xterm, which normalizes them itself.
 */
namespace Sic.Core.Terminals;

public static class ClipboardText
{
    /// <summary>The text without control characters other than tab, carriage return and line feed.</summary>
    public static string ForPaste(string text) =>
        string.Concat(text.Where(c => !char.IsControl(c) || c is '\t' or '\r' or '\n'));

    /// <summary>Whether the text spans more than one line once its outer whitespace is gone.</summary>
    public static bool IsMultiLine(string text) => text.Trim().IndexOfAny(['\r', '\n']) >= 0;

    /// <summary>A single line without its surrounding whitespace, so a shell doesn't run a copied line
    /// on its trailing newline; text that spans lines is returned as it is.</summary>
    public static string TrimSingleLine(string text) => IsMultiLine(text) ? text : text.Trim();
}
