/*
 * Works out, from a Hermes installation's files, which model and provider a session ran on, how
 * large that model's context window is and how much of it the last prompt filled. Read and
 * Provider each take the session's row from state.db, its newest agent-turn row from
 * session_model_usage, and the JSON in the row's model_config. A route kept in that JSON is
 * preferred; otherwise the newest usage row is. The window comes from the first source that
 * answers: context_length_cache.yaml, then config.yaml's model block, then the models.dev catalog.
 * The catalog parse is memoised per file and model and refreshed when the file's write time
 * changes.
 */
namespace Sic.Core.Limits;

using Microsoft.Data.Sqlite;
using Sic.Core.Agents;
using Sic.Core.Sessions;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text.Json;

/// <summary>The prompt and window Hermes itself used for a session.</summary>
public static class HermesContext
{
    /// <summary>
    /// Current is true when the config has a gateway_runtime object or names a provider. Prompt is
    /// the prompt_tokens figure under _usage_anchor.
    /// </summary>
    private readonly record struct KeptRoute(bool Current, string? Provider, string? BaseUrl, long? Prompt)
    {
        /// <summary>Only these keys make a route count as redirected; ordinary credential or model overrides do not.</summary>
        public static KeptRoute Parse(string? config)
        {
            // A null or blank config gives default: Current false and every field null.
            if (string.IsNullOrWhiteSpace(config)) return default;
            try
            {
                using var document = JsonDocument.Parse(config);
                // A root that is an array, string or number is read as no config at all.
                if (document.RootElement.ValueKind != JsonValueKind.Object) return default;
                var prompt = document.RootElement.TryGetProperty("_usage_anchor", out var anchor)
                    ? CodexContext.Integer(anchor, "prompt_tokens")
                    : null;
                // A kept route is authoritative; the session row only
                // decides when nothing in the config overrode it.
                var runtime = document.RootElement.TryGetProperty("gateway_runtime", out var element)
                              && element.ValueKind == JsonValueKind.Object;
                // Runtime values take precedence over top-level ones. A blank runtime value falls
                // through, so {"gateway_runtime":{"provider":" "},"provider":"x"} yields "x".
                var provider = (runtime ? Given(element, "provider") : null) ?? Given(document.RootElement, "provider");
                var baseUrl = (runtime ? Given(element, "base_url") : null) ?? Given(document.RootElement, "base_url");
                // A gateway_runtime object alone makes the route current, even when it names
                // neither provider nor base URL.
                return new KeptRoute(runtime || provider is not null, provider, baseUrl, prompt);
            }
            catch (JsonException)
            {
                // Malformed JSON reads as no config, so the reading still goes ahead on the row
                // and usage data.
                return default;
            }
        }

        /// <summary>
        /// Trims the value and treats an empty result as absent.
        /// </summary>
        private static string? Given(JsonElement element, string name) =>
            CodexContext.Text(element, name)?.Trim() is { Length: > 0 } value ? value : null;
    }

