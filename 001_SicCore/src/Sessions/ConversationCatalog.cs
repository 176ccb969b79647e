/*
 * Keeps a SQLite catalog of conversations. Each row holds the JSON header with its body blanked in
 * data, the body text in body, and the folder and update time as plain columns. An
 * external-content FTS5 table, kept in step by triggers, indexes title, body and folder. The
 * constructor creates or migrates the schema inside one transaction. Writes go through Batch,
 * which owns one connection and a rolling transaction and records source fingerprints next to
 * conversations. Every read opens its own connection, and Search combines FTS prefix matching,
 * agent and folder filters and matches on user-given alias names.
 */
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Sic.Core.Sessions;

/// <summary>
/// Eager local catalog. Headers are materialized in <c>data</c> and bodies are
/// materialized in the FTS table.
/// </summary>
public sealed class ConversationCatalog
{
    private const int SchemaVersion = 1;

    public string DatabasePath { get; }

    /// <summary>
    /// Creates the parent directory, opens the file and brings the schema up to SchemaVersion
    /// inside a single transaction, so a failed migration leaves the previous schema in place.
    /// </summary>
    public ConversationCatalog(string databasePath)
    {
        DatabasePath = Path.GetFullPath(databasePath);
        Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
        using SqliteConnection connection = Open();
        // Runs before BeginTransaction because SQLite refuses to switch into WAL mode while a
        // transaction is open.
        Execute(connection, "PRAGMA journal_mode=WAL;");
        using SqliteTransaction transaction = connection.BeginTransaction();
        int version = Convert.ToInt32(Scalar(connection, "PRAGMA user_version;"));
        // On a fresh file user_version is 0, so the migration also runs there; it then only drops
        // the absent FTS table and returns early.
        if (version < SchemaVersion) MigrateToVersion1(connection);
        // Every statement uses IF NOT EXISTS, so this is a no-op on an up-to-date database and
        // recreates the objects after a migration. The delete and update triggers pass the old
        // values with the 'delete' command because an external-content FTS5 table cannot look up
        // what it indexed.
        Execute(connection, """
CREATE TABLE IF NOT EXISTS conversations (
    id INTEGER PRIMARY KEY, key TEXT NOT NULL UNIQUE, agent TEXT NOT NULL, title TEXT NOT NULL,
    folder TEXT NOT NULL, updated INTEGER NOT NULL, data TEXT NOT NULL, body TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS conversations_updated ON conversations(updated DESC, key);
CREATE INDEX IF NOT EXISTS conversations_agent_updated ON conversations(agent, updated DESC, key);
CREATE VIRTUAL TABLE IF NOT EXISTS conversation_search USING fts5(title, body, folder, content='conversations', content_rowid='id');
CREATE TRIGGER IF NOT EXISTS conversations_search_insert AFTER INSERT ON conversations BEGIN
    INSERT INTO conversation_search(rowid,title,body,folder) VALUES (new.id,new.title,new.body,new.folder);
END;
CREATE TRIGGER IF NOT EXISTS conversations_search_delete AFTER DELETE ON conversations BEGIN
    INSERT INTO conversation_search(conversation_search,rowid,title,body,folder) VALUES ('delete',old.id,old.title,old.body,old.folder);
END;
CREATE TRIGGER IF NOT EXISTS conversations_search_update AFTER UPDATE ON conversations BEGIN
    INSERT INTO conversation_search(conversation_search,rowid,title,body,folder) VALUES ('delete',old.id,old.title,old.body,old.folder);
    INSERT INTO conversation_search(rowid,title,body,folder) VALUES (new.id,new.title,new.body,new.folder);
END;
CREATE TABLE IF NOT EXISTS sources (source TEXT PRIMARY KEY, fingerprint TEXT NOT NULL);
""");
        // Migration renumbers row ids and drops the FTS table, so the index is refilled from the
        // conversations content table rather than relying on the triggers.
        if (version < SchemaVersion) Execute(connection, "INSERT INTO conversation_search(conversation_search) VALUES ('rebuild');");
        if (version < SchemaVersion) Execute(connection, "PRAGMA user_version=" + SchemaVersion + ";");
        transaction.Commit();
    }

