/*
 * One saved pane: its id, its agent, its title and folder, and the conversation it resumes. A pane
 * that is Unsaved has an identity that its agent has not yet confirmed writing.
 */
namespace Sic.Core.State;

public sealed record SavedPane(string Id, string AgentId, string Title, string WorkingDirectory,
    string? SessionId = null, string? CustomTitle = null, string? CreationName = null, string? HistoryDirectory = null,
    bool Unsaved = false);
