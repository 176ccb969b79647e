/*
 * Turns saved layouts into checked workspace lists and regroups saved tabs by folder. Read
 * validates a layout and picks its selected workspace. AdoptFolders moves the older folder lists
 * in the preferences into Folders. Regroup then puts every tab into the workspace of the deepest
 * listed folder holding its first pane's directory, found through RootFor and FolderOf, and puts
 * the rest in scratch. A folder's workspace id comes from IdFor, so regrouping gives the same ids
 * for the same folders, while Read's new workspaces get random ids. The remaining helpers build
 * names, summaries and digit-key indices for display.
 */
namespace Sic.Core.State;

/// <summary>
/// Workspaces: groups of saved tabs, each at home in one folder, plus the scratch workspace
/// for tabs that sit under none of them.
/// </summary>
public static class Workspaces
{
    /// <summary>The most workspaces a layout may hold.</summary>
    public const int MaxWorkspaces = 32;
    /// <summary>The most tabs one workspace may hold.</summary>
    public const int MaxTabs = 64;
    /// <summary>The id of the workspace that holds tabs outside every folder.</summary>
    public const string ScratchId = "scratch";
    /// <summary>The name shown for a workspace without a home.</summary>
    public const string ScratchName = "Scratch";

    /// <summary>A fresh workspace id.</summary>
    public static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>The id of the workspace at home in <paramref name="folder"/>: the normalized folder.</summary>
    public static string IdFor(string folder) => PinnedFolders.Normalize(folder)!;

    /// <summary>
    /// The workspaces a saved layout holds and the id of the selected one. A layout without
    /// workspaces becomes one workspace holding its tabs; an unknown selection falls back to the first.
    /// </summary>
    /// <exception cref="InvalidDataException">Too many workspaces or tabs, or a missing or repeated id.</exception>
    public static (List<SavedWorkspace>, string) Read(WorkspaceLayout layout)
    {
        List<SavedWorkspace> saved;
        // A layout without a Workspaces list is read as one workspace around its flat Tabs list,
        // and it keeps that layout's SelectedTabId.
        if (layout.Workspaces is null)
        {
            saved = [new SavedWorkspace(NewId(), layout.Tabs ?? new List<SavedTab>(), null, null, layout.SelectedTabId)];
        }
        else
        {
            if (layout.Workspaces.Count > MaxWorkspaces)
                throw new InvalidDataException($"A layout holds up to {MaxWorkspaces} workspaces. It has not been changed.");

            // Ids are compared ordinally, so ids that differ only in case are distinct. A null
            // entry, a blank id or a repeated id rejects the whole layout before anything is
            // returned.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            saved = [];
            foreach (var workspace in layout.Workspaces)
            {
                if (workspace is null || string.IsNullOrWhiteSpace(workspace.Id) || !ids.Add(workspace.Id))
                    throw new InvalidDataException("A saved workspace must have an id of its own. The layout has not been changed.");
                if (workspace.Tabs is null || workspace.Tabs.Count > MaxTabs)
                    throw new InvalidDataException($"A saved workspace holds up to {MaxTabs} tabs. The layout has not been changed.");
                // The record is copied with its home normalized. A home that normalizes to empty
                // becomes null, so Name and Summary treat it as having no home.
                saved.Add(workspace with { Home = NormalizeHome(workspace.Home) });
            }

            // An empty Workspaces list still yields one empty workspace, so saved[0] below always
            // exists.
            if (saved.Count == 0)
                saved.Add(new SavedWorkspace(NewId(), new List<SavedTab>(), null, null, null));
        }

        // A null or stale SelectedWorkspaceId matches nothing, so the first workspace is selected.
        var selected = saved.FirstOrDefault(workspace => workspace.Id == layout.SelectedWorkspaceId) ?? saved[0];
        return (saved, selected.Id);
    }

