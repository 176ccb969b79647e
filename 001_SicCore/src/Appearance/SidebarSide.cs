/*
 * Reads which edge the rail docks on. IsRight and Label both go through Normalize, so only a value
 * that trims and lowercases to right docks the rail on the right, and null or any other word docks
 * it left.
 */
namespace Sic.Core.Appearance;

/// <summary>
/// On which edge the rail docks: <c>left</c> (the original) or <c>right</c>. The rail's
/// behaviour is unchanged wherever it docks.
/// </summary>
/// <remarks>
/// Only the geometry is derived from this. Anything other than <c>right</c> reads as
/// <c>left</c>.
/// </remarks>
public static class SidebarSide
{
    public const string Left = "left";
    public const string Right = "right";

    public static string Normalize(string? side)
    {
        return string.Equals(side?.Trim().ToLowerInvariant(), Right, StringComparison.Ordinal)
            ? Right
            : Left;
    }

    public static bool IsRight(string? side)
    {
        return Normalize(side) == Right;
    }

    public static string Label(string? side)
    {
        return IsRight(side) ? "Right" : "Left";
    }

    public static IReadOnlyList<string> Choices { get; } = [Left, Right];
}
