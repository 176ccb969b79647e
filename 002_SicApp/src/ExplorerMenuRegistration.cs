/*
 * Maintains the terminal's Explorer context-menu entries in the current user's registry hive in
 * one of two modes: package mode, which writes a package root and a drive key and installs the
 * identity package, or classic mode, which writes the classic key set. RegisterAsync builds menu
 * items from the enabled agents plus a PowerShell item. It tries package mode when the package
 * files are present on an x64 OS and falls back to classic mode on any other failure except
 * out-of-memory. Mode detects which registration exists, and ExpectedEntries, IsCurrent and
 * Refresh build on it to compare or rewrite entries. The installed-app entry points swallow errors
 * so launching and uninstalling carry on.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Sic.Core.Agents;
using Sic.Core.Shell;
using Sic.Core.State;
using Windows.ApplicationModel;
using Windows.Management.Deployment;

namespace Sic.App;

/// <summary>
/// Registers the Explorer context menu, either through the identity package
/// or through the classic per-user registry roots.
/// </summary>
internal static class ExplorerMenuRegistration
{
    /// <summary>
    /// Mode is the registration actually written; PackageProblem holds the failed package attempt's
    /// exception message and is null when package mode succeeded or was never tried.
    /// </summary>
    /// <summary>Set by --without-identity: the classic menu is written even where the package could be.</summary>
    internal static bool WithoutIdentity { get; set; }

    internal sealed record Result(
        ExplorerMenuMode   Mode,
        string? PackageProblem);

    /// <summary>
    /// Every non-x64 OS takes the classic route, as does an install missing either file beside the
    /// executable, and a start with --without-identity.
    /// </summary>
    internal static bool PackageAvailable(string executablePath)
    {
        if (WithoutIdentity || RuntimeInformation.OSArchitecture != Architecture.X64) return false;
        var directory = Path.GetDirectoryName(executablePath)!;
        // The identity package counts only when it is signed by the publisher it names.
        return ExplorerCommandProbe.PackageSignedBy(directory, ExplorerMenu.PackagePublisher) == true &&
               File.Exists(Path.Combine(directory, ExplorerMenu.CommandFileName));
    }

    internal static async Task<Result> RegisterAsync(
        string? executablePath,
        IEnumerable<AgentDefinition> agents,
        Func<string, AgentIconSource?>? iconSource = null,
        Func<string, string?>? libraryIcon = null)
    {
        // Built once before choosing a mode, so the package attempt and the classic fallback write
        // the same items.
        var items = Items(executablePath, agents, iconSource, libraryIcon);
        string? packageProblem = null;
        if (PackageAvailable(executablePath))
        {
            try
            {
                // Classic roots are cleared first, so a successful package registration leaves
                // only one set of entries.
                DeleteClassic();
                Write(PackageModeEntries(executablePath, items), PackageModeRoots);
                // Runs after the registry write, so if deployment throws, the catch below must
                // delete the package root it left.
                await RegisterPackageAsync(executablePath);
                return new(ExplorerMenuMode.Package, null);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                packageProblem = exception.Message;
                // Remove a package root, if one was written, and fall back to the classic menu.
                Registry.CurrentUser.DeleteSubKeyTree(ExplorerMenu.RootKey, throwOnMissingSubKey: false);
            }
        }

        // Reached when the package files are absent or package mode failed; installed identity
        // packages go first, and if their removal throws, no classic entries are written.
        await RemovePackageAsync();
        // Write wipes each classic root before writing, so items from a previous agent list
        // disappear.
        Write(ClassicEntries(executablePath, items), ExplorerMenu.Keys.ToArray());
        return new(ExplorerMenuMode.Classic, packageProblem);
    }

    /// <summary>
    /// Package mode writes package-specific entries under RootKey plus ordinary entries under the
    /// drive key only.
    /// </summary>
    private static IReadOnlyList<RegistryValue> PackageModeEntries(
        string executablePath, List<MenuItem> items) =>
        ExplorerMenu.PackageEntries(executablePath, items, ExplorerMenu.RootKey, MarkIcon(executablePath))
            .Concat(ExplorerMenu.Entries(executablePath, items, [ExplorerMenu.DriveKey], MarkIcon(executablePath)))
            .ToArray();

    private static IReadOnlyList<RegistryValue> ClassicEntries(
        string? executablePath, List<MenuItem> items) =>
        ExplorerMenu.Entries(executablePath, items, MarkIcon(executablePath));

    /// <summary>
    /// The file name depends on whether Windows uses light menus, so a theme change alters the
    /// expected entries and IsCurrent reports false until Refresh rewrites them.
    /// </summary>
    internal static string MarkIcon(string executablePath) =>
        Path.Combine(Path.GetDirectoryName(executablePath)!, "Assets", "brand",
            ExplorerMenu.MarkFileFor(ShellIcons.LightMenus()));

    /// <summary>
    /// Clears both modes whichever is present; every registry deletion tolerates missing keys.
    /// </summary>
    internal static async Task UnregisterAsync()
    {
        DeleteClassic();
        Registry.CurrentUser.DeleteSubKeyTree(ExplorerMenu.RootKey, throwOnMissingSubKey: false);
        await RemovePackageAsync();
    }

    /// <summary>
    /// The executable named by whichever registration is present.
    /// </summary>
    internal static string? RegisteredExecutable()
    {
        switch (Mode())
        {
            // Only the first classic key is read.
            case ExplorerMenuMode.Classic: return ReadExecutable(ExplorerMenu.Keys[0]);
            case ExplorerMenuMode.Package: return ReadExecutable(ExplorerMenu.RootKey);
            default: return null;
        }
    }

    internal static string? ReadExecutable(string keyPath)
    {
        using var key = Registry.CurrentUser.OpenSubKey(ExplorerMenu.NewSessionCommandKey(keyPath));
        // The default value of the new-session command key holds a command line; a missing or
        // non-string value yields null.
        return (key?.GetValue("") as string) is { } command ? ExplorerMenu.ExecutableOf(command) : null;
    }

    /// <summary>
    /// Packaged wins without inspecting the classic roots.
    /// </summary>
    internal static ExplorerMenuMode Mode()
    {
        // Presence of a string Icon value decides the mode, not its content; a non-string Icon
        // counts as absent.
        if (ReadIcon(ExplorerMenu.RootKey) is not null) return ExplorerMenuMode.Package;
        return ReadIcon(ExplorerMenu.Keys[0]) is not null
            ? ExplorerMenuMode.Classic
            : ExplorerMenuMode.None;
    }

    /// <summary>
    /// Items and entries are rebuilt for the mode now registered; with nothing registered, classic
    /// entries are produced.
    /// </summary>
    internal static IReadOnlyList<RegistryValue> ExpectedEntries(
        string? executablePath,
        IEnumerable<AgentDefinition> agents,
        Func<string, AgentIconSource?>? iconSource = null,
        Func<string, string?>? libraryIcon = null) =>
        Mode() == ExplorerMenuMode.Package
            ? PackageModeEntries(executablePath, Items(executablePath, agents, iconSource, libraryIcon))
            : ClassicEntries(executablePath, Items(executablePath, agents, iconSource, libraryIcon));

    /// <summary>
    /// Only rewrites registry keys and never redeploys the package; with mode None it recreates the
    /// classic menu.
    /// </summary>
    internal static void Refresh(IReadOnlyList<RegistryValue> entries) =>
        Write(entries, Mode() == ExplorerMenuMode.Package ? PackageModeRoots : ExplorerMenu.Keys.ToArray());

    /// <summary>
    /// True only when every expected value exists with an equal value and no unexpected verb subkey
    /// sits under any root's shell key.
    /// </summary>
    internal static bool IsCurrent(IReadOnlyList<RegistryValue> entries)
    {
        foreach (var entry in entries)
        {
            using var key = Registry.CurrentUser.OpenSubKey(entry.Key);
            var value = key?.GetValue(entry.Name ?? "");
            // object.Equals also compares runtime types, so a value read back with a different
            // registry type than expected counts as changed.
            if (value is null || !Equals(value, entry.Value)) return false;
        }

        // Keys containing \shell\ are verb keys; the rest are roots. Entries for X and X\shell\a
        // make X a root, and a leftover X\shell\old then returns false.
        var expected = entries.Select(entry => entry.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var key in entries.Select(entry => entry.Key).Where(key => !key.Contains(@"\shell\", StringComparison.OrdinalIgnoreCase)).Distinct())
        {
            using var shell = Registry.CurrentUser.OpenSubKey($"{key}\\shell");
            // A root with no shell subkey also counts as out of date.
            if (shell is null || shell.GetSubKeyNames().Any(name => !expected.Contains($"{key}\\shell\\{name}"))) return false;
        }
        return true;
    }

    /// <summary>
    /// Each root is deleted whole before writing; a failure partway leaves the roots partly
    /// written, and a null Name sets the key's default value.
    /// </summary>
    internal static void Write(
        IReadOnlyList<RegistryValue> entries, params string[] roots)
    {
        foreach (var root in roots)
            Registry.CurrentUser.DeleteSubKeyTree(root, throwOnMissingSubKey: false);
        foreach (var entry in entries)
        {
            // CreateSubKey returns null when creation fails, which is turned into an exception so
            // the caller sees the failing key.
            using var key = Registry.CurrentUser.CreateSubKey(entry.Key, writable: true)
                ?? throw new InvalidOperationException("The registry key could not be created: " + entry.Key);
            key.SetValue(entry.Name ?? "", entry.Value);
        }
    }

    private static void DeleteClassic()
    {
        foreach (var root in ExplorerMenu.Keys)
            Registry.CurrentUser.DeleteSubKeyTree(root, throwOnMissingSubKey: false);
    }

    private static string? ReadIcon(string keyPath)
    {
        using var key = Registry.CurrentUser.OpenSubKey(keyPath);
        return key?.GetValue("Icon") as string;
    }

    /// <summary>
    /// The roots wiped and rewritten in package mode.
    /// </summary>
    private static readonly string[] PackageModeRoots =
    [
        ExplorerMenu.RootKey,
        ExplorerMenu.DriveKey,
    ];

    internal static List<MenuItem> Items(
        string? executablePath,
        IEnumerable<AgentDefinition> agents,
        Func<string, AgentIconSource?>? iconSource = null,
        Func<string, string?>? libraryIcon = null)
    {
        // The bundled per-agent .ico from this folder is one of the three candidates MenuIcon
        // chooses from.
        var icons = Path.Combine(Path.GetDirectoryName(executablePath!)!, "Assets", "icons");
        // Only agents explicitly disabled are left out; a null Enabled counts as enabled.
        var items = agents.Where(agent => agent.Enabled != false).Select(agent => new MenuItem(
            agent.Id, agent.Name,
            AgentIcons.MenuIcon(
                iconSource?.Invoke(agent.Id),
                Path.Combine(icons, agent.Id + ".ico"),
                libraryIcon?.Invoke(agent.Id)))).ToList();
        string powerShell;
        // If PowerShell cannot be found, the terminal's executable is used as the PowerShell
        // item's icon path instead.
        try { powerShell = AgentDetection.PowerShellPath; } catch (FileNotFoundException) { powerShell = executablePath!; }
        // The PowerShell item, with id "shell", is always appended last.
        items.Add(new MenuItem("shell", "PowerShell", powerShell));
        return items;
    }

    /// <summary>
    /// A fresh install registers the menu; later launches only refresh a menu
    /// that is still registered.
    /// </summary>
    internal static void TryRegisterInstalled(bool fresh)
    {
        try
        {
            // A fresh install always registers; on later launches a menu the user removed stays
            // removed.
            if (!fresh && Mode() == ExplorerMenuMode.None) return;
            var executable = Environment.ProcessPath;
            if (executable is null) return;
            var agents = AgentsOfThisUser().ToList();
            var iconCache = InstalledIconCache();
            // Blocks until registration finishes; any failure is swallowed below.
            RegisterAsync(executable, agents, InstalledIconSource(agents, iconCache), iconCache.MenuIcon)
                .GetAwaiter().GetResult();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // A registry problem must not prevent the application from opening.
        }
    }

    internal static void TryUnregisterInstalled()
    {
        try
        {
            var executable = RegisteredExecutable();
            // Unregisters only when the registered executable is this process (path compared
            // case-insensitively), so another install's menu is left untouched.
            if (executable is not null &&
                string.Equals(executable, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase))
                UnregisterAsync().GetAwaiter().GetResult();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { }
    }

    private static IEnumerable<AgentDefinition> AgentsOfThisUser()
    {
        var appData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StartupOptions.DataFolderName);
        // A missing or unreadable settings file, or null Agents, gives an empty stored list, so
        // the built-in agents still appear after merging.
        IList<AgentDefinition> stored;
        try
        {
            stored = new JsonStateStore<AppPreferences>(Path.Combine(appData, "settings.json"))
                .Load(() => new()).Agents ?? [];
        }
        catch (StateFileException) { stored = []; }
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return BuiltInAgents.Merge(stored, BuiltInAgents.Create(
            userProfile, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "hermes")));
    }

    /// <summary>
    /// A cached icon wins; otherwise the agent's own source, with the bundled icons.
    /// </summary>
    private static Func<string, AgentIconSource?>? InstalledIconSource(
        IReadOnlyList<AgentDefinition> agents, AgentIconCache cache) =>
        id => cache.CachedSource(id) is { } cached ? cached
            : agents.FirstOrDefault(agent => agent.Id == id) is { } agent
                ? AgentIcons.Source(agent, null, File.Exists, null, MainWindow.BundledIcons)
                : null;

    /// <summary>
    /// Shares the local application data folder with the settings file read above.
    /// </summary>
    private static AgentIconCache InstalledIconCache() => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        StartupOptions.DataFolderName, "agent-icons"));

    private static async Task RegisterPackageAsync(string executablePath)
    {
        // Any earlier copy is removed before the add.
        await RemovePackageAsync();
        var directory = Path.GetDirectoryName(executablePath)!;
        var deployment = new PackageManager();
        // The external location is the install folder; the trailing separator makes the URI name
        // the directory itself.
        var options = new AddPackageOptions { ExternalLocationUri = new(directory + Path.DirectorySeparatorChar) };
        var result = await deployment.AddPackageByUriAsync(
            new(Path.Combine(directory, ExplorerMenu.PackageFileName)), options);
        var error = result.ExtendedErrorCode;
        // A nonzero HResult becomes an exception that RegisterAsync catches to fall back to
        // classic mode.
        if (error is not null && error.HResult != 0)
            throw new InvalidOperationException(
                "Windows did not register SicTerm's identity package: " +
                (string.IsNullOrWhiteSpace(result.ErrorText) ? error.Message : result.ErrorText) +
                $" (0x{error.HResult:X8}).");
    }

    private static async Task RemovePackageAsync()
    {
        var deployment = new PackageManager();
        // Former identities plus the current one; a package matches only when its name matches
        // case-insensitively and its publisher matches exactly.
        var identities = ExplorerMenu.FormerPackageIdentities
            .Append(("SicTerm", "CN=Example Publisher, O=Example Publisher, L=Example City, S=XX, C=US"))
            .ToList();
        // An empty user SID string searches the current user's main packages.
        List<Package> packages = [.. deployment.FindPackagesForUserWithPackageTypes("", PackageTypes.Main)
            .Where(package => identities.Any(identity => string.Equals(package.Id.Name, identity.Item1, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(package.Id.Publisher, identity.Item2, StringComparison.Ordinal)))];
        foreach (var package in packages)
        {
            // Removal stops at the first failure, leaving any later matching packages installed.
            var result = await deployment.RemovePackageAsync(package.Id.FullName);
            var error = result.ExtendedErrorCode;
            if (error is not null && error.HResult != 0)
                throw new InvalidOperationException(
                    "Windows did not remove SicTerm's identity package: " +
                    (string.IsNullOrWhiteSpace(result.ErrorText) ? error.Message : result.ErrorText) +
                    $" (0x{error.HResult:X8}).");
        }
    }
}
