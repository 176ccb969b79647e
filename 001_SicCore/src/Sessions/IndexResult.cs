using Sic.Core.Agents;

namespace Sic.Core.Sessions;


/// <summary>
/// Result of indexing conversation journals.
/// <see cref="MetadataOnly"/> counts persisted sessions that can resume, but whose content is not complete enough to store,
/// so a next refresh retries them without losing their metadata in the meantime.
/// </summary>
public sealed record IndexResult(
    int Imported,
    int Unchanged,
    int Failed,
    IReadOnlyList<string> Warnings,
    int MetadataOnly = 0,
    IReadOnlyList<(AgentDefinition Agent, string SessionId)>? Unlisted = null);
