/*
 * Decides when an agent pane's conversation gives way to a new one, and builds the replacement.
 * Replaces covers unsaved panes and Offered covers saved ones, both excluding shell panes. Renewed
 * swaps in a new identity from NewIdentity.
 */
using Sic.Core.Agents;
using Sic.Core.State;

namespace Sic.Core.Sessions;

/// <summary>
/// Starting a pane afresh when its conversation can't be resumed: a new conversation identity for its agent in
/// place of the old one.
/// </summary>
public static class FreshStart
{
    /// <summary>
    /// A fresh identity for the agent's new conversation: a new session id for Claude and OpenCode, none for any other agent.
    /// </summary>
    public static (string? SessionId, string? CreationName) NewIdentity(string agentId, DateTimeOffset now) => agentId switch
    {
        "claude" => (Guid.NewGuid().ToString(), null),
        "opencode" => (OpenCodeSessionIds.New(now), null),
        _ => (null, null),
    };

    /// <summary>Whether an unsaved agent pane is started afresh: when its conversation is missing, unverified, or has no verdict.</summary>
    public static bool Replaces(SavedPane pane, ResumeVerdict? verdict) =>
        pane.Unsaved && pane.AgentId is not "shell" && verdict is null or ResumeVerdict.SourceMissing or ResumeVerdict.SessionMissing or ResumeVerdict.IdentityChanged;

    /// <summary>Whether starting afresh is offered for a saved agent pane: when its history is missing or it has no identity at all.</summary>
    public static bool Offered(SavedPane pane, bool historyMissing) =>
        pane.AgentId is not "shell" && !pane.Unsaved && (historyMissing || (pane.SessionId is null && pane.CreationName is null));

    /// <summary>The pane with a fresh identity for its agent, the given title and history directory, marked unsaved.</summary>
    public static SavedPane Renewed(SavedPane pane, string title, string historyDirectory, DateTimeOffset now)
    {
        // Agents other than the two NewIdentity names get both identity fields cleared.
        var (sessionId, creationName) = NewIdentity(pane.AgentId, now);
        // Marking the pane unsaved moves it out of Offered, which needs a saved pane, and into the
        // cases Replaces judges.
        return pane with { SessionId = sessionId, CreationName = creationName, Title = title, HistoryDirectory = historyDirectory, Unsaved = true };
    }
}
