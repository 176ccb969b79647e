/*
 * Models a colour theme as a record of hex colour strings plus a terminal palette, and keeps a
 * static catalog of themes. The catalog parses its embedded theme resources once, at type
 * initialization, into the built-in list, and fails outright on any unreadable, invalid or
 * duplicate file. Reload then appends whatever the user folder yields and records the folder's
 * problems. Find and Toggle search that combined list, and Find falls back to the first built-in.
 * Find runs ids through Normalize, which maps the old ids first. AgentHue and AgentFill give
 * per-agent header colours that depend only on the theme's Light flag.
 */
using Sic.Core.Grid;

namespace Sic.Core.Appearance;

// A colour theme as data: the window's tones, text, accent and status colours, and the palette the
// agent draws inside the terminal. Presentation-free here, like the pane model.

/// <summary>
/// One colour theme. Every colour is a "RRGGBB" hex.
/// </summary>
public sealed record ThemeDefinition(
    // ── Identity, and what the theme itself asks of the window ──
    string Id,
    string Name,
    // Families pair a dark theme with a light one; the Theme toggle walks within a family.
    string Family,
    bool Light,
    // Mica behind transparent panes.
    bool Mica,
    // Follow Windows' accent.
    bool SystemAccent,
    // ── Window tones ──
    string Base, string Rail, string RailText, string Panel, string Layer, string Hover, string Pressed,
    string Stroke, string StrokeStrong,
    // ── Text ──
    string Text, string TextSecondary, string TextTertiary,
    // ── The accent: focus, selection, live buttons, links ──
    string Accent, string AccentText, string AccentSoft,
    // ── Status ──
    string Success, string Warning, string Danger, string Neutral,
    // ── Fonts ──
    string DisplayFont,
    // ── The colours the agent draws inside the terminal ──
    TerminalPalette Terminal)
{
    // The hues a chip speaks in: what its agent is, not which theme is chosen, so the hue only
    // changes with light or dark.
    /// <summary>A pane header's hue, by agent — hermes/claude/codex/opencode; any other agent gets blue.</summary>
    public string AgentHue(string agentId) => agentId switch
    {
        "hermes" => Light ? "9A6700" : "E3B341",
        "claude" => Light ? "B5502A" : "F0A47E",
        "codex" => Light ? "0F7A6B" : "5FD1B2",
        "opencode" => Light ? "6E4BB8" : "B9A3F0",
        _ => Light ? "2B579A" : "8FB6E8",
    };

    /// <summary>The ~15% (dark) or ~12% (light) wash behind an agent's pane header.</summary>
    public string AgentFill(string agentId) => AgentHue(agentId) + (Light ? "1F" : "26");
}

/// <summary>The built-in themes, and the user's own read from a folder after them.</summary>
public static class ThemeCatalog
{
    // The shipped themes, embedded from Themes/*.json at build time. Every file is parsed and
    // validated as a user file would be, so a built-in that does not conform fails at start.
    private const string ResourcePrefix = "Sic.Core.Themes.";

    /// <summary>
    /// Static initializers run in textual order, so this list is built before _all is set from it;
    /// declared after _all, it would leave _all null. Because it runs inside a static initializer,
    /// any InvalidDataException from LoadBuiltIn reaches callers as a TypeInitializationException
    /// on first use of the class.
    /// </summary>
    private static readonly IReadOnlyList<ThemeDefinition> BuiltInThemes = LoadBuiltIn();

    // The catalog every chooser offers and every Theme command looks themes up in: the built-ins,
    // then the user's own, swapped in with Reload.
    private static IReadOnlyList<ThemeDefinition> _all = BuiltInThemes;

    /// <summary>
    /// Starts empty so Problems is never null before the first Reload.
    /// </summary>
    private static IReadOnlyList<ThemeProblem> _problems = Array.Empty<ThemeProblem>();

    public const string TerminalAccent = "009DC1";

    // The shipped themes, in resource-name order.
    public static IReadOnlyList<ThemeDefinition> BuiltIn => BuiltInThemes;

    // The built-ins, then the themes the last Reload read from the folder.
    public static IReadOnlyList<ThemeDefinition> All => _all;

    // What the last Reload found wrong in the folder.
    public static IReadOnlyList<ThemeProblem> Problems => _problems;

    // The folder Reload last read.
    public static string? Folder { get; private set; }

