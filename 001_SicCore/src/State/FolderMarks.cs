/*
 * Whether one folder lies inside another, compared on their normalized spellings, ignoring case.
 */
namespace Sic.Core.State;

public static class FolderMarks
{
    /// <summary>Whether <paramref name="path"/> is <paramref name="root"/> itself or a folder below it.</summary>
    public static bool IsUnder(string root, string path)
    {
        var parent = PinnedFolders.Normalize(root);
        var child = PinnedFolders.Normalize(path);
        if (parent.Length == 0 || child.Length == 0) return false;
        if (child.Equals(parent, StringComparison.OrdinalIgnoreCase)) return true;
        // A drive root already ends with its separator.
        var prefix = parent.EndsWith('\\') ? parent : parent + '\\';
        return child.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }
}
