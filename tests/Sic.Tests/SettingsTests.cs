/*
 * Checks the small rules behind the settings window, setup, start at logon and the Explorer menu.
 * Stored words are normalized back to known values, or fall back to a default when unknown. User
 * theme files are loaded into the shared ThemeCatalog, and broken files are reported. Built-in and
 * user agents are merged and switched on, setup gaps are worked out, and PATH strings are searched
 * and extended. The theme test changes ThemeCatalog's static state and puts it back with
 * Reload(null) in a finally block.
 */
using System.Text.Json;
using Sic.Core.Agents;
using Sic.Core.Appearance;
using Sic.Core.Shell;

namespace Sic.Tests;

/// <summary>What the settings window, agents, setup, start at logon and the Explorer menu rest on.</summary>
public class SettingsTests
{
    [Fact]
    public void StoredSettingsWordsAreReadBackAndABadOneFallsBack()
    {
        // Normalize trims surrounding spaces, so " Agents " gives the Agents tab, and Label gives
        // "Style" for the Appearance tab.
        Assert.Equal((SettingsTabs.Agents, "Style"), (SettingsTabs.Normalize(" Agents "), SettingsTabs.Label(SettingsTabs.Appearance)));
        // An unknown word such as "advanced" falls back to General instead of failing.
        Assert.Equal(SettingsTabs.General, SettingsTabs.Normalize("advanced"));
        // Matching ignores case ("RIGHT" gives Right), and an unknown side such as "middle" falls
        // back to Left.
        Assert.Equal((SidebarSide.Right, SidebarSide.Left), (SidebarSide.Normalize("RIGHT"), SidebarSide.Normalize("middle")));
        Assert.Equal((TabBarSide.Bottom, TabBarSide.Top), (TabBarSide.Normalize(" bottom"), TabBarSide.Normalize("hidden")));
        // A null word is accepted and gives Solid.
        Assert.Equal((ChromeStyle.Clear, ChromeStyle.Solid), (ChromeStyle.Normalize(" Clear "), ChromeStyle.Normalize(null)));
        Assert.True(ChromeStyle.SeeThrough(ChromeStyle.Frosted));
        // "never" is read as Off, while an unknown word like "sometimes" falls back to On.
        Assert.Equal((MotionSetting.Off, MotionSetting.On), (MotionSetting.Normalize("never"), MotionSetting.Normalize("sometimes")));
        // Clamp pins 0 and 12 to the ends of the allowed range, and the word "thick" maps to 3.
        Assert.Equal((PaneBorder.Min, PaneBorder.Max, 3), (PaneBorder.Clamp(0), PaneBorder.Clamp(12), PaneBorder.FromWord("thick")));
        Assert.Null(PaneBorder.NormalizeColor("none"));
        Assert.Equal((PaneZoom.MinPercent, PaneZoom.MaxPercent), (PaneZoom.Clamp(10), PaneZoom.Clamp(100)));
        // The icon name is trimmed and lower-cased, and an unknown name falls back to Default.
        Assert.Equal(("orbit", AppIcon.Default), (AppIcon.Normalize(" Orbit"), AppIcon.Normalize("gone")));
        // "minimize" is accepted as a spelling of Tray.
        Assert.Equal(CloseAndMinimize.Tray, CloseAndMinimize.Normalize("minimize"));
        // Quit does not close to the tray, and CloseToTray does not minimize to it, so the two are
        // checked separately.
        Assert.False(CloseAndMinimize.ClosesToTray(CloseAndMinimize.Quit));
        Assert.False(CloseAndMinimize.MinimizesToTray(CloseAndMinimize.CloseToTray));
    }

