/*
 * Lets overlapping RunAsync calls share one task. The first caller starts the operation and stores
 * it, later callers await that stored task and get its result or exception, and the first caller's
 * finally releases it.
 */
namespace Sic.Core.Agents;

/// <summary>A single-flight gate: at most one operation runs at a time.</summary>
public sealed class SingleFlight<T>
{
    private Task<T>? _current;

    public bool Running => _current is not null;

    /// <summary>The operation currently running, whose result duplicate activations share; null if none.</summary>
    public Task<T>? Current => _current;

    /// <summary>
    /// Runs operation unless one is in flight, in which case that one's
    /// result is returned unchanged. The flight is released once the task
    /// completes, so the next call starts fresh.
    /// </summary>
    public async Task<T> RunAsync(Func<Task<T>> operation)
    {
        if (_current is { } running)
        {
            return await running;
        }
        var task = operation();
        _current = task;
        try
        {
            return await task;
        }
        finally
        {
            // The identity check keeps this release from clearing a different flight.
            if (ReferenceEquals(_current, task)) _current = null;
        }
    }
}
