/*
 * Holds the rules for a pane's border width and colour. Widths are clamped to 1..8 pixels, a
 * retired word form converts to a width, and colour names pass through TabColors to be normalised
 * and resolved.
 */
namespace Sic.Core.Appearance;

/// <summary>
/// The border drawn around a pane in a split card: its <b>width in pixels</b>
/// and its <b>colour</b>.
/// </summary>
/// <remarks>
/// <para>
/// Widths are stored as a number, clamped to [<see cref="Min"/>, <see cref="Max"/>]. The
/// retired word list resolves through <see cref="FromWord"/>.
/// </para>
/// <para>
/// A <c>null</c> colour keeps the theme's chrome pick; otherwise the named colour is
/// resolved through <c>TabColors</c>.
/// </para>
/// </remarks>
public static class PaneBorder
{
    public const int Min = 1;
    public const int Max = 8;

    /// <summary>What an unset or unrecognised width gets.</summary>
    public const int Default = 2;

    /// <summary>Whatever width is in front of us, on the way to or from disk or the wire.</summary>
    public static int Clamp(int width)
    {
        // 0 becomes 1 and 12 becomes 8, so an out-of-range stored value still draws.
        return Math.Clamp(width, Min, Max);
    }

    /// <summary>
    /// The retired word list: <c>thick</c> is 3. Anything else - including <c>null</c> - is
    /// <see cref="Default"/>.
    /// </summary>
    public static int FromWord(string? word)
    {
        // Only thick has a width of its own; thin, any other word and null all come back as 2.
        return word?.Trim().ToLowerInvariant() == "thick" ? 3 : Default;
    }

    /// <summary>For the settings screen: the clamped width in pixels.</summary>
    public static string Label(int width)
    {
        // The width is clamped first, so the label matches what is drawn: 20 reads "8 px".
        return $"{Clamp(width)} px";
    }

    /// <summary>
    /// <c>null</c> for <c>null</c> or <c>none</c>; otherwise the colour name as
    /// <c>TabColors</c> normalizes it.
    /// </summary>
    public static string? NormalizeColor(string? value)
    {
        return value is null or "none" ? null : TabColors.Normalize(value);
    }

    /// <summary>
    /// The colour a pane edge is painted with, resolved as a chrome colour against
    /// <paramref name="theme"/>.
    /// </summary>
    public static string ResolveColor(string? value, ThemeDefinition? theme = null)
    {
        // The value is normalised first, so null and none reach TabColors as null, which the
        // type's remarks say keeps the theme's chrome pick.
        return TabColors.Resolve(NormalizeColor(value), true, theme);
    }
}
