/*
 * Converts between RGB bytes and HSL and makes a state dot's colour vivid: saturation is raised
 * and lightness kept readable on its ground. LimitColors reuses ToHsl, FromHsl and Vivid for the
 * limit rail. The blink timing and dimming constants are kept here as well.
 */
namespace Sic.Core.Appearance;

/// <summary>
/// The tab strip's state dots, made vivid.
/// </summary>
/// <remarks>
/// <para>
/// A grey theme colour (HSL saturation below 5%) is left as it is. Any other keeps its hue,
/// is raised to at least <see cref="Saturation"/>, and its lightness is held where it reads
/// on its ground: no darker than <see cref="LightnessOnDark"/> on a dark one, no lighter than
/// <see cref="LightnessOnLight"/> on a light one.
/// </para>
/// <para>
/// A blinking dot dims to <see cref="BlinkDim"/> for each <see cref="BlinkHalf"/>.
/// </para>
/// </remarks>
public static class StateDots
{
    public const double Saturation = 0.78;
    public const double LightnessOnDark = 0.58;
    public const double LightnessOnLight = 0.4;
    public const double BlinkDim = 0.3;

    public static (byte Red, byte Green, byte Blue) Vivid(byte r, byte g, byte b, bool onDark)
    {
        var (hue, saturation, lightness) = ToHsl(r, g, b);

        // Grey colours pass through unchanged, matching LimitColors' own grey cut of 0.05.
        if (saturation < 0.05)
        {
            return (r, g, b);
        }

        saturation = Math.Max(saturation, Saturation);
        // On a dark ground lightness is raised to at least 0.58, and on a light one it is capped
        // at 0.4. Pure red (255,0,0) has lightness 0.5, so it becomes (255,41,41) on dark and
        // (204,0,0) on light.
        lightness = onDark ? Math.Max(lightness, LightnessOnDark) : Math.Min(lightness, LightnessOnLight);

        return FromHsl(hue, saturation, lightness);
    }

    /// <summary>Hue in degrees, saturation and lightness from 0 to 1.</summary>
    public static (double Hue, double Saturation, double Lightness) ToHsl(byte r, byte g, byte b)
    {
        var red = r / 255.0;
        var green = g / 255.0;
        var blue = b / 255.0;
        var max = Math.Max(red, Math.Max(green, blue));
        var min = Math.Min(red, Math.Min(green, blue));
        var lightness = (max + min) / 2;
        var delta = max - min;

        // Equal channels have no chroma, so they return hue 0 and saturation 0, and the division
        // below is never reached with a zero delta.
        if (delta < 1e-9)
        {
            return (0.0, 0.0, lightness);
        }

        // Saturation is capped at 1 to absorb rounding near the extremes of lightness.
        var saturation = Math.Min(1.0, delta / (1 - Math.Abs((2 * lightness) - 1)));
        // When red is largest the sector can come out negative, so it is wrapped into 0..6:
        // (255,0,128) gives about -0.5, which wraps to about 5.5, roughly 330 degrees.
        var hue = max == red
            ? (((green - blue) / delta % 6) + 6) % 6
            : max == green
                ? ((blue - red) / delta) + 2
                : ((red - green) / delta) + 4;

        return (hue * 60, saturation, lightness);
    }

    public static (byte Red, byte Green, byte Blue) FromHsl(double hue, double saturation, double lightness)
    {
        static byte Channel(double value)
        {
            return (byte)Math.Round(Math.Clamp(value, 0.0, 1.0) * 255);
        }

        var chroma = (1 - Math.Abs((2 * lightness) - 1)) * saturation;
        // Hue is wrapped into 0..360 first, so negative or over-range hues are accepted, and
        // sector then runs from 0 to just under 6.
        var sector = (((hue % 360) + 360) % 360) / 60;
        var second = chroma * (1 - Math.Abs((sector % 2) - 1));
        var offset = lightness - (chroma / 2);

        var (red, green, blue) = sector switch
        {
            < 1 => (chroma, second, 0.0),
            < 2 => (second, chroma, 0.0),
            < 3 => (0.0, chroma, second),
            < 4 => (0.0, second, chroma),
            < 5 => (second, 0.0, chroma),
            _ => (chroma, 0.0, second),
        };

        // Each channel is clamped to 0..1 before scaling, so rounding past either end cannot wrap
        // the byte.
        return (Channel(red + offset), Channel(green + offset), Channel(blue + offset));
    }

    public static readonly TimeSpan BlinkHalf = TimeSpan.FromMilliseconds(600);
}
