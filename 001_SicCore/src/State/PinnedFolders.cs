/*
 * Turns folder paths into one comparison key and keeps pinned lists as deduplicated keys. Every
 * other method compares through Normalize, ignoring case.
 */
namespace Sic.Core.State;

/// <summary>
/// Every surface comparing a pinned path normalizes first, so pinning and
/// unpinning never depend on how the path was typed.
/// </summary>
public static class PinnedFolders
{
    public static string Normalize(string? path)
    {
        // Example: " c:/Work/ " becomes "c:\Work". Both "C:" and "C:/" become "C:\", since a drive
        // root keeps its backslash.
        var key = (path ?? "").Trim().Replace('/', '\\').TrimEnd('\\');
        return key.Length == 2 && key[1] == ':' ? key + '\\' : key;
    }

    public static bool Same(string? a, string? b) =>
        string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);

    public static bool Contains(IEnumerable<string> pinned, string? path) =>
        pinned.Any(item => Same(item, path));

    public static List<string> Clean(IEnumerable<string>? pinned) =>
        (pinned ?? [])
            .Select(Normalize)
            .Where(item => item.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    public static List<string> Toggle(IEnumerable<string> pinned, string? path)
    {
        var folders = Clean(pinned);
        var key = Normalize(path);
        if (key.Length == 0) return folders;
        // If nothing matched, the key is appended. If something matched, every spelling of it is
        // removed.
        if (folders.RemoveAll(item => Same(item, key)) == 0) folders.Add(key);
        return folders;
    }
}
