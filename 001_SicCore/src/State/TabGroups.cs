/*
 * Holds saved multi-pane tab groups as plain lists. Clean filters stored groups down to valid
 * shapes. Put and Remove return new lists instead of changing their input. The remaining methods
 * compare groups, build display text and search text, and decide visibility under agent and folder
 * filters.
 */
using Sic.Core.Appearance;

namespace Sic.Core.State;

/// <summary>Captures, sanitises and restores pane/tab layouts without pane-owned session ids.</summary>
public static class TabGroups
{
    public static bool IsGroup(SavedTab tab) => tab.Panes is { Count: >= 2 };

    /// <summary>Keeps only shapes the layout engine accepts: two to sixteen panes and a complete tree.</summary>
    public static List<SavedTab> Clean(IEnumerable<SavedTab>? groups)
    {
        var result = new List<SavedTab>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var group in groups ?? [])
        {
            // A group is skipped if it is null, has a blank id, has null Panes or a pane count
            // outside 2 to 16, or has any pane that is null or lacks an id or agent id. ids.Add
            // runs last, so a rejected group does not claim its id. Among valid duplicates, the
            // first one wins.
            if (group is null || string.IsNullOrWhiteSpace(group.Id) || group.Panes is not { Count: >= 2 and <= 16 } || group.Panes.Any(pane => pane is null || string.IsNullOrWhiteSpace(pane.Id) || string.IsNullOrWhiteSpace(pane.AgentId)) || !ids.Add(group.Id)) continue;
            result.Add(group);
        }
        return result;
    }

    public static bool Contains(IEnumerable<SavedTab> groups, string id) => groups.Any(group => group.Id == id);
    public static SavedTab? Find(IEnumerable<SavedTab> groups, string id) => groups.FirstOrDefault(group => group.Id == id);

    public static List<SavedTab> Put(IEnumerable<SavedTab> groups, SavedTab tab)
    {
        var result = groups.ToList();
        var index = result.FindIndex(group => group.Id == tab.Id);
        // An existing group keeps its position when replaced; a new id is appended. Only the list
        // built by ToList is changed.
        if (index < 0) result.Add(tab); else result[index] = tab;
        return result;
    }

    public static List<SavedTab> Remove(IEnumerable<SavedTab> groups, string id) => groups.Where(group => group.Id != id).ToList();

    /// <summary>Compares the content fields used to toggle a reopen mark without ordinal identity.</summary>
    public static bool Same(SavedTab a, SavedTab b) =>
        a.Id == b.Id && a.Title == b.Title && a.CustomTitle == b.CustomTitle && a.Color == b.Color
        && a.Panes.Count == b.Panes.Count && a.Panes.Zip(b.Panes).All(pair => pair.First == pair.Second)
        && Equals(a.Layout, b.Layout);

    /// <summary>Short identity: pane count and the first pane's working-directory leaf.</summary>
    public static string Summary(SavedTab group)
    {
        // Example: three panes with a first working directory of "C:\src\app\" give "3 panes ·
        // app". A blank directory gives just "3 panes".
        var directories = group.Panes.Count > 0 && group.Panes[0].WorkingDirectory is { Length: > 0 } working ? Leaf(working) : null;
        return group.Panes.Count + " panes" + (directories is null ? "" : " · " + directories);
    }

    /// <summary>One hierarchical command-palette entry.</summary>
    public static string Label(SavedTab group, IReadOnlyDictionary<string, string> names) =>
        TabLabels.TabTitle(group, names) + " · " + group.Panes.Count + " panes";

    /// <summary>Matches a stored hierarchical group by header and pane titles.</summary>
    public static bool Matches(SavedTab group, string query, IReadOnlyDictionary<string, string> names)
    {
        var trimmed = query.Trim();
        // An empty or whitespace query matches every group. Otherwise the query must appear,
        // ignoring case, in the group title or in any pane title.
        return trimmed.Length == 0 || TabLabels.TabTitle(group, names).Contains(trimmed, StringComparison.OrdinalIgnoreCase) || group.Panes.Any(pane => TabLabels.PaneTitle(pane, names).Contains(trimmed, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Workplace filtering must see group members, otherwise a group vanishes behind its master pane.</summary>
    public static bool Shown(SavedTab group, string? agentFilter, string? scopeFolder, IReadOnlyCollection<string> hiddenAgents)
    {
        // Each filter passes if any single pane satisfies it, so one matching member keeps the
        // whole group visible.
        if (agentFilter is not null && !group.Panes.Any(pane => pane.AgentId == agentFilter)) return false;
        if (scopeFolder is not null && !group.Panes.Any(pane => pane.WorkingDirectory is { Length: > 0 } directory && FolderMarks.IsUnder(scopeFolder, directory))) return false;
        // A "shell" pane always counts as visible. The group is hidden only when every pane's
        // agent is in hiddenAgents.
        return group.Panes.Any(pane => pane.AgentId == "shell" || !hiddenAgents.Contains(pane.AgentId));
    }

    /// <summary>
    /// When the trimmed path has no last segment, for example a root, the trimmed path itself is
    /// used.
    /// </summary>
    private static string Leaf(string directory) => (Path.GetFileName(Path.TrimEndingDirectorySeparator(directory)) is { Length: > 0 } name ? name : Path.TrimEndingDirectorySeparator(directory));

    /// <summary>Change-detection key over the group's id, titles, colour and panes.</summary>
    public static string Signature(SavedTab group, IReadOnlyDictionary<string, string> names) => group.Id + '\x1f' + TabLabels.TabTitle(group, names) + '\x1f' +(group.Color ?? "") + '\x1f' + string.Join('\x1e', group.Panes.Select(pane => pane.Id + ':' + pane.AgentId + ':' + (pane.SessionId ?? "") + ':' + TabLabels.PaneTitle(pane, names) + ':' + (pane.WorkingDirectory ?? "")));
}
