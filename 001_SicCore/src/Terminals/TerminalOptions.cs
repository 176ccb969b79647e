/*
 * Brings the stored terminal preferences into the ranges the terminal page accepts.
 */
namespace Sic.Core.Terminals;

public static class TerminalOptions
{
    public const int MaxScrollback = 100_000;

    /// <summary>"bar", "block" or "underline", in any case; anything else becomes "bar", the default.</summary>
    public static string NormalizeCursorStyle(string? style) =>
        (style ?? "").Trim().ToLowerInvariant() switch { "block" => "block", "underline" => "underline", _ => "bar" };

    /// <summary>The number of scrollback lines, from none to <see cref="MaxScrollback"/>.</summary>
    public static int ClampScrollback(int lines) => Math.Clamp(lines, 0, MaxScrollback);
}
