namespace Sic.Core.Terminals;

/// <summary>
/// A pending start request: what triggered it and when.
/// </summary>
public sealed record StartRequest(string Trigger, System.DateTimeOffset At);
