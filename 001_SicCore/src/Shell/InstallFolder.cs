/*
 * Answers whether a folder accepts new files by actually creating one there.
 */
namespace Sic.Core.Shell;

/// <summary>Where the installer can put a folder a shell tool's <c>PATH</c> change is wanted in.</summary>
public static class InstallFolder
{
    /// <summary>True if the installing user may write in <paramref name="folder"/>.</summary>
    public static bool IsWritable(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return false;
        try
        {
            // The probe file gets a new random name, is opened with CreateNew and DeleteOnClose,
            // and is closed at once, so no existing file is touched. Exceptions other than the two
            // caught propagate to the caller.
            using (new FileStream(Path.Combine(folder, ".sicterm-write-" + Guid.NewGuid().ToString("N")),
                FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { }
            return true;
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }
}
