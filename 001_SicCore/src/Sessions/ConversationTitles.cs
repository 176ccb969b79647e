/*
 * Picks a conversation's title: the title the agent stored, unless it is blank or the agent's own
 * placeholder, else the first line of the first meaningful prompt, shortened.
 */
namespace Sic.Core.Sessions;

public static class ConversationTitles
{
    private const int MaxLength = 80;

    /// <summary>Whether a user message says something of its own, rather than being blank, a slash command or markup the agent injected.</summary>
    public static bool IsMeaningful(string? text)
    {
        var trimmed = text?.Trim() ?? "";
        return trimmed.Length > 0 && trimmed[0] is not ('<' or '/') && !trimmed.StartsWith("Caveat:", StringComparison.Ordinal);
    }

    /// <summary>The stored title when it is a real one, else the prompt's first line, else "Untitled".</summary>
    public static string Resolve(string? stored, string? prompt)
    {
        if (!string.IsNullOrWhiteSpace(stored) && !stored.StartsWith("New session", StringComparison.OrdinalIgnoreCase)) return stored.Trim();
        var line = (prompt ?? "").Trim().Split('\n', 2)[0].Trim();
        if (line.Length == 0) return string.IsNullOrWhiteSpace(stored) ? "Untitled" : stored.Trim();
        return line.Length > MaxLength ? line[..(MaxLength - 1)].TrimEnd() + "…" : line;
    }
}
