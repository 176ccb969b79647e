/*
 * Builds the colours the limit rail paints from a theme. For composites the rail over the base to
 * get the surface, floors the rail text to text contrast on it, and checks whether the theme's
 * success, warning and danger colours are distinct; if they are not, a fixed set stands in. Each
 * state colour is then made vivid through StateDots and floored to meter contrast by Floor, which
 * steps HSL lightness one hundredth at a time. Colours are bare hex digits with no leading sign,
 * and Rgb reads only the first six.
 */
using System.Globalization;

namespace Sic.Core.Appearance;

/// <summary>
/// What <c>limit</c> paints instead of the theme's state colours, and whether each colour can
/// be seen on the surface it is painted on.
/// </summary>
/// <remarks>
/// <para>
/// <b>Distinct.</b> When any of the theme's success, warning and danger colours is grey, or
/// falls within <see cref="MinHueSeparation"/> degrees of hue of another, all three are
/// replaced by sic's standard red, amber and green.
/// </para>
///
/// <para>
/// <b>Contrast.</b> Each state colour is made vivid and then floored to
/// <see cref="MeterContrast"/> against the rail's surface; the rail text is floored to
/// <see cref="TextContrast"/>. A floor moves lightness only, keeping hue and saturation.
/// </para>
/// </remarks>
public static class LimitColors
{
    /// <summary>The contrast a state colour must reach against its surface.</summary>
    public const double MeterContrast = 3.0;

    /// <summary>The contrast limit text must reach: WCAG AA for normal text.</summary>
    public const double TextContrast = 4.5;

    /// <summary>The smallest hue difference, in degrees, at which two state colours count as distinct.</summary>
    public const double MinHueSeparation = 25.0;

    /// <summary>
    /// Below this saturation a colour is grey, and its hue means nothing.
    /// </summary>
    public const double GreySaturation = 0.05;

    public static Palette For(ThemeDefinition theme)
    {
        // The rail laid over the base is the surface the limit colours stand on.
        var surface = Over(theme.Rail, theme.Base);
        // A surface below 0.4 luminance counts as dark. Floor applies the same cut to choose its
        // first direction, and Vivid uses this flag to raise or cap lightness.
        var dark = ThemeFiles.Luminance(surface) < 0.4;
        // The text may carry alpha, so it is composited onto the surface before its contrast is
        // judged.
        var ink = Floor(Over(theme.RailText, surface), surface, TextContrast);
        var standard = new[] { theme.Success, theme.Warning, theme.Danger };
        // One crowded pair or one grey colour replaces all three colours, never just the offending
        // one.
        var spread = !Distinct(standard);

        // Colours that crowd each other give way to the standard set.
        var present = spread ? StandardStates : standard;
        // Vivid runs before Floor so the floor starts from the saturated colour. The resulting
        // order is success, warning, danger, which the Palette fills as OnPace, Ahead and Near.
        var colours = present.Select(color => Floor(Vivid(color, dark), surface, MeterContrast)).ToArray();

        return new Palette(surface, dark, ink, colours[0], colours[1], colours[2], spread);
    }

