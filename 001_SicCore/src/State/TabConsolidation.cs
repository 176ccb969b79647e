/*
 * Finds open tabs that point at the same folder. Key turns a fully qualified path into a
 * normalised, upper-cased form. Groups buckets tabs by that key and keeps only buckets that hold
 * two or more tabs.
 */
using System.Runtime;

namespace Sic.Core.State;

/// <summary>Computes which of the current tabs converge on one workplace folder.</summary>
public static class TabConsolidation
{
    /// <summary>Returns the comparison key for a valid folder; invalid paths stay ungrouped.</summary>
    public static string? Key(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Path.IsPathFullyQualified(folder)) return null;
        // Normalising, trimming and upper-casing lets "C:\Work\" and "c:\work" both map to
        // "C:\WORK". Paths that GetFullPath rejects give no key.
        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)).ToUpperInvariant(); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }

    /// <summary>Groups tabs by folder; only folders hosting multiple tabs are returned.</summary>
    public static IReadOnlyList<IReadOnlyList<T>> Groups<T>(IEnumerable<T> tabs, Func<T, string?> folderOf)
    {
        var byKey = new Dictionary<string, List<T>>(StringComparer.Ordinal);
        // The keys list records the order in which folders first appear, so the groups come out in
        // input order.
        var keys = new List<string>();
        foreach (var tab in tabs)
        {
            if (Key(folderOf(tab)) is not { } key) continue;
            if (!byKey.TryGetValue(key, out var group))
            {
                byKey[key] = group = [];
                keys.Add(key);
            }
            group.Add(tab);
        }
        // Folders that hold a single tab are dropped here.
        return keys.Select(key => byKey[key]).Where(group => group.Count > 1).Select(group => (IReadOnlyList<T>)group).ToList();
    }
}
