/*
 * Checks whether each configured agent command resolves on the local machine, using PowerShell's
 * Get-Command in a hidden process and never running the commands themselves. ProbeAsync builds a
 * script from the agent definitions, with each value quoted by SingleQuote, and starts the shell
 * found through PowerShellPath. It waits up to twenty seconds and parses the output line that
 * carries a per-call marker into DetectedAgent records. A failed start, a timeout, a nonzero exit
 * code or a missing marker line each end in an exception.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Sic.Core.Agents;
using Sic.Core.Shell;

namespace Sic.App;

/// <summary>Detects local agent programs without executing user-configured commands.</summary>
internal static class AgentDetection
{
    /// <summary>
    /// The locator runs again on every access, so each probe looks up the shell afresh.
    /// </summary>
    internal static string PowerShellPath =>
        PowerShellLocator.Find()
        ?? throw new FileNotFoundException("Neither PowerShell 7 (pwsh.exe) nor Windows PowerShell (powershell.exe) was found.");

    /// <summary>Asks PowerShell for exactly one answer per configured agent; it never runs the configured command itself.</summary>
    internal static async Task<IReadOnlyList<DetectedAgent>> ProbeAsync(IEnumerable<AgentDefinition> agents)
    {
        // Each agent becomes a hashtable literal, and the literals are joined into an array. For
        // example, Id "a" with Executable "b" gives @{Id='a';Command='b'}.
        var definitions = string.Join(",", agents.Select(agent => $"@{{Id={SingleQuote(agent.Id)};Command={SingleQuote(agent.Executable)}}}"));
        // A fresh marker lets the result line be told apart from any other text that profiles or
        // modules print.
        var marker = "SIC_" + Guid.NewGuid().ToString("N") + ":";

        // An alias resolves to its target. A function or filter is replaced by an application or
        // script of the same name when one exists. The command is available only if the target is
        // not a function or filter and, when it has a path, that file exists.
        var script = "[Console]::OutputEncoding=New-Object System.Text.UTF8Encoding $false; " +
            $"$rows=@(foreach($definition in @({definitions})) {{ $command=Get-Command -Name $definition.Command -ErrorAction SilentlyContinue | " +
            "Select-Object -First 1; $program=Get-Command -Name $definition.Command -CommandType Application,ExternalScript -ErrorAction SilentlyContinue | " +
            "Select-Object -First 1; $target=$command; if ($command -is [System.Management.Automation.AliasInfo]) { $target=$command.ResolvedCommand }; " +
            "if ($null -ne $target -and ($target.CommandType -in 'Function','Filter') -and ($null -ne $program)) { $target=$program }; " +
            "$path=if ($null -ne $target -and ($target.CommandType -in 'Application','ExternalScript')) { [string]$target.Path } else { $null }; " +
            "$available=($null -ne $target) -and ($target.CommandType -notin 'Function','Filter') -and (($null -eq $path) -or (Test-Path -LiteralPath $path -PathType Leaf)); " +
            "$definitionText=if ($command -is [System.Management.Automation.AliasInfo]) { [string]$command.Definition } elseif ($command -is [System.Management.Automation.FunctionInfo]) { [string]$command.ScriptBlock.File } else { $null }; " +
            "[pscustomobject]@{Id=$definition.Id;Available=$available;Path=$path;Kind=$(if ($null -ne $command) { [string]$command.CommandType } else { $null });Definition=$definitionText;Module=$(if ($null -ne $command) { [string]$command.ModuleName } else { $null })} }); " +
            "[Console]::WriteLine(" + SingleQuote(marker) + "+(ConvertTo-Json -InputObject $rows -Compress))";

        var startInfo = new ProcessStartInfo(PowerShellPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8
        };
        startInfo.ArgumentList.Add("-NoLogo");
        startInfo.ArgumentList.Add("-EncodedCommand");
        // -EncodedCommand takes Base64 of UTF-16LE text, so the script needs no quoting on the
        // command line.
        startInfo.ArgumentList.Add(Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script)));

        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Could not start tool detection.");
        process.StandardInput.Close();
        // Both streams are drained before the wait, so a full pipe cannot stall the child process.
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        try
        {
            await process.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            // Killing the whole process tree also stops any child processes the shell started.
            process.Kill(entireProcessTree: true);
            throw new TimeoutException("Tool detection timed out after 20 seconds.");
        }

        var text = await output;
        await errors;
        // Splitting on '\n' leaves a trailing '\r', which the JSON reader accepts as whitespace.
        var row = text.Split('\n').LastOrDefault(value => value.StartsWith(marker, StringComparison.Ordinal));
        if (process.ExitCode != 0 || row is null)
            throw new InvalidOperationException("Tool detection returned no usable result from the commands in Settings.");

        // Property names match case-insensitively, and a JSON null gives an empty list.
        return JsonSerializer.Deserialize<List<DetectedAgent>>(row[marker.Length..], new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? new List<DetectedAgent>();
    }

    /// <summary>An agent the probe did not find on PATH is found where its installer puts it (SetupCatalog.KnownProgram).</summary>
    internal static IReadOnlyList<DetectedAgent> WithKnownPrograms(IReadOnlyList<DetectedAgent> detected, Func<string, bool> exists) =>
        [.. detected.Select(found => !found.Available && KnownProgram(found.Id) is { } known && exists(known) ? found with { Available = true, Path = known } : found)];

    /// <summary>The agent as it starts: from its known install folder when that is where it was found.</summary>
    internal static AgentDefinition Launchable(AgentDefinition agent, IReadOnlyList<DetectedAgent> detected) =>
        KnownProgram(agent.Id) is { } known && detected.Any(found => found.Id == agent.Id && found.Path == known) ? agent with { Executable = known } : agent;

    private static string? KnownProgram(string id) => SetupCatalog.KnownProgram(id, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

    /// <summary>Single-quote a literal for PowerShell without escaping broader command characters.</summary>
    internal static string SingleQuote(string text) =>
        "'" + Regex.Replace(text, "['\u2018\u2019\u201A\u201B]", "$0$0") + "'";
}

/// <summary>One agent's answer from the probe: whether its command resolves, and to what.</summary>
internal sealed record DetectedAgent(string Id, bool Available, string? Path, string? Kind, string? Definition, string? Module);