    /// <summary>
    /// Rebuilds conversations with a folder column taken from the JSON WorkingDirectory, or '' when
    /// it is absent. Rows are copied in updated,key order, so the new ids follow that order.
    /// Dropping the old table also drops its triggers and indexes, and the constructor's CREATE
    /// statements restore them.
    /// </summary>
    private static void MigrateToVersion1(SqliteConnection connection)
    {
        Execute(connection, "DROP TABLE IF EXISTS conversation_search;");
        if (Convert.ToInt32(Scalar(connection,
            "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='conversations';")) == 0)
            return;

        Execute(connection, """
CREATE TABLE conversations_v1 (
    id INTEGER PRIMARY KEY, key TEXT NOT NULL UNIQUE, agent TEXT NOT NULL, title TEXT NOT NULL,
    folder TEXT NOT NULL, updated INTEGER NOT NULL, data TEXT NOT NULL, body TEXT NOT NULL);
INSERT INTO conversations_v1(key,agent,title,folder,updated,data,body)
    SELECT key,agent,title,coalesce(json_extract(data,'$.WorkingDirectory'),''),updated,data,body FROM conversations ORDER BY updated,key;
DROP TABLE conversations;
ALTER TABLE conversations_v1 RENAME TO conversations;
""");
    }

    /// <summary>
    /// A batch of one, committed at once; disposal then rolls back the empty transaction that
    /// Commit reopens.
    /// </summary>
    public void Upsert(Conversation conversation)
    {
        using Batch batch = BeginBatch();
        batch.Upsert(conversation);
        batch.Commit();
    }

    /// <summary>Starts one explicitly committed transaction for streaming indexing.</summary>
    public Batch BeginBatch() => new(Open());