    /// <summary>
    /// Returns null when state.db is missing, the sessions table lacks id or model, the session has
    /// no row, or no model can be settled on.
    /// </summary>
    public static ContextReading? Read(AgentDefinition agent, string sessionId, DateTimeOffset readAt)
    {
        var databasePath = Path.Combine(agent.HistoryDirectory, "state.db");
        if (!File.Exists(databasePath)) return null;

        string? currentModel = null, modelConfig = null, sessionBaseUrl = null;
        // The route of the newest completed call. The session row is
        // mutable state the CLI writes at startup; once this version has
        // carried a session, the config keeps the route in use and that
        // call, not the row, is what a turn ends on.
        (string Model, string? Provider, string? BaseUrl)? lastRoute;
        // The connection is disposed before the YAML and JSON files are read; LastRoute runs
        // inside the block because it needs the connection open.
        using (var connection = SqliteHistory.OpenReadOnly(databasePath))
        {
            var columns = SqliteHistory.Columns(connection, "sessions");
            // Without these columns there is no way to tell which model the session used.
            if (!columns.Contains("id") || !columns.Contains("model")) return null;

            using (var command = connection.CreateCommand())
            {
                // Missing optional columns are selected as NULL so that ordinals 1 and 2 mean the
                // same thing under every schema.
                command.CommandText =
                    "SELECT model," +
                    (columns.Contains("model_config") ? "model_config" : "NULL") + "," +
                    (columns.Contains("billing_base_url") ? "billing_base_url" : "NULL") +
                    " FROM sessions WHERE id=$id LIMIT 1";
                command.Parameters.AddWithValue("$id", sessionId);
                using var reader = command.ExecuteReader();
                if (!reader.Read()) return null;
                currentModel = reader.IsDBNull(0) ? null : reader.GetString(0);
                modelConfig = reader.IsDBNull(1) ? null : reader.GetString(1);
                sessionBaseUrl = reader.IsDBNull(2) ? null : reader.GetString(2);
            }

            lastRoute = LastRoute(connection, sessionId);
        }

        var kept = KeptRoute.Parse(modelConfig);
        // The newest usage row's model replaces the row's model unless a route is kept and the row
        // names a model. Without a usage row, the row's model stands.
        if (!kept.Current || string.IsNullOrWhiteSpace(currentModel))
            if (lastRoute is { } route) currentModel = route.Model;
        if (string.IsNullOrWhiteSpace(currentModel)) return null;

        // Both keys are read in one pass over config.yaml.
        var configuration = ModelConfig(agent.HistoryDirectory, "base_url", "context_length");
        // What the endpoint reports is what it serves; the catalog and
        // the installation's own setting only ever fill the gap.
        var baseUrls = kept.Current
            ? new[] { kept.BaseUrl, lastRoute?.BaseUrl }
            : new[] { lastRoute?.BaseUrl, kept.BaseUrl };
        // The session's billing URL and the configured base_url only come into play after both
        // route URLs; null and blank entries are dropped inside Window.
        var limit = Window(agent.HistoryDirectory, currentModel,
            [.. baseUrls, sessionBaseUrl, configuration.GetValueOrDefault("base_url")],
            configuration.GetValueOrDefault("context_length"));
        // Example: a prompt of 50000 tokens against a 200000 window gives 25. A prompt larger than
        // the window is clamped to 100. A missing or zero prompt or window gives null.
        double? percent = kept.Prompt is { } prompt and > 0 && limit is { } length and > 0
            ? Math.Clamp(Math.Round(100.0 * prompt / length), 0, 100)
            : null;

        return new ContextReading(
            sessionId,
            percent,
            limit,
            kept.Prompt,
            DisplayModel(currentModel),
            readAt,
            null);
    }

    /// <summary>
    /// Keeps the text after the last slash, so "anthropic/claude-x" gives "claude-x". Without a
    /// slash, LastIndexOf returns -1 and the whole string is kept.
    /// </summary>
    public static string DisplayModel(string model) => model[(model.LastIndexOf('/') + 1)..];

    /// <summary>
    /// The provider a session's calls ran against, or null when nothing
    /// bounds the answer: rows written before the provider moved from the
    /// launch flags into the session say nothing.
    /// </summary>
    public static string? Provider(AgentDefinition agent, string sessionId)
    {
        var databasePath = Path.Combine(agent.HistoryDirectory, "state.db");
        if (!File.Exists(databasePath)) return null;
        using var connection = SqliteHistory.OpenReadOnly(databasePath);
        var columns = SqliteHistory.Columns(connection, "sessions");
        // Absent columns are replaced by NULL so the reader's ordinals 0 to 2 stay fixed.
        string Column(string name) => columns.Contains(name) ? name : "NULL";

        string? billing = null, model = null, config = null;
        var hasRow = false;
        // Without an id column no row is looked up, hasRow stays false and only the usage table
        // can answer.
        if (columns.Contains("id"))
        {
            using var command = connection.CreateCommand();
            command.CommandText =
                $"SELECT {Column("billing_provider")},{Column("model")},{Column("model_config")} FROM sessions WHERE id=$id LIMIT 1";
            command.Parameters.AddWithValue("$id", sessionId);
            using var row = command.ExecuteReader();
            if (row.Read())
            {
                hasRow = true; // a row the CLI has not stamped is still a row
                (billing, model, config) = (Given(row, 0), Given(row, 1), row.IsDBNull(2) ? null : row.GetString(2));
            }
        }

        var kept = KeptRoute.Parse(config);
        // Order of precedence: the kept provider, then the newest turn's billing provider, then
        // the row's billing provider, then a provider taken from the model name.
        if (kept.Current && kept.Provider is { } pinned) return pinned;

        var latest = LastRoute(connection, sessionId);
        if (latest?.Provider is { } latestProvider) return latestProvider;
        // With no row, a missing usage provider leaves nothing else to go on.
        if (!hasRow) return null;
        if (!string.IsNullOrEmpty(billing)) return billing;
        if (string.IsNullOrEmpty(model)) return null;

        // A never-restarted session keeps its boot snapshot and its old
        // usage row, so neither has answered; the model reference names
        // its own provider when it names one.
        var slash = model.IndexOf('/');
        // "openrouter/x" gives "openrouter". A leading slash (index 0) is not taken as a prefix.
        // An unprefixed name starting with "claude", in any case, gives "anthropic"; any other
        // unprefixed name gives null.
        return slash > 0
            ? model[..slash]
            : model.StartsWith("claude", StringComparison.OrdinalIgnoreCase) ? "anthropic" : null;
    }