    /// <summary>
    /// Whether every colour is saturated and at least <see cref="MinHueSeparation"/> degrees of
    /// hue from every other. Colours are six-digit <c>rrggbb</c> hexes.
    /// </summary>
    public static bool Distinct(IReadOnlyList<string> colors)
    {
        var hues = new List<double>();

        foreach (var color in colors)
        {
            // Any grey colour ends the check at once, because its hue is meaningless.
            var (red, green, blue) = Rgb(color);
            var (hue, saturation, _) = StateDots.ToHsl(red, green, blue);

            if (saturation < GreySaturation)
            {
                return false;
            }

            hues.Add(hue);
        }

        // Every pair is compared once; an empty list or a single saturated colour passes.
        for (var i = 0; i < hues.Count; i++)
        {
            for (var j = i + 1; j < hues.Count; j++)
            {
                // Hue distance is taken around the circle: 350 and 10 differ by 340, whose short
                // way round is 20, below 25, so that pair counts as crowded.
                var difference = Math.Abs(hues[i] - hues[j]) % 360.0;

                if (Math.Min(difference, 360.0 - difference) < MinHueSeparation)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// A colour that stands on a surface at <paramref name="target"/> contrast, holding its hue
    /// and saturation and moving only its lightness.
    /// </summary>
    public static string Floor(string color, string surface, double target)
    {
        var dark = ThemeFiles.Luminance(surface) < 0.4;
        // The first attempt moves away from the surface: lighter on a dark surface, darker on a
        // light one.
        var first = Toward(color, surface, target, dark ? 0.01 : -0.01);

        if (Contrast(first, surface) >= target)
        {
            return first;
        }

        // Moving away from the surface can run out of lightness before it reaches the target.
        // Try the opposite direction and keep whichever contrasts more.
        var second = Toward(color, surface, target, dark ? -0.01 : 0.01);

        // The comparison is strictly greater, so on a tie the move away from the surface is kept.
        return Contrast(second, surface) > Contrast(first, surface)
            ? second
            : first;
    }

    private static string Toward(string color, string surface, double target, double step)
    {
        var (red, green, blue) = Rgb(color);
        var (hue, saturation, lightness) = StateDots.ToHsl(red, green, blue);
        // Re-encoding the parsed channels uppercases the hex and drops anything past six digits,
        // so a colour that already meets the target returns in that form.
        var floored = Hex(red, green, blue);

        // The condition is checked before any step, so a colour that already meets the target
        // comes back unchanged. 100 steps of 0.01 cover the whole lightness range, and once
        // lightness is clamped at 0 or 1 the loop runs out its remaining steps without change.
        for (var step_count = 0; step_count < 100 && Contrast(floored, surface) < target; step_count++)
        {
            lightness = Math.Clamp(lightness + step, 0.0, 1.0);
            var (r, g, b) = StateDots.FromHsl(hue, saturation, lightness);
            floored = Hex(r, g, b);
        }

        return floored;
    }

    /// <summary>The WCAG contrast ratio of two colours.</summary>
    public static double Contrast(string a, string b)
    {
        var fromA = ThemeFiles.Luminance(a);
        var fromB = ThemeFiles.Luminance(b);
        var max = Math.Max(fromA, fromB);
        var min = Math.Min(fromA, fromB);

        // The ratio is symmetric in its arguments and never below 1; luminances of 1 and 0 give (1
        // + 0.05) / (0 + 0.05) = 21.
        return (max + GreySaturation) / (min + GreySaturation);
    }

    /// <summary>
    /// <paramref name="top"/> composited over <paramref name="bottom"/>, as a six-digit hex. An
    /// eight-digit <c>rrggbbaa</c> top carries its alpha in the last two digits; a six-digit one
    /// is opaque.
    /// </summary>
    public static string Over(string top, string bottom)
    {
        byte Mix(byte over, byte under, double alpha)
        {
            return (byte)Math.Round(under + ((over - under) * alpha));
        }

        var (r, g, b) = Rgb(top);
        var (baseRed, baseGreen, baseBlue) = Rgb(bottom);
        // Alpha comes from digits seven and eight, and any other length is treated as opaque.
        // FFFFFF80 over 000000 gives alpha 128/255, each channel rounds to 128, and the result is
        // 808080. The bottom colour's own alpha digits are never read.
        var alpha = top.Length == 8
            ? int.Parse(top.AsSpan(6, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255.0
            : 1.0;

        return Hex(
            Mix(r, baseRed, alpha),
            Mix(g, baseGreen, alpha),
            Mix(b, baseBlue, alpha));
    }

    private static string Vivid(string color, bool dark)
    {
        var (red, green, blue) = Rgb(color);
        var (r, g, b) = StateDots.Vivid(red, green, blue, dark);

        return Hex(r, g, b);
    }

    private static (byte Red, byte Green, byte Blue) Rgb(string color)
    {
        return (Channel(color, 0), Channel(color, 2), Channel(color, 4));
    }

    private static byte Channel(string color, int offset)
    {
        // Parsing throws FormatException when the two characters are not hex digits, and AsSpan
        // throws ArgumentOutOfRangeException when the string is shorter than offset plus two.
        return byte.Parse(color.AsSpan(offset, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
    }

    private static string Hex(byte r, byte g, byte b)
    {
        // Each channel is written as two uppercase hex digits with no leading sign, the same form
        // Rgb reads back.
        return $"{r:X2}{g:X2}{b:X2}";
    }

    /// <summary>Sic's own standard state colours, in green, amber, red order.</summary>
    private static readonly string[] StandardStates = ["2E9E4F", "E0A526", "E5342B"];

    /// <param name="Surface">The rail over the base: what the limit colours are judged against.</param>
    /// <param name="Dark">Whether the surface is dark.</param>
    /// <param name="Ink">The rail text, floored to <see cref="TextContrast"/> on the surface.</param>
    /// <param name="OnPace">On pace, ahead, near - made vivid, each floored to <see cref="MeterContrast"/>.</param>
    /// <param name="Standard">Whether the theme's own colours crowded each other and the standard set stood in.</param>
    public sealed record Palette(string Surface, bool Dark, string Ink, string OnPace, string Ahead, string Near, bool Standard);
}
