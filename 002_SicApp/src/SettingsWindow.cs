/*
 * The settings window: the five tabs SettingsTabs names, each showing the preferences its Core
 * classes hold and saving a change at once through the main window, which takes it into the open
 * window. The tab last shown is remembered.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Sic.Core.Agents;
using Sic.Core.Alerts;
using Sic.Core.Appearance;
using Sic.Core.Shell;
using Sic.Core.State;
using Sic.Core.Terminals;

namespace Sic.App;

/// <summary>
/// Shows one settings page at a time in a single scroll viewer, chosen from a selector bar whose
/// items carry each tab's id in their Tag. Choosing a tab stores it in the main window's
/// preferences, saves them, and rebuilds that page from scratch. Pages are made of small row
/// builders that take a callback. Most callbacks write one preference on the shared object the main
/// window owns and return Changed, which saves it and re-applies the appearance. The constructor
/// picks the starting tab only after the handler and page host are in place, so the selection
/// change it causes builds the first page.
/// </summary>
internal sealed class SettingsWindow : Window
{
    private readonly MainWindow _main;
    private readonly Theme _theme;
    private readonly ScrollViewer _page = new() { Padding = new(24, 12, 24, 24) };

    /// <summary>
    /// Read through the main window on every use, so each edit lands on the same object the main
    /// window saves.
    /// </summary>
    private AppPreferences Preferences => _main.Preferences;

    internal SettingsWindow(MainWindow main, Theme theme)
    {
        _main = main;
        _theme = theme;
        Title = "SicTerm settings";
        AppWindow.Resize(new(760, 720));
        var tabs = new SelectorBar();
        // The tab id travels in Tag, and the selection handler reads it back as a string.
        foreach (var tab in SettingsTabs.Choices) tabs.Items.Add(new SelectorBarItem { Text = SettingsTabs.Label(tab), Tag = tab });
        tabs.SelectionChanged += (_, _) =>
        {
            // A cleared selection or a Tag that is not a string is ignored.
            if (tabs.SelectedItem?.Tag is not string tab) return;
            // The tab is stored before the page is built, so reopening the window starts on the
            // tab last shown.
            Preferences.SettingsTab = tab;
            _main.SavePreferences();
            Show(tab);
        };
        var root = new Grid { Background = theme.Base, RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition() } };
        root.Children.Add(tabs);
        Grid.SetRow(_page, 1);
        root.Children.Add(_page);
        Content = root;
        // First throws when no item matches, so this relies on Normalize returning one of
        // SettingsTabs.Choices for any stored value.
        tabs.SelectedItem = tabs.Items.First(item => (string)item.Tag == SettingsTabs.Normalize(Preferences.SettingsTab));
    }

    private void Show(string tab)
    {
        // A new panel each time: replacing _page.Content drops the previous page's controls along
        // with their handlers.
        var page = new StackPanel { Spacing = 12, MaxWidth = 680, HorizontalAlignment = HorizontalAlignment.Left };
        switch (tab)
        {
            case SettingsTabs.Appearance: Style(page); break;
            case SettingsTabs.Terminal: Terminal(page); break;
            // The discarded task is complete on return, because AgentsAsync awaits nothing until
            // its final line, so the page is filled before it is shown.
            case SettingsTabs.Agents: _ = AgentsAsync(page); break;
            case SettingsTabs.About: About(page); break;
            // Any tab id not matched above, General included, builds the General page.
            default: General(page); break;
        }
        _page.Content = page;
    }

    // ---- Rows ----

    /// <summary>A preference changed: saved, and taken into the open window.</summary>
    private async Task Changed()
    {
        // Saves first, then awaits the main window re-applying appearance. Row callbacks return
        // this task, so the control's handler awaits the whole step.
        _main.SavePreferences();
        await _main.ApplyAppearanceAsync();
    }

    private FrameworkElement Row(string label, FrameworkElement control, string? note = null)
    {
        var row = new StackPanel { Spacing = 2 };
        row.Children.Add(_theme.BodyText(label, 13));
        row.Children.Add(control);
        // The note is optional and goes under the control.
        if (note is not null) row.Children.Add(_theme.Tertiary(note));
        return row;
    }

    private FrameworkElement Toggle(string label, bool value, Func<bool, Task> set, string? note = null)
    {
        var toggle = new ToggleSwitch { IsOn = value };
        // Attached after IsOn is set in the initializer, so building the row never calls set.
        toggle.Toggled += async (_, _) => await set(toggle.IsOn);
        return Row(label, toggle, note);
    }

    private FrameworkElement Choice(string label, IEnumerable<(string Value, string Label)> choices, string current, Func<string, Task> set, string? note = null)
    {
        var list = choices.ToList();
        // FindIndex gives -1 when current is not among the values, and Math.Max turns that into 0.
        // For example, a stored value missing from the list shows the first choice. Because the
        // index is set before the handler is attached, nothing is saved then.
        var box = new ComboBox { ItemsSource = list.Select(choice => choice.Label).ToList(), MinWidth = 260, SelectedIndex = Math.Max(0, list.FindIndex(choice => choice.Value == current)) };
        // Guards against an index of -1, which means nothing is selected.
        box.SelectionChanged += async (_, _) => { if (box.SelectedIndex >= 0) await set(list[box.SelectedIndex].Value); };
        return Row(label, box, note);
    }

    private FrameworkElement Number(string label, int value, int min, int max, Func<int, Task> set)
    {
        var box = new NumberBox { Value = value, Minimum = min, Maximum = max, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline, MinWidth = 160, HorizontalAlignment = HorizontalAlignment.Left };
        // NaN comes from an emptied box and is skipped. Other values are truncated by the cast, so
        // 12.7 passes 12.
        box.ValueChanged += async (_, args) => { if (!double.IsNaN(args.NewValue)) await set((int)args.NewValue); };
        return Row(label, box);
    }

    /// <summary>
    /// The callback returns a message to show under the box, or null when the text was accepted.
    /// </summary>
    private FrameworkElement Text(string label, string value, Func<string, Task<string?>> set, string? note = null)
    {
        var box = new TextBox { Text = value, MinWidth = 320, HorizontalAlignment = HorizontalAlignment.Left };
        var problem = _theme.Tertiary("");
        problem.Foreground = _theme.Warning;
        // Commits only when focus leaves the box, not on each keystroke. A null result clears the
        // previous message.
        box.LostFocus += async (_, _) => problem.Text = await set(box.Text) ?? "";
        // The cast holds because Row always builds a StackPanel.
        var row = (StackPanel)Row(label, box, note);
        row.Children.Add(problem);
        return row;
    }

    // ---- Tabs ----

    private void General(StackPanel page)
    {
        page.Children.Add(Choice("Close and minimize", CloseAndMinimize.Choices.Select(choice => (choice, CloseAndMinimize.Label(choice))),
            CloseAndMinimize.Normalize(Preferences.CloseAndMinimize), choice => { Preferences.CloseAndMinimize = choice; return Changed(); }));
        var signInStatus = _theme.Tertiary("");
        // The switch reflects the sign-in registration itself rather than a preference. Access and
        // IO errors are shown under it instead of thrown.
        var signIn = (StackPanel)Toggle("Start SicTerm when you sign in", StartupRegistration.IsOn(), on =>
        {
            // Success clears any message left by an earlier failure.
            try { StartupRegistration.Set(on); signInStatus.Text = ""; }
            catch (Exception error) when (error is UnauthorizedAccessException or IOException or System.Security.SecurityException) { signInStatus.Text = error.Message; }
            // Nothing here awaits, so a finished task satisfies the callback type.
            return Task.CompletedTask;
        });
        signIn.Children.Add(signInStatus);
        page.Children.Add(signIn);
        var menuStatus = _theme.Tertiary("");
        // Shown as on when any Explorer menu mode other than None is registered. The main window's
        // call returns the status text to show.
        var menu = (StackPanel)Toggle("Open folders from the Explorer menu", ExplorerMenuRegistration.Mode() != ExplorerMenuMode.None, async on =>
        {
            try { menuStatus.Text = await _main.SetExplorerMenuAsync(on); }
            catch (Exception error) when (error is not OutOfMemoryException) { menuStatus.Text = error.Message; }
        });
        menu.Children.Add(menuStatus);
        page.Children.Add(menu);
        page.Children.Add(Toggle("Resume all sessions when SicTerm starts", Preferences.ResumeAllOnLaunch, on => { Preferences.ResumeAllOnLaunch = on; return Changed(); }));
        page.Children.Add(Toggle("Sound when an agent is ready", Preferences.ReadyChime, on => { Preferences.ReadyChime = on; return Changed(); },
            "Rings when a turn ends in a pane you are not looking at."));
        // Every sound recipe, plus a "none" choice at the end.
        var sounds = SoundRecipes.All.Select(recipe => (recipe.Id, recipe.Name)).Append(("none", "None")).ToList();
        // When the stored sound matches no id, FirstOrDefault yields a default tuple whose Item1
        // is null, so the chime is shown.
        var current = sounds.FirstOrDefault(sound => Sound.SameId(sound.Item1, Preferences.Sound)).Item1 ?? SoundRecipes.Chime.Id;
        page.Children.Add(Choice("Ready sound", sounds, current, choice =>
        {
            Preferences.Sound = choice;
            // Plays the chosen sound as a preview before saving.
            _main.PlaySound(choice);
            return Changed();
        }));
        page.Children.Add(Toggle("Show usage limits", Preferences.ShowUsageLimits, on => { Preferences.ShowUsageLimits = on; return Changed(); }));
        page.Children.Add(Toggle("Show the side panel", Preferences.PanelOpen, on => { Preferences.PanelOpen = on; return Changed(); }));
        page.Children.Add(Choice("Side panel", SidebarSide.Choices.Select(side => (side, SidebarSide.Label(side))), SidebarSide.Normalize(Preferences.Sidebar),
            side => { Preferences.Sidebar = side; return Changed(); }));
    }

    private void Style(StackPanel page)
    {
        var problems = new StackPanel { Spacing = 2 };
        // Rebuilt from ThemeCatalog.Problems each call, so warnings from an earlier read disappear
        // once their files load.
        void ShowProblems()
        {
            problems.Children.Clear();
            foreach (var problem in ThemeCatalog.Problems)
            {
                var line = _theme.Tertiary($"{Path.GetFileName(problem.File)}: {problem.Error}");
                line.Foreground = _theme.Warning;
                problems.Children.Add(line);
            }
        }
        var themes = new ContentControl();
        // Rebuilt after a reload so new or removed theme files appear. Themes that are not built
        // in are marked as the user's own.
        void ShowThemes() => themes.Content = Choice("Theme", ThemeCatalog.All.Select(theme => (theme.Id, theme.Name + (ThemeCatalog.IsBuiltIn(theme.Id) ? "" : " · yours"))), ThemeCatalog.Normalize(Preferences.Theme),
            id => { Preferences.Theme = id; return Changed(); }, "Your own themes: .json files in " + _main.ThemesFolder);
        ShowThemes();
        var reload = Theme.TextButton("Read my themes again", _main.ThemesFolder);
        reload.Click += async (_, _) =>
        {
            // Creates the folder if it is absent, so the catalog has a directory to read.
            Directory.CreateDirectory(_main.ThemesFolder);
            // The catalog is read again before the list and warnings are rebuilt from it, then the
            // open window takes the appearance.
            ThemeCatalog.Reload(_main.ThemesFolder);
            ShowThemes();
            ShowProblems();
            await _main.ApplyAppearanceAsync();
        };
        ShowProblems();
        page.Children.Add(themes);
        page.Children.Add(reload);
        page.Children.Add(problems);
        page.Children.Add(Choice("Window chrome", ChromeStyle.Choices.Select(style => (style, ChromeStyle.Label(style))),
            ChromeStyle.Normalize(Preferences.Chrome), style => { Preferences.Chrome = style; return Changed(); }));
        page.Children.Add(Choice("Motion", MotionSetting.Choices.Select(motion => (motion, MotionSetting.Label(motion))),
            MotionSetting.Normalize(Preferences.Motion), motion => { Preferences.Motion = motion; return Changed(); }));
        page.Children.Add(Choice("Tab bar", TabBarSide.Choices.Select(side => (side, TabBarSide.Label(side))),
            TabBarSide.Normalize(Preferences.TabBar), side => { Preferences.TabBar = side; return Changed(); }));
        // The stored width is clamped both for display and again when saved.
        page.Children.Add(Number("Pane border width", PaneBorder.Clamp(Preferences.PaneBorderWidth), PaneBorder.Min, PaneBorder.Max,
            width => { Preferences.PaneBorderWidth = PaneBorder.Clamp(width); return Changed(); }));
        // The list is the theme's accent first, then presets, theme roles, and recent custom
        // colours. The current value falls back from PaneBorder to PaneBorderColor, then to None.
        page.Children.Add(Choice("Pane border colour", TabColors.Presets.Concat(TabColors.ThemeRoles).Select(preset => (preset.Id, TabColors.IsThemeRole(preset.Id) ? preset.Name + " (theme)" : preset.Name))
            .Concat(Preferences.RecentTabColors.Where(TabColors.IsCustom).Select(color => (color, "#" + color))).Prepend((TabColors.None, "The theme's accent")),
            PaneBorder.NormalizeColor(Preferences.PaneBorder ?? Preferences.PaneBorderColor) ?? TabColors.None,
            color => { Preferences.PaneBorder = color; return Changed(); }));
        // Shows the percent as text under the box, updated as the number changes.
        var zoom = _theme.Tertiary(PaneZoom.PercentLabel(Preferences.PaneZoomPercent));
        var zoomRow = (StackPanel)Number("Zoomed pane size (%)", PaneZoom.Clamp(Preferences.PaneZoomPercent), PaneZoom.MinPercent, PaneZoom.MaxPercent,
            percent => { Preferences.PaneZoomPercent = PaneZoom.Clamp(percent); zoom.Text = PaneZoom.PercentLabel(percent); return Changed(); });
        zoomRow.Children.Add(zoom);
        page.Children.Add(zoomRow);
        page.Children.Add(Choice("App icon", AppIcon.All.Select(option => (option.Id, option.Title)), AppIcon.Normalize(Preferences.AppIcon),
            id => { Preferences.AppIcon = id; return Changed(); }, AppIcon.Find(Preferences.AppIcon).Note));
    }

    private void Terminal(StackPanel page)
    {
        // Stored trimmed. The null result means no message is shown.
        page.Children.Add(Text("Font", Preferences.FontFamily, async font => { Preferences.FontFamily = font.Trim(); await Changed(); return null; }));
        page.Children.Add(Number("Font size", Preferences.FontSize, 6, 48, size => { Preferences.FontSize = size; return Changed(); }));
        // Labels capitalise the stored value's first letter, so "bar" shows as "Bar".
        page.Children.Add(Choice("Cursor", new[] { "bar", "block", "underline" }.Select(style => (style, char.ToUpperInvariant(style[0]) + style[1..])),
            TerminalOptions.NormalizeCursorStyle(Preferences.CursorStyle), style => { Preferences.CursorStyle = style; return Changed(); }));
        page.Children.Add(Toggle("Blinking cursor", Preferences.CursorBlink, on => { Preferences.CursorBlink = on; return Changed(); }));
        // Clamped for display and again when saved.
        page.Children.Add(Number("Scrollback lines", TerminalOptions.ClampScrollback(Preferences.Scrollback), 0, 100000,
            lines => { Preferences.Scrollback = TerminalOptions.ClampScrollback(lines); return Changed(); }));
        page.Children.Add(Toggle("Copy on select", Preferences.CopyOnSelect, on => { Preferences.CopyOnSelect = on; return Changed(); }));
        page.Children.Add(Toggle("Ask before pasting several lines", Preferences.ConfirmMultiLinePaste, on => { Preferences.ConfirmMultiLinePaste = on; return Changed(); }));
        page.Children.Add(Toggle("Show pictures", Preferences.PetImages, on => { Preferences.PetImages = on; return Changed(); }));
        // Shown as the stored arguments joined by single spaces.
        page.Children.Add(Text("PowerShell arguments", string.Join(' ', Preferences.ShellArguments), async text =>
        {
            // Splits on spaces and drops empty pieces, so "-NoLogo  -NoExit" gives two arguments.
            var arguments = text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // An argument that ShellStatus.TakesTheRest reports turns into a message, and nothing
            // is saved.
            if (ShellStatus.TakesTheRest(arguments) is { } refused) return SetupCatalog.ShellArgumentTakesTheRest(refused);
            Preferences.ShellArguments = arguments;
            await Changed();
            return null;
        }, SetupCatalog.ShellArgumentsNote));
    }

    private async Task AgentsAsync(StackPanel page)
    {
        // Only agents that are on are offered, with PowerShell always appended as "shell".
        var on = _main.Agents.Where(agent => agent.IsOn).Select(agent => (agent.Id, agent.Name)).Append(("shell", "PowerShell")).ToList();
        // A preferred agent that is off starts PowerShell, and the choice says so.
        var preferred = on.Any(choice => choice.Item1 == Preferences.PreferredAgent) ? Preferences.PreferredAgent : "shell";
        page.Children.Add(Choice("New panes start", on, preferred, id => { Preferences.PreferredAgent = id; return Changed(); }));
        var again = Theme.IconTextButton("\uE72C", "Look for agents again", "Find the agents installed since SicTerm started");
        // Detects agents again, then rebuilds this tab so the status lines reflect the new
        // results.
        again.Click += async (_, _) => { await _main.DetectAgainAsync(); Show(SettingsTabs.Agents); };
        page.Children.Add(again);
        // The PowerShell install row appears only when PowerShell 7 is not found and the setup
        // catalog has an entry for it.
        if (PowerShellLocator.FindPowerShell7() is null && SetupCatalog.Item(SetupCatalog.PowerShell) is { } powerShell)
            page.Children.Add(Row(powerShell.Name, _main.InstallButton(powerShell), powerShell.Line));
        foreach (var agent in _main.Agents)
        {
            // A null result means detection has not reported on this agent yet.
            var found = _main.Detected.FirstOrDefault(detected => detected.Id == agent.Id);
            var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            line.Children.Add(_theme.AgentTile(agent.Id, 24));
            var toggle = new ToggleSwitch { IsOn = agent.IsOn, OnContent = agent.Name, OffContent = agent.Name };
            // Goes straight to the main window's SetAgent rather than through Changed.
            toggle.Toggled += (_, _) => _main.SetAgent(agent.Id, toggle.IsOn);
            line.Children.Add(toggle);
            var row = new StackPanel { Spacing = 4, Children = { line } };
            // For a found agent, the shown location is the path, else its definition, else its
            // executable.
            row.Children.Add(_theme.Tertiary(found is null ? "Not looked for yet." : found.Available ? "Found: " + (found.Path ?? found.Definition ?? agent.Executable) : "Not found."));
            // Install help only for an agent detected as unavailable that the setup catalog knows.
            if (found is { Available: false } && SetupCatalog.Item(agent.Id) is { } item)
            {
                row.Children.Add(_theme.Tertiary(item.Line));
                row.Children.Add(_main.InstallButton(item));
                row.Children.Add(_theme.Tertiary(agent.Id == "opencode" ? SetupCatalog.NodeFootnote : SetupCatalog.PopupFootnote));
            }
            // The command it starts with and its icon, as the user sets them: a change is saved onto the agent as it is now.
            AgentDefinition? Now() => _main.Agents.FirstOrDefault(known => known.Id == agent.Id);
            row.Children.Add(Text("Command", agent.Executable, async command =>
            {
                // A blank or whitespace-only command is refused with a message.
                if (command.Trim() is not { Length: > 0 } trimmed) return "A command is needed.";
                // Saves only when the trimmed command differs from the current one.
                if (Now() is { } now && now.Executable != trimmed) await _main.SaveAgentAsync(now with { Executable = trimmed });
                return null;
            }));
            row.Children.Add(Text("Icon", agent.Icon ?? "", async icon =>
            {
                // An empty icon becomes null, which means the agent's own picture.
                var path = icon.Trim() is { Length: > 0 } given ? given : null;
                if (Now() is { } now && now.Icon != path) await _main.SaveAgentAsync(now with { Icon = path });
                return null;
            }, "A picture file; empty for the agent's own."));
            // Offered only for the claude agent when it was found but MainWindow.ClaudeOnPath
            // reports false.
            if (agent.Id == "claude" && found is { Available: true } && !MainWindow.ClaudeOnPath())
            {
                var notice = _theme.Tertiary(SetupCatalog.ClaudeOffPathNotice);
                var add = Theme.TextButton("Add to PATH", SetupCatalog.ClaudeOffPath);
                // A null result from AddClaudeToPath means the folder could not be written to.
                add.Click += (_, _) => notice.Text = _main.AddClaudeToPath() ?? "Claude's folder cannot be written to.";
                row.Children.Add(notice);
                row.Children.Add(add);
            }
            page.Children.Add(row);
        }
        // The user's own agent: a name and the command that starts it.
        var name = new TextBox { PlaceholderText = "Name", MinWidth = 200 };
        var command = new TextBox { PlaceholderText = "Command", MinWidth = 200 };
        var addAgent = Theme.TextButton("Add agent", "An agent of your own, started by its command in new panes");
        var problem = _theme.Tertiary("");
        addAgent.Click += async (_, _) =>
        {
            // The id keeps only lowercased ASCII letters and digits, so "My Agent 2" becomes
            // "myagent2".
            var id = new string(name.Text.ToLowerInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());
            // Refuses an empty id, an empty command, the id "shell" that the PowerShell choice
            // uses, and an id already taken.
            if (id.Length == 0 || command.Text.Trim().Length == 0 || id == "shell" || _main.Agents.Any(agent => agent.Id == id))
            {
                problem.Text = "A new name of letters or digits, and a command, are needed.";
                return;
            }
            await _main.SaveAgentAsync(new AgentDefinition(id, name.Text.Trim(), command.Text.Trim(), [], ""));
            // Rebuilt so the new agent gets its own row.
            Show(SettingsTabs.Agents);
        };
        page.Children.Add(Row("Your own agent", new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { name, command, addAgent } }));
        page.Children.Add(problem);
        // The only await, so the whole method runs synchronously when Show calls it.
        await Task.CompletedTask;
    }

    private void About(StackPanel page)
    {
        // Three version parts, or just the name when the assembly has no version.
        page.Children.Add(_theme.Heading("SicTerm " + (typeof(SettingsWindow).Assembly.GetName().Version?.ToString(3) ?? "")));
        // The data folder is the log file's directory, or empty when there is no log path.
        var folder = Path.GetDirectoryName(Diagnostics.LogPath) ?? "";
        page.Children.Add(Row("Data folder", _theme.MonoText(folder)));
        page.Children.Add(Row("Log", _theme.MonoText(Diagnostics.LogPath ?? "")));
        var open = Theme.TextButton("Open the data folder");
        // The folder is quoted so a path with spaces reaches Explorer as one argument.
        open.Click += (_, _) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", '"' + folder + '"') { UseShellExecute = false });
        page.Children.Add(open);
    }
}
