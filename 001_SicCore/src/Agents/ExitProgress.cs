/*
 * Builds the exit dialog's summary sentence and per-row status from three counts: total sessions,
 * how many exited, and how many will be stopped.
 */
namespace Sic.Core.Agents;

/// <summary>
/// Words for the exit dialog. Pure functions so what SicTerm says while it is closing
/// cannot drift from the per-row state it reports.
/// </summary>
public static class ExitProgress
{
    /// <summary>
    /// One sentence for the whole close. Before anything has exited it names how many
    /// sessions it is waiting for; afterwards, how many exited and how many will be stopped.
    /// </summary>
    public static string Summary(int total, int exited, int stubborn)
    {
        if (total < 1) return "No sessions are running. Closing SicTerm…";
        // Counts are clamped so that exited fits the total and stubborn fits what remains:
        // Summary(3, 5, 2) becomes 3 exited and 0 stubborn, and reads "All 3 sessions exited
        // cleanly."
        exited = Math.Clamp(exited, 0, total);
        stubborn = Math.Clamp(stubborn, 0, total - exited);
        // Example: Summary(3, 1, 1) still waits and says "1 of 3 exited · waiting for the rest…";
        // Summary(3, 2, 1) says "2 exited cleanly; 1 did not exit in time and will be stopped."
        if (exited + stubborn < total)
            return exited + stubborn == 0
                ? total == 1 ? "Waiting for the session to exit…" : $"Waiting for {total} sessions to exit…"
                : $"{exited} of {total} exited · waiting for the rest…";
        if (stubborn == 0)
            return total == 1 ? "The session exited cleanly. Closing SicTerm…" : $"All {total} sessions exited cleanly. Closing SicTerm…";
        if (total == 1) return "The session did not exit in time and will be stopped. Closing SicTerm…";
        var left = $"{stubborn} did not exit in time and will be stopped";
        return exited == 0 ? left + ". Closing SicTerm…" : $"{exited} exited cleanly; {left}. Closing SicTerm…";
    }

    /// <summary>
    /// Null while the session is still exiting.
    /// </summary>
    public static string State(bool? exited) => exited switch { null => "Exiting…", true => "Exited", _ => "Will be stopped" };
}
