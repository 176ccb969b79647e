/*
 * Record for one session log found on disk, with its id, path, folder and start time.
 */
namespace Sic.Core.Sessions;
public sealed record CodexRollout(string SessionId, string Path, string WorkingDirectory, DateTimeOffset StartedAt);
