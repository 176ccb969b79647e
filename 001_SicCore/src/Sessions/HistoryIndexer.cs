/*
 * Refreshes the conversation catalogue from each agent's history and skips any source whose stored
 * fingerprint matches its current one. For the two database-backed agents it fingerprints the
 * database and its write-ahead log, then lets the agent's reader import only sessions whose
 * per-session fingerprint changed. For transcript-file agents a nested parser lists the files and
 * parses the changed ones on background tasks, streaming results back through a bounded queue.
 * Each agent's writes go through one catalog batch, and the in-memory fingerprint cache is updated
 * only after that batch commits. Counts, unlisted sessions and up to 100 warnings are returned.
 */
using Sic.Core.Agents;

namespace Sic.Core.Sessions;

public sealed class HistoryIndexer(ConversationCatalog catalog, long fullTextLimit = HistoryIndexer.DefaultFullTextLimit)
{
    /// <summary>
    /// 64 MiB is 67,108,864 bytes; transcripts larger than the limit are imported with metadata
    /// only.
    /// </summary>
    public const long DefaultFullTextLimit = 64L * 1024 * 1024;
    /// <summary>
    /// Every stored fingerprint starts with this number, so raising it makes all stored
    /// fingerprints mismatch and forces a full re-import.
    /// </summary>
    private const int ImportVersion = 3;
    private const int CommitEvery = 200;
    private static readonly TimeSpan CommitAfter = TimeSpan.FromMilliseconds(500);
    private readonly ConversationCatalog _catalog = catalog;
    private readonly long _fullTextLimit = fullTextLimit;
    /// <summary>
    /// Loaded from the catalog on the first Refresh and kept across calls; keys are compared
    /// ignoring case.
    /// </summary>
    private Dictionary<string, string>? _fingerprints;

