/*
 * The app's own log: one append-only file, sic.log, in the data folder. Start names the folder;
 * every Log call after it adds one time-stamped line. Before Start, and when the file cannot be
 * written, a line is dropped: logging never stops the app.
 */
namespace Sic.App;

internal static class Diagnostics
{
    private static readonly object Gate = new();
    private static string? _path;

    internal static string? LogPath => _path;

    internal static void Start(string dataDirectory) => _path = Path.Combine(dataDirectory, "sic.log");

    internal static void Log(string text)
    {
        if (_path is null) return;
        lock (Gate)
        {
            try { File.AppendAllText(_path, $"{DateTimeOffset.Now:O} {text}{Environment.NewLine}"); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
