/*
 * Builds the registry values for the Open in SicTerm Explorer menu as plain records for an
 * installer to write. Entries lays the menu out under each shell-root verb key in Keys, and
 * PackageEntries lays it out under a single package key. Both first pass the items through
 * Checked, then AddItems writes the new-session item and one numbered item per agent, each with a
 * command string from Command. ExecutableOf reads back the quoted executable at the start of such
 * a command. Keys is built from Roots and Verb, and DriveKey relies on the third root being the
 * drive root.
 */
using System.Text.RegularExpressions;

namespace Sic.Core.Shell;

/// <summary>
/// One registry value: the key it goes under, its name (<c>null</c> for the key's default
/// value) and what it holds.
/// </summary>
public sealed record RegistryValue(string Key, string? Name, object? Value);

/// <summary>
/// One coding agent's entry on the Open in SicTerm menu: the agent's id (a word), the label
/// the menu shows, and the item icon.
/// </summary>
public sealed record MenuItem(string Id, string Name, string IconPath);

/// <summary>How the Explorer context menu is laid out, so the installer writes the same
/// keys the tests assert against.</summary>
public static partial class ExplorerMenu
{
    /// <summary>The verb's key name under each shell root.</summary>
    public const string Verb = "SIC";

    /// <summary>The title on the parent verb.</summary>
    public const string Title = "Open in SicTerm";

    /// <summary>The leading item: a new session without a named agent.</summary>
    public const string NewSessionTitle = "New session…";

    /// <summary>The leading item's key, named so it sorts before every agent's.</summary>
    public const string NewSessionKey = "00new";

    /// <summary>
    /// The <c>CommandFlags</c> value that draws a separator after an item, set on the leading
    /// item when agents follow it.
    /// </summary>
    public const int SeparatorAfter = 0x40;

    /// <summary>The key the packaged menu lives under.</summary>
    public const string RootKey = "Software\\Super-Intelligent-Chat\\ExplorerMenu";
    /// <summary>The sparse package's display name, fixed.</summary>
    public const string PackageName = "SicTerm";
    /// <summary>The subject the package's certificate names.</summary>
    public const string PackagePublisher = "CN=Sam Example, O=Sam Example, L=Springfield, S=il, C=US";
    /// <summary>The application's id in the package manifest.</summary>
    public const string PackageApplicationId = "SIC";
    /// <summary>The file the packaged identity is written to.</summary>
    public const string PackageFileName = "SicTerm.Identity.msix";
    /// <summary>The command binary the packaged identity names.</summary>
    public const string CommandFileName = "SicExplorerCommand.dll";
    /// <summary>The verb key under the drive shell root.</summary>
    public static string DriveKey => Keys[2];

    /// <summary>The mark icon for the menu's colour: the light mark on light menus, the dark one otherwise.</summary>
    public static string MarkFileFor(bool lightMenus) =>
        lightMenus ? "sic-light.ico" : "sic.ico";

    /// <summary>The command one verb runs: this executable, the folder, and the agent that
    /// opens it — none for the new-session item.</summary>
    public static string Command(string executablePath, string? agentId = null) =>
        $"\"{executablePath}\" --open \"%V\"" + (agentId is null ? "" : $" --agent {agentId}");

    /// <summary>The <c>command</c> subkey a verb's new-session item carries.</summary>
    public static string NewSessionCommandKey(string key) => $"{key}\\shell\\{NewSessionKey}\\command";

    /// <summary>The executable a command runs, <c>null</c> when it doesn't start with a
    /// quoted path — the reader the uninstall tells ours apart with.</summary>
    public static string? ExecutableOf(string command)
    {
        // Only a command that opens with a quote has a path to read. For example, a command
        // starting "C:\Tools\sic.exe" --open gives C:\Tools\sic.exe.
        if (!command.StartsWith('"')) return null;
        var end = command.IndexOf('"', 1);
        // An empty quoted path (end is 1) or a missing closing quote (end is -1) gives null.
        return end > 1 ? command[1..end] : null;
    }

    /// <summary>Every value the menus need, under every verb key: the title, the icon, then
    /// one item per agent.</summary>
    public static IReadOnlyList<RegistryValue> Entries(string executablePath, IEnumerable<MenuItem> items, string? markIcon = null) =>
        Entries(executablePath, items, Keys, markIcon);

    /// <summary>The same menu, under the given verbs only. <c>SubCommands</c> is an empty
    /// string: with it on a verb, Explorer opens the parent as a flyout.</summary>
    public static IReadOnlyList<RegistryValue> Entries(
        string executablePath, IEnumerable<MenuItem> items, IEnumerable<string> verbKeys, string? markIcon = null)
    {
        // Full paths only, and ids are words.
        var list = Checked(executablePath, items);
        // The items are checked once for all verb keys, so bad items throw before any value is
        // built.
        var values = new List<RegistryValue>();
        foreach (var key in verbKeys)
        {
            // Only keys listed in Keys are accepted, and the match is case-sensitive. A bad key
            // throws, and the values built so far are discarded with the exception.
            if (!Keys.Contains(key)) throw new ArgumentException("Not one of the Open in SicTerm verb keys: " + key, nameof(verbKeys));
            values.Add(new RegistryValue(key, "MUIVerb", Title));
            // The icon falls back to the executable path when no mark icon is given, and the
            // new-session item uses the same fallback.
            values.Add(new RegistryValue(key, "Icon", markIcon ?? executablePath));
            // For each verb key the values go in this order: title, icon, the empty SubCommands
            // value, then the item subkeys.
            values.Add(new RegistryValue(key, "SubCommands", ""));
            AddItems(values, key, executablePath, markIcon ?? executablePath, list);
        }

        return values;
    }