    // The overview's zero rows are a single-model loop's audit entries,
    // not failovers: the plugin writes every session through one upsert,
    // so only their task column tells them apart from the agent's turns.
    private static (string Model, string? Provider, string? BaseUrl)? LastRoute(
        SqliteConnection connection, string sessionId)
    {
        // An older schema without these columns means there is no usage history to consult.
        var columns = SqliteHistory.Columns(connection, "session_model_usage");
        if (!columns.Contains("session_id") || !columns.Contains("model") || !columns.Contains("last_seen"))
            return null;

        using var command = connection.CreateCommand();
        // Rows with an empty model are skipped. Where a task column exists, only rows with an
        // empty task count, which keeps audit entries out. The row with the newest last_seen wins.
        command.CommandText =
            "SELECT model," +
            (columns.Contains("billing_provider") ? "billing_provider" : "NULL") + "," +
            (columns.Contains("billing_base_url") ? "billing_base_url" : "NULL") +
            " FROM session_model_usage WHERE session_id=$id AND model<>''" +
            (columns.Contains("task") ? " AND task=''" : "") +
            " ORDER BY last_seen DESC LIMIT 1";
        command.Parameters.AddWithValue("$id", sessionId);
        using var reader = command.ExecuteReader();
        if (!reader.Read() || reader.IsDBNull(0)) return null;
        var model = reader.GetString(0).Trim();
        // A model that is only whitespace counts as no route.
        return model.Length == 0 ? null : (model, Given(reader, 1), Given(reader, 2));
    }

    /// <summary>
    /// An overload for SQLite rows: NULL, empty and whitespace-only values all come back as null.
    /// </summary>
    internal static string? Given(SqliteDataReader row, int column) =>
        row.IsDBNull(column) ? null : row.GetString(column).Trim() is { Length: > 0 } value ? value : null;

    /// <summary>
    /// Reads the configured context_length itself, for callers that hold no configuration.
    /// </summary>
    public static long? Window(string hermesHome, string model, IEnumerable<string?> baseUrls) =>
        Window(hermesHome, model, baseUrls, ConfigValue(hermesHome, "context_length"));

    private static long? Window(
        string hermesHome, string model, IEnumerable<string?> baseUrls, string? configuredLength)
    {
        var displayName = DisplayModel(model);
        var cached = CachedLengths(Path.Combine(hermesHome, "context_length_cache.yaml"));
        var urls = baseUrls.Where(url => !string.IsNullOrWhiteSpace(url))
            .Select(url => url!.TrimEnd('/')).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Providers differ in both spelling and scope: OpenRouter is
        // keyed by the full vendor/model id and one fixed endpoint,
        // while a cache first written for the unprefixed family name
        // (gpt-5.x) has to keep answering, under any endpoint.
        foreach (var candidate in new[] { model, displayName }.Distinct(StringComparer.Ordinal))
        {
            // The OpenAI-compatible endpoint Hermes served this model through.
            foreach (var url in urls)
                if (cached.TryGetValue($"{candidate}@{url}", out var exact)
                    || cached.TryGetValue($"{candidate}@{url}/", out exact))
                    return exact;
            // With no endpoint match, any entry for this name under any endpoint is taken:
            // whichever one enumeration reaches first.
            foreach (var (key, value) in cached)
                if (key.StartsWith(candidate + "@", StringComparison.Ordinal)) return value;
        }

        // config.yaml mirrors the active model after provider edits that
        // Hermes did not immediately write into the context cache.
        if (configuredLength is not null
            && long.TryParse(configuredLength, NumberStyles.None, CultureInfo.InvariantCulture, out var length)
            && length > 0)
            return length;

        // Hermes' last resolution path: provider metadata from models.dev,
        // keyed by canonical model id.
        return CatalogLimit(Path.Combine(hermesHome, "models_dev_cache.json"), model);
    }

