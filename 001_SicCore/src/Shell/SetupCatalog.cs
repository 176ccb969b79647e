/*
 * Holds the texts, install commands and item records behind the setup view. Command picks the
 * command text for an id. The powershell and node commands need winget and return null without it,
 * opencode returns null without npm, and the other ids ignore both flags. Item looks up a record
 * by id in Items only, so Node and Winget, which are kept outside that list, are never found
 * through it. KnownProgram and ClaudeFolder build the paths where claude and codex are expected
 * from the profile and local app data folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Sic.Core.Shell;

/// <summary>One thing SicTerm needs, or an agent SicTerm can run.</summary>
public sealed record SetupItem(string Id, string Name, string Line, string Detail, Uri Page);

/// <summary>
/// Installing what SicTerm needs.
///
/// <para>Nothing here runs anything: <see cref="Command"/> only gives the text placed at the prompt, and the
/// user presses Enter.</para>
/// </summary>
public static class SetupCatalog
{
    /// <summary>The shell an install runs in.</summary>
    public const string PowerShell = "powershell";

    public const string Heading = "Get set up";

    public const string ShellLabel = "PowerShell";

    public const string AgentsLabel = "Coding agents · only one is needed";

    /// <summary>
    /// Differs from PopupFootnote only in saying "the command" rather than "this command".
    /// </summary>
    public const string Footnote = "Install opens a new PowerShell tab with the command. Press Enter to install.";

    public const string PopupFootnote = "Install opens a new PowerShell tab with this command. Press Enter to install.";

    /// <summary>
    /// What PowerShell asks while winget installs: first NuGet, then PSGallery.
    /// </summary>
    public const string WingetQuestions =
        "PowerShell asks two questions during the install. The first adds NuGet, which PowerShell uses to download modules. "
        + "The second calls PSGallery an untrusted repository. PSGallery is the PowerShell Gallery, run by Microsoft, and every PC lists it as untrusted until that is changed. "
        + "The WinGet module comes from Microsoft. Y answers both. Choosing N cancels the install.";

    /// <summary>What the typed footnote says once winget and the command are there.</summary>
    public const string TypedWinget = "Press Enter to install. Answer Y to both of PowerShell's questions.";

    public const string OpenCodeNeedsNode =
        "Node.js is not installed. It installs for all users, so Windows asks for admin rights during setup.";

    public const string PowerShellInstalled = "PowerShell 7 is installed. New tabs run in it.";

    public const string NodeInstalled = "Node.js is installed. OpenCode can be installed now.";

    /// <summary>Under the arguments box, which only ever concerns PowerShell.</summary>
    public const string ShellArgumentsNote = "For PowerShell tabs only. Agents start without them.";

    /// <summary>What a coding agent's footnote says, bare.</summary>
    public const string Typed = "Press Enter to install.";

    /// <summary>
    /// What the agent footnote carries while claude's folder is not on PATH.
    /// </summary>
    public const string ClaudeOffPath =
        "Installed. Its folder is not on PATH, so claude works in SicTerm but not in other terminals.";

    public const string ClaudeOffPathNotice =
        "Claude Code is installed. Add to PATH lets Claude start from any folder in other terminals too. SicTerm starts it either way.";

    public const string ClaudeOnPathNotice = "Added. New tabs and other terminals find claude.";

    /// <summary>Installs winget through the Microsoft.WinGet.Client module.</summary>
    public const string WingetCommand =
        "powershell -ExecutionPolicy Bypass -c \"Install-Module Microsoft.WinGet.Client -Scope CurrentUser; Repair-WinGetPackageManager\"";

    /// <summary>
    /// For example, StepFootnote("Node.js", "OpenCode") is the NodeFootnote text, which ends
    /// "OpenCode can be installed once Node.js is found."
    /// </summary>
    public static string StepFootnote(string step, string then) =>
        $"Install {step} opens a new PowerShell tab with this command. Press Enter to install. {then} can be installed once {step} is found.";

    /// <summary>
    /// For example, NeedsWinget("PowerShell 7") ends "PowerShell 7 installs through it."
    /// </summary>
    public static string NeedsWinget(string name) =>
        $"winget, Microsoft's package installer, is not installed. {name} installs through it.";

    public static string WingetInstalled(string then) => $"winget is installed. {then} can be installed now.";

    public static string AgentInstalled(string name) => $"{name} is installed. More agents can be installed from Settings → Agents.";

    /// <summary>
    /// For example, "-File" gives "-File cannot be used here: SicTerm adds its own command last."
    /// </summary>
    public static string ShellArgumentTakesTheRest(string argument) =>
        $"{argument} cannot be used here: SicTerm adds its own command last.";

    /// <summary>
    /// Searches Items in order and needs an exact, case-sensitive id match. An unknown id returns
    /// null, and so do "node" and "winget", which are not in the list.
    /// </summary>
    public static SetupItem? Item(string id) => Items.FirstOrDefault(item => item.Id == id);

    /// <summary>
    /// The install command for an item, or null when there is none, or when it needs winget or npm and that
    /// is missing. The text is placed at the prompt and is never run.
    /// </summary>
    public static string? Command(string id, bool winget, bool npm) => id switch
    {
        PowerShell when winget => "winget install --id Microsoft.PowerShell --source winget",
        "claude" => "irm https://claude.ai/install.ps1 | iex",
        "codex" => "powershell -ExecutionPolicy ByPass -c \"irm https://chatgpt.com/codex/install.ps1 | iex\"",
        "opencode" when npm => "npm.cmd install -g --allow-scripts=@opencode/cli @opencode/cli@latest",
        "node" when winget => "winget install --id OpenJS.NodeJS.LTS --source winget",
        "winget" => WingetCommand,
        "hermes" => "iex (irm https://hermes-agent.nousresearch.com/install.ps1)",
        _ => null,
    };

    /// <summary>
    /// Static fields are set once, in the order they are written, when the type is first used.
    /// </summary>
    public static readonly string NodeFootnote = StepFootnote("Node.js", "OpenCode");

    /// <summary>
    /// Not in Items. It is a prerequisite for opencode, and its Command case needs winget.
    /// </summary>
    public static readonly SetupItem Node = new("node", "Node.js", "Needed by OpenCode, which installs through npm.", "Node.js installs for all users and needs admin rights; Windows asks for them when it starts.", new Uri("https://nodejs.org/en/download"));

    /// <summary>
    /// Not in Items. Command always returns WingetCommand for this id, whatever the flags say.
    /// </summary>
    public static readonly SetupItem Winget = new("winget", "winget", "Microsoft's package installer.", "Comes with Windows 10 and 11, but not with Windows Sandbox, LTSC or Server editions.", new Uri("https://learn.microsoft.com/windows/package-manager/winget/"));

    /// <summary>
    /// Every id in this list has its own case in Command. The list order is the order shown.
    /// </summary>
    public static readonly IReadOnlyList<SetupItem> Items =
    [
        new(PowerShell, "PowerShell 7", "Recommended. PowerShell 5.1 works, but many tools require 7.", "Windows comes with PowerShell 5.1, which dates from 2016. PowerShell 7 is the current version from Microsoft and installs beside it. In 5.1, npm and some commands written for 7 fail.", new Uri("https://learn.microsoft.com/powershell/scripting/install/install-powershell-on-windows")),
        new("claude", "Claude Code", "From Anthropic. Needs a paid Claude plan or a Console account.", "Anthropic's coding agent.", new Uri("https://code.claude.com/docs/en/setup")),
        new("codex", "Codex", "From OpenAI. Needs a paid ChatGPT plan or an API key.", "OpenAI's coding agent.", new Uri("https://developers.openai.com/codex/cli")),
        new("hermes", "Hermes", "Open source, from Nous Research. Works with most model providers.", "An open-source agent from Nous Research. Its installer downloads Git, Python and the agent, which takes several minutes.", new Uri("https://hermes-agent.nousresearch.com/docs/getting-started/installation")),
        new(
            "opencode",
            "OpenCode",
            "Open source. Works with most model providers. Needs Node.js.",
            "An open-source coding agent. It has no Windows installer, so it installs through npm, which comes with Node.js.",
            new Uri("https://opencode.ai/docs")),
    ];

    /// <summary>
    /// Where a known agent installs its program, or null for any other id.
    /// </summary>
    public static string? KnownProgram(string id, string userProfile, string localAppData) => id switch
    {
        "claude" => Path.Combine(ClaudeFolder(userProfile), "claude.exe"),
        "codex" => Path.Combine(localAppData, "Programs", "OpenAI", "Codex", "bin", "codex.exe"),
        _ => null,
    };

    public static string ClaudeFolder(string userProfile) => Path.Combine(userProfile, ".local", "bin");
}