    /// <summary>
    /// Keys are compared ignoring case, so two stored sources differing only in case collapse to
    /// whichever row is read last.
    /// </summary>
    public IReadOnlyDictionary<string, string> Fingerprints()
    {
        using SqliteConnection connection = Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT source,fingerprint FROM sources;";
        using SqliteDataReader reader = command.ExecuteReader();
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read()) values[reader.GetString(0)] = reader.GetString(1);
        return values;
    }

    /// <summary>
    /// limit must be 1 to 5000 and query at most 4096 characters. Results are capped at limit,
    /// alias matches come first, then newest updated and then key, and titles are replaced by
    /// non-blank alias labels.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<Conversation> Search(
        string query,
        string agentId = null,
        int limit = 500,
        System.Collections.Generic.IReadOnlyDictionary<string,string> aliases = null,
        string folderScope = null,
        System.Collections.Generic.IReadOnlyCollection<string> hiddenAgents = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(limit, 5000);
        if (query.Length > 4096) throw new ArgumentException("Search text is too long.", nameof(query));
        // Splits the text into runs of letters, digits and underscores, so "fix-login bug" yields
        // fix, login and bug.
        string[] terms = Regex.Matches(query, "[\\p{L}\\p{N}_]+").Select(match => match.Value).ToArray();
        // Quoting each word keeps FTS5 from reading it as an operator, and the trailing * makes it
        // a prefix match; the terms above become "fix"* AND "login"* AND "bug"*.
        string[] matchTerms = [.. terms.Select(word => "\"" + word + "\"*")];
        // Punctuation-only or empty text gives no terms, and the query then lists all rows by
        // recency without using the FTS table.
        bool fts = matchTerms.Length > 0;
        string scope = NormalizeScope(folderScope);
        using SqliteConnection connection = Open();
        using SqliteCommand command = connection.CreateCommand();
        // Hidden agents are passed as a JSON array and expanded with json_each; an empty array
        // excludes nothing. For the folder test both sides end in a backslash: scope "C:\src\"
        // (length 7) matches folder "c:/src/app" via "c:\src\app\", but not "C:\srcx", whose
        // prefix is "C:\srcx".
        command.CommandText = "SELECT c.data FROM conversations c " +
            (fts ? "JOIN conversation_search f ON f.rowid=c.id WHERE conversation_search MATCH $query " : "WHERE 1=1 ") +
            "AND ($agent IS NULL OR c.agent=$agent) AND c.agent NOT IN (SELECT value FROM json_each($hidden)) " +
            (scope == null ? "" : "AND substr(replace(c.folder,'/','\\') || '\\', 1, $scopeLength) = $scope COLLATE NOCASE ") +
            "ORDER BY c.updated DESC,c.key LIMIT $limit;";
        if (fts) command.Parameters.AddWithValue("$query", string.Join(" AND ", matchTerms));
        command.Parameters.AddWithValue("$agent", agentId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$hidden", System.Text.Json.JsonSerializer.Serialize(hiddenAgents ?? Array.Empty<string>()));
        if (scope != null) { command.Parameters.AddWithValue("$scope", scope); command.Parameters.AddWithValue("$scopeLength", scope.Length); }
        command.Parameters.AddWithValue("$limit", limit);
        using SqliteDataReader reader = command.ExecuteReader();
        var conversations = new List<Conversation>();
        while (reader.Read())
        {
            var item = System.Text.Json.JsonSerializer.Deserialize<Conversation>(reader.GetString(0))!;
            // Rechecks scope against the header's WorkingDirectory with .NET OrdinalIgnoreCase,
            // which also folds non-ASCII letters that SQLite's NOCASE leaves distinct. Rows
            // dropped here were already counted by the SQL LIMIT.
            if (InScope(item, scope)) conversations.Add(item);
        }
        if (aliases == null || aliases.Count == 0) return conversations;

        // Keys already returned by FTS, so an alias match adds a conversation only once.
        var seen = conversations.Select(item => item.Key).ToHashSet(StringComparer.Ordinal);
        var aliasMatches = new HashSet<string>(StringComparer.Ordinal);
        if (terms.Length != 0)
        {
            var candidates = new List<string>();
            foreach ((string key, string name) in aliases)
            {
                string[] nameTokens = Regex.Matches(name, "[\\p{L}\\p{N}_]+").Select(match => match.Value).ToArray();
                // Every search term must be a case-insensitive prefix of some word in the alias.
                // Terms "pay" and "fix" match the alias "Fix payment flow".
                if (terms.All(token => nameTokens.Any(word => word.StartsWith(token, StringComparison.OrdinalIgnoreCase))))
                    candidates.Add(key);
            }
            // Agent filtering is done in the loop below instead of in SQL, alongside the
            // hidden-agent and scope checks.
            Dictionary<string, Conversation> records = Records(connection, candidates, null);
            foreach (string key in candidates)
            {
                if (!records.TryGetValue(key, out Conversation item) ||
                    agentId != null && item.AgentId != agentId ||
                    hiddenAgents != null && hiddenAgents.Contains(item.AgentId) ||
                    !InScope(item, scope))
                    continue;
                aliasMatches.Add(key);
                // A conversation already found by FTS still counts as an alias match, which moves
                // it to the front when sorting.
                if (seen.Add(key)) conversations.Add(item);
                // Stops collecting once alias matches alone could fill the result.
                if (aliasMatches.Count == limit) break;
            }
        }
        // Alias matches plus FTS rows can exceed limit, so the merged list is sorted and cut
        // again. Relabelling applies to every result with a non-blank alias, not only alias
        // matches.
        return conversations
            .OrderByDescending(item => aliasMatches.Contains(item.Key))
            .ThenByDescending(item => item.UpdatedAt)
            .ThenBy(item => item.Key, StringComparer.Ordinal)
            .Take(limit)
            .Select(item => aliases.TryGetValue(item.Key, out string label) && !string.IsNullOrWhiteSpace(label)
                ? item with { Title = label } : item)
            .ToList();
    }

    /// <summary>
    /// Returns matches in the order keys were first given. Duplicates are removed, and keys that
    /// are unknown, in another agent, hidden or outside the scope are skipped.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<Conversation> Find(
        System.Collections.Generic.IEnumerable<string> keys,
        string agentId = null,
        string folderScope = null,
        System.Collections.Generic.IReadOnlyDictionary<string, string> aliases = null,
        System.Collections.Generic.IReadOnlyCollection<string> hiddenAgents = null)
    {
        string scope = NormalizeScope(folderScope);
        using SqliteConnection connection = Open();
        var requested = keys.Distinct(StringComparer.Ordinal).ToList();
        Dictionary<string, Conversation> records = Records(connection, requested, agentId);
        var result = new System.Collections.Generic.List<Conversation>();
        foreach (string key in requested)
            if (records.TryGetValue(key, out Conversation item) &&
                (hiddenAgents == null || !hiddenAgents.Contains(item.AgentId)) &&
                InScope(item, scope))
                result.Add(aliases != null && aliases.TryGetValue(item.Key, out string label) && !string.IsNullOrWhiteSpace(label)
                    ? item with { Title = label } : item);
        return result;
    }

    /// <summary>
    /// Fetches headers for many keys in one query by passing them as a JSON array. An empty key
    /// list returns an empty map without touching the database.
    /// </summary>
    private static Dictionary<string, Conversation> Records(SqliteConnection connection,
        System.Collections.Generic.IReadOnlyCollection<string> keys, string agentId)
    {
        var result = new Dictionary<string, Conversation>(StringComparer.Ordinal);
        if (keys.Count == 0) return result;
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT data FROM conversations WHERE key IN (SELECT value FROM json_each($keys)) AND ($agent IS NULL OR agent=$agent);";
        command.Parameters.AddWithValue("$keys", System.Text.Json.JsonSerializer.Serialize(keys));
        command.Parameters.AddWithValue("$agent", agentId ?? (object)DBNull.Value);
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            var item = System.Text.Json.JsonSerializer.Deserialize<Conversation>(reader.GetString(0))!;
            result[item.Key] = item;
        }
        return result;
    }

    /// <param name="hiddenAgents">Complete agent IDs removed by the user.</param>
    public int Count(System.Collections.Generic.IReadOnlyCollection<string> hiddenAgents = null)
    {
        using SqliteConnection connection = Open();
        using SqliteCommand command = connection.CreateCommand();
        // The JSON array keeps the hidden list one parameter whatever its size; null and empty
        // both count every row.
        command.CommandText = "SELECT COUNT(*) FROM conversations WHERE agent NOT IN (SELECT value FROM json_each($hidden));";
        command.Parameters.AddWithValue("$hidden", System.Text.Json.JsonSerializer.Serialize(
            hiddenAgents ?? Array.Empty<string>()));
        return Convert.ToInt32(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Times are stored as UTC ticks, so they come back with a zero offset whatever offset since
    /// had. Rows with an empty folder are left out.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<(string Folder, DateTimeOffset Updated)> FolderActivity(DateTimeOffset since)
    {
        using SqliteConnection connection = Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT folder,updated FROM conversations WHERE updated >= $since AND folder <> '';";
        command.Parameters.AddWithValue("$since", since.UtcTicks);
        using SqliteDataReader reader = command.ExecuteReader();
        var values = new System.Collections.Generic.List<(string, DateTimeOffset)>();
        while (reader.Read()) values.Add((reader.GetString(0), new DateTimeOffset(reader.GetInt64(1), TimeSpan.Zero)));
        return values;
    }

    public Conversation Get(string key) => Read(key, true);

    /// <summary>Returns the header shell used by lazy detail loading.</summary>
    public Conversation GetHeader(string key) => Read(key, false);

    /// <summary>Returns a bounded body prefix without deserializing the full title/header envelope.</summary>
    public BodyStart GetBodyStart(string key, int maxChars)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxChars, 1);
        using SqliteConnection connection = Open();
        using SqliteCommand command = connection.CreateCommand();
        // substr and length count characters, so for a body of 10 characters and maxChars 4 this
        // returns the first 4 and a truncated flag of 1. Returns null when no row has the key.
        command.CommandText = "SELECT substr(body,1,$max), length(body) > $max FROM conversations WHERE key=$key;";
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$max", maxChars);
        using SqliteDataReader reader = command.ExecuteReader();
        return reader.Read() ? new BodyStart(reader.GetString(0), reader.GetInt64(1) != 0) : null;
    }

    /// <summary>
    /// The data JSON holds Body as "" because Batch blanks it on write; the full text is read from
    /// the body column only when withBody is set.
    /// </summary>
    private Conversation Read(string key, bool withBody)
    {
        using SqliteConnection connection = Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = withBody
            ? "SELECT data,body FROM conversations WHERE key=$key;"
            : "SELECT data FROM conversations WHERE key=$key;";
        command.Parameters.AddWithValue("$key", key);
        using SqliteDataReader reader = command.ExecuteReader();
        if (!reader.Read()) return null;
        var decoded = System.Text.Json.JsonSerializer.Deserialize<Conversation>(reader.GetString(0))!;
        return withBody ? decoded with { Body = reader.GetString(1) } : decoded;
    }

    /// <summary>
    /// Trims spaces, uses backslashes and ends the scope with exactly one backslash, so " C:/src/ "
    /// becomes "C:\src\". Null, blank, or separators alone such as "/" mean no scope.
    /// </summary>
    public static string NormalizeScope(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return null;
        string value = folder.Trim().Replace('/', '\\').TrimEnd('\\');
        return value.Length == 0 ? null : value + "\\";
    }

    /// <summary>
    /// With a scope set, a conversation without a working directory is out of scope.
    /// </summary>
    private static bool InScope(Conversation item, string scope) => scope == null ||
        item.WorkingDirectory is { Length: > 0 } folder && (folder.Replace('/', '\\').TrimEnd('\\') + "\\").StartsWith(scope, StringComparison.OrdinalIgnoreCase);

    private static void Execute(SqliteConnection connection, string sql)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    private static object Scalar(SqliteConnection connection, string sql)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar();
    }

    /// <summary>
    /// Each call opens its own connection with pooling off, so disposing it releases the file, and
    /// commands wait up to the 5-second default timeout.
    /// </summary>
    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
            DefaultTimeout = 5
        }.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Owns the connection it was given and keeps a transaction open from construction to Dispose.
    /// Work after the last Commit is rolled back when the batch is disposed.
    /// </summary>
    public sealed class Batch : IDisposable
    {
        private readonly SqliteConnection _connection;
        private readonly SqliteCommand _upsert;
        private readonly SqliteCommand _fingerprint;
        /// <summary>
        /// Replaced on every Commit; both commands must point at the current transaction, which
        /// Microsoft.Data.Sqlite requires of commands on a connection with an active transaction.
        /// </summary>
        private SqliteTransaction? _transaction;

        internal Batch(SqliteConnection connection)
        {
            _connection = connection;
            _transaction = connection.BeginTransaction();
            _upsert = connection.CreateCommand();
            // The WHERE turns an unchanged row into a no-op, so the update trigger does not
            // reindex it in FTS.
            _upsert.CommandText = """
INSERT INTO conversations(key,agent,title,folder,updated,data,body) VALUES($key,$agent,$title,$folder,$updated,$data,$body)
ON CONFLICT(key) DO UPDATE SET agent=excluded.agent,title=excluded.title,folder=excluded.folder,updated=excluded.updated,data=excluded.data,body=excluded.body
WHERE data IS NOT excluded.data OR body IS NOT excluded.body;
""";
            // Parameters are created once with fixed types; Upsert only sets their values before
            // each run.
            foreach (string name in new[] { "$key", "$agent", "$title", "$folder", "$updated", "$data", "$body" })
                _upsert.Parameters.Add(name, name == "$updated" ? SqliteType.Integer : SqliteType.Text);
            _fingerprint = connection.CreateCommand();
            _fingerprint.CommandText = "INSERT INTO sources(source,fingerprint) VALUES($source,$fingerprint) ON CONFLICT(source) DO UPDATE SET fingerprint=excluded.fingerprint;";
            _fingerprint.Parameters.Add("$source", SqliteType.Text);
            _fingerprint.Parameters.Add("$fingerprint", SqliteType.Text);
            _upsert.Transaction = _fingerprint.Transaction = _transaction;
        }

        public void Upsert(Conversation conversation)
        {
            _upsert.Parameters["$key"].Value = conversation.Key;
            _upsert.Parameters["$agent"].Value = conversation.AgentId;
            _upsert.Parameters["$title"].Value = conversation.Title;
            _upsert.Parameters["$folder"].Value = conversation.WorkingDirectory ?? "";
            _upsert.Parameters["$updated"].Value = conversation.UpdatedAt.UtcTicks;
            // The header JSON is stored with an empty Body, keeping the text only in the body
            // column that FTS indexes.
            _upsert.Parameters["$data"].Value = System.Text.Json.JsonSerializer.Serialize(conversation with { Body = "" });
            _upsert.Parameters["$body"].Value = conversation.Body;
            _upsert.ExecuteNonQuery();
        }

        /// <summary>
        /// Runs in the same transaction as Upsert, so a source's fingerprint and its conversations
        /// are committed together.
        /// </summary>
        public void SetFingerprint(string source, string fingerprint)
        {
            _fingerprint.Parameters["$source"].Value = source; _fingerprint.Parameters["$fingerprint"].Value = fingerprint;
            _fingerprint.ExecuteNonQuery();
        }

        public void Commit()
        {
            // Opens a new transaction right away, so the batch can keep writing and Dispose always
            // has a transaction to release.
            _transaction!.Commit(); _transaction.Dispose(); _transaction = _connection.BeginTransaction();
            _upsert.Transaction = _fingerprint.Transaction = _transaction;
        }

        public void Dispose()
        {
            _upsert.Dispose(); _fingerprint.Dispose(); _transaction!.Dispose(); _connection.Dispose();
        }
    }
}
