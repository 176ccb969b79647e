/*
 * Opens the session database `state.db` in the agent's history folder, read-only, and checks that
 * the tables have the columns it needs. It then selects terminal sessions as header-only
 * conversations. Which columns it reads depends on which columns the tables have. `Read` gives
 * each session a fingerprint built from its header fields and message totals, and calls `Load`
 * only for sessions whose fingerprint differs from the one the caller already holds. `ReadByTitle`
 * and `FindCreated` filter the headers first and then load each match in full. `Exists` looks up a
 * single id under the same terminal-source rule.
 */
using Microsoft.Data.Sqlite;
using System.Text;
using System.Text.Json;
using Sic.Core.Agents;

namespace Sic.Core.Sessions;


public static class HermesHistoryReader
{
    private sealed record Listed(Conversation Header, string Fingerprint);

    /// <summary>
    /// The callback returns null for every id, and a fingerprint is never null, so every listed
    /// session is loaded. The unchanged count and the unlisted ids are dropped.
    /// </summary>
    public static IReadOnlyList<Conversation> Read(AgentDefinition agent) => Read(agent, _ => null).Imported.Select(item => item.Conversation).ToList();

    /// <summary>
    /// `known` maps a session id to the fingerprint stored earlier. An ordinal match counts the
    /// session as unchanged and skips loading its messages.
    /// </summary>
    public static ImportedSessions Read(AgentDefinition agent, Func<string, string?> known)
    {
        var path = Path.Combine(agent.HistoryDirectory, "state.db");
        if (!File.Exists(path)) return new ImportedSessions([], 0);
        using var connection = SqliteHistory.OpenReadOnly(path);
        var messageColumns = RequireSchema(connection, out var sessionColumns);
        var imported = new List<(Conversation Conversation, string Fingerprint)>();
        var unchanged = 0;
        var unlisted = new List<string>();
        // `Headers` fills `unlisted` with ids that fail the exact session-id check, so the caller
        // can report them apart from imported sessions.
        foreach (var listed in List(connection, agent, path, sessionColumns, messageColumns, unlisted))
        {
            if (known(listed.Header.SessionId) == listed.Fingerprint) { unchanged++; continue; }
            imported.Add((Load(connection, listed.Header, messageColumns), listed.Fingerprint));
        }

        return new ImportedSessions(imported, unchanged, unlisted);
    }

    public static IReadOnlyList<Conversation> ReadByTitle(AgentDefinition agent, string title)
    {
        var path = Path.Combine(agent.HistoryDirectory, "state.db");
        if (!File.Exists(path)) return [];
        using var connection = SqliteHistory.OpenReadOnly(path);
        var messageColumns = RequireSchema(connection, out var sessionColumns);
        // A null result means the title has characters outside the allowed set, and then
        // blank-titled sessions are not narrowed at all.
        var mentioning = SessionsMentioning(connection, title);
        // Blank-titled candidates survive only if their resolved title, after loading, equals the
        // requested title. Stored titles that match exactly pass both filters.
        return Headers(connection, agent, path, sessionColumns, title, null)
            .Where(header => header.Title == title || (string.IsNullOrWhiteSpace(header.Title) && (mentioning is null || mentioning.Contains(header.SessionId))))
            .Select(header => Load(connection, header, messageColumns))
            .Where(conversation => conversation.Title == title)
            .ToList();
    }

    /// <summary>Returns sessions recorded for this checkout after a point in time.</summary>
    public static IReadOnlyList<Conversation> FindCreated(AgentDefinition agent, string directory, DateTimeOffset from, DateTimeOffset? until = null)
    {
        var path = Path.Combine(agent.HistoryDirectory, "state.db");
        if (!File.Exists(path)) return [];
        using var connection = SqliteHistory.OpenReadOnly(path);
        var messageColumns = RequireSchema(connection, out var sessionColumns);
        // Without a `cwd` column every working directory would be null and no session could match
        // the folder.
        if (!sessionColumns.Contains("cwd")) return [];
        // SQL applies the time window. Folder equality is checked in memory with
        // `FolderIdentity.Same`.
        return Headers(connection, agent, path, sessionColumns, null, null, from: from, until: until)
            .Where(header => FolderIdentity.Same(header.WorkingDirectory, directory))
            .Select(header => Load(connection, header, messageColumns))
            .ToList();
    }

