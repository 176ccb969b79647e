/*
 * Words for a start that met another: how long something took or has been running, as a reader
 * would say it ("40 seconds", "3 minutes", "2 hours").
 */
using Sic.Core.Terminals;

namespace Sic.App;

internal static class StartConflict
{
    internal static string Elapsed(TimeSpan span) =>
        span.TotalSeconds < 1 ? "less than a second"
        : span.TotalMinutes < 2 ? Count((int)span.TotalSeconds, "second")
        : span.TotalHours < 2 ? Count((int)span.TotalMinutes, "minute")
        : Count((int)span.TotalHours, "hour");

    private static string Count(int amount, string unit) => amount + " " + unit + (amount == 1 ? "" : "s");
}

/// <summary>A start asked of a pane that already has a terminal running or starting.</summary>
internal sealed class PaneStartedException(StartRequest start, bool running, int? processId, DateTimeOffset? startedAt)
    : InvalidOperationException(
        (running ? "This pane already runs a terminal" + (processId is { } id ? $" (process {id})" : "") : "This pane is still starting a terminal")
        + $", started by {start.Trigger} {StartConflict.Elapsed(DateTimeOffset.UtcNow - (startedAt ?? start.At))} ago.");
