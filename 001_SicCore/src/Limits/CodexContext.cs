/*
 * Reads the end of a Codex JSON-lines transcript and scans it from newest line to oldest for the
 * latest token_count event and the latest turn_context model name. If the model is not found in
 * that tail, the start of the file is searched instead. UsedPercent turns the token total and
 * window into a percentage after taking off a fixed baseline. Text and Integer are the JSON
 * helpers that OpenCodeContext also uses.
 */
using System.Text;
using System.Text.Json;

namespace Sic.Core.Limits;

/// <summary>Reads context use from the native Codex transcript.</summary>
public static class CodexContext
{
    /// <summary>The fixed baseline Codex reserves for its own prompt and tools.</summary>
    public const long BaselineTokens = 12000;

    /// <summary>
    /// TailBytes is how much of the file's end Read parses, and HeadBytes caps the fallback read
    /// from its start.
    /// </summary>
    private const int TailBytes = 262144, HeadBytes = 65536;

    /// <summary>Uses Codex's own remaining-window formula.</summary>
    public static double UsedPercent(long totalTokens, long contextWindow)
    {
        // A window no larger than the baseline leaves no effective room, so it counts as full;
        // this also keeps the division below from using zero or a negative divisor.
        if (contextWindow <= BaselineTokens) return 100;
        var effective = contextWindow - BaselineTokens;
        var used = Math.Max(0, totalTokens - BaselineTokens);
        var left = Math.Max(0, effective - used);
        // For example, window 272000 and total 142000 give effective 260000, used 130000 and left
        // 130000; that is 50 percent left, so 50 is returned. A total below the baseline counts as
        // zero used, giving 0.
        return 100 - Math.Clamp(Math.Round(100 * (double)left / effective), 0, 100);
    }

    /// <summary>Returns context use, or <see langword="null" /> while the transcript has no token event.</summary>
    public static ContextReading? Read(string sessionId, string path, DateTimeOffset readAt)
    {
        if (Tail(path) is not ({ } text, var start)) return null;
        (long used, long? limit)? usage = null;
        string? model = null;
        // The scan runs newest first, so the first usage that parses and the first model found are
        // the current ones. A token_count line that fails to parse leaves usage empty, so older
        // lines are still tried.
        foreach (var line in text.Split('\n').Reverse())
        {
            if (!usage.HasValue && line.Contains("\"token_count\"", StringComparison.Ordinal))
                usage = Usage(line);
            model ??= line.Contains("\"turn_context\"", StringComparison.Ordinal) ? TurnModel(line) : null;
            if (usage.HasValue && model is not null) break;
        }

        // This runs only when the tail did not reach the file's start. The head read is capped at
        // start bytes, so it never reaches past the tail.
        model ??= start > 0 ? HeadModel(path, (int)Math.Min(HeadBytes, start)) : null;
        if (model is null && usage is null) return null;
        // A reading may hold only a model or only a usage; a percent needs both a token total and
        // a window.
        var percent = usage is { used: var used, limit: { } limit } ? UsedPercent(used, limit) : (double?)null;
        return new ContextReading(sessionId, percent, usage?.limit, usage?.used, model, readAt);
    }

