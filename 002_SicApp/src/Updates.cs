/*
 * Applies an update that Velopack has already downloaded. Only an installed copy has updates; a
 * copy run from a build folder or a portable one without a pending package goes on starting.
 */
using Velopack;

namespace Sic.App;

internal static class Updates
{
    /// <summary>True when a downloaded update is being applied and the app restarts with
    /// <paramref name="arguments"/>; this process should then end.</summary>
    internal static bool ApplyPendingAndRestart(string[] arguments)
    {
        var manager = new UpdateManager(new UpdateOptions());
        if (!manager.IsInstalled || manager.UpdatePendingRestart is not { } pending) return false;
        manager.ApplyUpdatesAndRestart(pending, arguments);
        return true;
    }
}
