/*
 * Builds the PowerShell argument list that installs the OSC 7501 status hook, and finds
 * user-supplied arguments that would keep the hook from running. Arguments always ends with
 * -NoExit and -EncodedCommand followed by the encoded Script. TakesTheRest scans the extra
 * arguments a caller wants to pass, so it can reject them before Arguments is built. Working and
 * Idle are the exact sequences the hook writes, with ESC at the start and BEL at the end.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Sic.Core.Shell;

/// <summary>
/// What is put in front of PowerShell so it reports, through OSC 7501, whether a command is running.
///
/// <para>The script wraps <c>global:prompt</c>, keeping whatever prompt was there before, and on the first
/// prompt also wraps <c>PSConsoleHostReadLine</c> when that function exists. Drawing the prompt reports idle;
/// a line that has been read reports working.</para>
///
/// <para>The script is passed base64-encoded in UTF-16 through <c>-EncodedCommand</c>.</para>
/// </summary>
public static class ShellStatus
{
    /// <summary>A command is running.</summary>
    public const string Working = "\x1b]7501;state=working\x07";

    /// <summary>Nothing is running.</summary>
    public const string Idle = "\x1b]7501;state=idle\x07";

    /// <summary>The hook: idle when the prompt is drawn, working once a line has been read.</summary>
    public const string Script = "$global:SicStatus = $false; $global:SicPrompt = $function:prompt; function global:prompt { $sicText = & $global:SicPrompt; if (-not $global:SicStatus -and (Get-Command -Name PSConsoleHostReadLine -CommandType Function -ErrorAction SilentlyContinue)) { $global:SicReadLine = $function:PSConsoleHostReadLine; function global:PSConsoleHostReadLine { $sicLine = & $global:SicReadLine; [Console]::Write([char]27 + ']7501;state=working' + [char]7); $sicLine }; $global:SicStatus = $true }; if ($global:SicStatus) { [Console]::Write([char]27 + ']7501;state=idle' + [char]7) }; $sicText }";

    /// <summary>
    /// The shell's arguments: <c>-NoLogo</c>, then <paramref name="extra"/>, then <c>-NoExit</c> and the hook
    /// as <c>-EncodedCommand</c>.
    /// </summary>
    public static IReadOnlyList<string> Arguments(IEnumerable<string>? extra = null)
    {
        var arguments = new List<string> { "-NoLogo" };
        // Extra arguments sit between -NoLogo and -NoExit. A null value adds nothing.
        arguments.AddRange(extra ?? []);
        arguments.Add("-NoExit");
        arguments.Add("-EncodedCommand");
        // -EncodedCommand expects base64 of UTF-16LE text, and Encoding.Unicode is UTF-16LE. Bytes
        // from UTF-8 would not decode to the script.
        arguments.Add(Convert.ToBase64String(Encoding.Unicode.GetBytes(Script)));
        return [.. arguments];
    }

    /// <summary>
    /// The first argument that takes the rest of the command line, or null: <c>-Command</c>,
    /// <c>-CommandWithArgs</c>, <c>-File</c>, <c>-EncodedCommand</c> or an abbreviation of one of them,
    /// with a slash, a dash or two dashes in front. Such an argument cannot be used, because the hook
    /// must come last.
    /// </summary>
    public static string? TakesTheRest(IEnumerable<string> extra)
    {
        const string decode = "encodedcommand";

        foreach (var arg in extra)
        {
            var s = arg.AsSpan();
            // Only text that starts with a slash, a hyphen, an en dash, an em dash or a horizontal
            // bar is read as a parameter name. Anything else, such as a value, is skipped.
            if (s.Length == 0 || s[0] is not ('/' or '-' or '–' or '—' or '―')) continue;

            s = s[1..];
            // One more dash is removed, so --file and -file read the same.
            if (s.Length > 0 && s[0] is '-' or '–' or '—' or '―') s = s[1..];

            var colon = s.IndexOf(':');
            // A value joined by a colon is cut off, so "-File:run.ps1" is checked as "file".
            if (colon >= 0) s = s[..colon];
            // A bare "-" or "-:" leaves nothing to check and is skipped.
            if (s.IsEmpty) continue;

            var word = s.ToString().ToLowerInvariant();
            // Any leading part of a name counts, so "-e", "-enc", "-f" and "-c" all match. "-c"
            // matches through "commandwithargs", which also covers "command". "ec" and "cwa" are
            // not prefixes, so they are matched by name. "-NoProfile" matches none of these.
            if (decode.StartsWith(word, StringComparison.Ordinal)
                || "commandwithargs".StartsWith(word, StringComparison.Ordinal)
                || "file".StartsWith(word, StringComparison.Ordinal)
                || word is "ec" or "cwa")
                return arg;
        }

        // Null means no argument matched. An empty sequence also gives null.
        return null;
    }
}
