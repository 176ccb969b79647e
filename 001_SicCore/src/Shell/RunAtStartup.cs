/*
 * Builds the command stored in the Run registry value and decides whether that entry will start
 * SicTerm. The caller reads the registry and passes the values in. IsOn first checks the
 * StartupApproved bytes with Approved, then pulls the program out of the Run command with
 * ExecutableOf and compares it with our executable.
 */
using System;

namespace Sic.Core.Shell;

/// <summary>
/// Pure decisions for starting at sign-in, kept apart from the registry so they can be tested.
/// </summary>
public static class RunAtStartup
{
    /// <summary>Where Windows reads programs that start at sign-in.</summary>
    public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Where Task Manager's Startup tab records that you switched a program off. A program can be listed
    /// in <see cref="RunKey"/> and still not start, because this flag is set.
    /// </summary>
    public const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

    /// <summary>The name SicTerm stores its entry under.</summary>
    public const string ValueName = "SicTerm";

    /// <summary>The command to store. Quoted, so a path with spaces still resolves to one file.</summary>
    public static string Command(string executable) => '"' + executable + '"';

    /// <summary>
    /// The program a startup command runs, or null if the command is empty or cannot be read.
    /// Handles both a quoted path and a bare one.
    /// </summary>
    public static string? ExecutableOf(string? command)
    {
        var text = (command ?? "").Trim();
        if (text.Length == 0) return null;
        // A bare command ends at the first space, so "C:\Sic\sic.exe --tray" gives C:\Sic\sic.exe.
        if (text[0] != '"') return text.Split(' ')[0];
        var close = text.IndexOf('"', 1);
        // Requiring close > 1 rejects a lone quote and an empty pair: "\"\"" puts close at 1 and
        // gives null. "\"C:\\a b\\s.exe\" -x" gives C:\a b\s.exe.
        return close > 1 ? text[1..close] : null;
    }

    /// <summary>
    /// Whether Windows will start the program. True with no state value, meaning Windows has never been
    /// asked, which starts the program like any other.
    /// </summary>
    public static bool Approved(byte[]? state) => state is not { Length: > 0 } || (state[0] & 1) == 0;

    /// <summary>Whether the entry will run SicTerm: its program is ours, and Task Manager has not switched it off.</summary>
    public static bool IsOn(string? command, byte[]? state, string executable)
    {
        // Approved treats a clear low bit in the first byte as switched on. For example, a first
        // byte of 2 gives true and 3 gives false. A null or empty state counts as on.
        if (!Approved(state)) return false;
        var inCharge = ExecutableOf(command ?? "");
        // The comparison ignores case, but the paths are compared as written and are not resolved
        // to full form first.
        return inCharge is not null && string.Equals(inCharge, executable, StringComparison.OrdinalIgnoreCase);
    }
}
