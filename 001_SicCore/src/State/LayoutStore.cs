/*
 * Declares the saved layout of tabs, panes and workspaces used to restore the window, plus the
 * app-wide preferences, all shaped for System.Text.Json. SavedTab records sit inside
 * SavedWorkspace and directly in WorkspaceLayout, and AppPreferences reuses SavedTab for its
 * TabGroups list. Members marked to be ignored when null are left out of the written JSON, and
 * they read back as null when a file lacks them. A key that is absent on read keeps the property's
 * initializer value or the record parameter's default.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sic.Core.State;

/// <summary>
/// Positional record, so the serializer binds JSON keys to the constructor parameters by name, and
/// optional parameters missing from the JSON take their null defaults. Only Zoomed is dropped from
/// output when null; the other nullable members are written as explicit nulls.
/// </summary>
public sealed record SavedTab(string Id, string Title, List<SavedPane> Panes,
    string? CustomTitle = null, double? SplitRatio = null, string? Color = null, double? RowRatio = null, PaneNode? Layout = null, bool? KeepEven = null,
    // Which pane of the saved tab was maximized when it was saved; absent when none was.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Zoomed = null);

/// <summary>
/// Name is omitted when null, while Home and SelectedTabId are still written as null, so older
/// readers see the same key set apart from Name.
/// </summary>
public sealed record SavedWorkspace(string Id, List<SavedTab> Tabs, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Name = null,
    string? Home = null, string? SelectedTabId = null);

/// <summary>
/// Top-level document for the restore layout: a flat Tabs list, plus an optional Workspaces list
/// with its own selected id.
/// </summary>
public sealed class WorkspaceLayout
{
    /// <summary>
    /// A file without a Version key reads back as 1.
    /// </summary>
    public int Version { get; set; } = 1;
    public string? SelectedTabId { get; set; }
    public List<SavedTab> Tabs { get; set; } = new();
    /// <summary>
    /// Null and empty differ here: null leaves the key out entirely, while an empty list is written
    /// as an empty array.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<SavedWorkspace>? Workspaces { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SelectedWorkspaceId { get; set; }
}

/// <summary>
/// Mutable preferences bag. Every member has an initializer or nullable default, so a partial or
/// empty JSON object still yields a complete object.
/// </summary>
public sealed class AppPreferences
{
    public int Version { get; set; } = 1;
    public string Theme { get; set; } = "sic-dark";
    public bool PanelOpen { get; set; } = true;
    public string ActivePanel { get; set; } = "sessions";
    public int PanelWidth { get; set; } = PanelLayout.DefaultWidth;
    public string CloseAndMinimize { get; set; } = "tray"; // "tray" | "exit"
    public bool AlwaysExitCleanly { get; set; } = true;
    public bool ResumeAllOnLaunch { get; set; }
    public bool SidebarAutoHide { get; set; }
    public string Motion { get; set; } = "on";    // "on" | "off"
    public string Sidebar { get; set; } = "left"; // "left" | "right"
    public string Chrome { get; set; } = "solid"; // "solid" | "frosted"
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? FrostedChrome { get; set; }
    public int WindowOpacity { get; set; } = 100; // whole-window transparency %
    public string TabBar { get; set; } = "top";   // "top" | "bottom" | "hidden"
    public int PaneBorderWidth { get; set; } = 2;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PaneBorderColor { get; set; }   // legacy fallback for PaneBorder
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PaneBorder { get; set; }        // the terminal-pane border's explicit color (blank -> inherit)
    /// <summary>
    /// Stored as a whole-number percentage, like WindowOpacity.
    /// </summary>
    public int PaneZoomPercent { get; set; } = 80;
    public string SettingsTab { get; set; } = "general";
    public string AppIcon { get; set; } = "shipped";
    public bool ReadyChime { get; set; } = false;
    public WindowPlacement? Window { get; set; }
    public bool CopyOnSelect { get; set; } = false;
    public string FontFamily { get; set; } = "Cascadia Mono, Consolas, monospace";
    public int FontSize { get; set; } = 14;
    public string CursorStyle { get; set; } = "bar"; // bar | block | underline
    public bool CursorBlink { get; set; } = true;
    public int Scrollback { get; set; } = 10000;
    public bool ConfirmMultiLinePaste { get; set; } = true;
    public bool PetImages { get; set; } = true; // show the pet images; off → plain dots
    public string PreferredAgent { get; set; } = "hermes";  // | "codex" | "shell" — the default agent for a new pane
    public string GroupBy { get; set; } = "folder"; // | "none" | "customtabs" — the conversations-list grouping mode
    public string SortBy { get; set; } = "recent";  // | "alpha" — conversation ordering WITHIN a group
    public HashSet<string> FoldedSections { get; set; } = new(StringComparer.OrdinalIgnoreCase); // folder-path keys of COLLAPSED sections
    public List<Sic.Core.Agents.AgentDefinition> Agents { get; set; } = new();   // the user's agent set
    public HashSet<string> PinnedConversations { get; set; } = new(StringComparer.Ordinal!); // pinned conversations, flat "<agent|Codex>:<conversationId>" keys
    public List<SavedTab> TabGroups { get; set; } = new();
    /// <summary>
    /// Defaults to an empty array rather than null, so callers can enumerate it without a null
    /// check.
    /// </summary>
    public string[] ShellArguments { get; set; } = Array.Empty<string>();
    public string? AgentFilter { get; set; }
    public string? ScopeFolder { get; set; }
    public bool AgentOffsAreChoices { get; set; }
    /// <summary>
    /// Both this and LegacyWorkspaces go through the same list converter and are omitted when null.
    /// </summary>
    [JsonConverter(typeof(WorkplaceFolders.ListConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? Workplaces { get; set; }                      // recent workplaces (sessions grid)
    /// <summary>
    /// The JSON key "Workspaces" is bound to this property rather than to a property of that name,
    /// so Workplaces is stored under its own key and the two lists stay separate.
    /// </summary>
    [JsonPropertyName("Workspaces")]
    [JsonConverter(typeof(WorkplaceFolders.ListConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? LegacyWorkspaces { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? Folders { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? PinnedFolders { get; set; }     // pinned folders (card list)
    public List<string> AutoPinnedFolders { get; set; } = new();
    public bool AutoPinsDone { get; set; }
    /// <summary>
    /// Holds a version number rather than a flag: zero when the key is absent, otherwise the last
    /// dismissed version.
    /// </summary>
    public int WelcomeSeen { get; set; }                         // the tour-dialog version the user last dismissed
    public Sic.Core.Shell.SetupGap? SetupClosedAtLaunch { get; set; }
    public Sic.Core.Shell.SetupGap? SetupClosedOnHome { get; set; }
    public bool FoldersCardClosed { get; set; }
    public bool ShowUsageLimits { get; set; } = true;
    public string Sound { get; set; } = "chime"; // the sound style — chime | ching | ding | boing | none
    public Dictionary<string, string> FolderEmoji { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    // Per-folder sound preference, keyed by folder path.
    public Dictionary<string, string> FolderSound { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by folder path, like FolderEmoji and FolderSound, so one path can carry an emoji, a
    /// sound and a color independently.
    /// </summary>
    public Dictionary<string, string> FolderColor { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    // Conversation renames, keyed "<agent>:<sessionId>".
    public Dictionary<string, string> ConversationNames { get; set; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Uses the same "&lt;agent&gt;:&lt;sessionId&gt;" keys as ConversationNames, compared with
    /// case sensitivity.
    /// </summary>
    public Dictionary<string, string> ConversationColors { get; set; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Also keyed "&lt;agent&gt;:&lt;sessionId&gt;", case-sensitive like the two maps above.
    /// </summary>
    public Dictionary<string, string> ConversationFolders { get; set; } = new(StringComparer.Ordinal);
    // The last-used palette swatches.
    public List<string> RecentTabColors { get; set; } = new();
}
