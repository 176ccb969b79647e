/*
 * What one database reader hands the indexer: the sessions it loaded with their fingerprints, how
 * many it skipped as unchanged, and the ids it could not list (null when there was no database).
 */
namespace Sic.Core.Sessions;

public sealed record ImportedSessions(IReadOnlyList<(Conversation Conversation, string Fingerprint)> Imported, int Unchanged,
    IReadOnlyList<string>? Unlisted = null);