    /// <summary>Finds sessions whose first user message still carries the initial title.</summary>
    private static HashSet<string>? SessionsMentioning(SqliteConnection connection, string title)
    {
        // Allows only ASCII letters, digits, space, hyphen, dot and underscore. For example,
        // "café" returns null and so does not narrow the search.
        if (!title.All(character => char.IsAsciiLetterOrDigit(character) || character is ' ' or '-' or '.' or '_')) return null;
        using var command = connection.CreateCommand();
        // `instr` is a case-sensitive substring test on the raw stored content, including content
        // stored as JSON.
        command.CommandText = "SELECT DISTINCT session_id FROM messages WHERE role='user' AND instr(content,$title)>0";
        command.Parameters.AddWithValue("$title", title);
        var ids = new HashSet<string>(StringComparer.Ordinal);
        using var reader = command.ExecuteReader();
        while (reader.Read()) if (!reader.IsDBNull(0)) ids.Add(reader.GetString(0));
        return ids;
    }

    /// <summary>Checks presence directly so stale rows are not hidden by the peer application limit.</summary>
    public static bool Exists(AgentDefinition agent, string sessionId)
    {
        var path = Path.Combine(agent.HistoryDirectory, "state.db");
        if (!File.Exists(path)) return false;
        using var connection = SqliteHistory.OpenReadOnly(path);
        var sessionColumns = SqliteHistory.Columns(connection, "sessions");
        // Needs fewer columns than `RequireSchema`, because only the id and the source filter are
        // queried.
        if (!new[] { "id", "source" }.All(sessionColumns.Contains))
            throw new InvalidDataException("This Hermes history schema is not supported; the source was not changed.");
        using var command = connection.CreateCommand();
        // A session that exists but fails the terminal-source rule reports false.
        command.CommandText = "SELECT 1 FROM sessions WHERE id=$id AND " + TerminalSessions(sessionColumns) + " LIMIT 1";
        command.Parameters.AddWithValue("$id", sessionId);
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Without `created_source`, `source` alone decides. With it, `cli`, `tui` or `desktop` is
    /// accepted directly. Null, empty or `unknown` falls back to `source`, which also allows
    /// `local`. Any other value is excluded: `created_source='web'` with `source='cli'` yields 0.
    /// </summary>
    private static string TerminalSessions(HashSet<string> sessionColumns) =>
        !sessionColumns.Contains("created_source")
            ? "source IN ('cli','tui','desktop','local')"
            : "(CASE WHEN created_source IN ('cli','tui','desktop') THEN 1 WHEN created_source IS NULL OR created_source IN ('','unknown') THEN source IN ('cli','tui','desktop','local') ELSE 0 END)";

    /// <summary>
    /// Returns the message columns and passes the session columns out. It throws before any query
    /// runs if a required column is absent.
    /// </summary>
    private static HashSet<string> RequireSchema(SqliteConnection connection, out HashSet<string> sessionColumns)
    {
        sessionColumns = SqliteHistory.Columns(connection, "sessions");
        var messageColumns = SqliteHistory.Columns(connection, "messages");
        if (!new[] { "id", "source", "started_at" }.All(sessionColumns.Contains) ||
            !new[] { "session_id", "role", "content", "id" }.All(messageColumns.Contains))
            throw new InvalidDataException("This Hermes history schema is not supported; the source was not changed.");
        return messageColumns;
    }

    private static List<Listed> List(SqliteConnection connection, AgentDefinition agent, string path, HashSet<string> sessionColumns, HashSet<string> messageColumns, List<string> unlisted)
    {
        // For each session it aggregates the user and assistant messages: row count, highest id,
        // total content length, and the active total when that column exists. Sessions without
        // such messages are absent from the map.
        var messages = SqliteHistory.MessageFingerprints(connection, "SELECT session_id,COUNT(*),MAX(id),SUM(LENGTH(content))" + (messageColumns.Contains("active") ? ",SUM(COALESCE(active,1))" : "") + " FROM messages WHERE role IN ('user','assistant') GROUP BY session_id");
        // Joins title, folder, UTC start and update ticks, and the message aggregate with '|'. A
        // retitle, a new message or a changed activity time alters the fingerprint. A null folder
        // becomes an empty field.
        return Headers(connection, agent, path, sessionColumns, null, unlisted)
            .Where(header => messages.ContainsKey(header.SessionId))
            .Select(header => new Listed(header, string.Join('|', [header.Title, header.WorkingDirectory, header.StartedAt.UtcTicks, header.UpdatedAt.UtcTicks, messages[header.SessionId]])))
            .ToList();
    }

    private static List<Conversation> Headers(
        SqliteConnection connection, AgentDefinition agent, string path,
        HashSet<string> sessionColumns, string? title, List<string>? unlisted,
        DateTimeOffset? from = null, DateTimeOffset? until = null)
    {
        // Missing columns become NULL literals, so the reader always sees five columns in the same
        // order.
        var folder = sessionColumns.Contains("cwd") ? "cwd" : "NULL";
        var nameColumn = sessionColumns.Contains("title") ? "title" : "NULL";
        // Rows with a null `last_activity_at` fall back to their own `started_at`.
        var updated = sessionColumns.Contains("last_activity_at") ? "COALESCE(last_activity_at,started_at)" : "started_at";
        using var command = connection.CreateCommand();
        // When the table has no `title` column, the condition becomes `NULL=$title OR NULL IS
        // NULL`, which is true for every row, so all sessions reach the in-memory filter.
        command.CommandText = $"SELECT id,{folder},{nameColumn},started_at,{updated} FROM sessions WHERE {TerminalSessions(sessionColumns)}" +
            (title is null ? "" : $" AND ({nameColumn}=$title OR {nameColumn} IS NULL OR trim({nameColumn})='')") +
            (from is null ? "" : " AND started_at>=$from") +
            (until is null ? "" : " AND started_at<$until") +
            " ORDER BY started_at DESC";
        if (title is not null) command.Parameters.AddWithValue("$title", title);
        // Times are stored as Unix seconds with a fraction, so 12,345 ms is bound as 12.345.
        if (from is { } earliest) command.Parameters.AddWithValue("$from", earliest.ToUnixTimeMilliseconds() / 1000.0);
        if (until is { } latest) command.Parameters.AddWithValue("$until", latest.ToUnixTimeMilliseconds() / 1000.0);
        var conversations = new List<Conversation>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var sessionId = reader.GetString(0);
            // Ids that do not have the exact session-id form are dropped here and recorded only
            // when a list is supplied.
            if (!AgentLaunchBuilder.IsExactSessionId("hermes", sessionId)) { unlisted?.Add(sessionId); continue; }
            // The title defaults to empty and the body is left empty. `Load` fills both later.
            conversations.Add(new Conversation(agent.Id, sessionId,
                reader.IsDBNull(2) ? "" : reader.GetString(2),
                reader.IsDBNull(1) ? null : reader.GetString(1),
                DateTimeOffset.FromUnixTimeMilliseconds((long)(reader.GetDouble(3) * 1000)),
                DateTimeOffset.FromUnixTimeMilliseconds((long)(reader.GetDouble(4) * 1000)),
                path, agent.HistoryDirectory, "", true, null));
        }

        return conversations;
    }