    [Fact]
    public void AUserThemeFolderAddsTheGoodThemeAndNamesTheBrokenFile()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // The chrome colour names written into both theme files, each set to the same six-digit
        // hex value in the good file.
        string[] colours = ["Base", "Rail", "RailText", "Panel", "Layer", "Hover", "Pressed", "Stroke", "StrokeStrong", "Text", "TextSecondary",
            "TextTertiary", "Accent", "AccentText", "AccentSoft", "Success", "Warning", "Danger", "Neutral"];
        var chrome = colours.ToDictionary(name => name, _ => "336699");
        File.WriteAllText(Path.Combine(folder, "a-good.json"), JsonSerializer.Serialize(new { Id = "mine", Name = "Mine", Light = true, Chrome = chrome }));
        // Only Accent is spoiled, so the second file's error can be traced to that one key.
        chrome["Accent"] = "blue";
        // The broken file also leaves out Light.
        File.WriteAllText(Path.Combine(folder, "b-broken.json"), JsonSerializer.Serialize(new { Id = "bad", Name = "Bad", Chrome = chrome }));
        try
        {
            // Reload returns the problems it found: exactly one, for the broken file, while the
            // good file is still added.
            var problem = Assert.Single(ThemeCatalog.Reload(folder));
            Assert.Equal("b-broken.json", problem.File);
            Assert.Contains("Chrome.Accent", problem.Error);
            Assert.Equal("Mine", ThemeCatalog.Find("mine").Name);
            Assert.True(ThemeCatalog.Find("mine").Light);
            // All holds the built-in themes plus the one good user theme, so the broken file adds
            // none.
            Assert.Equal(ThemeCatalog.BuiltIn.Count + 1, ThemeCatalog.All.Count);
        }
        finally
        {
            // Reload(null) drops the user folder, because the catalog is static and shared by
            // every test.
            ThemeCatalog.Reload(null);
        }
        // That reload also clears Problems.
        Assert.Empty(ThemeCatalog.Problems);
    }

    [Fact]
    public void AgentsAreMergedAndSwitchedOnOnlyWhenFoundAndUndecided()
    {
        var builtIn = BuiltInAgents.Create(@"C:\Users\me", @"C:\Users\me\AppData\Local\hermes");
        var mine = new AgentDefinition("mine", "Mine", "mine", [], @"C:\mine", Enabled: true);
        // Merge keeps the user's copy of a built-in agent (codex switched off here) and puts the
        // user-only agent after the built-ins.
        var merged = BuiltInAgents.Merge([builtIn[1] with { Enabled = false }, mine], builtIn);
        Assert.Equal(["claude", "codex", "hermes", "opencode", "mine"], merged.Select(agent => agent.Id));
        Assert.False(merged[1].Enabled);

        // The detector answers true, false or null per id. Decide fills in only agents whose
        // Enabled is still null: claude is switched on, codex keeps its stored false, a detected
        // false leaves hermes undecided, and opencode stays null. The result is null when nothing
        // changes, as the next call with an all-false detector shows.
        var decided = BuiltInAgents.Decide(merged, id => id is "claude" or "codex" ? true : id == "hermes" ? false : null)!;
        Assert.Equal(new bool?[] { true, false, null, null, true }, decided.Select(agent => agent.Enabled));
        Assert.Null(BuiltInAgents.Decide(decided, _ => false));

        // ForgetDetectedOffs turns codex's stored false back to null. A second call finds nothing
        // to clear and returns null.
        var forgotten = BuiltInAgents.ForgetDetectedOffs(decided)!;
        Assert.Null(forgotten[1].Enabled);
        Assert.Null(BuiltInAgents.ForgetDetectedOffs(forgotten));
    }

    [Fact]
    public void SetupRaisesWhatIsMissingUntilItIsClosed()
    {
        // The Windows PowerShell path is not PowerShell 7, and no agent was found, so both gaps
        // are open.
        var gaps = SetupAdvisor.Gaps(SetupAdvisor.IsPowerShell7(@"C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe"), agentFound: false);
        Assert.Equal(SetupGap.Both, gaps);
        // A null agentFound raises no agent gap.
        Assert.Equal(SetupGap.None, SetupAdvisor.Gaps(SetupAdvisor.IsPowerShell7(Path.Combine("PowerShell", "7", "pwsh.exe")), agentFound: null));
        // Open removes the dismissed gap from the set: Both minus PowerShell leaves Agent.
        Assert.Equal(SetupGap.Agent, SetupAdvisor.Open(gaps, SetupGap.PowerShell));
        Assert.Equal("No coding agent was found.", SetupAdvisor.For(SetupGap.Agent)?.Message);
        // With every gap dismissed, For gives no advice.
        Assert.Null(SetupAdvisor.For(SetupAdvisor.Open(gaps, SetupGap.Both)));

        // PowerShell has no npm command, so with only npm available there is nothing to run.
        Assert.Null(SetupCatalog.Command(SetupCatalog.PowerShell, winget: false, npm: true));
        Assert.StartsWith("winget install --id Microsoft.PowerShell", SetupCatalog.Command(SetupCatalog.PowerShell, winget: true, npm: false));
        Assert.Null(SetupCatalog.Command("opencode", winget: true, npm: false));
        // Winget's own install command is given even when neither tool is present.
        Assert.Equal(SetupCatalog.WingetCommand, SetupCatalog.Command(SetupCatalog.Winget.Id, false, false));
        // TakesTheRest picks -File out of the arguments, and gives null when none of its kind is
        // present.
        Assert.Equal("-File", ShellStatus.TakesTheRest(["-NoProfile", "-File", "x.ps1"]));
        Assert.Null(ShellStatus.TakesTheRest(["-NoProfile"]));
    }

    [Fact]
    public void AnAgentOffPathIsFoundInItsInstallFolderAndCustomTabColoursAreKept()
    {
        var profile = Directory.CreateTempSubdirectory().FullName;
        // KnownProgram gives claude's install path under the profile even before the file exists;
        // the test then creates the file there.
        var known = SetupCatalog.KnownProgram("claude", profile, Path.Combine(profile, "AppData", "Local"))!;
        Directory.CreateDirectory(Path.GetDirectoryName(known)!);
        File.WriteAllText(known, "");
        Assert.Equal(Path.Combine(SetupCatalog.ClaudeFolder(profile), "claude.exe"), known);
        // claude is not on this PATH, so only the install-folder lookup can find it.
        Assert.Null(PathList.Find("claude.exe", @"C:\Windows"));
        Assert.True(File.Exists(known));
        // hermes has no known install path under these roots.
        Assert.Null(SetupCatalog.KnownProgram("hermes", profile, profile));

        // IsCustom takes six hex digits in either case. Theme names are valid only for known
        // colours, so theme-red passes and theme-mauve does not.
        Assert.True(TabColors.IsCustom("1a2B3c") && TabColors.IsValid("theme-red") && !TabColors.IsValid("theme-mauve") && !TabColors.IsCustom("12345G"));
        Assert.Equal("1A2B3C", TabColors.Normalize("1a2B3c"));
        // Remember upper-cases the colour and moves it to the front, so repeating 00FF00 leaves
        // one copy, placed first.
        Assert.Equal(["00FF00", "FF0000"], TabColors.Remember(["ff0000", "00FF00"], "00ff00"));
        // A word that is not hex throws instead of being stored.
        Assert.Throws<ArgumentException>(() => TabColors.Remember([], "red"));
    }

    [Fact]
    public void PathFoldersAreFoundAndAddedOnce()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, "claude.exe"), "");
        // The second PATH entry is wrapped in quotes; the checks below show that Find and Contains
        // read through them.
        var path = @"C:\Windows;" + "\"" + folder + "\"";
        Assert.Equal(Path.Combine(folder, "claude.exe"), PathList.Find("claude.exe", path));
        Assert.Null(PathList.Find("codex.exe", path));
        // A trailing separator on the folder still matches.
        Assert.True(PathList.Contains(path, folder + Path.DirectorySeparatorChar));
        // Append gives null when the folder is already on the path.
        Assert.Null(PathList.Append(path, folder));
        // A trailing semicolon is not doubled.
        Assert.Equal(@"C:\Windows;C:\tools", PathList.Append(@"C:\Windows;", @"C:\tools"));
        Assert.Equal(@"C:\tools", PathList.Append(null, @"C:\tools"));
    }

    [Fact]
    public void StartAtLogonAndTheExplorerVerbNameThisExecutable()
    {
        const string executable = @"C:\Program Files\SicTerm\SicTerm.exe";
        var command = RunAtStartup.Command(executable);
        Assert.Equal(executable, RunAtStartup.ExecutableOf(command));
        // With no state bytes the entry counts as on. A first byte of 3 turns it off, and 2 leaves
        // it on.
        Assert.True(RunAtStartup.IsOn(command, null, executable));
        Assert.False(RunAtStartup.IsOn(command, [3, 0, 0, 0], executable));
        Assert.True(RunAtStartup.IsOn(command, [2, 0, 0, 0], executable));
        // A command pointing at another copy of SicTerm.exe does not count.
        Assert.False(RunAtStartup.IsOn(@"C:\Other\SicTerm.exe --tray", null, executable));
        Assert.Null(RunAtStartup.ExecutableOf("\"\""));

        var verb = ExplorerMenu.NewSessionCommandKey(ExplorerMenu.Keys[0]);
        Assert.StartsWith(ExplorerMenu.Keys[0], verb);
        var installed = Path.Combine(Path.GetTempPath(), "Sic Term", "SicTerm.exe");
        var entries = ExplorerMenu.Entries(installed, [new MenuItem("claude", "Claude Code", "claude.ico")], "mark.ico");
        // Picks the row with the verb key and a null or empty Name, and reads its Value as the
        // command string.
        var open = (string)entries.First(entry => entry.Key == verb && entry.Name is null or "").Value!;
        Assert.Equal(installed, ExplorerMenu.ExecutableOf(open));
        Assert.Equal(ExplorerMenu.Command(installed), open);
        // Each menu item adds a command that passes its id.
        Assert.Contains(entries, entry => entry.Value is string text && text == ExplorerMenu.Command(installed, "claude"));
        // An id with a space and a capital letter is refused; this call also leaves out the icon
        // argument.
        Assert.Throws<ArgumentException>(() => ExplorerMenu.Entries(installed, [new MenuItem("Bad id", "x", "x.ico")]));
    }
}
