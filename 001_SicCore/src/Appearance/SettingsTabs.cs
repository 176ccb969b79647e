/*
 * Names the Settings window tabs and their labels. Normalize turns a stored value into one of the
 * five ids, falling back to general, and Label goes through it.
 */
namespace Sic.Core.Appearance;

/// <summary>
/// Which tab of the Settings window is in front.
/// </summary>
/// <remarks>
/// <para>
/// Persisted: <see cref="Normalize"/> maps anything the file holds that no longer names a
/// tab - a tab retired in a later release, say - to the first one.
/// </para>
/// </remarks>
public static class SettingsTabs
{
    public const string General = "general";
    public const string Appearance = "appearance";
    public const string Terminal = "terminal";
    public const string Agents = "agents";
    public const string About = "about";

    public static string Normalize(string? tab)
    {
        var id = tab?.Trim().ToLowerInvariant();

        // The null test comes first so Contains never sees null. Matching happens after trimming
        // and lowercasing, so "Agents" finds agents.
        return id is not null && Choices.Contains(id) ? id : General;
    }

    /// <summary>What the tab strip draws: capitalised words, with the
    /// <see cref="Appearance"/> tab reading "Style".</summary>
    public static string Label(string? tab)
    {
        // A value Normalize rejects already arrives as general, so the default arm also produces
        // the General label.
        return Normalize(tab) switch
        {
            Appearance => "Style",
            Terminal => "Terminal",
            Agents => "Agents",
            About => "About",
            _ => "General",
        };
    }

    public static IReadOnlyList<string> Choices { get; } =
        [General, Appearance, Terminal, Agents, About];
}