    /// <summary>The deepest of <paramref name="folders"/> that holds <paramref name="folder"/>, or <c>null</c>.</summary>
    public static string? RootFor(IEnumerable<string> folders, string? folder)
    {
        // A blank folder, as FolderOf gives for a tab without panes, belongs to no root.
        if (string.IsNullOrWhiteSpace(folder)) return null;

        string? root = null;
        foreach (var candidate in PinnedFolders.Clean(folders))
        {
            // The longest matching candidate wins, and a later candidate of the same length does
            // not replace an earlier one. For example, with C:\src and C:\src\app both holding
            // C:\src\app\lib, C:\src\app is returned because it is longer.
            if (FolderMarks.IsUnder(candidate, folder) && (root is null || candidate.Length > root.Length))
                root = candidate;
        }

        return root;
    }

    /// <summary>
    /// Moves the older folder lists (pinned folders, workplaces) into <c>Folders</c>, and lists the
    /// saved workspaces' homes when no folders were listed yet. Returns whether the preferences changed.
    /// </summary>
    public static bool AdoptFolders(IReadOnlyList<SavedWorkspace> saved, AppPreferences preferences)
    {
        // Pinned folders come first, then Workplaces. LegacyWorkspaces is used only when
        // Workplaces is null.
        var former = (preferences.PinnedFolders ?? Enumerable.Empty<string>())
            .Concat(preferences.Workplaces ?? preferences.LegacyWorkspaces ?? Enumerable.Empty<string>())
            .ToList();
        // Any older list that is present counts as a change, even an empty one. All three are
        // cleared either way, so a later call does not adopt them again.
        var changed = preferences.PinnedFolders is not null || preferences.Workplaces is not null || preferences.LegacyWorkspaces is not null;
        preferences.PinnedFolders = null;
        preferences.Workplaces = null;
        preferences.LegacyWorkspaces = null;
        // With Folders already set and nothing to move, nothing changes. A null Folders always
        // counts as a change because it is set below, even to an empty list, and that makes later
        // calls return false.
        if (preferences.Folders is not null && !changed) return false;

        // Workspace homes are gathered only on the first adoption, when Folders was still null.
        var homes = preferences.Folders is not null
            ? Enumerable.Empty<string>()
            : saved.Select(workspace => workspace.Home).Where(home => home is not null).Cast<string>();
        // Existing folders stay ahead of the homes and the moved folders, and the list is cut to
        // MaxWorkspaces after cleaning.
        preferences.Folders = PinnedFolders.Clean((preferences.Folders ?? Enumerable.Empty<string>()).Concat(homes).Concat(former))
            .Take(MaxWorkspaces)
            .ToList();
        return true;
    }

    /// <summary>
    /// Gathers every saved tab under the deepest folder that holds it, one workspace per folder,
    /// and the rest in the scratch workspace. Each keeps the tab its tabs' workspace was showing,
    /// else its first; the selection follows the selected workspace's tab, else its home.
    /// </summary>
    public static (List<SavedWorkspace>, string) Regroup(IReadOnlyList<SavedWorkspace> saved, string? selectedId, IEnumerable<string> folders)
    {
        // Only the first MaxWorkspaces cleaned folders become workspaces. Tabs under later folders
        // go to a shallower listed folder or to scratch.
        var roots = PinnedFolders.Clean(folders).Take(MaxWorkspaces).ToList();
        // Each root and scratch gets its list up front, so the tabs[id] lookups below always find
        // a key. The keys compare case-insensitively.
        var tabs = new Dictionary<string, List<SavedTab>>(StringComparer.OrdinalIgnoreCase);
        // For each group, this holds the id of the tab it should show, taken from the first source
        // workspace whose selected tab landed there.
        var showing = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in roots)
            tabs[IdFor(folder)] = new List<SavedTab>();
        tabs[ScratchId] = new List<SavedTab>();

