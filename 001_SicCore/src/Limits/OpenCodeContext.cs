/*
 * Reads a session's context use from opencode.db in the agent's history directory. It takes the
 * session's model from session_v2 and the token total from the newest assistant message after the
 * last completed compaction. A model named in that message overrides the session's. The context
 * window comes first from plugin model lists in kv, then from the cached models catalog row. Each
 * table's columns are checked before it is queried, so a schema without them yields nulls instead
 * of SQL errors.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Sic.Core.Agents;
using Sic.Core.Sessions;

namespace Sic.Core.Limits;

/// <summary>Reads session use from OpenCode's own single-file database.</summary>
public static class OpenCodeContext
{
    private const string CatalogKey = "models-dev:catalog";
    /// <summary>
    /// Catalog lookups shared across calls and threads, keyed by database path, provider and model.
    /// Each entry records the catalog revision it was read at, and null limits are cached too.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (long Revision, long? Limit)> Limits = new(StringComparer.Ordinal);

    /// <summary>Returns context use, or <see langword="null" /> while OpenCode has no assistant token report.</summary>
    public static ContextReading? Read(AgentDefinition agent, string sessionId, DateTimeOffset readAt)
    {
        var path = Path.Combine(agent.HistoryDirectory, OpenCodeHistoryReader.DatabaseName);
        if (!File.Exists(path)) return null;
        using var connection = SqliteHistory.OpenReadOnly(path);
        var columns = SqliteHistory.Columns(connection, "session_v2");
        if (!columns.Contains("id") || !columns.Contains("model")) return null;

        string? modelId = null, providerId = null;
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT model FROM session_v2 WHERE id=$id LIMIT 1";
            command.Parameters.AddWithValue("$id", sessionId);
            // The model JSON is checked for id first, then modelID. Malformed JSON leaves both ids
            // null without failing the read.
            if (command.ExecuteScalar() is string data)
                try
                {
                    using var document = JsonDocument.Parse(data);
                    modelId = CodexContext.Text(document.RootElement, "id") ?? CodexContext.Text(document.RootElement, "modelID");
                    providerId = CodexContext.Text(document.RootElement, "providerID");
                }
                catch (JsonException)
                {
                }
        }

        long? used = null;
        var turnColumns = SqliteHistory.Columns(connection, "session_message");
        // The using block is the body of this if, so the query runs only when all four columns
        // exist.
        if (new[] { "session_id", "type", "seq", "data" }.All(turnColumns.Contains))
        using (var command = connection.CreateCommand())
        {
            // The subquery finds the newest completed compaction, and only later messages count
            // because earlier tokens were compacted away. With no compaction, COALESCE gives -1,
            // so any non-negative seq qualifies.
            command.CommandText = """
                SELECT data FROM session_message WHERE session_id=$id AND type='assistant' AND json_extract(data,'$.tokens') IS NOT NULL
                  AND seq > COALESCE((SELECT MAX(seq) FROM session_message WHERE session_id=$id AND type='compaction' AND json_extract(data,'$.status')='completed'), -1)
                ORDER BY seq DESC LIMIT 1
                """;
            command.Parameters.AddWithValue("$id", sessionId);
            if (command.ExecuteScalar() is string data)
                try
                {
                    using var document = JsonDocument.Parse(data);
                    var root = document.RootElement;
                    if (root.TryGetProperty("tokens", out var tokens) && tokens.ValueKind == JsonValueKind.Object)
                    {
                        // A missing cache object becomes a default element, for which Integer
                        // returns null, so its terms add zero.
                        var cache = tokens.TryGetProperty("cache", out var value) && value.ValueKind == JsonValueKind.Object ? value : default;
                        // For example, input 1000, output 200, reasoning 50, cache read 8000 and
                        // cache write 500 give 9750 used tokens.
                        used = (CodexContext.Integer(tokens, "input") ?? 0) + (CodexContext.Integer(tokens, "output") ?? 0)
                            + (CodexContext.Integer(tokens, "reasoning") ?? 0) + (CodexContext.Integer(cache, "read") ?? 0)
                            + (CodexContext.Integer(cache, "write") ?? 0);
                    }
                    if (root.TryGetProperty("model", out var modelReference) && modelReference.ValueKind == JsonValueKind.Object)
                    {
                        modelId = CodexContext.Text(modelReference, "id") ?? CodexContext.Text(modelReference, "modelID") ?? modelId;
                        providerId = CodexContext.Text(modelReference, "providerID") ?? providerId;
                    }
                }
                catch (JsonException)
                {
                }
        }

        if (modelId is null && used is null) return null;
        var limit = modelId is null ? null : ContextLimit(connection, path, providerId, modelId);
        // For example, 9750 used of a 200000 window is 4.875, which rounds to 5. The result is
        // clamped to the range 0 to 100.
        var percent = used is { } usedTokens && limit is > 0 ? Math.Clamp(Math.Round(100.0 * usedTokens / limit.Value), 0, 100) : (double?)null;
        return new ContextReading(sessionId, percent, limit, used, modelId, readAt);
    }

    private static long? ContextLimit(SqliteConnection connection, string path, string? providerId, string modelId)
    {
        var kvColumns = SqliteHistory.Columns(connection, "kv");
        if (!kvColumns.Contains("key") || !kvColumns.Contains("value")) return null;
        using (var command = connection.CreateCommand())
        {
            // Plugin model lists are JSON arrays matched on slug alone; the first positive
            // context_window wins. Rows that are not arrays or fail to parse are skipped.
            command.CommandText = "SELECT value FROM kv WHERE key LIKE 'plugin:%:models:%'";
            using var reader = command.ExecuteReader();
            while (reader.Read())
                if (!reader.IsDBNull(0))
                    try
                    {
                        using var document = JsonDocument.Parse(reader.GetString(0));
                        if (document.RootElement.ValueKind != JsonValueKind.Array) continue;
                        foreach (var model in document.RootElement.EnumerateArray())
                            if (CodexContext.Text(model, "slug") == modelId
                                && CodexContext.Integer(model, "context_window") is > 0 and var window)
                                return window;
                    }
                    catch (JsonException)
                    {
                    }
        }
        // The catalog is keyed by provider, so it cannot be searched without one.
        if (providerId is null) return null;
        var hasRevision = kvColumns.Contains("time_updated");
        long revision = 0;
        using (var command = connection.CreateCommand())
        {
            // Without a time_updated column the revision is always 0, so a cached limit is reused
            // for as long as the process runs.
            command.CommandText = "SELECT " + (hasRevision ? "time_updated" : "0") + " FROM kv WHERE key=$key LIMIT 1";
            command.Parameters.AddWithValue("$key", CatalogKey);
            var stamp = command.ExecuteScalar();
            // A missing catalog row returns null before the cache is consulted.
            if (stamp is null or DBNull) return null;
            revision = Convert.ToInt64(stamp, System.Globalization.CultureInfo.InvariantCulture);
        }
        var cacheKey = path + "|" + providerId + "|" + modelId;
        if (Limits.TryGetValue(cacheKey, out var cached) && cached.Revision == revision) return cached.Limit;
        using var modelCommand = connection.CreateCommand();
        modelCommand.CommandText = "SELECT value FROM kv WHERE key=$key LIMIT 1";
        modelCommand.Parameters.AddWithValue("$key", CatalogKey);
        // The catalog row's value is JSON whose body property is a string holding a second JSON
        // document. The limit is found under provider, then models, then model id, then
        // limit.context.
        if (modelCommand.ExecuteScalar() is not string body) return null;
        long? limit = null;
        try
        {
            using (var catalogDocument = JsonDocument.Parse(body))
                if (CodexContext.Text(catalogDocument.RootElement, "body") is { } catalogData)
                    using (var catalog = JsonDocument.Parse(catalogData))
                    {
                        if (catalog.RootElement.TryGetProperty(providerId, out var provider)
                            && provider.TryGetProperty("models", out var models)
                            && models.TryGetProperty(modelId, out var model)
                            && model.TryGetProperty("limit", out var modelLimit))
                            limit = CodexContext.Integer(modelLimit, "context");
                    }
        }
        catch (JsonException)
        {
        }

        // Misses are stored as well, so the catalog is not parsed again until its revision
        // changes.
        Limits[cacheKey] = (revision, limit);
        return limit;
    }
}
