/*
 * A usage-limits reading: the share used of the session (five-hour) and weekly windows, with when
 * each resets, taken at ReadAt. UsageLimits reads it from Claude's status-line payload and stores it
 * as compact JSON.
 */
using System.Text.Json;

namespace Sic.Core.Limits;

public sealed record LimitWindow(double UsedPercent, DateTimeOffset? ResetsAt);

public sealed record LimitReading(LimitWindow? Session, LimitWindow? Weekly, DateTimeOffset ReadAt);

public static class UsageLimits
{
    /// <summary>
    /// The payload's rate_limits.five_hour and seven_day windows; null when it has neither. A
    /// window needs a numeric used_percentage; resets_at is Unix seconds.
    /// </summary>
    public static LimitReading? FromClaudeStatusLine(string json, DateTimeOffset now)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("rate_limits", out var limits)
                || limits.ValueKind != JsonValueKind.Object) return null;
            LimitWindow? session = Window(limits, "five_hour"), weekly = Window(limits, "seven_day");
            return session is null && weekly is null ? null : new LimitReading(session, weekly, now);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    static LimitWindow? Window(JsonElement limits, string name)
    {
        if (!limits.TryGetProperty(name, out var window) || window.ValueKind != JsonValueKind.Object
            || !window.TryGetProperty("used_percentage", out var used) || used.ValueKind != JsonValueKind.Number || !used.TryGetDouble(out var percent)) return null;
        DateTimeOffset? resets = window.TryGetProperty("resets_at", out var at) && at.ValueKind == JsonValueKind.Number && at.TryGetInt64(out var seconds)
            ? DateTimeOffset.FromUnixTimeSeconds(seconds) : null;
        return new LimitWindow(Math.Clamp(percent, 0d, 100d), resets);
    }

    /// <summary>The session window's length; the weekly one is seven days.</summary>
    public static readonly TimeSpan SessionLength = TimeSpan.FromHours(5), WeeklyLength = TimeSpan.FromDays(7);

    /// <summary>The share from which a window counts as near its limit.</summary>
    public const double NearPercent = 90;

    /// <summary>
    /// How a window stands: Reached at 100%, Near from <see cref="NearPercent"/>, Ahead when more
    /// is used than the share of the window's time that has passed, else OnPace; Unknown without a
    /// current window.
    /// </summary>
    public static LimitState State(LimitWindow? window, TimeSpan length, DateTimeOffset now)
    {
        if (Current(window, now) is null) return LimitState.Unknown;
        if (window.UsedPercent >= 100) return LimitState.Reached;
        if (window.UsedPercent >= NearPercent) return LimitState.Near;
        if (window.ResetsAt is not { } resets) return LimitState.OnPace;
        var passed = Math.Clamp(1 - (resets - now) / length, 0, 1);
        return window.UsedPercent > passed * 100 ? LimitState.Ahead : LimitState.OnPace;
    }

    /// <summary>The window while it lasts; null once its reset has passed, when its share no longer holds.</summary>
    public static LimitWindow? Current(LimitWindow? window, DateTimeOffset now) => window?.ResetsAt <= now ? null : window;

    public static string Serialize(LimitReading reading) => JsonSerializer.Serialize(reading);

    /// <summary>Blank text and malformed JSON both give null.</summary>
    public static LimitReading? Deserialize(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            return JsonSerializer.Deserialize<LimitReading>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
