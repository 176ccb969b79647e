/*
 * Decides whether two path strings name one directory. Full spellings are compared
 * case-insensitively first; after that, each path is opened through kernel32 and the final system
 * paths are compared. Resolved gives null off Windows, when opening fails and on the caught
 * exceptions, and Same treats null on either side as different. Normalize also builds
 * CreationTurns keys.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Sic.Core.Sessions;

/// <summary>
/// Recognizes a working directory again when the operating system spells it differently across runs, such as
/// Windows' short 8.3 alias against the long name.
/// </summary>
public static class FolderIdentity
{
    private const uint ReadAttributes = 0x80, ShareAll = 0x7, OpenExisting = 3, BackupSemantics = 0x2000000;

    /// <summary>Opens a path for reading its attributes only; backup semantics allow opening a directory.</summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

    /// <summary>The final path of an open handle, with every alias resolved.</summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle file, [Out] char[]? path, uint length, uint flags);

    /// <summary>Whether both paths name the same directory — by spelling first, then by their resolved paths; <c>false</c> when either is blank or can't be resolved.</summary>
    public static bool Same(string? first, string? second)
    {
        // Blank input never matches, not even blank against blank.
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
        {
            return false;
        }

        if (string.Equals(Normalize(first), Normalize(second), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The second path is resolved only after the first succeeds, sparing a system call when
        // the first can't be opened.
        var firstTarget = Resolved(first);
        if (firstTarget is not null)
        {
            var secondTarget = Resolved(second);
            if (secondTarget is not null)
            {
                return string.Equals(firstTarget, secondTarget, StringComparison.OrdinalIgnoreCase);
            }
        }

        return false;
    }

    /// <summary>The full path without a trailing separator, or the path as given when it can't be made full.</summary>
    public static string Normalize(string path)
    {
        // GetFullPath resolves a relative path against the current directory. On the caught
        // exceptions the input returns unchanged, so a malformed path still compares by its own
        // spelling.
        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return path; }
    }

    /// <summary>
    /// The path as the system resolves it, with long names and without the <c>\\?\</c> prefix — or <c>null</c>
    /// off Windows, when the path doesn't exist, or when it can't be opened.
    /// </summary>
    public static string? Resolved(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            // Backup semantics is what lets CreateFileW open a directory; using disposes the
            // handle on every return.
            using var handle = CreateFileW(Normalize(path), ReadAttributes, ShareAll, IntPtr.Zero, OpenExisting, BackupSemantics, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                return null;
            }

            var buffer = new char[512];
            var length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Length, 0);
            // When the buffer is too small, the call returns the size needed including the
            // terminator, so one larger buffer is tried. A zero or still-too-large length then
            // means failure.
            if (length >= buffer.Length)
            {
                buffer = new char[(int)length + 1]; // the path is longer than the first buffer
                length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Length, 0);
            }

            if (length == 0 || length >= buffer.Length)
            {
                return null;
            }

            var resolved = new string(buffer, 0, (int)length);
            // Removing the extended-length prefix makes the result match ordinary spellings.
            // Dropping eight characters turns \\?\UNC\server\share into \\server\share, and
            // dropping four turns \\?\C:\x into C:\x.
            if (resolved.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
            {
                resolved = @"\\" + resolved[8..];
            }
            else if (resolved.StartsWith(@"\\?\", StringComparison.Ordinal))
            {
                resolved = resolved[4..];
            }

            return Path.TrimEndingDirectorySeparator(resolved);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
