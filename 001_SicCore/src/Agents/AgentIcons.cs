/*
 * Chooses the image that stands for an agent. A configured icon wins when its file exists;
 * otherwise the first existing per-agent candidate is used, with a plate colour for packaged
 * logos, and a letter stands in when nothing is found. File checks and packaged-app lookups come
 * in as delegates, so callers decide how both are resolved.
 */
using System.Collections.Frozen;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Sic.Core.Agents;

public static partial class AgentIcons
{
    /// The AppUserModelID the packaged Codex application is looked up by.
    public const string CodexPackage = "OpenAI.Codex";

    /// <summary>
    /// Plate colours are six hex digits without #, the same form PlateColor returns.
    /// </summary>
    public const string CodexPlate = "000000";

    public const string OpenCodeLogo = "opencode.png";

    public const string OpenCodePlate = "F1F1F1";

    /// <summary>
    /// Usable compares these against Path.GetExtension ignoring case, so icon.ICO counts.
    /// </summary>
    public static readonly IReadOnlyList<string> Extensions = [".exe", ".ico", ".png"];

    /// <summary>
    /// An unknown ID uses its first character in upper case, and an empty ID gives ?.
    /// </summary>
    public static string Letter(string agentId) => agentId switch
    {
        "hermes" => "H",
        "claude" => "C",
        "codex" => "X",
        "opencode" => "O",
        _ => agentId.Length > 0 ? agentId[..1].ToUpperInvariant() : "?",
    };

    /// A path is usable only when it is fully qualified and has one of the known icon extensions.
    public static bool Usable(string? path) => !string.IsNullOrWhiteSpace(path)
        && Path.IsPathFullyQualified(path)
        && Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// The agent's own configured icon when it exists, otherwise the first existing candidate, otherwise null.
    public static AgentIconSource? Source(
        AgentDefinition agent,
        string? detectedPath,
        Func<string, bool> fileExists,
        Func<string, PackagedAppLogo?>? packagedApp = null,
        string? bundledIcons = null)
    {
        // The configured icon is checked for existence only when Usable; an unusable one falls
        // through to the candidates.
        if (Usable(agent.Icon) && fileExists(agent.Icon!)) return new(agent.Icon!);
        // Candidates is lazy, so checking stops at the first existing path and later candidates
        // are never built.
        foreach (var candidate in Candidates(agent, detectedPath, packagedApp, bundledIcons))
            if (fileExists(candidate.Path)) return candidate;
        return null;
    }

    /// A background colour as 6 uppercase hex digits, or null when it is not a #RRGGBB colour.
    public static string? PlateColor(string? backgroundColor) => backgroundColor is not null && HexColor().IsMatch(backgroundColor)
        ? backgroundColor.TrimStart('#').ToUpperInvariant()
        : null;

    /// An executable's own icon first, then the library icon when a source was found, then the lettermark.
    public static string MenuIcon(AgentIconSource? source, string letterTile, string? libraryIcon = null) =>
        source is not null && source.Path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? source.Path
            : source is not null && libraryIcon is not null
                ? libraryIcon
                : letterTile;

    /// <summary>
    /// Per agent, in order: claude uses only a detected .exe; hermes tries the folder two levels
    /// above the detected path, then the history directory. Codex asks packagedApp once and offers
    /// the unplated image on CodexPlate before the logo on its own colour. Opencode uses the
    /// bundled logo, and any other agent yields nothing.
    /// </summary>
    private static IEnumerable<AgentIconSource> Candidates(
        AgentDefinition agent,
        string? detectedPath,
        Func<string, PackagedAppLogo?>? packagedApp,
        string? bundledIcons)
    {
        var detected = Usable(detectedPath) ? detectedPath : null;
        switch (agent.Id)
        {
            case "claude":
                if (detected?.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) == true)
                    yield return new(detected);
                break;
            case "hermes":
                // Example: D:\h\bin\hermes.exe gives home D:\h and the icon path
                // D:\h\hermes-agent\apps\desktop\assets\icon.ico.
                if (detected is not null && Path.GetDirectoryName(Path.GetDirectoryName(detected)) is { } home)
                    yield return new(HermesIcon(home));
                if (Path.IsPathFullyQualified(agent.HistoryDirectory))
                    yield return new(HermesIcon(agent.HistoryDirectory));
                break;
            case "codex" when packagedApp?.Invoke(CodexPackage) is { } app:
                if (Usable(app.Unplated)) yield return new(app.Unplated!, CodexPlate);
                if (Usable(app.Logo)) yield return new(app.Logo, PlateColor(app.BackgroundColor));
                break;
            case "opencode" when bundledIcons is not null && Path.IsPathFullyQualified(bundledIcons):
                yield return new(Path.Combine(bundledIcons, OpenCodeLogo), OpenCodePlate);
                break;
        }
    }

    private static string HermesIcon(string home) => Path.Combine(
        home,
        "hermes-agent",
        "apps",
        "desktop",
        "assets",
        "icon.ico");
}

public static partial class AgentIcons
{
    [GeneratedRegex("^#[0-9A-Fa-f]{6}$")]
    private static partial Regex HexColor();
}