        string? selected = null;
        foreach (var workspace in saved)
        {
            foreach (var tab in workspace.Tabs)
            {
                // Each tab is placed by its first pane's directory alone, whatever workspace it
                // came from. One saved workspace's tabs can therefore be split across several
                // groups.
                var root = RootFor(roots, FolderOf(tab));
                var id = root is null ? ScratchId : IdFor(root);
                tabs[id].Add(tab);
                if (tab.Id == workspace.SelectedTabId)
                {
                    // TryAdd keeps the first selected tab that reaches a group. Later workspaces'
                    // selected tabs landing in the same group are ignored.
                    showing.TryAdd(id, tab.Id);
                    // The overall selection follows the selected workspace's selected tab into
                    // whichever group that tab landed in.
                    if (workspace.Id == selectedId) selected = id;
                }
            }
        }

        // Falls back to the group's first tab, or to null for an empty group.
        string? Showing(string id) => showing.GetValueOrDefault(id) ?? tabs[id].FirstOrDefault()?.Id;

        // Every root yields a group, empty or not, in folder-list order, with its folder as home.
        var groups = roots
            .Select(folder => new SavedWorkspace(IdFor(folder), tabs[IdFor(folder)], null, folder, Showing(IdFor(folder))))
            .ToList();
        // Scratch is added only when it holds tabs or there are no roots, which also guarantees
        // that groups[0] exists.
        if (tabs[ScratchId].Count > 0 || roots.Count == 0)
            groups.Add(new SavedWorkspace(ScratchId, tabs[ScratchId], null, null, Showing(ScratchId)));

        // When there is no selected tab to follow, for example because the selected workspace had
        // no tabs, the selection goes to the root that holds that workspace's former home.
        if (selected is null
            && saved.FirstOrDefault(workspace => workspace.Id == selectedId)?.Home is { } home
            && RootFor(roots, home) is { } homeRoot)
            selected = IdFor(homeRoot);

        // A selection that matches no group falls back to the first group.
        return (groups, selected is not null && groups.Any(group => group.Id == selected) ? selected : groups[0].Id);
    }

    /// <summary>The normalized home folder, or <c>null</c> when there is none.</summary>
    public static string? NormalizeHome(string? home) =>
        PinnedFolders.Normalize(home) is { Length: > 0 } normalized ? normalized : null;

    /// <summary>A workspace is named after its home folder, and Scratch without one.</summary>
    public static string Name(SavedWorkspace workspace) =>
        string.IsNullOrEmpty(workspace.Home) ? ScratchName : Leaf(workspace.Home);

    /// <summary>The folder of a tab's first pane, or <c>null</c>.</summary>
    public static string? FolderOf(SavedTab? tab) =>
        tab?.Panes is { Count: > 0 } panes && panes[0].WorkingDirectory is { Length: > 0 } directory ? directory : null;

    /// <summary>The tab count, and the home folder when there is one.</summary>
    public static string Summary(SavedWorkspace workspace)
    {
        var count = workspace.Tabs.Count switch
        {
            0 => "No tabs",
            1 => "1 tab",
            var n => n + " tabs",
        };
        // For example, three tabs at home in C:\src read "3 tabs · C:\src", and a workspace
        // without a home shows only the count.
        return string.IsNullOrEmpty(workspace.Home) ? count : count + " · " + workspace.Home;
    }

    /// <summary>The last folder name of a path, or the whole path when it has none (a drive root).</summary>
    public static string Leaf(string directory)
    {
        // Forward slashes become backslashes first, so C:/src/app/ gives app. C:\ keeps its
        // separator as a root and has no file name, so the whole C:\ is returned.
        var trimmed = Path.TrimEndingDirectorySeparator(directory.Replace('/', '\\'));
        var name = Path.GetFileName(trimmed);
        return name.Length > 0 ? name : trimmed;
    }

    /// <summary>The index a digit key selects among <paramref name="count"/> items: 9 is always the last; -1 when there are none.</summary>
    public static int IndexForDigit(int digit, int count)
    {
        if (count == 0) return -1;
        // Digits 1 to 8 pick index digit-1, clamped to the last item. With 3 items, 5 gives 2 and
        // 9 gives 2, and digit 0 gives -1.
        return digit < 9 ? Math.Min(digit - 1, count - 1) : count - 1;
    }
}
