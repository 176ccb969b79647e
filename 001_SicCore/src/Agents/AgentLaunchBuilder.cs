/*
 * Turns an agent definition, a working directory and an optional session choice into a PowerShell
 * launch request. Build checks session IDs with IsExactSessionId and builds the agent's argument
 * list. It wraps that list in one script that changes directory and applies ScriptShimFallback
 * (plus OpenCodeVersionCheck for OpenCode), then runs the executable and passes on its exit code.
 * The script travels as -EncodedCommand, and the history folder reaches the child through the
 * variable picked by HistoryVariable.
 */
using System.Text;
using Sic.Core.Terminals;

namespace Sic.Core.Agents;

/// <summary>
/// Logo and Unplated are image paths that AgentIcons.Candidates accepts only when Usable;
/// BackgroundColor becomes a plate only through PlateColor.
/// </summary>
public sealed record PackagedAppLogo(string Logo, string BackgroundColor, string? Unplated = null);

public static class AgentLaunchBuilder
{
    /// <summary>
    /// Arguments come in a fixed order: the agent's own, then extraArguments, then the session
    /// flags, then the codex or opencode mode switch. Example for codex resuming ID G in D:\w:
    /// Arguments…, resume G --cd D:\w --no-daemon.
    /// </summary>
    public static TerminalLaunchRequest Build(
        string powerShell,
        AgentDefinition agent,
        string directory,
        string? resumeId = null,
        string? newSessionId = null,
        bool loadProfile = true,
        IReadOnlyList<string>? extraArguments = null)
    {
        if (resumeId is not null && newSessionId is not null)
            throw new ArgumentException("A launch cannot be both new and resumed.");
        if (resumeId is not null && !IsExactSessionId(agent.Id, resumeId))
            throw new ArgumentException("Resume requires the exact stored session ID, not a title, picker, or latest-session selector.", nameof(resumeId));
        // The new-ID check covers both the agent and the format, so an opencode ID in GUID form is
        // rejected as firmly as any codex ID.
        if (newSessionId is not null && (agent.Id is not ("claude" or "opencode") || !IsExactSessionId(agent.Id, newSessionId)))
            throw new ArgumentException("Only Claude Code and OpenCode support assigning a new conversation ID through this adapter.", nameof(newSessionId));
        var arguments = new List<string>(agent.Arguments);
        if (extraArguments is not null) arguments.AddRange(extraArguments);
        // Hermes gets chat --in only when starting fresh; a resume passes --in after --resume
        // instead, without chat.
        if (agent.Id == "hermes" && resumeId is null) arguments.AddRange(["chat", "--in", directory]);
        // Claude takes --session-id and OpenCode --session for a new ID; OpenCode also uses
        // --session to resume.
        if (newSessionId is not null) arguments.AddRange([agent.Id == "opencode" ? "--session" : "--session-id", newSessionId]);
        if (resumeId is not null) arguments.AddRange(agent.Id switch
        {
            "hermes" => ["--resume", resumeId, "--in", directory],
            "claude" => ["--resume", resumeId],
            "codex" => ["resume", resumeId, "--cd", directory],
            "opencode" => ["--session", resumeId],
            _ => throw new ArgumentException("Unknown agent identity.", nameof(agent)),
        });
        // Contains compares whole elements, so the switch is added only once even when the
        // definition or extraArguments already carry it.
        if (agent.Id == "codex" && !arguments.Contains("--no-daemon")) arguments.Add("--no-daemon");
        if (agent.Id == "opencode" && !arguments.Contains("--standalone")) arguments.Add("--standalone");
        var history = HistoryVariable(agent);
        // Every value enters the script through Literal, so quotes and spaces stay inside one
        // PowerShell string. 'Stop' makes a failing Set-Location abort before the agent starts.
        // The shim fallback comes before the call because the alias it may set outranks a .ps1
        // script of the same name when the & call resolves. The trailing exit passes on the
        // agent's exit code when it set one.
        var script = $"$ErrorActionPreference = 'Stop'; Set-Location -LiteralPath {Literal(directory)}; $env:TERMINAL_CWD = (Get-Location).ProviderPath; {ScriptShimFallback(agent.Executable)} {(agent.Id == "opencode" ? OpenCodeVersionCheck(agent.Executable) + " " : "")}& {Literal(agent.Executable)} {string.Join(" ", arguments.Select(Literal))}; if ($null -ne $LASTEXITCODE) {{ exit $LASTEXITCODE }}";
        var shellArguments = new List<string> { "-NoLogo" };
        if (!loadProfile) shellArguments.Add("-NoProfile");
        // -EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces, so the
        // script needs no escaping on the command line.
        shellArguments.AddRange(["-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(script))]);
        return new(
            powerShell,
            shellArguments,
            directory,
            120,
            30,
            new Dictionary<string, string>
            {
                ["TERM"] = "xterm-256color",
                ["COLORTERM"] = "truecolor",
                ["TERM_PROGRAM"] = "SIC",
                ["TERMINAL_CWD"] = directory,
                [history.Key] = history.Value,
            });
    }

    /// <summary>
    /// Claude and Codex get a null value when their history directory is the default home in the
    /// user profile. OpenCode's value comes from OpenCodeDataHome, which throws when the folder is
    /// not named opencode.
    /// </summary>
    public static KeyValuePair<string, string> HistoryVariable(AgentDefinition agent) => agent.Id switch
    {
        "hermes" => new("HERMES_HOME", agent.HistoryDirectory),
        "claude" => new("CLAUDE_CONFIG_DIR", IsDefaultHome(agent.HistoryDirectory, ".claude") ? null : agent.HistoryDirectory),
        "codex" => new("CODEX_HOME", IsDefaultHome(agent.HistoryDirectory, ".codex") ? null : agent.HistoryDirectory),
        "opencode" => new("XDG_DATA_HOME", OpenCodeDataHome(agent.HistoryDirectory)),
        _ => throw new ArgumentException("Unknown agent.", nameof(agent)),
    };

    /// <summary>
    /// Relative paths never count as the default. Example: with the profile at C:\Users\a,
    /// C:\Users\a\.CLAUDE\ loses its trailing separator and matches C:\Users\a\.claude, ignoring
    /// case.
    /// </summary>
    private static bool IsDefaultHome(string home, string folder)
    {
        static string Normal(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        return Path.IsPathFullyQualified(home)
            && string.Equals(Normal(home), Normal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), folder)), StringComparison.OrdinalIgnoreCase);
    }

