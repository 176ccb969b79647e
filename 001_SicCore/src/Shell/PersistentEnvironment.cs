/*
 * Works out how a running process's environment should change to match registry values an
 * installer sets, without undoing edits made inside the process. Combine builds the effective set
 * from machine and user values. Changes compares the process against before and after snapshots,
 * and routes Path through MergePath so single folders are added or removed instead of the whole
 * string being replaced. Folders and Key give every Path comparison one form that ignores case,
 * quotes and trailing backslashes.
 */
namespace Sic.Core.Shell;

/// <summary>
/// What an installer will have waiting in the registry once it finishes — the variables it set, the
/// machine's overlaid by the user's — so a running sic can apply the rest of an installation into its
/// own process without being reopened.
/// </summary>
public static class PersistentEnvironment
{
    const string PathName = "Path";

    /// <summary>
    /// <paramref name="machine"/> with <paramref name="user"/> laid over it; for <c>Path</c> the user's
    /// list is put <em>after</em> the machine's rather than replacing it.
    /// </summary>
    public static Dictionary<string, string> Combine(
        IReadOnlyDictionary<string, string> machine, IReadOnlyDictionary<string, string> user)
    {
        var effective = new Dictionary<string, string>(machine, StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in user)
            effective[name] = string.Equals(name, PathName, StringComparison.OrdinalIgnoreCase)
                && effective.TryGetValue(name, out var machinePath) && machinePath.Length > 0
                ? machinePath.TrimEnd(';') + ";" + value
                : value;
        return effective;
    }

    /// <summary>
    /// <paramref name="process"/>'s <c>Path</c> with what <paramref name="after"/> added since <paramref name="before"/>
    /// and removed what it removed — the folders someone else's install put there stay where they are. When
    /// nothing changes it comes back as it was, an absent one as empty.
    /// </summary>
    public static string? MergePath(string? process, string? before, string? after)
    {
        // Only folders the install itself removed are dropped, and after's new folders are
        // appended in after's order. For example, process "C:\a;C:\old;C:\x", before "C:\a;C:\old"
        // and after "C:\a;C:\new" give "C:\a;C:\x;C:\new".
        var dropped = Folders(before).Select(Key).Except(Folders(after).Select(Key), StringComparer.OrdinalIgnoreCase).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var folders = Folders(process).ToList();
        var kept = folders.Where(folder => !dropped.Contains(Key(folder))).ToList();
        var seen = kept.Select(Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var added = false;
        foreach (var folder in Folders(after))
            if (seen.Add(Key(folder)))
            {
                kept.Add(folder);
                added = true;
            }
        // When nothing was dropped or added, the original string comes back untouched, keeping any
        // spacing or empty entries that a join would lose.
        if (!added && kept.Count == folders.Count)
            return process ?? "";
        return string.Join(';', kept);
    }

    /// <summary>Every variable whose registry value <paramref name="process"/> carries a different way — set, changed or deleted since <paramref name="before"/> was taken. A <c>null</c> value asks to delete.</summary>
    public static Dictionary<string, string?> Changes(
        Func<string, string?> process, IReadOnlyDictionary<string, string?>? before, IReadOnlyDictionary<string, string?> after)
    {
        var changed = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in after.Keys.Concat(before?.Keys ?? []).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var held = process(name);
            var original = before?.GetValueOrDefault(name);
            var intended = after.GetValueOrDefault(name);
            if (string.Equals(name, PathName, StringComparison.OrdinalIgnoreCase))
            {
                var merged = MergePath(held, original, intended);
                // The Path is reported only when the merge changes it, and a missing process Path
                // compares as empty.
                if (!string.Equals(merged, held ?? "", StringComparison.Ordinal))
                    changed[name] = merged;
            }
            else if (!string.Equals(held, intended, StringComparison.Ordinal) && (held is null || string.Equals(held, original, StringComparison.Ordinal)))
                changed[name] = intended;
        }
        return changed;
    }

    /// <summary>The folders <paramref name="after"/> lists that <paramref name="before"/> did not.</summary>
    public static IEnumerable<string> AddedFolders(string? before, string? after)
    {
        var had = Folders(before).Select(Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return Folders(after).Where(folder => !had.Contains(Key(folder)));
    }

    static IEnumerable<string> Folders(string? path) =>
        (path ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    static string Key(string folder)
    {
        // Quotes and trailing backslashes are ignored, and a folder that would reduce to nothing
        // keys as itself.
        var key = folder.Trim('"').TrimEnd('\\');
        return key.Length > 0 ? key : folder;
    }
}
