/*
 * The per-user start-at-logon entry in the registry, by RunAtStartup's rules: the entry is this
 * app's only when its command runs this executable.
 */
using Microsoft.Win32;
using Sic.Core.Shell;

namespace Sic.App;

internal static class StartupRegistration
{
    /// <summary>Removes the Run entry and its Task Manager flag when they start this executable;
    /// best effort, so an uninstall goes on whatever the registry says.</summary>
    internal static void TryRemoveInstalled()
    {
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunAtStartup.RunKey, writable: true);
            if (run?.GetValue(RunAtStartup.ValueName) is not string command || Environment.ProcessPath is not { } executable
                || !string.Equals(RunAtStartup.ExecutableOf(command), executable, StringComparison.OrdinalIgnoreCase)) return;
            run.DeleteValue(RunAtStartup.ValueName, throwOnMissingValue: false);
            using var approved = Registry.CurrentUser.OpenSubKey(RunAtStartup.ApprovedKey, writable: true);
            approved?.DeleteValue(RunAtStartup.ValueName, throwOnMissingValue: false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { }
    }
}
