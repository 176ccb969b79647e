/*
 * The per-user start-at-logon entry in the registry, by RunAtStartup's rules: the entry is this
 * app's only when its command runs this executable.
 */
using Microsoft.Win32;
using Sic.Core.Shell;

namespace Sic.App;

internal static class StartupRegistration
{
    /// <summary>Whether Windows starts this executable at sign-in: the entry is ours and Task Manager has not switched it off.</summary>
    internal static bool IsOn()
    {
        using var run = Registry.CurrentUser.OpenSubKey(RunAtStartup.RunKey);
        using var approved = Registry.CurrentUser.OpenSubKey(RunAtStartup.ApprovedKey);
        return Environment.ProcessPath is { } executable
            && RunAtStartup.IsOn(run?.GetValue(RunAtStartup.ValueName) as string, approved?.GetValue(RunAtStartup.ValueName) as byte[], executable);
    }

    /// <summary>Writes or removes the entry; switching on also clears a Task Manager switch-off.</summary>
    internal static void Set(bool on)
    {
        using var run = Registry.CurrentUser.CreateSubKey(RunAtStartup.RunKey);
        using var approved = Registry.CurrentUser.OpenSubKey(RunAtStartup.ApprovedKey, writable: true);
        approved?.DeleteValue(RunAtStartup.ValueName, throwOnMissingValue: false);
        if (on) run.SetValue(RunAtStartup.ValueName, RunAtStartup.Command(Environment.ProcessPath!));
        // Switching off removes the entry only when it starts this executable, not another install's.
        else if (run.GetValue(RunAtStartup.ValueName) is string command
            && string.Equals(RunAtStartup.ExecutableOf(command), Environment.ProcessPath, StringComparison.OrdinalIgnoreCase))
            run.DeleteValue(RunAtStartup.ValueName, throwOnMissingValue: false);
    }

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
