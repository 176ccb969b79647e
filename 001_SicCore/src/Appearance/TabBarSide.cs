/*
 * Reads where the tab strip sits. IsBottom and Label go through Normalize, so only a value that
 * trims and lowercases to bottom moves the strip down, and null or any other word keeps it at the
 * top.
 */
namespace Sic.Core.Appearance;

/// <summary>
/// On which edge the tab strip sits inside the window: <c>top</c> (the original) or
/// <c>bottom</c>. Browser-window chrome only; the rail and status bar never move.
/// </summary>
/// <remarks>
/// Only geometry varies. Anything other than <c>bottom</c> reads as <c>top</c>.
/// </remarks>
public static class TabBarSide
{
    public const string Top = "top";
    public const string Bottom = "bottom";

    public static string Normalize(string? side)
    {
        return string.Equals(side?.Trim().ToLowerInvariant(), Bottom, StringComparison.Ordinal)
            ? Bottom
            : Top;
    }

    public static bool IsBottom(string? side)
    {
        return Normalize(side) == Bottom;
    }

    public static string Label(string? side)
    {
        return IsBottom(side) ? "Bottom" : "Top";
    }

    public static IReadOnlyList<string> Choices { get; } = [Top, Bottom];
}
