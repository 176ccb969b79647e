/*
 * Keeps the side panel's width inside fixed bounds and works out how much caption room to reserve
 * around it. Both methods are plain arithmetic on the values passed in.
 */
namespace Sic.Core.State;

/// <summary>
/// The width of the side panel, in device-independent pixels, and the room
/// the window's caption keeps for it.
/// </summary>
public static class PanelLayout
{
    public const int DefaultWidth = 320;
    public const int MinWidth = 240, MaxWidth = 560;

    /// <summary>
    /// The least width the panel leaves the terminal beside it.
    /// </summary>
    public const int MinTerminalWidth = 400;

    /// <summary>
    /// The panel width held to <see cref="MinWidth"/> and
    /// <see cref="MaxWidth"/>, and, when <paramref name="sharedWidth"/> is
    /// finite, to what leaves <see cref="MinTerminalWidth"/> of it for the
    /// terminal; <see cref="MinWidth"/> wins over that.
    /// </summary>
    public static int ClampWidth(int requested, double sharedWidth = double.PositiveInfinity)
    {
        // Example: a shared width of 900 gives a ceiling of min(560, 500) = 500, so a request of
        // 600 becomes 500. A shared width of 500 gives a ceiling of 100, but the outer Max still
        // returns 240, leaving the terminal under 400.
        var ceiling = double.IsFinite(sharedWidth)
            ? Math.Min(MaxWidth, (int)Math.Floor(sharedWidth) - MinTerminalWidth)
            : MaxWidth;
        return Math.Max(MinWidth, Math.Min(requested, ceiling));
    }

    /// <summary>
    /// The room the caption keeps: the whole caption width when the panel is
    /// not on the right, and otherwise the caption less the rail, less the
    /// panel, next to the caption less the rail alone. Neither goes negative,
    /// and a width that is not finite counts as zero.
    /// </summary>
    public static (double PanelReserve, double DemoteReserve) CaptionReserve(
        bool right, double captionWidth, double railWidth, double panelWidth)
    {
        var captionMeasure = double.IsFinite(captionWidth) ? Math.Max(0, captionWidth) : 0;
        if (!right) return (captionMeasure, 0);
        // Example: with the panel on the right, caption 1000, rail 48 and panel 320 give a demote
        // reserve of 952 and a panel reserve of 632.
        var demote = Math.Max(0, captionMeasure - railWidth);
        var topWidth = double.IsFinite(panelWidth) ? Math.Max(0, panelWidth) : 0;
        return (Math.Max(0, demote - topWidth), demote);
    }
}
