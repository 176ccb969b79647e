/*
 * Reads and extends semicolon-separated folder lists. Find walks a list in order looking for a
 * file. Contains and Append compare entries through one normalizing key, so a folder spelled
 * differently is not added twice.
 */
namespace Sic.Core.Shell;

/// <summary>
/// The <c>;</c>-separated lists a Windows <c>PATH</c> is — a script point needs the folders it calls
/// into, so adding one means knowing whether it is there already and how to add it without losing the
/// rest.
/// </summary>
public static class PathList
{
    /// <summary>The first folder of a <c>PATH</c> string holding <paramref name="file"/>, or null.</summary>
    public static string? Find(string file, string? path = null, Func<string, bool>? exists = null)
    {
        // Both the list and the existence check default to the live process: its PATH and
        // File.Exists.
        exists ??= File.Exists;
        foreach (var folder in Folders(path ?? Environment.GetEnvironmentVariable("PATH")))
        {
            string candidate;
            try
            {
                // Entries that cannot form a path are skipped rather than ending the search, and
                // the first existing candidate in list order wins.
                candidate = Path.GetFullPath(Path.Combine(folder.Trim('"'), file));
            }
            catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
            {
                continue;
            }
            if (exists(candidate))
                return candidate;
        }
        return null;
    }

    /// <summary>True when <paramref name="path"/> already lists <paramref name="folder"/>, ignoring letter case, a trailing slash and quotes.</summary>
    public static bool Contains(string? path, string folder)
    {
        var wanted = Key(folder);
        // Keys drop surrounding spaces and quotes, expand %VAR% references and trim a trailing
        // separator, so "%SystemRoot%\System32\" matches the expanded folder.
        return Folders(path).Any(entry => Key(entry).Equals(wanted, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// <paramref name="path"/> with <paramref name="folder"/> appended at the end, or null when it is
    /// already there — at the end, because a folder earlier in search order would also change which of
    /// several same-named programs a <c>PATH</c> lookup finds.
    /// </summary>
    public static string? Append(string? path, string folder)
    {
        if (Contains(path, folder))
            return null;
        var current = path ?? "";
        // Trailing semicolons are dropped before joining, so "C:\a;;" plus C:\b gives "C:\a;C:\b";
        // a null or empty list yields the folder alone.
        return current.Length == 0 ? folder : current.TrimEnd(';') + ";" + folder;
    }

    /// <summary>
    /// Removes the empty entries left by doubled semicolons and trims the rest.
    /// </summary>
    static IEnumerable<string> Folders(string? path) =>
        (path ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    static string Key(string folder) =>
        Path.TrimEndingDirectorySeparator(Environment.ExpandEnvironmentVariables(folder.Trim().Trim('"')));
}
