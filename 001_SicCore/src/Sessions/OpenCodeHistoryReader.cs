/*
 * Reads top-level sessions from the agent's SQLite history database and turns each one into an
 * imported conversation. Read checks the schema and lists sessions, each with a change
 * fingerprint. It skips sessions whose caller-supplied stored fingerprint still matches and loads
 * the message transcript of the rest. Exists and Provider open the same file read-only for single
 * lookups. A missing database gives empty, false or null results, while an unsupported schema or
 * malformed message JSON throws InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Sic.Core.Agents;

namespace Sic.Core.Sessions;

public static class OpenCodeHistoryReader
{
    public const string DatabaseName = "opencode.db";

    /// <summary>
    /// The callback always returns null, which never equals a listed fingerprint string, so every
    /// listed session is loaded and the skip count stays zero.
    /// </summary>
    public static IReadOnlyList<Conversation> Read(AgentDefinition agent) =>
        Read(agent, _ => null).Imported.Select(item => item.Conversation).ToList();

    /// <summary>
    /// known maps a session id to the fingerprint recorded when it was last imported; an equal
    /// value means the session is unchanged, so it is counted as skipped instead of loaded.
    /// </summary>
    public static ImportedSessions Read(AgentDefinition agent, Func<string, string?> known)
    {
        var path = Path.Combine(agent.HistoryDirectory, DatabaseName);
        // With no database file the unlisted list is null, whereas an existing database always
        // yields a list, possibly empty.
        if (!File.Exists(path)) return new([], 0, null);
        using var connection = SqliteHistory.OpenReadOnly(path);
        RequireSchema(connection);
        var result = new List<(Conversation, string)>();
        var skipped = 0;
        List<string> unlisted;
        foreach (var item in List(connection, agent, path, out unlisted))
            if (known(item.Header.SessionId) == item.Fingerprint) skipped++;
            else result.Add((Load(connection, agent, item.Header), item.Fingerprint));
        return new(result, skipped, unlisted);
    }

    public static bool Exists(AgentDefinition agent, string sessionId)
    {
        var path = Path.Combine(agent.HistoryDirectory, DatabaseName);
        if (!File.Exists(path)) return false;
        using var connection = SqliteHistory.OpenReadOnly(path);
        RequireSchema(connection);
        using var command = connection.CreateCommand();
        // Only sessions without a parent count, matching what List imports; a child session id
        // reports false.
        command.CommandText = "SELECT 1 FROM session_v2 WHERE id=$id AND parent_id IS NULL LIMIT 1";
        command.Parameters.AddWithValue("$id", sessionId);
        return command.ExecuteScalar() is not null;
    }

    public static string? Provider(AgentDefinition agent, string sessionId)
    {
        var path = Path.Combine(agent.HistoryDirectory, DatabaseName);
        if (!File.Exists(path)) return null;
        using var connection = SqliteHistory.OpenReadOnly(path);
        RequireSchema(connection);
        // The model column is optional in this schema; without it no provider can be read.
        if (!SqliteHistory.Columns(connection, "session_v2").Contains("model")) return null;
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT model FROM session_v2 WHERE id=$id LIMIT 1";
        command.Parameters.AddWithValue("$id", sessionId);
        // A missing row, SQL NULL or a non-text value all end as null.
        if (command.ExecuteScalar() is not string value) return null;
        try
        {
            using var json = JsonDocument.Parse(value);
            // Only a JSON object with a string providerID yields a value; other shapes and
            // malformed JSON give null.
            return json.RootElement.ValueKind == JsonValueKind.Object && json.RootElement.TryGetProperty("providerID", out var provider) &&
                provider.ValueKind == JsonValueKind.String ? provider.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    private static void RequireSchema(SqliteConnection connection)
    {
        // Both tables must carry every column the queries below use, so a schema change fails here
        // with one clear error instead of partway through an import.
        if (!new[] { "id", "parent_id", "directory", "title", "time_created", "time_updated" }.All(SqliteHistory.Columns(connection, "session_v2").Contains) ||
            !new[] { "session_id", "type", "seq", "data" }.All(SqliteHistory.Columns(connection, "session_message").Contains))
            throw new InvalidDataException("This OpenCode history schema is not supported; the source was not changed.");
    }

    private sealed record Listed(Conversation Header, string Fingerprint);

    private static List<Listed> List(SqliteConnection connection, AgentDefinition agent, string path, out List<string> unlisted)
    {
        // Message fingerprints are computed once for all sessions from the message count, highest
        // seq and total data length of user and assistant messages, so adding a message or
        // changing a message's length changes the fingerprint.
        var fingerprints = SqliteHistory.MessageFingerprints(connection,
            "SELECT session_id,COUNT(*),MAX(seq),SUM(LENGTH(data)) FROM session_message WHERE type IN ('user','assistant') GROUP BY session_id");
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT id,directory,title,time_created,time_updated FROM session_v2 WHERE parent_id IS NULL ORDER BY time_created DESC";
        unlisted = [];
        var result = new List<Listed>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var sessionId = reader.GetString(0);
            // Ids that fail the exact session id check are not imported but returned in unlisted.
            if (!AgentLaunchBuilder.IsExactSessionId("opencode", sessionId))
            {
                unlisted.Add(sessionId);
                continue;
            }
            var cwd = reader.IsDBNull(1) ? null : reader.GetString(1);
            // Only fully qualified directories are normalized; relative ones stay as stored.
            if (cwd is not null && Path.IsPathFullyQualified(cwd)) cwd = Path.GetFullPath(cwd);
            var header = new Conversation(agent.Id, sessionId, reader.IsDBNull(2) ? "" : reader.GetString(2), cwd,
                DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(3)),
                DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(4)), path, agent.HistoryDirectory, "", Imported: true);
            // A null directory joins as empty and a session with no messages adds "", e.g. title
            // "Fix build", no directory, ticks 10 and 20 and message part M give "Fix
            // build||10|20|M".
            result.Add(new(header, string.Join('|', header.Title, header.WorkingDirectory, header.StartedAt.UtcTicks, header.UpdatedAt.UtcTicks,
                fingerprints.GetValueOrDefault(sessionId, ""))));
        }
        return result;
    }

    private static Conversation Load(SqliteConnection connection, AgentDefinition agent, Conversation header)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT type,data FROM session_message WHERE session_id=$id AND type IN ('user','assistant') ORDER BY seq";
        command.Parameters.AddWithValue("$id", header.SessionId);
        var lines = new List<string>();
        string? firstPrompt = null;
        string? titlePrompt = null;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Rows with NULL data are skipped rather than treated as errors.
            if (reader.IsDBNull(1)) continue;
            var role = reader.GetString(0);
            var user = role == "user";
            string text;
            try
            {
                using var json = JsonDocument.Parse(reader.GetString(1));
                // User text comes from the text property, assistant text from content through the
                // transcript reader.
                text = user ? json.RootElement.Text("text") ?? ""
                    : TranscriptReader.ReadText(json.RootElement.Property("content"));
            }
            catch (JsonException exception) { throw new InvalidDataException("An OpenCode message is not valid JSON; import was stopped instead of guessing.", exception); }
            if (string.IsNullOrWhiteSpace(text)) continue;
            if (user)
            {
                firstPrompt ??= text;
                // The first meaningful user prompt is preferred for the title, falling back to the
                // first user prompt; Resolve weighs it against the stored title.
                if (titlePrompt is null && ConversationTitles.IsMeaningful(text)) titlePrompt = text;
            }
            // Each entry is the speaker ("You" or the agent name), a newline and the text; entries
            // are joined with blank lines.
            lines.Add((user ? "You" : agent.Name) + "\n" + text);
        }
        return header with { Title = ConversationTitles.Resolve(header.Title, titlePrompt ?? firstPrompt), Body = string.Join("\n\n", lines) };
    }
}
