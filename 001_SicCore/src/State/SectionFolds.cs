/*
 * Builds prefixed fold keys for folder roots and per-folder tabs from normalized paths, and keeps
 * fold sets cleaned and pruned. Each method that returns a set starts from Clean, which trims
 * keys, drops empty and legacy ones, and compares keys ignoring case.
 */
namespace Sic.Core.State;

/// <summary>
/// Section folds are semantic keys rather than panel-relative positions, so
/// reordering or hiding one section cannot make another section inherit its
/// state. Keys are trimmed and compared case-insensitively.
/// </summary>
public static class SectionFolds
{
    private const string RootPrefix = "root:", TabsPrefix = "tabs:";

    // The keys and prefixes older builds wrote; Clean never carries them forward.
    private static readonly string[] LegacyKeys =
        ["folders:pinned", "folders:workplaces", "folders:workspaces"];
    private static readonly string[] LegacyPrefixes =
        ["workspace:", "workspace-folders:"];

    /// <summary>
    /// A null or blank id normalizes to empty, giving just "tabs:".
    /// </summary>
    public static string Tabs(string? workspaceId) =>
        TabsPrefix + PinnedFolders.Normalize(workspaceId);

    public static string Root(string? folder)     =>
        RootPrefix + PinnedFolders.Normalize(folder);

    public static HashSet<string> Clean(IEnumerable<string>? folded)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var key in folded ?? [])
        {
            var valid = key?.Trim();
            // A null, blank or legacy key is dropped, and the rest are stored trimmed.
            if (valid is not { Length: > 0 } ||
                LegacyKeys.Contains(valid, StringComparer.OrdinalIgnoreCase) ||
                LegacyPrefixes.Any(prefix => valid.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            result.Add(valid);
        }
        return result;
    }

    /// <summary>
    /// Forgets the root and tab folds of folders that are not in
    /// <paramref name="folders"/>; the scratch tabs' fold is kept.
    /// </summary>
    public static HashSet<string> Prune(IEnumerable<string>? folded, IEnumerable<string> folders)
    {
        var kept = PinnedFolders.Clean(folders);
        var result = Clean(folded);
        // Because && binds tighter than ||, a root key goes when its folder is not kept, and a
        // tabs key goes when its folder is not kept and is not "scratch". Example: with folders
        // ["c:/a/"], "root:C:\A" and "tabs:scratch" stay, "tabs:D:\B" goes, and keys with other
        // prefixes are untouched.
        result.RemoveWhere(key =>
            key.StartsWith(RootPrefix, StringComparison.OrdinalIgnoreCase) &&
                !PinnedFolders.Contains(kept, key.Substring(RootPrefix.Length)) ||
            key.StartsWith(TabsPrefix, StringComparison.OrdinalIgnoreCase) &&
                !PinnedFolders.Contains(kept, key.Substring(TabsPrefix.Length)) &&
                !string.Equals(key.Substring(TabsPrefix.Length), Workspaces.ScratchId, StringComparison.OrdinalIgnoreCase));
        return result;
    }

    public static HashSet<string> With(IEnumerable<string>? folded, string key, bool fold)
    {
        var result = Clean(folded);
        // The key itself is not trimmed here, and the case-insensitive set lets Remove match any
        // casing.
        if (fold) result.Add(key); else result.Remove(key);
        return result;
    }
}
