/*
 * Turns two detection results into flags and, at most, one message. Gaps sets PowerShell when pwsh
 * is not the shell, and sets Agent only when agentFound is false. Open then clears the flags
 * passed as closed, and For maps what is left to text. For example, Gaps(false, false) gives Both,
 * Open(Both, PowerShell) leaves Agent, and For returns "No coding agent was found.".
 */
using System;
using System.IO;

namespace Sic.Core.Shell;

/// <summary>The environment problems SicTerm can advise about on startup.</summary>
[Flags]
public enum SetupGap
{
    /// <summary>
    /// Zero means nothing is missing. Gaps(true, null) gives None, and For then returns null.
    /// </summary>
    None = 0,

    /// <summary>PowerShell 7 is not installed, so Windows PowerShell opens instead.</summary>
    PowerShell = 1 << 0,

    /// <summary>No coding agent is installed.</summary>
    Agent = 1 << 1,

    /// <summary>Neither PowerShell 7 nor a coding agent is installed.</summary>
    Both = PowerShell | Agent,
}

/// <summary>
/// Carries the flags the message was chosen for next to the text, so a caller can close exactly
/// those gaps later.
/// </summary>
public sealed record SetupAdvice(SetupGap Gaps, string Message);

/// <summary>
/// Decides, from two facts, whether to say something about them on startup. Kept apart from the settings
/// window and the shell so the rule can be tested.
/// </summary>
public static class SetupAdvisor
{
    /// <summary>Whether the default shell is PowerShell 7.</summary>
    public static bool IsPowerShell7(string? shell) =>
        !string.IsNullOrEmpty(shell) && Path.GetFileName(shell).Equals("pwsh.exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// What is missing. The agent counts as missing only when it was looked for and not found; an agent
    /// that could not be looked for raises nothing.
    /// </summary>
    public static SetupGap Gaps(bool powerShell7, bool? agentFound)
        => (powerShell7 ? SetupGap.None : SetupGap.PowerShell)
         | (agentFound == false ? SetupGap.Agent : SetupGap.None);

    /// <summary>The gaps still worth raising: those not in <paramref name="closed"/>.</summary>
    public static SetupGap Open(SetupGap gaps, SetupGap closed) => gaps & ~closed;

    /// <summary>
    /// The words offered, or null when there is nothing to say.
    /// </summary>
    public static SetupAdvice? For(SetupGap gaps) => gaps switch
    {
        SetupGap.PowerShell => new(gaps, "PowerShell 7 was not found. SicTerm is running in Windows PowerShell 5.1, where some coding tools and commands fail."),
        SetupGap.Agent => new(gaps, "No coding agent was found."),
        SetupGap.Both => new(gaps, "PowerShell 7 and a coding agent were not found."),
        _ => null,
    };
}
