/*
 * Finds SicTerm's record among the notification-area icon entries the caller reads from the
 * registry, and decides whether to promote it. Find keeps entries without a GUID whose id matches,
 * expands each program path with Expand, and compares the Normalize form of both paths without
 * regard to case. The known-folder lookup is passed in, so no Windows API is called here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Sic.Core.Shell;

/// <summary>
/// Where SicTerm sits among the notification area's icons, and where it should sit when it has never been
/// placed.
///
/// <para>Pure decisions only, so they can be tested.</para>
/// </summary>
public static class TrayPlacement
{
    /// <summary>Where Windows records each icon: one subkey per notification.</summary>
    public const string SettingsKey = @"Control Panel\NotifyIconSettings";

    /// <summary>
    /// Our record: the first entry without a GUID whose id is <paramref name="uid"/> and whose program,
    /// once its known folder is expanded, is <paramref name="executable"/>.
    /// </summary>
    public static Entry? Find(IEnumerable<Entry> entries, string executable, uint uid, Func<Guid, string?> knownFolder)
    {
        // The target is normalized once, outside the per-entry check.
        var target = Normalize(executable);
        return entries.FirstOrDefault(entry =>
        {
            // An entry with a null Uid never matches. uid is cast to int, so 4294967295 compares
            // as -1.
            if (entry.HasGuid || entry.Uid != (int)uid) return false;
            var path = Expand(entry.ExecutablePath, knownFolder);
            // An entry whose path cannot be expanded is skipped rather than compared.
            return path is not null && string.Equals(Normalize(path), target, StringComparison.OrdinalIgnoreCase);
        });
    }

    /// <summary>
    /// Whether an entry should be promoted: it records no promotion, so it was never placed by the user.
    /// </summary>
    public static bool ShouldPromote(Entry entry) => entry.IsPromoted is null;

    /// <summary>
    /// The folder a GUID names, with the rest of <paramref name="path"/> after it. A path that does not
    /// start with a GUID comes back as it is. Null when the path is empty, when the GUID does not parse, or
    /// when <paramref name="knownFolder"/> does not know it.
    /// </summary>
    public static string? Expand(string? path, Func<Guid, string?> knownFolder)
    {
        if (string.IsNullOrEmpty(path)) return null;
        // Only a leading brace marks a GUID. "C:\Apps\sic.exe" comes back unchanged.
        if (path[0] != '{') return path;

        var close = path.IndexOf('}');
        // The GUID runs from the start up to and including the first closing brace, so the braces
        // are part of the parsed text.
        if (close < 0 || !Guid.TryParse(path.AsSpan(0, close + 1), out var guid)) return null;

        var folder = knownFolder(guid);
        if (string.IsNullOrEmpty(folder)) return null;

        // For example, "{GUID}\SicTerm\sic.exe" with folder C:\Program Files gives C:\Program
        // Files\SicTerm\sic.exe. Removing leading backslashes before the join keeps the separator
        // from being doubled.
        return Path.Join(folder, path[(close + 1)..].TrimStart('\\'));
    }

    /// <summary>
    /// The full form of a path without a trailing backslash, so two spellings of it compare equal. A path
    /// that cannot be resolved is kept as it is.
    /// </summary>
    private static string Normalize(string path)
    {
        // For example, "C:\Apps\" and "C:\apps\..\Apps" both become "C:\Apps", and the comparison
        // that follows ignores case.
        try { return Path.GetFullPath(path).TrimEnd('\\'); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return path; }
    }

    /// <summary>
    /// One recorded icon: its program, its id, whether it is registered by GUID, and whether it is promoted.
    /// </summary>
    public sealed record Entry(string Name, string? ExecutablePath, int? Uid, bool HasGuid, int? IsPromoted);
}
