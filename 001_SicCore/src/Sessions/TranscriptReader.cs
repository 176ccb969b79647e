/*
 * Records for indexed conversations: Conversation holds a session's metadata and text, and
 * BodyStart holds an excerpt with a truncation flag.
 */
using System.Globalization;
using System.Text.Json;
using Sic.Core.Agents;
namespace Sic.Core.Sessions;
public sealed record Conversation(string AgentId, string SessionId, string Title, string? WorkingDirectory, DateTimeOffset StartedAt,
  DateTimeOffset UpdatedAt, string SourcePath, string HistoryDirectory, string Body, bool TextIndexed = true, string? TextNote = null, bool Imported = false) {
  /// <summary>
  /// Joins the agent and session ids with a colon.
  /// </summary>
  public string Key => AgentId + ":" + SessionId;
}
public sealed record BodyStart(string Text, bool Truncated);

/// <summary>Reads an agent's JSON-lines transcript (Claude's project files, Codex's rollouts) into a <see cref="Conversation"/>.</summary>
public static class TranscriptReader {
  /// <summary>The named property of an object, or an undefined element when there is none.</summary>
  public static JsonElement Property(this JsonElement element, string name) =>
    element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) ? value : default;

  /// <summary>The named property's string, or null when it is absent or not a string.</summary>
  public static string? Text(this JsonElement element, string name) =>
    element.Property(name) is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;

  /// <summary>A message's text: a plain string, an object's text, or the texts of an array's parts joined by lines.</summary>
  public static string ReadText(JsonElement content) => content.ValueKind switch {
    JsonValueKind.String => content.GetString() ?? "",
    JsonValueKind.Object => content.Text("text") ?? "",
    JsonValueKind.Array => string.Join("\n", content.EnumerateArray().Select(part => part.ValueKind == JsonValueKind.String ? part.GetString() : part.Text("text"))
      .Where(text => !string.IsNullOrWhiteSpace(text))),
    _ => "",
  };

  /// <summary>Identity, timing and the first message only, for a transcript too large to index; <paramref name="notice"/> says why.
  /// Null, as for <see cref="ReadJsonLines"/>, when the file holds no conversation.</summary>
  public static Conversation? ReadMetadata(AgentDefinition agent, string path, string notice) =>
    Read(agent, path, true) is { } conversation ? conversation with { TextIndexed = false, TextNote = notice } : null;

  /// <summary>The whole transcript: each turn as the speaker's name, a newline and its text, turns joined by a blank line.
  /// Null when the file holds no conversation yet (nothing said in it), or is not one (a Claude file not named by a session id).
  /// A line that is not JSON, such as the half-written last line of a live session, is passed over.</summary>
  public static Conversation? ReadJsonLines(AgentDefinition agent, string path) => Read(agent, path, false);

  private static Conversation? Read(AgentDefinition agent, string path, bool firstMessageOnly) {
    string? sessionId = null, folder = null, summary = null, firstUser = null, titlePrompt = null;
    // Claude names each transcript after its session; its sidechains' files have names of their own.
    if (agent.Id == "claude" && !AgentLaunchBuilder.IsExactSessionId("claude", sessionId = Path.GetFileNameWithoutExtension(path))) return null;
    DateTimeOffset? started = null;
    var parts = new List<string>();
    using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
    using var reader = new StreamReader(stream);
    for (var line = reader.ReadLine(); line is not null; line = reader.ReadLine()) {
      if (string.IsNullOrWhiteSpace(line)) continue;
      JsonDocument document;
      try { document = JsonDocument.Parse(line); }
      catch (JsonException) { continue; }
      using var _ = document;
      var root = document.RootElement;
      var type = root.Text("type");
      if (DateTimeOffset.TryParse(root.Text("timestamp"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var time)) started ??= time;
      string? role = null, text = null;
      if (type == "summary") summary ??= root.Text("summary");
      else if (type is "user" or "assistant") {
        // Claude: each turn carries the folder; tool traffic has no text part, and a sidechain's
        // turns are not the conversation's.
        if (root.Property("isSidechain").ValueKind == JsonValueKind.True) continue;
        folder ??= root.Text("cwd");
        if (root.Property("isMeta").ValueKind == JsonValueKind.True) continue;
        role = type; text = ReadText(root.Property("message").Property("content"));
      } else if (type == "session_meta") {
        var payload = root.Property("payload");
        sessionId ??= payload.Text("id") ?? payload.Text("session_id");
        folder ??= payload.Text("cwd");
        if (DateTimeOffset.TryParse(payload.Text("timestamp"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)) started = at;
      } else if (type == "response_item" && root.Property("payload") is var item && item.Text("type") == "message") {
        role = item.Text("role"); text = ReadText(item.Property("content"));
      }
      if (role is not ("user" or "assistant") || string.IsNullOrWhiteSpace(text)) continue;
      if (role == "user") {
        firstUser ??= text;
        if (titlePrompt is null && ConversationTitles.IsMeaningful(text)) titlePrompt = text;
      }
      parts.Add((role == "user" ? "You" : agent.Name) + "\n" + text.Trim());
      if (firstMessageOnly && sessionId is not null && titlePrompt is not null) break;
    }
    if (parts.Count == 0 && summary is null) return null;
    if (string.IsNullOrEmpty(sessionId)) throw new InvalidDataException("The transcript names no session.");
    var updated = new DateTimeOffset(File.GetLastWriteTimeUtc(path));
    var prompt = titlePrompt ?? firstUser;
    return new Conversation(agent.Id, sessionId, ConversationTitles.Resolve(summary, prompt), folder, started ?? updated, updated,
      Path.GetFullPath(path), agent.HistoryDirectory, firstMessageOnly ? prompt is null ? "" : "You\n" + prompt.Trim() : string.Join("\n\n", parts));
  }
}