    // Each agent only accepts its own native identifier at its own adapter
    // boundary. Neither the picker nor nicknames are exposed as resume targets.
    public static bool IsExactSessionId(string agent, string id) => agent switch
    {
        "hermes" => System.Text.RegularExpressions.Regex.IsMatch(id, @"\A(?:[0-9]{8}_[0-9]{6}_[a-zA-Z0-9]{6,32}|local-[0-9a-f]{64})\z") || Guid.TryParseExact(id, "D", out _),
        "claude" or "codex" => Guid.TryParseExact(id, "D", out _),
        // OpenCode IDs have the shape "ses_" + 12 hex digits + a 14-character
        // base62 suffix. Validate the same shape here instead of letting
        // the child process discard a caller-supplied identity.
        "opencode" => OpenCodeSessionIds.IsValid(id),
        _ => false,
    };

    // OpenCode keeps its history in a folder named opencode under the XDG data
    // home, so the variable points at that folder's parent.
    private static string? OpenCodeDataHome(string home)
    {
        // Example: D:\data\opencode\ trims to D:\data\opencode and yields D:\data. A bare relative
        // opencode has an empty parent and throws.
        var normalised = Path.TrimEndingDirectorySeparator(home);
        string? parent;
        return Path.GetFileName(normalised).Equals("opencode", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrEmpty(parent = Path.GetDirectoryName(normalised))
                ? parent
                : throw new System.IO.InvalidDataException(
                    "OpenCode's history home must be a folder named opencode: OpenCode keeps its history in the opencode folder under XDG_DATA_HOME.");
    }

    // One quick PowerShell lookup per pane adds a visible pause on every startup, so it
    // only checks when the policy would stop the shim, and even then skips the cost for
    // the many programs that never need it.
    public static string ScriptShimFallback(string executable) =>
        "$sicPolicy = ''; try { $sicPolicy = [string](Get-ExecutionPolicy) } catch { }; if ($sicPolicy -in '','Restricted','AllSigned','Default','Undefined') { $sicFound = Get-Command -Name " + Literal(executable) + " -ErrorAction SilentlyContinue | Select-Object -First 1; if ($sicFound -is [System.Management.Automation.ExternalScriptInfo]) { $sicProgram = Get-Command -Name " + Literal(executable) + " -CommandType Application -ErrorAction SilentlyContinue | Where-Object { $_.Extension -and ($_.Extension -in ($env:PATHEXT -split ';')) } | Select-Object -First 1; if ($null -ne $sicProgram) { Set-Alias -Name " + Literal(executable) + " -Value $sicProgram.Path } } };";

    /// Stops the pane with a message when OpenCode reports a version before 2.0, which has no --standalone.
    /// Checked where it runs because only the shell knows which executable it will actually launch.
    public static string OpenCodeVersionCheck(string executable) => "$sicVersion = & { $ErrorActionPreference = 'Continue'; ((& " + Literal(executable) + " '--version' 2>&1 | ForEach-Object { if ($_ -is [System.Management.Automation.ErrorRecord]) { $_.Exception.Message } else { $_ } }) | Out-String).Trim() }; $sicFound = $sicVersion -match '(\\d+)\\.\\d+\\.\\d+'; if ($sicFound) { $sicVersion = $Matches[0] }; if (-not $sicFound -or [int]$Matches[1] -lt 2) { Write-Host ('SicTerm needs OpenCode 2.0 or later, and ' + " + Literal(executable) + " + ' (' + $(foreach ($sicCommand in @(Get-Command -Name " + Literal(executable) + " -ErrorAction SilentlyContinue | Select-Object -First 1)) { if ($sicCommand -is [System.Management.Automation.AliasInfo]) { $sicCommand.Definition } else { $sicCommand.Path } }) + ') reports: ' + $sicVersion); Write-Host 'SicTerm starts OpenCode with --standalone, so its server runs in this pane; versions before 2.0 do not have it.'; Write-Host 'OpenCode 2.0 is the npm package @opencode/cli, not opencode-ai: npm install -g --allow-scripts=@opencode/cli @opencode/cli@latest'; exit 1 };";

    /// <summary>
    /// Doubles each single quote inside a single-quoted PowerShell string, so it's becomes 'it''s';
    /// PowerShell also ends such a string at a typographic quote (‘ ’ ‚ ‛), so those are doubled too.
    /// </summary>
    private static string Literal(string value) => "'" + System.Text.RegularExpressions.Regex.Replace(value, "['\u2018\u2019\u201A\u201B]", "$0$0") + "'";
}
