/*
 * Maps a stored chrome-style setting onto one of three looks. Normalize is the single funnel that
 * SeeThrough and Label go through, so null, blank or unknown values behave as Solid everywhere.
 */
namespace Sic.Core.Appearance;

/// <summary>
/// How the window's top and bottom edges are coloured.
/// </summary>
/// <remarks>
/// The rail and the status bar sit on the window's own material. Three looks on offer: solid
/// colour, frosted glass, and clear. Anything else reads as solid.
/// </remarks>
public static class ChromeStyle
{
    public const string Solid = "solid";
    public const string Frosted = "frosted";
    public const string Clear = "clear";

    public static string Normalize(string? style)
    {
        // The value is trimmed and lowercased first, so " Clear " reads as clear; a null skips the
        // chain and falls to the default arm.
        return style?.Trim().ToLowerInvariant() switch
        {
            Frosted => Frosted,
            Clear => Clear,
            _ => Solid,
        };
    }

    /// <summary>
    /// Whether the window shows through a glass look (frosted or clear) rather than a solid
    /// colour.
    /// </summary>
    public static bool SeeThrough(string? style)
    {
        return Normalize(style) is not Solid;
    }

    public static string Label(string? style)
    {
        return Normalize(style) switch
        {
            Frosted => "Frosted",
            Clear => "Clear",
            _ => "Solid",
        };
    }

    public static IReadOnlyList<string> Choices { get; } = [Solid, Frosted, Clear];
}