    /// <summary>Read <paramref name="folder"/>'s .json themes into <see cref="All"/>, the built-ins first.</summary>
    /// <remarks>
    /// No folder leaves <see cref="All"/> the built-ins and clears <see cref="Problems"/>.
    /// Returns the problems it found.
    /// </remarks>
    public static IReadOnlyList<ThemeProblem> Reload(string? folder)
    {
        // Folder is recorded even when null, so after Reload(null) it reads null.
        Folder = folder;
        if (folder is null)
        {
            // A null folder drops any user themes a previous Reload added, returning All to the
            // built-ins alone.
            _all = BuiltInThemes;
            _problems = Array.Empty<ThemeProblem>();
            return _problems;
        }

        // The reader receives the built-ins and TerminalFor, and hands back the user themes and
        // the problems separately.
        var (themes, problems) = ThemeFiles.ReadFolder(folder, BuiltInThemes, TerminalFor);
        // Built-ins go first, so Find and Toggle, which take the first match, prefer a built-in
        // over a user theme with the same id or family. ToArray builds a fresh list rather than a
        // lazy query.
        _all = BuiltInThemes.Concat(themes).ToArray();
        _problems = problems;
        return problems;
    }

    /// <summary>Whether the id is a shipped theme.</summary>
    public static bool IsBuiltIn(string id) => BuiltInThemes.Any(theme => theme.Id == id);

    /// <summary>The palette an overlay without a Terminal section takes for that mode — the SIC built-in's colours, or the default's.</summary>
    public static TerminalPalette TerminalFor(bool light) =>
        (BuiltInThemes.FirstOrDefault(theme => theme.Family == "SIC" && theme.Light == light) ?? Default).Terminal;

    /// <summary>
    /// Takes only resources under the prefix, in ordinal name order, so BuiltIn's order and
    /// therefore Default depend on resource names alone, not on culture. A null Parse result throws
    /// with its problems joined by semicolons.
    /// </summary>
    private static List<ThemeDefinition> LoadBuiltIn()
    {
        var assembly = typeof(ThemeCatalog).Assembly;
        var themes = new List<ThemeDefinition>();
        foreach (var name in assembly.GetManifestResourceNames().Where(name => name.StartsWith(ResourcePrefix, StringComparison.Ordinal))
            .Order(StringComparer.Ordinal))
        {
            using var stream = assembly.GetManifestResourceStream(name)
                ?? throw new InvalidDataException($"The built-in theme {name} could not be opened.");
            using var reader = new StreamReader(stream);
            var theme = ThemeFiles.Parse(reader.ReadToEnd(), out var problems)
                ?? throw new InvalidDataException($"The built-in theme {name} is not a valid theme file: {string.Join("; ", problems)}");
            // Ids are compared exactly and case-sensitively, and a repeated id aborts loading
            // rather than letting one theme shadow the other.
            if (themes.Any(item => item.Id == theme.Id))
                throw new InvalidDataException($"Two built-in themes have the id {theme.Id}.");
            themes.Add(theme);
        }
        // Guarantees that BuiltInThemes[0] exists for Default, and through it for Find, Normalize
        // and TerminalFor.
        if (themes.Count == 0)
            throw new InvalidDataException("No built-in theme files are embedded in Sic.Core.");
        return themes;
    }

    /// <summary>Whether <paramref name="value"/> is a six-digit hex colour, or eight-digit when <paramref name="allowAlpha"/>.</summary>
    public static bool IsHex(string? value, bool allowAlpha = true) => value is
    {
        // The pattern rejects null, then allows a length of 6, or 8 when allowAlpha is set, and
        // every character must be a hex digit of either case. For example, "1F2E3D" passes,
        // "1F2E3D80" passes only with allowAlpha, and "#1F2E3D" fails on its seven characters.
        Length: var length,
    } && (length == 6 || (allowAlpha && length == 8)) && value.All(Uri.IsHexDigit);

    /// <summary>
    /// The first built-in by resource name, not a fixed id; Find, Normalize and TerminalFor all
    /// fall back to it.
    /// </summary>
    public static ThemeDefinition Default => BuiltInThemes[0];

    public static TerminalPalette Terminal => Default.Terminal;

    /// <summary>The theme with this id, the default when the id is unknown.</summary>
    public static ThemeDefinition Find(string id) =>
        All.FirstOrDefault(theme => theme.Id == Normalize(id)) ?? Default;

    // A saved theme id: the old "Dark" and "Light" map to the SIC pair, none to the default.
    public static string Normalize(string? id) => id switch
    {
        "Dark" => "sic-dark", "Light" => "sic-light",
        null or "" => Default.Id,
        _ => id,
    };

    // The Theme commands' one move: the same family's theme in the other mode, or the theme itself.
    public static ThemeDefinition Toggle(ThemeDefinition theme) =>
        All.FirstOrDefault(candidate => candidate.Family == theme.Family && candidate.Light != theme.Light) ?? theme;
}
