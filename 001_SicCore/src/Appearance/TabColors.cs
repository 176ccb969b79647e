/*
 * Turns stored tab-color values into strip colors and works out the visible names of tabs and
 * panes. TabColors accepts four stored forms: a preset id, a theme- role, the none sentinel and
 * RRGGBB. Normalize and IsValid decide what may be stored, Resolve picks a color for a dark or
 * light strip (going through ThemeShade when a theme is given), and Remember keeps the list of
 * recent custom colors. TabLabels builds names on each read from a session-key lookup, custom
 * titles and recorded titles, and both of its title methods pass their result through Display so
 * creation tokens never show. Both classes are static and hold no mutable state.
 */
using System.Diagnostics.CodeAnalysis;
using System.Collections.Immutable;
using System.Text.RegularExpressions;

namespace Sic.Core.Appearance;

/// <summary>One named preset, with its strip color for a dark and for a light strip.</summary>
/// <remarks>Both strip colors are always supplied, so a tab colors consistently whichever
/// theme opens it.</remarks>
public sealed record TabColorPreset(string Id, string Name, string OnDark, string OnLight);

/// <summary>The tab-color policy, in pure text handling.</summary>
/// <remarks>Values are stored as presets, theme roles (<c>theme-</c> plus a preset id), the
/// sentinel <c>none</c>, or a literal custom <c>RRGGBB</c>.</remarks>
public static class TabColors
{
    /// <summary>The sentinel for a tab that draws no strip.</summary>
    public const string None = "none";

    /// <summary>
    /// Eight presets in a fixed order, which ThemeRoles copies. Resolve returns OnDark for a dark
    /// strip and OnLight for a light one.
    /// </summary>
    public static IReadOnlyList<TabColorPreset> Presets { get; } =
    [
        new("red", "Red", "F87171", "DC2626"),   new("orange", "Orange", "FB923C", "EA580C"),
        new("yellow", "Yellow", "FACC15", "CA8A04"), new("green", "Green", "4ADE80", "16A34A"),
        new("cyan", "Cyan", "22D3EE", "0891B2"), new("blue", "Blue", "60A5FA", "2563EB"),
        new("purple", "Purple", "C084FC", "9333EA"), new("pink", "Pink", "F472B6", "DB2777"),
    ];

    /// <summary>A preset by id, or <c>null</c> for a custom color or anything unknown.</summary>
    public static TabColorPreset? Preset(string? id) =>
        Presets.FirstOrDefault(preset => preset.Id == id);

    /// <summary>Shortest theme role spelling: <c>theme-cyan</c>.</summary>
    public const string ThemePrefix = "theme-";
    /// <summary>Eight role persistence keys resolved from the active theme's own six ANSI
    /// spectrum colors.</summary>
    public static IReadOnlyList<TabColorPreset> ThemeRoles { get; } =
        [.. Presets.Select(preset => preset with { Id = ThemePrefix + preset.Id })];
    /// <summary>
    /// True only when the prefix is followed by a real preset id: theme-red passes, but theme-
    /// alone or theme-teal fail because Preset finds nothing. The ordinal comparison keeps the
    /// prefix case-sensitive.
    /// </summary>
    public static bool IsThemeRole(string? value) =>
        value is not null && value.StartsWith(ThemePrefix, StringComparison.Ordinal) && Preset(value[ThemePrefix.Length..]) is not null;

    /// <summary>Whether <paramref name="value"/> is a literal mark value (RRGGBB).</summary>
    public static bool IsCustom([NotNullWhen(true)] string? value) => ThemeCatalog.IsHex(value, false);

