/*
 * Finds a PowerShell executable to open. FindPowerShell7 checks pwsh.exe in the Program Files
 * install folder and then in each PATH folder, in order, and returns the first that exists. Find
 * uses that result and, when there is none, falls back to powershell.exe under the system
 * directory. The PATH text, Program Files folder and existence check can be passed in, so the
 * search order can be tested without real files.
 */
using System;
using System.IO;

namespace Sic.Core.Shell;

/// <summary>
/// Finds the most capable PowerShell on this PC. PowerShell 7 is preferred; Windows PowerShell is the fallback.
/// </summary>
public static class PowerShellLocator
{
    /// <summary>
    /// The PowerShell that comes with Windows. Always present, so the final fallback.
    /// </summary>
    public static string WindowsPowerShell =>
        Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");

    /// <summary>
    /// PowerShell 7 if it is installed, otherwise null. Looks in the standard install folder first, then on PATH.
    /// </summary>
    /// <remarks>
    /// <paramref name="path"/>, <paramref name="programFiles"/> and <paramref name="exists"/> exist for testing; leave them null.
    /// </remarks>
    public static string? FindPowerShell7(string? path = null, string? programFiles = null, Func<string, bool>? exists = null)
    {
        // The default check is File.Exists. A test can pass its own check and use made-up paths.
        exists ??= File.Exists;

        var installed = Path.Combine(programFiles ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                     "PowerShell", "7", "pwsh.exe");
        if (exists(installed)) return installed;

        // A missing PATH variable becomes an empty string, so the loop does nothing and the method
        // returns null.
        foreach (var folder in (path ?? Environment.GetEnvironmentVariable("PATH") ?? "")
                             .Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // Spaces and quotes around an entry are removed, so " \"C:\\Tools\" " becomes
            // C:\Tools. An entry that held only quotes ends up empty and is skipped.
            var entry = folder.Trim().Trim('"');
            if (entry.Length == 0) continue;
            string candidate;
            try { candidate = Path.GetFullPath(Path.Combine(entry, "pwsh.exe")); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                continue; // An unusable PATH entry must not stop PowerShell 5.1 from opening.
            }
            // The first folder that holds pwsh.exe wins, so PATH order decides when there are
            // several copies.
            if (exists(candidate)) return candidate;
        }

        return null;
    }

    /// <summary>PowerShell 7 if present, otherwise Windows PowerShell. Null only if neither exists.</summary>
    public static string? Find()
    {
        var shell = FindPowerShell7();
        if (shell is not null) return shell;
        return File.Exists(WindowsPowerShell) ? WindowsPowerShell : null;
    }
}
