/*
 * Records for indexed conversations: Conversation holds a session's metadata and text, and
 * BodyStart holds an excerpt with a truncation flag.
 */
using System.Text.Json;
namespace Sic.Core.Sessions;
public sealed record Conversation(string AgentId, string SessionId, string Title, string? WorkingDirectory, DateTimeOffset StartedAt,
  DateTimeOffset UpdatedAt, string SourcePath, string HistoryDirectory, string Body, bool TextIndexed = true, string? TextNote = null) {
  /// <summary>
  /// Joins the agent and session ids with a colon.
  /// </summary>
  public string Key => AgentId + ":" + SessionId;
}
public sealed record BodyStart(string Text, bool Truncated);