    /// <summary>
    /// Returns null for anything but a theme role, so callers may pass any stored value. Otherwise
    /// it maps the role to one of the theme's terminal colors, in uppercase.
    /// </summary>
    public static string? ThemeShade(string? value, ThemeDefinition theme)
    {
        if (!IsThemeRole(value)) return null;
        var t = theme.Terminal;
        // IsThemeRole has already ruled out null here, and only pink reaches the default arm
        // because every other preset id has its own arm.
        return value![ThemePrefix.Length..] switch
        {
            "red" => t.Red.ToUpperInvariant(),
            // Orange and pink are integer RGB midpoints of their adjacent themed colors.
            "orange" => Halfway(t.Red, t.Yellow), "yellow" => t.Yellow.ToUpperInvariant(),
            "green" => t.Green.ToUpperInvariant(), "cyan" => t.Cyan.ToUpperInvariant(),
            "blue" => t.Blue.ToUpperInvariant(), "purple" => t.Magenta.ToUpperInvariant(),
            _ => Halfway(t.Red, t.Magenta),
        };
    }

    /// <summary>
    /// Averages each two-digit channel at offsets 0, 2 and 4, rounding halves up. FF0000 and FFFF00
    /// give FF, then (0 + 255 + 1) / 2 = 128 = 80, then 00, so the result is FF8000. The X2 format
    /// makes the output uppercase.
    /// </summary>
    private static string Halfway(string a, string b) =>
        string.Concat(new[] { 0, 2, 4 }.Select(at => ((Channel(a, at) + Channel(b, at) + 1) / 2).ToString("X2", System.Globalization.CultureInfo.InvariantCulture)));

    /// <summary>Whether a stored value is one sic understands: a preset, a theme role, the
    /// sentinel, or a literal custom color.</summary>
    public static bool IsValid(string? value) =>
        value is None || Preset(value) is not null || IsThemeRole(value) || ThemeCatalog.IsHex(value, false);

    /// <summary>Canonical one non-empty token: preset ids/roles (case-sensitive), exact none, or RRGGBB.</summary>
    public static string? Normalize(string value) => value is None || Preset(value) is not null || IsThemeRole(value) ? value : ThemeCatalog.IsHex(value, false) ? value.ToUpperInvariant() : null;

    /// <summary>
    /// The strip color drawn for a value, or <c>null</c> when the tab draws no strip — an unset
    /// value or the sentinel. A preset resolves to its color for the strip it is drawn on; a
    /// theme role resolves through the theme's palette when one is given, else as its preset;
    /// a literal custom color passes through.
    ///
    /// <paramref name="darkStrip"/> is whether the strip is drawn on a dark surface.
    /// </summary>
    public static string? Resolve(string? value, bool darkStrip, ThemeDefinition? theme = null)
    {
        // Without a theme, a role falls back to its preset by recursing on the id after the
        // prefix, so theme-blue on a light strip becomes blue's OnLight value.
        if (IsThemeRole(value))
            return theme is not null ? ThemeShade(value, theme) : Resolve(value![ThemePrefix.Length..], darkStrip);
        var preset = Preset(value);
        // For values that are not presets, the sentinel yields null, a custom color comes back
        // uppercased through Normalize, and anything unrecognized yields null.
        return preset is not null ? (darkStrip ? preset.OnDark : preset.OnLight)
            : value is None ? null : Normalize(value!);
    }

    /// <summary>
    /// Mark a custom color as used: newest first, <c>RRGGBB</c> only, no presets and no
    /// duplicates, at most four entries. Anything else is a programming error and is rejected
    /// rather than written.
    /// </summary>
    public static List<string> Remember(IEnumerable<string>? recent, string custom)
    {
        // A custom value that is not RRGGBB raises ArgumentException instead of being added to the
        // list.
        if (!ThemeCatalog.IsHex(custom, false))
            throw new ArgumentException("A custom tab color must be RRGGBB: " + custom, nameof(custom));
        var color = custom.ToUpperInvariant();
        // The new color goes first. Earlier entries are filtered to RRGGBB and uppercased, and
        // Distinct keeps the first occurrence, so a reused color moves to the front: recent
        // [00FF00, ff0000] with FF0000 gives [FF0000, 00FF00]. Take caps the result at
        // RecentLimit, and each call returns a new list.
        return new[] { color }
            .Concat((recent ?? Array.Empty<string>()).Where(item => ThemeCatalog.IsHex(item, false)).Select(item => item.ToUpperInvariant()))
            .Distinct(StringComparer.Ordinal).Take(RecentLimit).ToList();
    }