    /// <summary>The end of the transcript, from its first whole line, and where it starts; null when it cannot be read.</summary>
    private static (string Text, long Start)? Tail(string path)
    {
        string text;
        long start;
        try
        {
            // The share flags let the read go ahead while Codex still holds the file open for
            // writing or deletes it.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            start = Math.Max(0, stream.Length - TailBytes);
            stream.Seek(start, SeekOrigin.Begin);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            text = reader.ReadToEnd();
            // After a mid-file seek the first line is usually cut off, so it is dropped to avoid
            // parsing half a JSON record.
            if (start > 0)
            {
                var first = text.IndexOf('\n');
                if (first >= 0) text = text[(first + 1)..];
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        return (text, start);
    }

    /// <summary>
    /// The ChatGPT plan's windows as Codex last recorded them: the newest token_count event's
    /// rate_limits, primary the five-hour window and secondary the weekly one, each with its share
    /// and its reset (resets_at in Unix seconds, or resets_in_seconds from the event's time), read
    /// at the event's time (readAt when the line has none). Null while the transcript records none.
    /// </summary>
    public static LimitReading? ReadPlan(string path, DateTimeOffset readAt)
    {
        if (Tail(path) is not ({ } text, _)) return null;
        foreach (var line in text.Split('\n').Reverse())
        {
            if (!line.Contains("\"rate_limits\"", StringComparison.Ordinal)) continue;
            try
            {
                using var document = JsonDocument.Parse(line);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("payload", out var payload) || Text(payload, "type") != "token_count"
                    || !payload.TryGetProperty("rate_limits", out var limits) || limits.ValueKind != JsonValueKind.Object) continue;
                var at = DateTimeOffset.TryParse(Text(root, "timestamp"), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var stamp) ? stamp : readAt;
                LimitWindow? Window(string name)
                {
                    if (!limits.TryGetProperty(name, out var window) || window.ValueKind != JsonValueKind.Object
                        || !window.TryGetProperty("used_percent", out var used) || used.ValueKind != JsonValueKind.Number) return null;
                    DateTimeOffset? resets = Integer(window, "resets_at") is { } seconds ? DateTimeOffset.FromUnixTimeSeconds(seconds)
                        : Integer(window, "resets_in_seconds") is { } after ? at.AddSeconds(after) : null;
                    return new LimitWindow(Math.Clamp(used.GetDouble(), 0d, 100d), resets);
                }
                LimitWindow? session = Window("primary"), weekly = Window("secondary");
                if (session is not null || weekly is not null) return new LimitReading(session, weekly, at);
            }
            catch (JsonException)
            {
            }
        }
        return null;
    }

    private static string? HeadModel(string path, int bytes)
    {
        string text;
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var buffer = new byte[bytes];
            // Passing false lets a short file return fewer bytes instead of throwing. A line cut
            // off at the buffer's end fails to parse and is skipped.
            var read = stream.ReadAtLeast(buffer, bytes, false);
            text = Encoding.UTF8.GetString(buffer, 0, read);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        foreach (var line in text.Split('\n'))
        {
            if (!line.Contains("\"turn_context\"", StringComparison.Ordinal)) continue;
            var model = TurnModel(line);
            if (model is not null) return model;
        }

        return null;
    }

    /// <summary>
    /// Takes last_token_usage.total_tokens as the used count and info.model_context_window as the
    /// limit, which may be null. It needs payload.type to be token_count.
    /// </summary>
    private static (long, long?)? Usage(string line)
    {
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("payload", out var payload) || payload.ValueKind != JsonValueKind.Object
                || Text(payload, "type") != "token_count"
                || !payload.TryGetProperty("info", out var info) || info.ValueKind != JsonValueKind.Object
                || !info.TryGetProperty("last_token_usage", out var usage) || usage.ValueKind != JsonValueKind.Object)
                return null;
            var total = Integer(usage, "total_tokens");
            return total is null ? null : (total.Value, Integer(info, "model_context_window"));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Needs a root type of turn_context and a non-empty string payload.model; an empty name counts
    /// as no model.
    /// </summary>
    private static string? TurnModel(string line)
    {
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || Text(root, "type") != "turn_context"
                || !root.TryGetProperty("payload", out var payload))
                return null;
            var model = Text(payload, "model");
            return model is { Length: > 0 } ? model : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    internal static string? Text(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;

    /// <summary>
    /// Numbers that do not fit a long as integers are read as doubles and truncated, so 12.9
    /// becomes 12.
    /// </summary>
    internal static long? Integer(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number) return null;
        if (value.TryGetInt64(out var integer)) return integer;
        return value.TryGetDouble(out var floating) ? (long)floating : null;
    }
}