    public IndexResult Refresh(IEnumerable<AgentDefinition> agents, CancellationToken cancellationToken = default)
    {
        _fingerprints ??= new Dictionary<string, string>(_catalog.Fingerprints(), StringComparer.OrdinalIgnoreCase);
        var recorded = 0;
        var unchanged = 0;
        var failed = 0;
        var preserved = 0;
        var warnings = new List<string>();
        var unlisted = new List<(AgentDefinition Agent, string SessionId)>();
        // Every failure is counted, but only the first 100 messages are kept.
        void Warn(string source, Exception exception)
        {
            failed++;
            if (warnings.Count < 100) warnings.Add($"{source}: {exception.Message}");
        }
        foreach (var agent in agents)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using var batch = _catalog.BeginBatch();
                var pending = new List<(string Source, string Fingerprint)>();
                int written = 0;
                var open = System.Diagnostics.Stopwatch.StartNew();
                // Fingerprints reach the cache only after the batch commits, so work that never
                // commits keeps its old cache entry and is retried on the next run.
                void Commit()
                {
                    batch.Commit();
                    foreach (var progress in pending) _fingerprints[progress.Source] = progress.Fingerprint;
                    pending.Clear();
                    written = 0;
                    open.Restart();
                }
                void Checkpoint(string source, string fingerprint)
                {
                    batch.SetFingerprint(source, fingerprint);
                    pending.Add((source, fingerprint));
                    // Time is checked only when a checkpoint happens, so a commit follows the
                    // 200th checkpoint or the first one made 500 ms or more after the last commit.
                    if (++written >= CommitEvery || open.Elapsed >= CommitAfter) Commit();
                }
                if (agent.Id is "hermes" or "opencode")
                {
                    var hermes = agent.Id == "hermes";
                    var databasePath = Path.Combine(agent.HistoryDirectory, hermes ? "state.db" : OpenCodeHistoryReader.DatabaseName);
                    // The batch is disposed here without a commit, so nothing is written for this
                    // agent.
                    if (!File.Exists(databasePath)) continue;
                    // Including the -wal file means writes still held in the log count as a
                    // change; a missing log file fingerprints as "missing".
                    string databaseFingerprint = $"{Fingerprint(databasePath)}|{Fingerprint(databasePath + "-wal")}";
                    string source = $"{agent.Id}|{databasePath}";
                    if (_fingerprints.GetValueOrDefault(source) == databaseFingerprint) { unchanged++; continue; }
                    // Strips the version prefix, so "3:abc" becomes "abc"; entries written under
                    // another ImportVersion return null and the reader treats those sessions as
                    // new.
                    string? KnownFingerprint(string sessionId)
                    {
                        string? stored = _fingerprints.GetValueOrDefault($"{source}#{sessionId}");
                        string prefix = ImportVersion + ":";
                        return stored is not null && stored.StartsWith(prefix, StringComparison.Ordinal) ? stored[prefix.Length..] : null;
                    }
                    var read = hermes ? HermesHistoryReader.Read(agent, KnownFingerprint) : OpenCodeHistoryReader.Read(agent, KnownFingerprint);
                    foreach (var (conversation, itemFingerprint) in read.Imported)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        batch.Upsert(conversation);
                        Checkpoint($"{source}#{conversation.SessionId}", $"{ImportVersion}:{itemFingerprint}");
                        recorded++;
                    }
                    unchanged += read.Unchanged;
                    // Unlisted sessions are only passed back in the result; nothing is removed
                    // from the catalogue here.
                    foreach (string sessionId in read.Unlisted ?? []) unlisted.Add((agent, sessionId));
                    // The database-level fingerprint is checkpointed after all its sessions, so it
                    // lands in the same final commit and is never recorded without them.
                    Checkpoint(source, databaseFingerprint);
                    Commit();
                    continue;
                }
                // A transcript can be tens of MiB. Parallelism is
                // deliberately conservative so restoring a note or
                // opening Sessions does not contend with ConPTY,
                // conhost, the editor, or search. One core stays clear
                // for the interface.
                Exception? streamFailure = null;
                // A snapshot is taken because background parse tasks read it while Commit changes
                // _fingerprints.
                var known = new Dictionary<string, string>(_fingerprints, StringComparer.OrdinalIgnoreCase);
                foreach (var result in new TranscriptParser(agent, _fullTextLimit, known, cancellationToken).Results())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    switch (result)
                    {
                        case TranscriptParser.Unchanged:
                            unchanged++;
                            break;
                        case TranscriptParser.Failed failure:
                            Warn(failure.Path, failure.Error);
                            break;
                        // The error is held rather than thrown, so the results that were already
                        // produced are still drained and committed.
                        case TranscriptParser.Stopped stopped:
                            streamFailure = stopped.Error;
                            break;
                        case TranscriptParser.Parsed parsed:
                            batch.Upsert(parsed.Conversation);
                            if (parsed.MetadataOnly) preserved++;
                            else recorded++;
                            Checkpoint(parsed.Source, parsed.Fingerprint);
                            break;
                    }
                }
                Commit();
                // A Stopped error is always one of the source-error types, so the catch below
                // turns it into a warning against the history directory.
                if (streamFailure is not null) throw streamFailure;
            }
            catch (Exception exception) when (IsSourceError(exception))
            {
                Warn(agent.HistoryDirectory, exception);
            }
        }
        return new IndexResult(recorded, unchanged, failed, warnings, preserved, unlisted);
    }

    private static bool IsSourceError(Exception exception) =>
        exception is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException
            or Microsoft.Data.Sqlite.SqliteException or ArgumentException or OverflowException;

    private static string Fingerprint(string path) => Fingerprint(new FileInfo(path));
    /// <summary>
    /// Yields "3:length:ticks" or "3:missing"; it uses size and last write time only and does not
    /// hash the content.
    /// </summary>
    private static string Fingerprint(FileInfo file) => $"{ImportVersion}:{(file.Exists ? $"{file.Length}:{file.LastWriteTimeUtc.Ticks}" : "missing")}";

    private sealed class TranscriptParser(AgentDefinition agent, long fullTextLimit, IReadOnlyDictionary<string, string> known, CancellationToken cancellationToken)
    {
        /// <summary>
        /// Leaves one core free and caps the count at six: 8 cores give 6, 4 give 3, and 1 gives 1.
        /// </summary>
        internal static readonly int Parallelism = Math.Clamp(Environment.ProcessorCount - 1, 1, 6);
        /// <summary>
        /// The bounded queue makes the producer block when the consumer falls behind by more than
        /// twice the parallelism.
        /// </summary>
        private static readonly int BufferedResults = Parallelism * 2;
        internal abstract record Result;
        internal sealed record Unchanged : Result;
        internal sealed record Parsed(Conversation Conversation, bool MetadataOnly, string Source, string Fingerprint) : Result;
        internal sealed record Failed(string Path, Exception Error) : Result;
        // Producer-level failure. The consumer throws it after committing every file the
        // producer had already finished.
        internal sealed record Stopped(Exception Error) : Result;

        internal IEnumerable<Result> Results()
        {
            // Runs on the caller's thread as an iterator, while the producer fills the queue on
            // the thread pool.
            using var results = new System.Collections.Concurrent.BlockingCollection<Result>(BufferedResults);
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var producer = Task.Run(() => ProduceAsync(results, stop.Token));
            try
            {
                foreach (var result in results.GetConsumingEnumerable(cancellationToken)) yield return result;
            }
            finally
            {
                // This runs when the loop ends or the caller stops enumerating early; it cancels
                // the producer and waits for it, so no background work outlives the enumeration,
                // and it ignores cancellation.
                stop.Cancel();
                try { producer.GetAwaiter().GetResult(); }
                catch (OperationCanceledException) { }
            }
        }

        private async Task ProduceAsync(System.Collections.Concurrent.BlockingCollection<Result> results, CancellationToken token)
        {
            // Each parse holds one slot, so at most Parallelism files are parsed at once.
            using var slots = new SemaphoreSlim(Parallelism);
            var parses = new List<Task>();
            try
            {
                int count = 0;
                foreach (var file in HistoryIndexer.SourceFiles(agent))
                {
                    token.ThrowIfCancellationRequested();
                    // The 10,001st file throws, and the catch below reports it as Stopped.
                    if (++count > 10000) throw new InvalidDataException("Indexing stopped at the 10,000-file safety limit for this source.");
                    string source = $"{agent.Id}|{file.FullName}";
                    string fingerprint;
                    try { fingerprint = HistoryIndexer.Fingerprint(file); }
                    catch (Exception exception) when (IsSourceError(exception)) { results.Add(new Failed(file.FullName, exception), token); continue; }
                    // The full versioned fingerprint is compared, so an unchanged file is never
                    // opened.
                    if (known.GetValueOrDefault(source) == fingerprint) { results.Add(new Unchanged(), token); continue; }
                    await slots.WaitAsync(token).ConfigureAwait(false);
                    // The slot is released in finally, so it frees even when Add throws because of
                    // cancellation.
                    parses.Add(Task.Run(() => { try { results.Add(Parse(file, source, fingerprint, token), token); } finally { slots.Release(); } }, token));
                }
            }
            catch (Exception exception) when (IsSourceError(exception) && !token.IsCancellationRequested)
            {
                // Add can itself throw once the token is cancelled; that case is dropped.
                try { results.Add(new Stopped(exception), token); }
                catch (OperationCanceledException) { }
            }
            finally
            {
                // Every started parse must queue its result before CompleteAdding, because the
                // consumer's loop ends only after that call.
                try { await Task.WhenAll(parses).ConfigureAwait(false); } catch (OperationCanceledException) { }
                finally { results.CompleteAdding(); }
            }
        }

        private Result Parse(FileInfo file, string source, string fingerprint, CancellationToken token)
        {
            try
            {
                token.ThrowIfCancellationRequested();
                // For example, a 100 MiB file over the 64 MiB default gets the notice "100.0 MiB,
                // above the 64 MiB" and a metadata-only record.
                if (file.Length > fullTextLimit)
                {
                    var notice = $"Transcript is {file.Length / 1048576.0:N1} MiB, above the {fullTextLimit / 1048576.0:N0} MiB full-text limit. Identity, timing and the first message were imported; its text is not searchable.";
                    return TranscriptReader.ReadMetadata(agent, file.FullName, notice) is { } metadata ? new Parsed(metadata, true, source, fingerprint) : new Unchanged();
                }
                // A transcript with nothing said in it yet is read again once it changes.
                return TranscriptReader.ReadJsonLines(agent, file.FullName) is { } conversation ? new Parsed(conversation, false, source, fingerprint) : new Unchanged();
            }
            catch (Exception exception) when (IsSourceError(exception)) { return new Failed(file.FullName, exception); }
        }
    }

    private static IEnumerable<FileInfo> SourceFiles(AgentDefinition agent)
    {
        // Reparse points and system entries are skipped, while inaccessible ones throw and surface
        // as source errors. Only codex recurses.
        var options = new EnumerationOptions { AttributesToSkip = FileAttributes.ReparsePoint | FileAttributes.System, IgnoreInaccessible = false, RecurseSubdirectories = agent.Id == "codex" };
        // Claude files are found one directory level below projects. Agents other than claude and
        // codex yield no files.
        if (agent.Id == "claude")
        {
            string projects = Path.Combine(agent.HistoryDirectory, "projects");
            if (!Directory.Exists(projects)) yield break;
            foreach (var group in new DirectoryInfo(projects).EnumerateDirectories("*", options))
                foreach (var file in group.EnumerateFiles("*.jsonl", options))
                    // A sidechain's own file (agent-*.jsonl) is not a conversation.
                    if (AgentLaunchBuilder.IsExactSessionId("claude", Path.GetFileNameWithoutExtension(file.Name))) yield return file;
        }
        else if (agent.Id == "codex")
        {
            string sessions = Path.Combine(agent.HistoryDirectory, "sessions");
            if (!Directory.Exists(sessions)) yield break;
            foreach (var file in new DirectoryInfo(sessions).EnumerateFiles("rollout-*.jsonl", options)) yield return file;
        }
    }

}
