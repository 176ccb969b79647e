/*
 * Decides from screen text whether PowerShell is waiting for input.
 */
namespace Sic.Core.Shell;

/// <summary>Spots a PowerShell prompt at the bottom of a shell tab's screen.</summary>
public static class ShellPrompt
{
    /// <summary>True once the last non-blank line of the screen is PowerShell's <c>PS &lt;folder&gt;&gt;</c>.</summary>
    public static bool Ready(string screen)
    {
        // Trailing spaces and carriage returns are trimmed first, so "PS C:\work> " counts, while
        // a line with a typed command after the > does not.
        var line = (screen ?? "").Split('\n').Select(text => text.TrimEnd()).LastOrDefault(text => text.Length > 0);
        return line is not null && line.StartsWith("PS ", StringComparison.Ordinal) && line.EndsWith('>');
    }
}