    private static Conversation Load(SqliteConnection connection, Conversation header, HashSet<string> messageColumns)
    {
        using var command = connection.CreateCommand();
        // A null `active` counts as active. Ordering by message id keeps the conversation order.
        command.CommandText = "SELECT role,content FROM messages WHERE session_id=$id AND role IN ('user','assistant')" + (messageColumns.Contains("active") ? " AND COALESCE(active,1)=1" : "") + " ORDER BY id";
        command.Parameters.AddWithValue("$id", header.SessionId);
        var parts = new List<string>();
        string? firstUser = null;
        string? firstMeaningfulUser = null;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            if (reader.IsDBNull(1)) continue;
            var text = reader.GetString(1);
            // Content that looks like a JSON array is replaced by the text `TranscriptReader`
            // extracts. Content that fails to parse stays as raw text.
            if (text.TrimStart().StartsWith('['))
                try { using var document = JsonDocument.Parse(text); text = TranscriptReader.ReadText(document.RootElement); }
                catch (JsonException) { }
            // Blank results are skipped, so they neither enter the body nor become the first user
            // message.
            if (string.IsNullOrWhiteSpace(text)) continue;
            var role = reader.GetString(0);
            if (role == "user")
            {
                // The first nonblank user text is kept as a fallback. The first text that
                // `IsMeaningful` accepts is preferred when resolving the title.
                firstUser ??= text;
                if (firstMeaningfulUser is null && ConversationTitles.IsMeaningful(text)) firstMeaningfulUser = text;
            }
            // Each turn is labelled "You" or "Hermes" on its own line, and turns are separated by
            // a blank line.
            parts.Add((role == "user" ? "You" : "Hermes") + "\n" + text);
        }

        // `with` copies the header record and replaces only the title and the body.
        return header with { Title = ConversationTitles.Resolve(header.Title, firstMeaningfulUser ?? firstUser), Body = string.Join("\n\n", parts) };
    }
}
