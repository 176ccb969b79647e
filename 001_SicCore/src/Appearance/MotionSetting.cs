/*
 * Reads the stored motion preference as on or off. Resolve and Label both go through Normalize, so
 * every caller agrees on older stored values.
 */
namespace Sic.Core.Appearance;

/// <summary>
/// Whether pages fade between themselves and the mark relights on a theme change.
/// </summary>
/// <remarks>
/// The choice sits next to <see cref="ChromeStyle"/> in Appearance: it is about how the window
/// looks and moves. It used to be <c>"system"</c>/<c>"always"</c>/<c>"never"</c>; <c>"never"</c>
/// and <c>"false"</c> still read as off, and everything else as on.
/// </remarks>
public static class MotionSetting
{
    public const string On = "on";
    public const string Off = "off";

    public static string Normalize(string? setting)
    {
        var value = setting?.Trim().ToLowerInvariant();

        // Only off, never and false, after trimming and lowercasing, turn motion off; null, blank,
        // system, always or any unknown word leaves it on.
        return value is Off or "never" or "false" ? Off : On;
    }

    /// <summary>Whether page transitions show now.</summary>
    public static bool Resolve(string? setting)
    {
        return Normalize(setting) == On;
    }

    public static string Label(string? setting)
    {
        return Normalize(setting) == On ? "On" : "Off";
    }

    public static IReadOnlyList<string> Choices { get; } = [On, Off];
}