    // Hermes' cache is a dict whose entries stand at indent 2; lines at
    // column zero are skipped.
    private static Dictionary<string, long> CachedLengths(string path)
    {
        // A missing or unreadable cache gives an empty map, which sends Window on to config.yaml.
        var result = new Dictionary<string, long>(StringComparer.Ordinal);
        string[] lines;
        try { lines = File.ReadAllLines(path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return result;
        }

        foreach (var raw in lines)
        {
            if (raw.Length == 0 || !char.IsWhiteSpace(raw[0])) continue;
            var line = raw.Trim();
            var colon = line.LastIndexOf(": ", StringComparison.Ordinal);
            if (colon <= 0) continue;
            var key = line[..colon].Trim().Trim('"', '\'');
            // Non-numeric and non-positive values are skipped. A key that appears more than once
            // keeps its last value.
            if (!long.TryParse(line[(colon + 2)..].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var value)
                || value <= 0) continue;
            result[key] = value;
        }
        return result;
    }

    public static string? ConfigValue(string hermesHome, string key) =>
        ModelConfig(hermesHome, key).GetValueOrDefault(key);

    /// <summary>
    /// The configured <c>model:</c> settings: the first value found under a
    /// top-level <c>model:</c> block counts, and a commented line serves
    /// nothing. Every value is <c>Trimmed</c>;
    /// values YAML quotes have the quotes removed too, while a bare value
    /// is kept whole (<c>sk-abc#def</c> is what <c>config.py</c> reads).
    /// Keys with no usable value are absent rather than null.
    /// </summary>
    public static Dictionary<string, string> ModelConfig(string hermesHome, params string[] keys)
    {
        // When config.yaml is missing or unreadable, every key is absent.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        string[] lines;
        try { lines = File.ReadAllLines(Path.Combine(hermesHome, "config.yaml")); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return result;
        }

        // Only a top-level `model:` block counts; indented keys
        // belong to the block most recently opened.
        var inModelBlock = false;
        foreach (var raw in lines)
        {
            // Comment lines are skipped before the indent test, so even an unindented one neither
            // opens nor closes the model block.
            if (raw.Length == 0 || raw.TrimStart().StartsWith('#')) continue;
            // Every unindented line resets the flag. An inline "model: gpt-5" is not a block, so
            // the keys under it are not read.
            if (!char.IsWhiteSpace(raw[0]))
                inModelBlock = raw.TrimEnd() == "model:";
            else if (inModelBlock)
            {
                var line = raw.Trim();
                foreach (var key in keys)
                {
                    // The key must be followed directly by a colon, so "base_url_extra:" does not
                    // match base_url. The first value found for a key is the one kept.
                    if (result.ContainsKey(key) || !line.StartsWith(key + ":", StringComparison.Ordinal))
                        continue;
                    var value = line[(key.Length + 1)..];
                    // For example, "context_length: # unset" leaves an empty value, which is
                    // removed below.
                    var comment = value.IndexOf(" #", StringComparison.Ordinal);
                    if (comment >= 0) value = value[..comment];
                    result[key] = value.Trim().Trim('"', '\'').Trim();
                    break;
                }

                // Reading stops once every requested key has been found.
                if (result.Count == keys.Length) break;
            }
        }

        // A commented value is as good as a missing one to both readers.
        foreach (var key in keys)
            if (result.TryGetValue(key, out var value) && value.Length == 0) result.Remove(key);
        return result;
    }

    // The cache moves only when Hermes refreshes it, so the parse is
    // kept against the file's write time.
    private static readonly ConcurrentDictionary<string, (DateTime Stamp, long? Window)> CatalogLimits
        = new(StringComparer.Ordinal);

    /// <summary>
    /// Hermes's last window resolution step: the catalog's context limit,
    /// looked up first under the provider the model's slug prefix names,
    /// provider by provider otherwise. Unreadable and malformed files
    /// read as no catalog.
    /// </summary>
    private static long? CatalogLimit(string path, string model)
    {
        DateTime stamp;
        // A missing or unreadable file is not recorded in the cache, so the next call checks for
        // it again.
        try { if (!File.Exists(path)) return null; stamp = File.GetLastWriteTimeUtc(path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        // The path is part of the key, so two installations never share an entry.
        var key = $"{path}|{model}";
        if (CatalogLimits.TryGetValue(key, out var cached) && cached.Stamp == stamp)
            return cached.Window;

        long? window = null;
        try
        {
            using var stream = File.OpenRead(path);
            using var document = JsonDocument.Parse(stream);
            var providers = document.RootElement;
            var slug = model.IndexOf('/');
            // For "anthropic/claude-x", the lookup is providers["anthropic"].models["claude-x"].
            if (slug > 0 && providers.TryGetProperty(model[..slug], out var preferred))
                window = Limit(preferred, model[(slug + 1)..]);
            // Otherwise every provider is tried under the display name, and the first match in
            // file order is taken.
            if (window is null)
                foreach (var provider in providers.EnumerateObject())
                    if (Limit(provider.Value, DisplayModel(model)) is { } found)
                    {
                        window = found;
                        break;
                    }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { }

        // A null result is stored too, so a model the catalog lacks is not parsed again until the
        // file changes.
        CatalogLimits[key] = (stamp, window);
        return window;
    }

    internal static long? Limit(JsonElement provider, string modelId)
    {
        // Any missing or wrongly shaped step on the way to the limit gives null.
        if (provider.ValueKind != JsonValueKind.Object
            || !provider.TryGetProperty("models", out var models)
            || models.ValueKind != JsonValueKind.Object
            || !models.TryGetProperty(modelId, out var entry)
            || !entry.TryGetProperty("limit", out var limit)) return null;
        // models.Limit.Context — the window, output deliberately excluded.
        return CodexContext.Integer(limit, "context");
    }
}
