/*
 * Turns folder paths into short display labels and timestamps into relative phrases, and opens
 * folders in Explorer. Leaf returns the final folder name. Shorten hides the middle of a path
 * behind an ellipsis, and Fit asks a caller-supplied test for the longest Shorten result that
 * fits.
 */
using System.Diagnostics;

namespace Sic.App;

/// <summary>
/// The display conventions used by tabs and their overflow rows.
/// </summary>
/// <remarks>
/// The trailing separator must be trimmed before reading the name, or every
/// directory presents as anonymous instead of by its final folder.
/// </remarks>
internal static class Paths
{
    /// <summary>Reveals the given folder in Explorer, detached so the app keeps no handle on it.</summary>
    internal static void OpenInExplorer(string folder) =>
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });

    internal static string Leaf(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        // A root such as C:\ keeps its separator after trimming, so GetFileName returns empty and
        // the path itself is returned; C:\Projects\app\ yields app.
        string name = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
        return name.Length > 0 ? name : path;
    }

    /// <summary>
    /// Drive head and leaf survive; interior collapses into a one-cell ellipsis.
    /// </summary>
    /// <remarks>
    /// Anchoring on the leaf lets the eye skip to "does this tab hold the
    /// directory I mean" without parsing depth.
    /// </remarks>
    internal static string Shorten(string path, int keepTail = 2)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        string trimmed = Path.TrimEndingDirectorySeparator(path);
        string[] segments = trimmed.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);

        // Nothing collapses unless an interior segment would be hidden: with keepTail 2, C:\a\b\c
        // stays whole, while C:\a\b\c\d becomes C:\…\c\d.
        if (segments.Length <= keepTail + 2)
        {
            return trimmed;
        }

        // Rejoins with backslashes, so forward slashes in the input come out as backslashes.
        return $"{segments[0]}\\…\\{string.Join('\\', segments[^keepTail..])}";
    }

    /// <summary>
    /// The deepest tail that still fits and preserves the drive root.
    /// </summary>
    /// <remarks>
    /// Falls back to the leaf alone when no longer tail fits.
    /// </remarks>
    internal static string Fit(string path, Func<string, bool> fits)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        string trimmed = Path.TrimEndingDirectorySeparator(path);

        if (fits(trimmed))
        {
            return trimmed;
        }

        // Starting at segment count minus three makes the first candidate hide two interior
        // segments, because keeping one more tail segment would return the whole path, which was
        // already tested. For C:\a\b\c\d\e it tries C:\…\c\d\e, then C:\…\d\e.
        int shown = trimmed.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries).Length - 3;

        for (int keep = shown; keep > 1; keep--)
        {
            string candidate = Shorten(trimmed, keep);

            if (fits(candidate))
            {
                return candidate;
            }
        }

        // Keeps the drive head and the leaf, and is returned without calling fits; paths of three
        // or fewer segments come back whole.
        return Shorten(trimmed, 1);
    }

    /// <summary>How long ago a transcript was written, in the words Explorer would use.</summary>
    internal static string RelativeTime(DateTimeOffset instant, DateTimeOffset? now = null)
    {
        DateTimeOffset current = now ?? DateTimeOffset.Now;
        DateTimeOffset local = instant.ToLocalTime();
        TimeSpan ago = current - instant;

        // A negative difference, from an instant in the future, also lands here.
        if (ago < TimeSpan.FromMinutes(1))
        {
            return "Just now";
        }

        if (ago < TimeSpan.FromHours(1))
        {
            return $"{(int)ago.TotalMinutes} min ago";
        }

        // Hour counts are truncated and used only on the same local day, so three hours ago across
        // midnight reads Yesterday instead.
        if (ago < TimeSpan.FromHours(24) && local.Date == current.ToLocalTime().Date)
        {
            return $"{(int)ago.TotalHours} h ago";
        }

        if (local.Date == current.ToLocalTime().Date.AddDays(-1))
        {
            return "Yesterday";
        }

        return local.Year == current.Year ? local.ToString("MMM d") : local.ToString("MMM d, yyyy");
    }
}
