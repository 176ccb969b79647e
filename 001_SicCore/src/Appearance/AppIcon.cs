/*
 * Catalogues the app's icon marks and picks the image to show. A stored id goes through Normalize
 * to a known id or the shipped default, and Find returns that entry from All. IconFor then takes
 * the entry's light-taskbar image when LightTaskbar says the taskbar is light. LightTaskbar
 * decides from the system light mode, or from the accent colour when the accent paints the
 * taskbar: it turns that ABGR value into WCAG relative luminance and compares it with
 * DarkInkAbove. PreviewSize separately picks which listed pixel size a preview is drawn at.
 */
namespace Sic.Core.Appearance;

/// <summary>
/// What sic looks like in the taskbar, the title bar and the Start menu.
/// </summary>
/// <remarks>
/// The marks live in <c>assets/icons</c>, and <see cref="Default"/> is the one that ships. A
/// mark may carry its own copy for a light taskbar, which <see cref="IconFor"/> picks, and
/// <see cref="Normalize"/> falls any unknown id back to <see cref="Default"/>.
/// </remarks>
public static class AppIcon
{
    /// <summary>
    /// Prompt and arrow, the mark that ships. <see cref="IconFor"/> gives the light taskbar its
    /// own copy.
    /// </summary>
    public const string Default = "shipped";

    /// <summary>
    /// Where <see cref="PrefersDarkInk"/> starts suggesting the dark taskbar ink: a relative
    /// luminance above this.
    /// </summary>
    public const double DarkInkAbove = 0.19;

    /// <summary>
    /// What an id means: a known one, trimmed and lowercased, or <see cref="Default"/>.
    /// </summary>
    public static string Normalize(string id)
    {
        // A null id stays null through the conditional chain, matches no entry and so falls back
        // to Default; trimming and lowercasing let " Orbit " match "orbit".
        var word = id?.Trim().ToLowerInvariant();

        // word can only be null when no entry matches, so the ! applies only to a matched,
        // non-null id.
        return All.Any(option => option.Id == word) ? word! : Default;
    }

    /// <summary>The entry for an id, falling back to <see cref="Default"/>.</summary>
    public static Option Find(string id)
    {
        var word = Normalize(id);

        // First cannot run dry, because Normalize only returns an id present in All, and Default
        // is the first entry; if two entries shared an id, the later one could never be found.
        return All.First(option => option.Id == word);
    }

    /// <summary>
    /// Which image a window title bar actually shows. Defaults to <see cref="Option.Icon"/>;
    /// an <see cref="Option.LightTaskbarIcon"/> is preferred on a light taskbar, falling back to
    /// <see cref="Option.Icon"/> when a mark ships only the one.
    /// </summary>
    public static string IconFor(Option option, bool lightTaskbar)
    {
        // The property pattern binds the light image only when it is non-null, so a mark with one
        // image shows Icon on either taskbar.
        return lightTaskbar && option.LightTaskbarIcon is { } light ? light : option.Icon;
    }

    /// <summary>The listing's own sizes, smallest first.</summary>
    public static IReadOnlyList<int> PreviewSizes { get; } =
        [16, 20, 24, 28, 30, 32, 36, 40, 42, 48];

    /// <summary>
    /// The smallest listed size of at least <paramref name="pixels"/> that <paramref name="has"/>
    /// says is rendered; failing that, the largest rendered one, or the smallest listed.
    /// </summary>
    public static int PreviewSize(int pixels, Func<int, bool> has)
    {
        // PreviewSizes is ascending, so the first hit is the smallest rendered size not smaller
        // than the request: asking for 22 with 24 rendered gives 24.
        foreach (var size in PreviewSizes)
        {
            if (size >= pixels && has(size))
            {
                return size;
            }
        }

        // Reached when nothing at or above the request is rendered. Walking down from 48 returns
        // the largest rendered size, so asking for 50 gives 48 if that size exists, and 16 comes
        // back when has rejects every size.
        return PreviewSizes.Reverse().FirstOrDefault(has, PreviewSizes[0]);
    }

    /// <summary>
    /// Whether a ground of <paramref name="relativeLuminance"/> calls for the dark ink.
    /// </summary>
    public static bool PrefersDarkInk(double relativeLuminance)
    {
        // The test is strictly greater, so a luminance of exactly 0.19 keeps the light ink; mid
        // grey (128,128,128) comes to about 0.216 and so gets the dark ink.
        return relativeLuminance > DarkInkAbove;
    }

