/*
 * Finds the session logs that an agent wrote after a launch in a given folder. FindCreated walks
 * the day folders that DayFolders yields and drops files whose last write time comes too early. It
 * reads each remaining file's header through ReadHeader, then filters the results by start time,
 * working folder and an exclusion set. ReadHeader parses only the first non-blank line and returns
 * null for files it cannot read or that do not match.
 */
using System.Globalization;
using System.Text.Json;
using Sic.Core.Agents;
namespace Sic.Core.Sessions;
public static class CodexSessions {
  public static IReadOnlyList<CodexRollout> FindCreated(AgentDefinition agent, string directory, DateTimeOffset launchedAt, IReadOnlySet<string>? exclude = null) {
    var sessions = Path.Combine(agent.HistoryDirectory, "sessions");
    if (!Directory.Exists(sessions)) return [];
    var result = new List<CodexRollout>();
    foreach (var day in DayFolders(sessions, launchedAt)) foreach (var file in new DirectoryInfo(day).EnumerateFiles("rollout-*.jsonl")) {
      // Files last written more than a minute before launch are skipped unopened, so a launch at
      // 10:00:00 UTC skips a file written at 09:58:59.
      if (file.LastWriteTimeUtc < launchedAt.UtcDateTime.AddMinutes(-1)) continue;
      // The header start may lead the launch by up to two seconds: 09:59:58.5 passes for a
      // 10:00:00 launch, but 09:59:57 does not.
      var rollout = ReadHeader(agent, file.FullName); if (rollout is null || rollout.StartedAt < launchedAt.AddSeconds(-2) || rollout.WorkingDirectory is null || !SameFolder(rollout.WorkingDirectory, directory)) continue;
      // A null exclusion set keeps every match.
      if (exclude?.Contains(rollout.SessionId) == true) continue;
      result.Add(rollout);
    }
    return result;
  }
  public static CodexRollout? ReadHeader(AgentDefinition agent, string path) {
    try {
      // These share flags let the file be opened while another process still writes to it, renames
      // it or deletes it.
      using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
      using var reader = new StreamReader(stream);
      // Leading blank lines are skipped, so the header is the first non-blank line.
      string? line; do { line = reader.ReadLine(); } while (line is not null && string.IsNullOrWhiteSpace(line));
      if (line is null) return null;
      using var document = JsonDocument.Parse(line);
      var root = document.RootElement;
      if (TranscriptReader.Text(root, "type") != "session_meta") return null;
      var payload = TranscriptReader.Property(root, "payload");
      var sessionId = TranscriptReader.Text(payload, "id") ?? TranscriptReader.Text(payload, "session_id");
      if (sessionId is null || !AgentLaunchBuilder.IsExactSessionId(agent.Id, sessionId)) return null;
      // The payload timestamp is tried before the root timestamp, and a value with no offset is
      // read as UTC. If neither parses, the file's creation time is used.
      if (!DateTimeOffset.TryParse(TranscriptReader.Text(payload, "timestamp") ?? TranscriptReader.Text(root, "timestamp"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var timestamp))
        timestamp = new DateTimeOffset(File.GetCreationTimeUtc(path));
      return new CodexRollout(sessionId, Path.GetFullPath(path), TranscriptReader.Text(payload, "cwd"), timestamp);
    } catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return null; }
  }
  private static IEnumerable<string> DayFolders(string root, DateTimeOffset launchedAt) {
    var now = DateTimeOffset.UtcNow;
    // The range spans both UTC and local calendar dates. For example, a launch at 23:30 local time
    // in UTC-5 is 04:30 UTC the next day, so the range starts on the local date.
    var from = new[] { launchedAt.UtcDateTime.Date, launchedAt.LocalDateTime.Date }.Min(); var to = new[] { now.UtcDateTime.Date, now.LocalDateTime.Date }.Max();
    // No more than 31 days are scanned, however far in the past the launch was.
    for (var day = from; day <= to && day < from.AddDays(31); day = day.AddDays(1)) {
      var folder = Path.Combine(root, day.ToString("yyyy", CultureInfo.InvariantCulture), day.ToString("MM", CultureInfo.InvariantCulture), day.ToString("dd", CultureInfo.InvariantCulture));
      if (Directory.Exists(folder)) yield return folder;
    }
  }
  private static bool SameFolder(string first, string second) => string.Equals(Normalize(first), Normalize(second), StringComparison.OrdinalIgnoreCase);
  /// <summary>
  /// A path that cannot be made absolute is compared as given.
  /// </summary>
  private static string Normalize(string path) { try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)); } catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException) { return path; } }
}
