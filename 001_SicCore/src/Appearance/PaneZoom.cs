/*
 * Computes the rectangle a pane of a split card occupies. The zoom percent is clamped to 50..90,
 * and ShowsCard says whether cards apply at all. Card shrinks the frame by that share and centres
 * the result, rounding edges to whole pixels.
 */
namespace Sic.Core.Appearance;

/// <summary>
/// The size each pane of a split card is drawn at, in card terms.
/// </summary>
/// <remarks>
/// Stored as a whole number of percent, from <see cref="MinPercent"/> to <see cref="MaxPercent"/>.
/// A single pane fills its frame edge to edge. With two panes or more each one is drawn as a
/// card pulled in from its frame, so open space falls between them and says where one page
/// ends and the next begins. The margin is a share of the frame rather than a fixed number of
/// pixels, so a pane keeps its proportions from a big screen to a small one.
/// </remarks>
public static class PaneZoom
{
    /// <summary>The smallest a pane can be pulled in.</summary>
    public const int MinPercent = 50;

    /// <summary>The largest a pane can be drawn.</summary>
    public const int MaxPercent = 90;

    /// <summary>What one pane draws at until someone pulls it in or opens it up.</summary>
    public const int DefaultPercent = 80;

    /// <summary>Holds a percent within the range offered.</summary>
    public static int Clamp(int percent)
    {
        return Math.Clamp(percent, MinPercent, MaxPercent);
    }

    /// <summary>For the settings screen (compare <see cref="PaneBorder.Label"/>).</summary>
    public static string PercentLabel(int percent)
    {
        return $"{Clamp(percent)}%";
    }

    /// <summary>Whether a card is drawn around each pane at all, or they fill the window as before.</summary>
    public static bool ShowsCard(int panes)
    {
        // Zero or one pane draws no card; only two or more panes do.
        return panes > 1;
    }

    /// <summary>
    /// The card one pane is drawn into, given the frame it was handed and how large a share
    /// of the frame it fills.
    /// </summary>
    /// <remarks>
    /// Centred in the frame. Edges are rounded to whole pixels, so the pane's own view and the
    /// frame around it agree on where the card is.
    /// </remarks>
    public static Sic.Core.State.PaneRect Card(Sic.Core.State.PaneRect frame, int percent)
    {
        // An empty or inverted frame gives a zero-size card at the frame's corner rather than
        // negative sizes.
        if (frame.Width <= 0 || frame.Height <= 0)
        {
            return new Sic.Core.State.PaneRect(frame.X, frame.Y, 0, 0);
        }

        // Out-of-range percents are clamped first: 120 behaves as 90 and 10 as 50.
        var size = Clamp(percent) / 100.0;
        // Capping at the frame's floor keeps rounding from overshooting a fractional frame: a
        // width of 1.9 at 90% rounds 1.71 up to 2, but the floor holds it at 1.
        var width = Math.Min(Math.Round(frame.Width * size), Math.Floor(frame.Width));
        var height = Math.Min(Math.Round(frame.Height * size), Math.Floor(frame.Height));

        // The leftover space is split evenly on both sides: a 1001 by 600 frame at the origin at
        // 80% gives an 801 by 480 card at offset 100, 60.
        return new Sic.Core.State.PaneRect(
            Math.Round(frame.X + ((frame.Width - width) / 2)),
            Math.Round(frame.Y + ((frame.Height - height) / 2)),
            width,
            height);
    }
}
