/*
 * Serializes launches of new conversations at one place, a history directory and folder pair
 * compared case-insensitively, through one shared list of open turns. TakeAsync adds its turn
 * before waiting on the last open turn with the same key, so callers queue. Launched records issue
 * times and bounds earlier turns. End removes a turn and releases its waiter. A taken turn that is
 * never ended makes the next launch at that place wait out its full timeout.
 */
namespace Sic.Core.Sessions;

/// <summary>
/// Tracks launches of new conversations per history directory and folder, so a launch waits for an earlier one at
/// the same place to end before it is issued. Each turn lives from the launch until the agent's record appears or
/// it gives up.
/// </summary>
public sealed class CreationTurns
{
    /// <summary>
    /// Kept in the order taken, so LastOrDefault finds the newest open turn at a place.
    /// </summary>
    private readonly List<CreationTurn> _turns = [];

    /// <summary>How long a turn is waited for by default.</summary>
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    /// <summary>The key of the place turns are taken at: the history directory and the folder.</summary>
    public static string Key(string historyDirectory, string folder) =>
        FolderIdentity.Normalize(historyDirectory) + "|" + FolderIdentity.Normalize(folder);

    /// <summary>Whether a turn at this place is open right now.</summary>
    public bool Busy(string key) => _turns.Any(turn => Same(turn.Key, key));

    /// <summary>
    /// Opens a turn for a launch about to be issued, first waiting until the last open turn at the same place ends
    /// or <paramref name="wait"/> passes.
    /// </summary>
    public async Task<CreationTurn> TakeAsync(string key, TimeSpan wait, CancellationToken cancellation)
    {
        // The predecessor is picked before this turn is added, so a launch never waits on itself.
        // The timeout lets it proceed even when the predecessor never ends.
        var superseded = _turns.LastOrDefault(turn => Same(turn.Key, key));
        var turn = new CreationTurn(key);
        _turns.Add(turn);
        try
        {
            if (superseded is not null)
            {
                await Task.WhenAny(superseded.Ended, Task.Delay(wait, cancellation));
            }

            // Task.WhenAny doesn't throw when the delay is cancelled, so cancellation surfaces
            // here and the catch ends the turn.
            cancellation.ThrowIfCancellationRequested();
            return turn;
        }
        catch
        {
            End(turn); // a cancelled turn must not stay open
            throw;
        }
    }

    /// <summary>
    /// Notes when the launch was issued, and bounds every earlier launched turn at the same place to that moment
    /// unless it is already bounded.
    /// </summary>
    public void Launched(CreationTurn turn, DateTimeOffset at)
    {
        turn.LaunchedAt = at;
        foreach (var earlier in _turns)
        {
            // An unlaunched earlier turn has a null LaunchedAt, and a lifted comparison with null
            // is false, so only launched turns are bounded. The ??= keeps the first bound set.
            if (!ReferenceEquals(earlier, turn) && Same(earlier.Key, turn.Key) && earlier.LaunchedAt <= at)
            {
                earlier.Until ??= at;
            }
        }
    }

    /// <summary>Takes the turn off, releasing any launch still waiting on it.</summary>
    public void End(CreationTurn turn)
    {
        _turns.Remove(turn);
        turn.End();
    }

    private static bool Same(string first, string second) => string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
}

/// <summary>One launch's turn, opened before the launch is issued and ended when it is done.</summary>
public sealed class CreationTurn
{
    /// <summary>
    /// Asynchronous continuations keep a released waiter from resuming inside End's caller.
    /// </summary>
    private readonly TaskCompletionSource _ended = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal CreationTurn(string key) => Key = key;

    /// <summary>The place this turn belongs to.</summary>
    public string Key { get; }

    /// <summary>When the launch was issued, null until it is.</summary>
    public DateTimeOffset? LaunchedAt { get; internal set; }

    /// <summary>When a later launch at the same place was issued, bounding this turn; null until then.</summary>
    public DateTimeOffset? Until { get; internal set; }

    internal Task Ended => _ended.Task;

    internal void End() => _ended.TrySetResult();
}