    /// <summary>
    /// Parses the two hex characters at offset at as one channel from 0 to 255. Substring throws
    /// when the string is too short, and Convert throws on characters that are not hex.
    /// </summary>
    internal static int Channel(string hex, int at) => Convert.ToInt32(hex.Substring(at, 2), 16);

    /// <summary>Maximum recent custom colors kept.</summary>
    public const int RecentLimit = 4;
}

/// <summary>
/// What a tab's name is, evaluated from stored ids on every read and never baked.
/// </summary>
/// <remarks>
/// A pane that is named after its agent's session resolves through a live name index, so
/// anything that read the stored title alone could show a stale name.
///
/// A <c>SIC-</c> or <c>CommandCentral-</c> creation token is not a name: it displays as an
/// untitled session.
/// </remarks>
public static partial class TabLabels
{
    // Creation tokens assigned to a session before it has a name of its own.
    [GeneratedRegex("^(SIC|CommandCentral)-[a-f0-9]{32}$")]
    private static partial Regex CreationToken();

    // Agent names that may prefix a stored title.
    public static IReadOnlyList<string> AgentNames { get; } = ["Claude Code", "Hermes", "Codex", "OpenCode", "PowerShell"];

    /// <summary>
    /// The identity of a session: <c>agent:session</c>.
    /// </summary>
    public static string Key(string agentId, string sessionId) => $"{agentId}:{sessionId}";

    /// <summary>A title sic owns is not a name it surfaces: it resolves to the sentence a blank
    /// window already reads.</summary>
    public static string Display(string title) => CreationToken().IsMatch(title) ? "Untitled Hermes session" : title;

    /// <summary>A pane's visible name — what its tab row shows.</summary>
    /// <remarks>Evaluated, never stored. For an associated pane it is the live index name when
    /// the index knows the session; otherwise the pane's custom title, else its recorded
    /// title.</remarks>
    public static string PaneTitle(Sic.Core.State.SavedPane pane, IReadOnlyDictionary<string, string> names) =>
        Display(pane.SessionId is { } sid && names.TryGetValue(Key(pane.AgentId, sid), out var live) ? live : pane.CustomTitle ?? pane.Title);

    /// <summary>A tab's visible name: its custom title if it has one, else its first
    /// pane's. An empty tab answers the title it was opened with.</summary>
    public static string TabTitle(Sic.Core.State.SavedTab tab, IReadOnlyDictionary<string, string> names) =>
        Display(tab.CustomTitle ?? (tab.Panes.Count > 0 ? PaneTitle(tab.Panes[0], names) : tab.Title));

    /// <summary>
    /// A name the person may give a tab, pane, taskbar button or window.
    ///
    /// Trimmed, non-empty, at most 120 characters and no control characters.
    /// </summary>
    public static bool IsValidName(string name) =>
        name.Trim() is { Length: >= 1 and <= 120 } trimmed && !trimmed.Any(char.IsControl);

    /// <summary>
    /// Strip store-recorded agent nouns: a prepended <c>Agent · </c>, and
    /// <c>Untitled Agent session</c> becomes <c>Untitled session</c>.
    /// </summary>
    public static string WithoutAgentName(string title)
    {
        // Agents are tried in AgentNames order, and the first match wins.
        foreach (var agent in AgentNames)
        {
            var prefix = agent + " · ";
            // The length check leaves a bare prefix such as "Codex · " unchanged instead of
            // returning an empty title, while "Codex · fix build" becomes "fix build".
            if (title.StartsWith(prefix, StringComparison.Ordinal) && title.Length > prefix.Length)
                return title[prefix.Length..];
            // The text Display gives a creation token, Untitled Hermes session, also becomes
            // Untitled session here.
            if (title == "Untitled " + agent + " session")
                return "Untitled session";
        }
        // A title that matches no agent pattern comes back unchanged.
        return title;
    }
}
