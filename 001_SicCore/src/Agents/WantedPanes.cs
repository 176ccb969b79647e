/*
 * Picks the next pane for the status jump by scanning forward from the current index with
 * wraparound, accepting only Blocked panes when any exist and any wanted state otherwise.
 */
namespace Sic.Core.Agents;

/// <summary>Which states the global status jump stops on.</summary>
public static class WantedPanes
{
    public static bool IsWanted(PaneState state) =>
        state is PaneState.Blocked or PaneState.Error or PaneState.Done or PaneState.Attention;

    /// <summary>
    /// The pane the global status jump moves to from the current one: current
    /// is the pane last tracked as focused, -1 when unknown (the jump
    /// then starts at the first pane). Priority fixed: when any blocked pane
    /// exists anywhere, only blocked ones are candidates (wrapping); otherwise
    /// any wanted pane, in view order after current; null when none.
    /// </summary>
    public static int? Next(IReadOnlyList<PaneState> panes, int current)
    {
        ArgumentNullException.ThrowIfNull(panes);
        if (panes.Count == 0) return null;
        var urgent = panes.Any(state => state == PaneState.Blocked);
        // An out-of-range current is treated as unknown, so the scan begins at index 0.
        var from = current >= 0 && current < panes.Count ? current : -1;
        for (var offset = 1; offset <= panes.Count; offset++)
        {
            // With three panes and current 2, offset 1 gives index 0; offsets run up to Count, so
            // the current pane itself is checked last.
            var index = ((from + offset) % panes.Count + panes.Count) % panes.Count;
            var state = panes[index];
            if (urgent ? state == PaneState.Blocked : IsWanted(state))
            {
                return index;
            }
        }
        return null;
    }
}
