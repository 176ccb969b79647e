/*
 * Reads one agent's busy or idle state from the first character of its window title, giving null
 * when the title says nothing so that PresenceTracker falls back to screen output.
 */
namespace Sic.Core.Agents;

public static class AgentTitles
{
    // Each agent marks its own busy state in the window title. OpenCode never writes
    // its state into the title, so it has no reader here and its busy state is read
    // from its screen.
    public static bool? Working(string agentId, string title)
    {
        // The mark must be followed by a space: "✳ Claude" reads idle, while "✳Claude" or a
        // one-character title gives null.
        if (title.Length < 2 || title[1] != ' ') return null;
        var mark = title[0];
        return agentId switch
        {
            // Quarter-circle spinner frames (U+25D0 through U+25D3) while busy, ✳ when idle.
            "claude" => mark >= '\u25D0' && mark <= '\u25D3' ? true : mark == '\u2733' ? false : null,
            // Braille spinner frames: U+2800 through U+28FF.
            "codex" => mark >= '\u2800' && mark <= '\u28FF' ? true : null,
            // ⏳ busy / ✓ idle; any other mark says nothing.
            "hermes" => mark switch { '⏳' => true, '✓' => false, _ => null },
            "opencode" => null,
            _ => null,
        };
    }
}