    /// <summary>
    /// Whether the mark reads against a light taskbar: the accent's luminance when the accent
    /// colours the taskbar, the system's light mode otherwise.
    /// </summary>
    public static bool LightTaskbar(bool lightMode, bool accentOnTaskbar, int? startColorAbgr)
    {
        // The accent decides only when it colours the taskbar and a value was read; otherwise the
        // system mode stands. The int is laid out ABGR: red is the low byte, green the next and
        // blue the third, and the top byte is never read. 0x00FFFFFF is white, with luminance 1,
        // and so gives a light taskbar.
        return accentOnTaskbar && startColorAbgr is { } abgr
            ? PrefersDarkInk(RelativeLuminance(
                (byte)(abgr & 0xFF),
                (byte)((abgr >> 8) & 0xFF),
                (byte)((abgr >> 16) & 0xFF)))
            : lightMode;
    }

    /// <summary>
    /// WCAG relative luminance of an sRGB color: what our eyes do with each channel
    /// (the sRGB-to-linear exponent, not a straight 255 scale) under the eye's own
    /// weighting of red, green and blue.
    /// </summary>
    public static double RelativeLuminance(byte red, byte green, byte blue)
    {
        static double Channel(byte value)
        {
            // Each channel is scaled to 0..1 and then linearised: values at or below 0.04045
            // follow the straight segment, the rest follow the 2.4 power curve, and 255 maps to
            // exactly 1.
            var c = value / 255.0;
            return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }

        // The weights add up to 1, so a grey's luminance equals its linear channel value.
        return (0.2126 * Channel(red)) + (0.7152 * Channel(green)) + (0.0722 * Channel(blue));
    }

    /// <summary>
    /// The icons on offer, in catalogue order.
    /// </summary>
    public static IReadOnlyList<Option> All { get; } =
    [
        new("shipped", "Prompt and arrow (shipped)",
            "simple-21 A, from the owner's sketch. A >_ prompt inside a circular arrow that runs counter-clockwise round it and climbs into the _'s end. White and cyan on a dark taskbar, near-black and teal on a light one.",
            "sic", LightTaskbarIcon: "sic-light"),
        new("motion-previous", "Motion mark, fitted (until 0.9.3)",
            "simple-18 E, shipped up to 0.9.3. The approved mark redrawn on each size's own pixel grid: at 24 px the coral hub with its white > and three teal arrows. 16 and 20 px, the tray and the title bar, stay soft.",
            "options/motion-previous"),
        new("motion-approved", "Motion mark, as approved",
            "simple-18 D. The approved small cut to 32 px and the full mark above, unchanged, each rendered at its exact size: the arrows at every size, softer than the fitted one.",
            "options/motion-approved"),
        new("lit-hub", "Lit hub",
            "simple-17 A. The coral hub alone at every taskbar size: a gradient disc with a round-capped white >. The arrows come back from 56 px, for Start and File Explorer.",
            "options/lit-hub"),
        new("orbit", "Orbit",
            "simple-17 B. The hub alone up to 24 px; from 28 px (125% scaling and up) light-cyan arrows ring a smaller hub. Deep teal on a light taskbar.",
            "options/orbit", LightTaskbarIcon: "options/orbit-light"),
        new("coral-tile", "Coral tile",
            "simple-17 C. A white > on a coral rounded square, like the Microsoft 365 tiles. It breaks the no-plate rule, so it is here to compare.",
            "options/coral-tile"),
        new("mono-line", "Mono line",
            "simple-17 D. Line art in one ink, white on a dark taskbar and black on a light one: a > with three arrows running round it; one ring arrow at 16 and 20 px.",
            "options/mono-line-dark", LightTaskbarIcon: "options/mono-line"),
        new("mono-disc", "Mono disc",
            "simple-17 E. The line art knocked out of a solid disc, white on a dark taskbar and black on a light one: the > alone up to 32 px, the arrows from 36 px.",
            "options/mono-disc-dark", LightTaskbarIcon: "options/mono-disc"),
    ];

    /// <summary>
    /// Id is what settings store and Normalize matches against, and Title and Note are display
    /// text; LightTaskbarIcon stays null for a mark that ships a single image.
    /// </summary>
    public sealed record Option(string Id, string Title, string Note, string Icon, string? LightTaskbarIcon = null);
}