    /// <summary>The packaged identity's menu: the title, the icon, the items and their
    /// commands under the one key.</summary>
    public static IReadOnlyList<RegistryValue> PackageEntries(
        string executablePath, IEnumerable<MenuItem> items, string key = RootKey, string? markIcon = null)
    {
        var list = Checked(executablePath, items);
        // Unlike Entries, no SubCommands value is written here, and the key is not checked against
        // Keys.
        var values = new List<RegistryValue> { new(key, "MUIVerb", Title) };
        values.Add(new RegistryValue(key, "Icon", markIcon ?? executablePath));
        AddItems(values, key, executablePath, markIcon ?? executablePath, list);
        return values;
    }

    /// <summary>What every writer checks: an absolute executable path, and unique ids that
    /// are words.</summary>
    private static List<MenuItem> Checked(string executablePath, IEnumerable<MenuItem> items)
    {
        // A relative or drive-relative path such as C:sic.exe throws here.
        if (!Path.IsPathFullyQualified(executablePath))
            throw new ArgumentException("The executable path must be absolute: " + executablePath, nameof(executablePath));
        // The items are enumerated once, so the id checks and the writer work on the same
        // snapshot.
        var list = items.ToList();
        foreach (var item in list)
        {
            // Ids go unquoted into the command after --agent and into subkey names, and the
            // pattern keeps spaces, quotes and backslashes out of them.
            if (!AgentId().IsMatch(item.Id))
                throw new ArgumentException("A menu item id is a word of lower-case letters and digits: " + item.Id, nameof(items));
            // Any id shared by two items throws. Each item is counted against the whole list, so
            // the first of a pair already fails the check.
            if (list.Count(other => other.Id == item.Id) > 1)
                throw new ArgumentException("A menu item id appears twice: " + item.Id, nameof(items));
        }

        return list;
    }

    /// <summary>The items and their commands, under one verb's key — the separator on the
    /// leading item when agents follow it.</summary>
    private static void AddItems(List<RegistryValue> values, string key, string executablePath, string markIcon, List<MenuItem> list)
    {
        // NewSessionCommandKey builds the same shell path on its own, so this prefix must stay in
        // step with it.
        const string prefix = "shell";
        // The new-session item comes first: its command names no agent.
        var leading = $"{key}\\{prefix}\\{NewSessionKey}";
        values.Add(new RegistryValue(leading, "MUIVerb", NewSessionTitle));
        values.Add(new RegistryValue(leading, "Icon", markIcon));
        // The separator flag goes on the new-session item only when agent items follow it. With no
        // agents, the submenu holds that item alone.
        if (list.Count > 0)
            values.Add(new RegistryValue(leading, "CommandFlags", SeparatorAfter));

        // A null value name writes the key's default value, and this command carries no --agent.
        values.Add(new RegistryValue(NewSessionCommandKey(key), null, Command(executablePath)));
        for (var i = 0; i < list.Count; i++)
        {
            // ItemKey numbers items from 01, so agents appear after 00new in the order given, as
            // 01alpha, 02beta and so on.
            var sub = $"{key}\\{prefix}\\{ItemKey(i, list[i].Id)}";
            values.Add(new RegistryValue(sub, "MUIVerb", list[i].Name));
            // Agent items use their own icon path, not the mark icon.
            values.Add(new RegistryValue(sub, "Icon", list[i].IconPath));
            // For example, agent alpha with executable C:\Tools\sic.exe runs "C:\Tools\sic.exe"
            // --open "%V" --agent alpha.
            values.Add(new RegistryValue(sub + "\\command", null, Command(executablePath, list[i].Id)));
        }
    }

    /// <summary>An item's subkey name: its position, counted from one and zero-padded so it
    /// sorts after <see cref="NewSessionKey"/>, then its id.</summary>
    public static string ItemKey(int index, string id) => $"{index + 1:00}{id}";

    /// <summary>An agent id: a word of lower-case letters and digits.</summary>
    [GeneratedRegex("^[a-z0-9]+$")]
    private static partial Regex AgentId();
    /// <summary>Every shell root the verb is written under.</summary>
    public static readonly IReadOnlyList<string> Roots =
    [
        @"Software\Classes\Directory\shell",
        @"Software\Classes\Directory\Background\shell",
        @"Software\Classes\Drive\shell",
    ];

    /// <summary>Every <c>HKCU</c> path the verb occupies.</summary>
    public static IReadOnlyList<string> Keys { get; } = [.. Roots.Select(root => $@"{root}\{Verb}")];

    /// <summary>The names and publishers earlier packages were installed under.</summary>
    public static readonly IReadOnlyList<(string, string)> FormerPackageIdentities =
    [
        ("SIChat", "CN=Super-Intelligent-Chat-Selfie, O=Sam Example"),
        ("SicTerm", "CN=Super-Intelligent-Chat-Selfie, O=Sam Example"),
    ];

    /// <summary>The resource id of each icon file the command binary serves.</summary>
    public static readonly IReadOnlyDictionary<string, int> CommandIconIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
    {
        ["sic.ico"] = 1,
        ["sic-light.ico"] = 2,
        ["claude.ico"] = 101,
        ["codex.ico"] = 102,
        ["hermes.ico"] = 103,
        ["opencode.ico"] = 104,
    };
}
