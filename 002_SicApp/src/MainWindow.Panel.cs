/*
 * The main window's side panel: the conversation catalog kept up to date by the history indexer
 * and listed in folding sections, the workspace folders, the saved tab groups and Resume all.
 * Switching folder workspace parks the open workspace's tab items, terminals still running, and
 * brings back the chosen workspace's parked items or builds its saved tabs.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Sic.App.Controls;
using Sic.Core.Agents;
using Sic.Core.Appearance;
using Sic.Core.Sessions;
using Sic.Core.State;
using Windows.Storage.Pickers;

namespace Sic.App;

internal sealed partial class MainWindow
{
    /// <summary>
    /// Null when the catalog could not be opened in BuildPanel; every reader checks it, and the
    /// panel then lists only folders, workspaces and tab groups.
    /// </summary>
    private ConversationCatalog? _catalog;
    /// <summary>
    /// Built only after the catalog opens, so it stays null with it and IndexRunAsync then returns
    /// at once.
    /// </summary>
    private HistoryIndexer? _indexer;
    /// <summary>
    /// Each LearnCreatedIdentityAsync call marks its turn's launch here and ends the turn when it
    /// stops, however it stops.
    /// </summary>
    private readonly CreationTurns _creationTurns = new();
    /// <summary>
    /// Workspaces shown during this run, by id, whose Parked lists hold their tab items while
    /// another workspace is open; ShowWorkspace fills it, and ShowTab and PlanResumeAll look
    /// through it for parked tabs.
    /// </summary>
    private readonly Dictionary<string, Workspace> _open = [];
    /// <summary>
    /// Cleared and rebuilt in full by every RefreshPanel call; it sits in the scrolling second row
    /// of the panel.
    /// </summary>
    private readonly StackPanel _sections = new() { Spacing = 2 };
    /// <summary>
    /// Its text drives the catalog search and the tab-group match, every change rebuilds the panel,
    /// and RefreshPanel rewrites the placeholder with the catalog's count.
    /// </summary>
    private readonly TextBox _search = new() { PlaceholderText = "Search conversations" };
    /// <summary>
    /// Row 0 holds the tool buttons and the search box at their own height; row 1 gives the
    /// scrolling sections the rest.
    /// </summary>
    private readonly Grid _panel = new() { Padding = new(8), RowSpacing = 6 };
    /// <summary>
    /// The pane Preview may reuse, and the one it makes active after opening a new tab.
    /// </summary>
    private SessionPane? _active;
    /// <summary>
    /// _indexing is true only while IndexRunAsync reads history, and ShowConversation then holds
    /// back its "not in the history" note. _indexAgain records a request that arrived during a run,
    /// so the run loops once more. _switching is true only while ShowWorkspace moves tab items in
    /// and out of the tab view.
    /// </summary>
    private bool _indexing, _indexAgain, _switching;
    /// <summary>The index running now, which a request made meanwhile runs again after.</summary>
    private Task? _indexRun;

    /// <summary>
    /// The ids of the switched-off agents, computed again on each read, so catalog search, catalog
    /// count and the tab-group filter follow an agent being turned off without further bookkeeping.
    /// </summary>
    private IReadOnlyCollection<string> HiddenAgents => [.. _agents.Where(agent => !agent.IsOn).Select(agent => agent.Id)];

    /// <summary>The panel at its saved width on its side of the tabs, then the first indexing.</summary>
    private void BuildPanel()
    {
        // Two rows: the tools and the search box at their own height, then the scrolling sections
        // filling the rest.
        _panel.Background = _theme.Panel;
        _panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var refresh = _theme.IconButton("\uE72C", "Read the agents' history again", 28, 12);
        // The returned task is dropped; IndexAsync folds a click made during a run into one more
        // pass instead of starting a second run.
        refresh.Click += (_, _) => _ = IndexAsync();
        var resumeAll = Theme.TextButton("Resume all", "Resume every saved conversation in this workspace's tabs");
        resumeAll.Click += async (_, _) => await ResumeAllAsync();
        var addFolder = Theme.TextButton(FolderWizardText.Title, FolderWizardText.Intro);
        addFolder.Click += async (_, _) => await AddFolderAsync();
        var saveGroup = Theme.TextButton("Save tab group", "Keep this tab's panes to open again later");
        saveGroup.Click += (_, _) => SaveTabGroup();
        var view = _theme.IconButton("\uE71C", "Group, sort and filter the conversations", 28, 12);
        var viewMenu = new MenuFlyout();
        // The menu is filled again each time it opens, so its checked items always match the
        // current preferences.
        viewMenu.Opening += (_, _) => FillViewMenu(viewMenu);
        view.Flyout = viewMenu;
        var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // The settings button is appended after this loop, so it ends the row.
        foreach (var button in new[] { refresh, resumeAll, addFolder, saveGroup, view }) tools.Children.Add(button);
        var top = new StackPanel { Spacing = 6, Children = { tools, _search } };
        _panel.Children.Add(top);
        var scroller = new ScrollViewer { Content = _sections };
        Grid.SetRow(scroller, 1);
        _panel.Children.Add(scroller);
        // Every keystroke rebuilds the whole panel, conversation search included.
        _search.TextChanged += (_, _) => RefreshPanel();
        var settings = _theme.IconButton("\uE713", "Settings", 28, 12);
        settings.Click += (_, _) => OpenSettings();
        tools.Children.Add(settings);
        // The way back to a hidden panel, and to the settings, from the tab strip.
        var panel = _theme.IconButton("\uE700", "Show or hide the side panel", 28, 12);
        // The strip button flips the saved open state, stores it and lays the panel out again;
        // this is how a collapsed panel comes back.
        panel.Click += (_, _) =>
        {
            _preferences.PanelOpen = !_preferences.PanelOpen;
            SaveSettings();
            PlacePanel();
        };
        var stripSettings = _theme.IconButton("\uE713", "Settings", 28, 12);
        stripSettings.Click += (_, _) => OpenSettings();
        _tabs.TabStripHeader = new StackPanel { Orientation = Orientation.Horizontal, Children = { panel, stripSettings } };
        _body.Children.Add(_panel);
        PlacePanel();
        // A catalog that fails to open is logged and left null; the window still comes up.
        // Out-of-memory errors are not caught.
        try
        {
            _catalog = new ConversationCatalog(Path.Combine(_options.DataDirectory, "catalog.db"));
            _indexer = new HistoryIndexer(_catalog);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            Diagnostics.Log("catalog: " + error.Message);
        }
        // The panel is listed once from the catalog as it stands, then the history is read in the
        // background, and panes not running show what the catalog already holds.
        RefreshPanel();
        _ = IndexAsync();
        foreach (var pane in _hosts.SelectMany(host => host.Panes).Where(pane => !pane.IsRunning)) ShowConversation(pane);
    }

    /// <summary>The list's grouping and order, and its agent and folder filters, each a choice of the words the list reads.</summary>
    private void FillViewMenu(MenuFlyout menu)
    {
        menu.Items.Clear();
        // Builds one submenu of radio items sharing the title as group name, so one choice is
        // checked at a time. A click stores the value through choose, saves the settings and
        // rebuilds the list.
        void Choices(string title, IEnumerable<(string? Value, string Label)> choices, string? current, Action<string?> choose)
        {
            var sub = new MenuFlyoutSubItem { Text = title };
            foreach (var (value, label) in choices)
            {
                var item = new RadioMenuFlyoutItem { Text = label, GroupName = title, IsChecked = value == current };
                item.Click += (_, _) =>
                {
                    choose(value);
                    SaveSettings();
                    RefreshPanel();
                };
                sub.Items.Add(item);
            }
            menu.Items.Add(sub);
        }
        // The check is set against the normalized word, so a saved grouping or sort the listing
        // does not know still checks the word the list actually uses.
        Choices("Group by", ConversationListing.Groupings.Select(word => ((string?)word, word)), ConversationListing.NormalizeGrouping(_preferences.GroupBy),
            word => _preferences.GroupBy = word!);
        Choices("Sort", ConversationListing.Sorts.Select(word => ((string?)word, word)), ConversationListing.NormalizeSort(_preferences.SortBy),
            word => _preferences.SortBy = word!);
        // Only switched-on agents are offered, after a null value labelled "All agents"; choosing
        // that one stores null as the filter.
        Choices("Agent", _agents.Where(agent => agent.IsOn).Select(agent => ((string?)agent.Id, agent.Name)).Prepend((null, "All agents")), _preferences.AgentFilter,
            id => _preferences.AgentFilter = id);
        // The folder choices come from the cleaned pinned list, shown by leaf name, after a null
        // "All folders" entry stored the same way.
        Choices("Folder", PinnedFolders.Clean(_preferences.Folders).Select(folder => ((string?)folder, Workspaces.Leaf(folder))).Prepend((null, "All folders")),
            _preferences.ScopeFolder, folder => _preferences.ScopeFolder = folder);
    }

    /// <summary>The panel at its width on the side the settings name, or hidden.</summary>
    private void PlacePanel()
    {
        _panel.Visibility = _preferences.PanelOpen ? Visibility.Visible : Visibility.Collapsed;
        var right = SidebarSide.IsRight(_preferences.Sidebar);
        // A hidden panel gets a zero-width column. Before the body has been measured its
        // ActualWidth is 0, so infinity is passed as the limit and only ClampWidth's own bounds
        // apply to the saved width.
        var width = _preferences.PanelOpen ? PanelLayout.ClampWidth(_preferences.PanelWidth, _body.ActualWidth > 0 ? _body.ActualWidth : double.PositiveInfinity) : 0;
        // The panel's column gets the fixed width and the other column the remaining space; with
        // the sidebar on the right, column 1 is fixed, column 0 is star, and the panel and the
        // tabs swap columns to match.
        _body.ColumnDefinitions[right ? 1 : 0].Width = new GridLength(width);
        _body.ColumnDefinitions[right ? 0 : 1].Width = new GridLength(1, GridUnitType.Star);
        Grid.SetColumn(_panel, right ? 1 : 0);
        Grid.SetColumn(_main, right ? 0 : 1);
    }

    /// <summary>Reads the switched-on agents' history into the catalog off the window's thread, then lists it;
    /// asked while it runs, it runs once more after.</summary>
    private Task IndexAsync()
    {
        // A run still going is returned as it is, with a flag asking it to loop; three clicks
        // during one run give one extra pass, not three.
        if (_indexRun is { IsCompleted: false } running)
        {
            _indexAgain = true;
            return running;
        }
        // Stored so ResumeAllAsync can await the run in progress.
        return _indexRun = IndexRunAsync();
    }

    private async Task IndexRunAsync()
    {
        // Without an indexer the run ends at once and nothing is listed again.
        if (_indexer is not { } indexer) return;
        _indexing = true;
        try
        {
            do
            {
                // The flag is cleared before the agents are read, so a request that arrives during
                // Refresh sets it again and causes one more pass with the newer agent list.
                _indexAgain = false;
                // The switched-on agents are listed on the window's thread before the work moves
                // to the thread pool.
                var agents = _agents.Where(agent => agent.IsOn).ToList();
                // Refresh runs on the thread pool; the await comes back to the window's thread,
                // where the rest of the method touches the interface.
                var result = await Task.Run(() => indexer.Refresh(agents));
                foreach (var warning in result.Warnings) Diagnostics.Log("index: " + warning);
                Diagnostics.Log($"index: {result.Imported} imported, {result.Unchanged} unchanged, {result.Failed} failed");
            }
            while (_indexAgain);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Any failure but out-of-memory ends the loop and is logged, and the panel below is
            // still refreshed.
            Diagnostics.Log("index: " + error);
        }
        finally
        {
            // Cleared before the previews below run, so ShowConversation can now report a
            // conversation missing from the history.
            _indexing = false;
        }
        RefreshPanel();
        // A new conversation that reached the history is the pane's own from now on.
        foreach (var pane in _hosts.SelectMany(host => host.Panes))
        {
            // An unsaved pane whose session the index now confirms as Ready becomes saved. Any
            // other pane that is not running has its preview shown again, including unsaved panes
            // whose session is not ready yet.
            if (pane.Descriptor is { Unsaved: true, SessionId: not null } saved && Verdict(saved) == ResumeVerdict.Ready) pane.UpdateIdentity(saved with { Unsaved = false });
            else if (!pane.IsRunning) ShowConversation(pane);
        }
        // The layout is saved so the identities changed above persist.
        SaveLayout();
    }

    /// <summary>Rebuilds the panel: folders, saved tab groups, then the conversations in their sections.</summary>
    private void RefreshPanel()
    {
        _sections.Children.Clear();
        // Which sections are folded is read from the preferences on every rebuild, so folds
        // survive a rebuild and a restart.
        var folded = SectionFolds.Clean(_preferences.FoldedSections);
        // Adds a header and its row container and returns the rows; a folded section's rows are
        // collapsed. Tapping the header stores the opposite fold state for the key, saves it and
        // rebuilds the whole panel rather than changing one section in place.
        StackPanel Section(string key, string label, int count, Action<SectionHeader>? decorate = null)
        {
            var header = new SectionHeader(_theme, label) { Count = count, Folded = folded.Contains(key) };
            decorate?.Invoke(header);
            var rows = new StackPanel { Spacing = 1, Visibility = header.Folded ? Visibility.Collapsed : Visibility.Visible };
            header.Tapped += (_, _) =>
            {
                _preferences.FoldedSections = SectionFolds.With(_preferences.FoldedSections, key, !header.Folded);
                SaveSettings();
                RefreshPanel();
            };
            _sections.Children.Add(header);
            _sections.Children.Add(rows);
            return rows;
        }

        var folders = PinnedFolders.Clean(_preferences.Folders);
        // The folder section always appears, with explanatory lines when no folder is listed.
        var folderRows = Section("folders", FolderWizardText.CardHeading, folders.Count, header => header.Note = FolderWizardText.NewSessionLine);
        if (folders.Count == 0)
        {
            folderRows.Children.Add(_theme.Tertiary(FolderWizardText.Empty));
            var line = _theme.Tertiary(FolderWizardText.CardLine);
            line.TextWrapping = TextWrapping.Wrap;
            folderRows.Children.Add(line);
        }
        foreach (var folder in folders)
        {
            var mark = _preferences.FolderEmoji.GetValueOrDefault(folder);
            // The label is the optional emoji, a space and the folder's leaf name; the tooltip
            // shows the full path, and a click switches to the workspace whose id is derived from
            // that folder.
            var open = Row((mark is null ? "" : mark + " ") + Workspaces.Leaf(folder), folder, () => ShowWorkspace(Workspaces.IdFor(folder), folder));
            var remove = _theme.IconButton("\uE711", "Remove this folder", 24, 10);
            remove.Click += (_, _) => RemoveFolder(folder);
            // Beside lets the folder row stretch while the mark and remove buttons keep their own
            // width at the right.
            folderRows.Children.Add(Beside(open, Trailing(FolderMarkButton(folder), remove)));
        }
        // A row back to the scratch workspace appears only while another workspace is open.
        if (_workspace.Id != Workspaces.ScratchId)
            folderRows.Children.Add(Row(Workspaces.ScratchName, "Tabs outside the listed folders", () => ShowWorkspace(Workspaces.ScratchId, null)));
        // The folders the agents' history used most in the last month, that are not listed yet.
        var suggested = SuggestedFolders(folders);
        // Suggestions appear only while there is room for another folder, the same limit AddFolder
        // enforces.
        if (suggested.Count > 0 && folders.Count < Workspaces.MaxWorkspaces)
        {
            folderRows.Children.Add(_theme.Caption(FolderWizardText.Suggested));
            foreach (var folder in suggested)
                folderRows.Children.Add(Row("+ " + Workspaces.Leaf(folder), folder, () => AddFolder(folder)));
        }

        // The other workspaces' tabs, each under its workspace's name.
        foreach (var workspace in _workspaces.Where(workspace => workspace.Id != _workspace.Id && workspace.Tabs.Count > 0))
        {
            // Each other workspace with tabs gets a section folded under its own key, counting its
            // tabs, with its summary as a note and its home folder's emoji as the mark.
            var tabRows = Section(SectionFolds.Tabs(workspace.Id), Workspaces.Name(workspace), workspace.Tabs.Count, header =>
            {
                header.Note = Workspaces.Summary(workspace);
                if (workspace.Home is { } home) header.Mark = _preferences.FolderEmoji.GetValueOrDefault(home);
            });
            foreach (var tab in workspace.Tabs)
                tabRows.Children.Add(Row(TabLabels.TabTitle(tab, _preferences.ConversationNames), Workspaces.FolderOf(tab) ?? "", () =>
                {
                    // The workspace is switched to first, which brings the tab back from its
                    // parked items or builds it, and then its host is selected if one is found.
                    ShowWorkspace(workspace.Id, workspace.Home);
                    if (_hosts.FirstOrDefault(host => host.Saved.Id == tab.Id) is { } host) _tabs.SelectedItem = host.Item;
                }));
        }

        // Saved groups are filtered by the same agent, folder and hidden-agent choices as the
        // conversations and by the search text; without a match the section is left out.
        var groups = TabGroups.Clean(_preferences.TabGroups)
            .Where(group => TabGroups.Shown(group, _preferences.AgentFilter, _preferences.ScopeFolder, HiddenAgents)
                && TabGroups.Matches(group, _search.Text, _preferences.ConversationNames)).ToList();
        if (groups.Count > 0)
        {
            var groupRows = Section("tab-groups", "Tab groups", groups.Count);
            foreach (var group in groups)
            {
                var shown = _hosts.FirstOrDefault(host => host.Saved.Id == group.Id);
                // No suffix when the group is not open in any tab, "open" when the open tab equals
                // the saved group, "open, changed" when it differs.
                var state = shown is null ? "" : TabGroups.Same(shown.Saved, group) ? " · open" : " · open, changed";
                var open = Row(TabGroups.Label(group, _preferences.ConversationNames) + state, TabGroups.Summary(group), () => OpenTabGroup(group));
                var remove = _theme.IconButton("\uE711", "Forget this tab group", 24, 10);
                // Forgetting changes only the saved list of groups; no tab is touched.
                remove.Click += (_, _) => { _preferences.TabGroups = TabGroups.Remove(_preferences.TabGroups, group.Id); SaveSettings(); RefreshPanel(); };
                groupRows.Children.Add(Beside(open, remove));
            }
        }

        // Without a catalog the panel stops here, after the folders, workspaces and tab groups.
        if (_catalog is not { } catalog) return;
        IReadOnlyList<Conversation> found;
        try
        {
            // The search text is cut to 4096 characters and the results to 500, filtered by agent,
            // folder scope and hidden agents, with the user's conversation names passed as
            // aliases.
            found = catalog.Search(_search.Text.Length > 4096 ? _search.Text[..4096] : _search.Text, _preferences.AgentFilter, 500,
                aliases: _preferences.ConversationNames, folderScope: _preferences.ScopeFolder, hiddenAgents: HiddenAgents);
            // Pinned conversations stay listed however old they are.
            if (_search.Text.Trim().Length == 0)
                found = [.. found, .. catalog.Find(_preferences.PinnedConversations, _preferences.AgentFilter, _preferences.ScopeFolder, _preferences.ConversationNames, HiddenAgents)
                    .Where(pinned => found.All(each => each.Key != pinned.Key))];
            // The placeholder counts the catalog's conversations, leaving out switched-off agents.
            _search.PlaceholderText = $"Search {catalog.Count(HiddenAgents)} conversations";
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // A catalog failure is logged and only the conversation sections are left out of this
            // rebuild.
            Diagnostics.Log("search: " + error.Message);
            return;
        }
        // Sections are built from the current local time and zone, the listed folders and the
        // chosen grouping and sort; ranked is passed only when the search has text.
        var sections = ConversationGroups.Arrange(found, _preferences.PinnedConversations, DateTimeOffset.Now, TimeZoneInfo.Local,
            _preferences.GroupBy, _preferences.SortBy, conversation => conversation.WorkingDirectory ?? "", folders, Theme.AgentName,
            ranked: _search.Text.Trim().Length > 0);
        // The pinned group keeps its header while none of its conversations is listed.
        if (_preferences.PinnedConversations.Count > 0 && sections.All(section => section.Group != ConversationGroup.Pinned))
            sections = [ConversationSection.PinnedHeader, .. sections];
        foreach (var section in sections)
        {
            // A folder section's fold key is derived from its folder, other sections use their own
            // key, so a fold stays with its folder.
            var key = section.Folder is { } folder ? SectionFolds.Root(folder) : section.Key;
            var rows = Section(key, section.Label, section.Conversations.Count, header =>
            {
                // An empty section, such as the pinned header added above, cannot be folded.
                header.CanFold = section.Conversations.Count > 0;
                if (section.Group == ConversationGroup.Pinned) header.Trailing.Children.Add(PinMark.Create(_theme.TextSecondary, 12));
                if (section.Folder is { Length: > 0 } home)
                {
                    header.Mark = _preferences.FolderEmoji.GetValueOrDefault(home);
                    // The folder's colour preset is resolved against the strip's darkness and the
                    // theme; when no colour results, the header keeps its default ink.
                    if (TabColors.Resolve(_preferences.FolderColor.GetValueOrDefault(home), _theme.StripDark, _theme.Definition) is { } ink)
                        header.Ink = new SolidColorBrush(Theme.Parse(ink));
                }
            });
            foreach (var conversation in section.Conversations)
            {
                // Under a folder's section, where below that folder the conversation ran.
                var where = section.Folder is { Length: > 0 } root && conversation.WorkingDirectory is { } directory
                    && ConversationGroups.Under(directory, root) is { Length: > 0 } below ? below : conversation.WorkingDirectory;
                var row = Row(conversation.Title, $"{Theme.AgentName(conversation.AgentId)} · {where} · {Paths.RelativeTime(conversation.UpdatedAt)}",
                    () => Preview(conversation));
                // The pin state is captured when the row is built; the click asks for the
                // opposite, and the rebuild that follows captures the new one.
                var pinned = _preferences.PinnedConversations.Contains(conversation.Key);
                var pin = _theme.IconButton(pinned ? Theme.UnpinGlyph : Theme.PinGlyph, pinned ? "Unpin" : "Pin to the top of Sessions", 24, 10);
                pin.Click += (_, _) => PinConversation(conversation.Key, !pinned);
                var resume = _theme.IconButton("\uE768", "Resume", 24, 10);
                resume.Click += async (_, _) => await ResumeConversationAsync(conversation);
                rows.Children.Add(Beside(row, Trailing(pin, resume)));
            }
        }
    }

    /// <summary>
    /// A flat, full-width, left-aligned button with the given tooltip, used for every clickable row
    /// in the panel.
    /// </summary>
    private Button Row(string text, string tip, Action click)
    {
        var button = new Button
        {
            Content = _theme.BodyText(text, 12), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left,
            Background = _theme.Transparent, BorderThickness = new(0), Padding = new(6, 3, 6, 3),
        };
        ToolTipService.SetToolTip(button, tip);
        button.Click += (_, _) => click();
        return button;
    }

    private static StackPanel Trailing(params UIElement[] buttons)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var button in buttons) panel.Children.Add(button);
        return panel;
    }

    /// <summary>Pins or unpins a conversation of the list; a pane holding it shows the change.</summary>
    private void PinConversation(string key, bool pinned)
    {
        // The pinned keys are changed first, then each open pane holding this conversation shows
        // the new state while keeping its own CanPin value.
        if (pinned) _preferences.PinnedConversations.Add(key);
        else _preferences.PinnedConversations.Remove(key);
        foreach (var pane in _hosts.SelectMany(host => host.Panes).Where(pane => pane.ConversationKey == key)) pane.ShowPinned(pinned, pane.CanPin);
        SaveSettings();
        RefreshPanel();
    }

    /// <summary>The folder's mark: an emoji and a colour, both optional, as the folder wizard promises.</summary>
    private Button FolderMarkButton(string folder)
    {
        var button = _theme.IconButton("\uE790", "Emoji and colour of this folder", 24, 10);
        // The flyout's fields are filled once, when the panel is built; RefreshPanel makes a new
        // button after each save, so they show the saved values.
        var emoji = new TextBox { PlaceholderText = "Emoji", MaxLength = 8, Text = _preferences.FolderEmoji.GetValueOrDefault(folder) ?? "" };
        var colors = new ComboBox { PlaceholderText = "Colour", MinWidth = 160 };
        colors.Items.Add("None");
        foreach (var preset in TabColors.Presets) colors.Items.Add(preset.Name);
        // Index 0 is "None", so the preset index is shifted by one; no colour or an unknown id
        // gives -1 from FindIndex and selects "None", while the preset at position 2 selects item
        // 3.
        var current = TabColors.Presets.ToList().FindIndex(preset => preset.Id == _preferences.FolderColor.GetValueOrDefault(folder));
        colors.SelectedIndex = current + 1;
        var save = Theme.TextButton("Save", null);
        var flyout = new Flyout { Content = new StackPanel { Spacing = 8, Children = { emoji, colors, save } } };
        save.Click += (_, _) =>
        {
            // A blank or whitespace emoji removes the folder's mark; otherwise the trimmed text is
            // stored.
            if (emoji.Text.Trim() is { Length: > 0 } mark) _preferences.FolderEmoji[folder] = mark;
            else _preferences.FolderEmoji.Remove(folder);
            // "None" removes the colour; any other choice maps back through the same one-place
            // shift to a preset id.
            if (colors.SelectedIndex > 0) _preferences.FolderColor[folder] = TabColors.Presets[colors.SelectedIndex - 1].Id;
            else _preferences.FolderColor.Remove(folder);
            SaveSettings();
            flyout.Hide();
            // Every pane refreshes its folder mark before the panel is rebuilt with the new emoji
            // and ink.
            foreach (var pane in _hosts.SelectMany(host => host.Panes)) pane.RefreshFolderMark();
            RefreshPanel();
        };
        button.Flyout = flyout;
        return button;
    }

    /// <summary>Up to five folders the history was busiest in over the last thirty days, most conversations first, none listed yet.</summary>
    private List<string> SuggestedFolders(IReadOnlyCollection<string> listed)
    {
        if (_catalog is not { } catalog) return [];
        try
        {
            // Activity since thirty days ago is grouped by normalized folder, ignoring case, and
            // listed folders are dropped. Groups are ordered by conversation count, then by their
            // latest update, and the top five are kept; A and B with seven each, B newer, and C
            // with three give B, A, C.
            return [.. catalog.FolderActivity(DateTimeOffset.UtcNow.AddDays(-30))
                .GroupBy(item => FolderIdentity.Normalize(item.Folder), StringComparer.OrdinalIgnoreCase)
                .Where(group => !PinnedFolders.Contains(listed, group.Key))
                .OrderByDescending(group => group.Count()).ThenByDescending(group => group.Max(item => item.Updated))
                .Take(5).Select(group => group.Key)];
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // A catalog failure gives no suggestions instead of stopping the panel.
            Diagnostics.Log("folder activity: " + error.Message);
            return [];
        }
    }

    private static Grid Beside(FrameworkElement main, FrameworkElement trailing)
    {
        // The main element fills the first, star-sized column and the trailing element the second,
        // sized to itself.
        var grid = new Grid { ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto } } };
        Grid.SetColumn(trailing, 1);
        grid.Children.Add(main);
        grid.Children.Add(trailing);
        return grid;
    }

    // ---- Conversations ----

    /// <summary>A pane for the conversation, saved and not yet started.</summary>
    private SavedPane PaneFor(Conversation conversation) =>
        new(Workspaces.NewId(), conversation.AgentId, conversation.Title, conversation.WorkingDirectory ?? _workspace.Home ?? "",
            conversation.SessionId, null, null, conversation.HistoryDirectory);

    /// <summary>The open workspace's panes; the parked workspaces' stay as they are.</summary>
    private IEnumerable<SessionPane> OpenPanes => _tabs.TabItems.OfType<TabViewItem>().SelectMany(item => ((TabHost)item.Tag).Panes);

    /// <summary>Shows the conversation in the active pane when it runs nothing and holds no conversation of its own, else in a new tab.</summary>
    private void Preview(Conversation conversation)
    {
        // The active pane is reused only when it runs nothing, is not closing, holds no saved
        // conversation and belongs to the open workspace rather than a parked one.
        if (_active is { IsRunning: false, Closing: false } pane && (pane.Descriptor.SessionId is null || pane.Descriptor.Unsaved)
            && OpenPanes.Contains(pane))
        {
            // The reused pane keeps its own id, so the saved layout still finds it, while taking
            // the conversation's agent, title, folder and session.
            pane.UpdateIdentity(PaneFor(conversation) with { Id = pane.Descriptor.Id });
            pane.RefreshName();
            RefreshTab(HostOf(pane));
            SaveLayout();
        }
        else
        {
            // When no further tab fits, nothing is shown at all.
            if (!RoomForTab()) return;
            var saved = PaneFor(conversation);
            var host = AddTab(new SavedTab(Workspaces.NewId(), conversation.Title, [saved], Layout: PaneLayout.Leaf(saved.Id)));
            _tabs.SelectedItem = host.Item;
            // The new tab has exactly one pane, which becomes the active one so the next preview
            // can reuse it.
            pane = host.Panes.First();
            _active = pane;
            SaveLayout();
        }
        ShowConversation(pane);
    }

    /// <summary>The pane's conversation from the catalog, its transcript loaded behind the page.</summary>
    private void ShowConversation(SessionPane pane)
    {
        var saved = pane.Descriptor;
        // Shell panes, and any pane while there is no catalog, show an empty preview.
        if (saved.AgentId == "shell" || _catalog is not { } catalog)
        {
            pane.ShowPreview(null);
            return;
        }
        var key = saved.SessionId is { } id ? TabLabels.Key(saved.AgentId, id) : null;
        var conversation = key is null ? null : catalog.GetHeader(key);
        // The history note appears only when the pane has a session, the catalog has no header for
        // it and no index is running; during a run the conversation may simply not be read yet.
        pane.HistoryMissing = key is not null && conversation is null && !_indexing ? "This conversation is not in the agent's history." : null;
        // Only the header is read now; the transcript is read later on the thread pool, capped by
        // the 200_000 passed to GetBodyStart.
        pane.ShowPreview(conversation, null,
            conversation is null ? null : () => Task.Run(() => catalog.GetBodyStart(key!, 200_000).Text));
    }

    /// <summary>Whether the pane's saved conversation can be resumed, from the catalog and its source on disk.</summary>
    private ResumeVerdict? Verdict(SavedPane pane)
    {
        // Null when the pane has no session or there is no catalog; callers comparing with Ready
        // treat that as not ready.
        if (pane.SessionId is not { } id || _catalog is not { } catalog) return null;
        var conversation = catalog.GetHeader(TabLabels.Key(pane.AgentId, id));
        if (conversation is null) return ResumeVerdict.SessionMissing;
        // The source may be a file or a directory; with neither on disk the conversation cannot be
        // resumed.
        if (!File.Exists(conversation.SourcePath) && !Directory.Exists(conversation.SourcePath)) return ResumeVerdict.SourceMissing;
        // The database agents are asked whether the session is still theirs.
        try
        {
            // Only hermes and opencode panes whose agent is known ask their reader. A read error
            // is logged and the check falls through to the folder comparison instead of reporting
            // the session missing.
            if (_agents.FirstOrDefault(known => known.Id == pane.AgentId) is { } agent && pane.AgentId is "hermes" or "opencode"
                && !(pane.AgentId == "hermes" ? HermesHistoryReader.Exists(agent, id) : OpenCodeHistoryReader.Exists(agent, id)))
                return ResumeVerdict.SessionMissing;
        }
        catch (Exception error) when (error is IOException or InvalidDataException or Microsoft.Data.Sqlite.SqliteException)
        {
            Diagnostics.Log($"{pane.AgentId} session {id}: {error.Message}");
        }
        // With everything found, a working directory that no longer matches the pane's gives
        // IdentityChanged.
        return FolderIdentity.Same(conversation.WorkingDirectory, pane.WorkingDirectory) ? ResumeVerdict.Ready : ResumeVerdict.IdentityChanged;
    }

    /// <summary>A conversation already open in a pane is shown there; otherwise it resumes in a new tab.</summary>
    private async Task ResumeConversationAsync(Conversation conversation)
    {
        // Any pane in any host, parked ones included, holding the same agent and session counts as
        // already open.
        var open = _hosts.SelectMany(host => host.Panes).FirstOrDefault(pane =>
            pane.Descriptor.AgentId == conversation.AgentId && pane.Descriptor.SessionId == conversation.SessionId);
        if (open is null)
        {
            Preview(conversation);
            // Preview may have reused another pane, or found no room and done nothing; unless the
            // active pane now holds this session, nothing is resumed.
            if (_active?.Descriptor.SessionId != conversation.SessionId) return;
            open = _active;
        }
        ShowTab(HostOf(open));
        // Only a pane that is not running is started.
        if (!open.IsRunning) await Resume(open, "resume from list");
    }

    /// <summary>Starts the pane through its own gate, so a resume already under way is not started twice.</summary>
    private Task<bool> Resume(SessionPane pane, string trigger) => pane.ResumeOnceAsync(() => StartPaneAsync(pane, trigger));

    /// <summary>Selects the tab, first switching to the workspace it is parked in.</summary>
    private void ShowTab(TabHost host)
    {
        // A tab parked in another open workspace brings that workspace back first, so the item is
        // in the tab view when selected.
        if (_open.Values.FirstOrDefault(workspace => workspace.Parked.Contains(host.Item)) is { } parked) ShowWorkspace(parked.Id, parked.Home);
        _tabs.SelectedItem = host.Item;
    }

    /// <summary>Links a pane to a saved conversation of its agent in its folder that no other pane holds.</summary>
    private async Task LinkAsync(SessionPane pane)
    {
        if (_catalog is not { } catalog) return;
        // Sessions already held by any pane are excluded, so one conversation is never linked to
        // two panes.
        var held = _hosts.SelectMany(host => host.Panes).Select(each => each.Descriptor.SessionId).OfType<string>().ToHashSet();
        // An empty search for this agent, limited to 50 and scoped to the pane's folder when it
        // has one.
        var candidates = catalog.Search("", pane.Descriptor.AgentId, 50,
            folderScope: pane.Descriptor.WorkingDirectory.Length > 0 ? pane.Descriptor.WorkingDirectory : null)
            .Where(conversation => !held.Contains(conversation.SessionId)).ToList();
        var list = new ListView { ItemsSource = candidates.Select(conversation => $"{conversation.Title} · {conversation.UpdatedAt.LocalDateTime:g}").ToList(), SelectionMode = ListViewSelectionMode.Single };
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot, Title = "Link saved conversation",
            Content = candidates.Count > 0 ? list : new TextBlock { Text = "No saved conversation of this agent in this folder." },
            PrimaryButtonText = "Link", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary,
        };
        // Cancelling, or confirming with nothing selected, changes nothing; with no candidates the
        // list is not shown and its index stays -1.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || list.SelectedIndex < 0) return;
        var chosen = candidates[list.SelectedIndex];
        // The pane takes the chosen conversation's folder when it has one and becomes saved.
        pane.UpdateIdentity(pane.Descriptor with { SessionId = chosen.SessionId, WorkingDirectory = chosen.WorkingDirectory ?? pane.Descriptor.WorkingDirectory, Unsaved = false });
        pane.RefreshName();
        RefreshTab(HostOf(pane));
        SaveLayout();
        if (!pane.IsRunning) ShowConversation(pane);
    }

    /// <summary>
    /// After a new Codex or Hermes conversation is launched, the rollout or history row it writes in
    /// the pane's folder gives the pane its session id; launches at the same place take turns so
    /// each finds its own.
    /// </summary>
    private async Task LearnCreatedIdentityAsync(SessionPane pane, AgentDefinition agent, CreationTurn turn)
    {
        try
        {
            var launched = DateTimeOffset.UtcNow;
            // The launch time recorded for this turn is also the lower bound for the files and
            // rows searched below.
            _creationTurns.Launched(turn, launched);
            // The held sessions are read once, before polling, so a session claimed meanwhile by
            // another pane is not excluded.
            var held = _hosts.SelectMany(host => host.Panes).Select(each => each.Descriptor.SessionId).OfType<string>().ToHashSet();
            // Polls once a second until CreationTurns.Wait has been counted up or the pane closes;
            // the count adds one second per round, so the real time is longer by the work done in
            // each round.
            for (var wait = TimeSpan.Zero; wait < CreationTurns.Wait && !pane.Closing; wait += TimeSpan.FromSeconds(1))
            {
                string? created = null;
                try
                {
                    // The earliest new rollout in the pane's folder, not held by another pane, is
                    // taken for Codex.
                    var rollout = agent.Id == "codex" ? CodexSessions.FindCreated(agent, pane.Descriptor.WorkingDirectory, launched, held).MinBy(rollout => rollout.StartedAt) : null;
                    // The rollout gives the pane its context until the next index has the conversation.
                    if (rollout is not null) _rollouts[pane.Descriptor.Id] = rollout.Path;
                    // Any agent but codex is looked up through the Hermes reader, taking the
                    // earliest new conversation not held by another pane.
                    created = agent.Id == "codex" ? rollout?.SessionId
                        : HermesHistoryReader.FindCreated(agent, pane.Descriptor.WorkingDirectory, launched)
                            .Where(conversation => !held.Contains(conversation.SessionId)).MinBy(conversation => conversation.StartedAt)?.SessionId;
                }
                catch (Exception error) when (error is IOException or InvalidDataException or Microsoft.Data.Sqlite.SqliteException)
                {
                    // A read error is logged and the next round tries again.
                    Diagnostics.Log($"new {agent.Id} session of {pane.Descriptor.Id}: {error.Message}");
                }
                if (created is not null)
                {
                    pane.UpdateIdentity(pane.Descriptor with { SessionId = created, Unsaved = false });
                    pane.RefreshName();
                    RefreshTab(HostOf(pane));
                    SaveLayout();
                    return;
                }
                await Task.Delay(TimeSpan.FromSeconds(1));
            }
        }
        finally
        {
            // The turn is ended on every path, found, timed out, closed or failed, so the next
            // launch at the same place can go ahead.
            _creationTurns.End(turn);
        }
    }

    // ---- Folders and workspaces ----

    private async Task AddFolderAsync()
    {
        var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.ComputerFolder };
        // The picker needs at least one filter, and in a desktop window it must be bound to the
        // window's handle before it can open.
        picker.FileTypeFilter.Add("*");
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        if (await picker.PickSingleFolderAsync() is not { } picked) return;
        AddFolder(picked.Path);
    }

    private void AddFolder(string folder)
    {
        var folders = PinnedFolders.Clean(_preferences.Folders);
        // A folder already listed, or one more than the workspace limit allows, changes nothing.
        if (PinnedFolders.Contains(folders, folder) || folders.Count >= Workspaces.MaxWorkspaces) return;
        // Toggle adds the folder here, since it was checked above not to be listed.
        _preferences.Folders = PinnedFolders.Toggle(folders, folder);
        SaveSettings();
        Regroup();
    }

    private void RemoveFolder(string folder)
    {
        // Toggle removes the listed folder, and folds saved for folders no longer listed are
        // dropped.
        _preferences.Folders = PinnedFolders.Toggle(PinnedFolders.Clean(_preferences.Folders), folder);
        _preferences.FoldedSections = SectionFolds.Prune(_preferences.FoldedSections, _preferences.Folders);
        SaveSettings();
        Regroup();
    }

    /// <summary>Regathers every workspace's tabs under the folders now listed and shows where the open tab went.</summary>
    private void Regroup()
    {
        // The layout is saved first so the regrouping works from the current tabs; Regroup returns
        // the new workspace list and the id where the selected tab ended up.
        SaveLayout();
        (_workspaces, var selected) = Workspaces.Regroup(_workspaces, _workspace.Id, _preferences.Folders ?? []);
        var home = _workspaces.First(workspace => workspace.Id == selected);
        // Forced, because the workspace may keep its id while its tabs have changed.
        ShowWorkspace(home.Id, home.Home, force: true);
    }

    /// <summary>Parks the open workspace's tab items and shows the chosen one's, starting none that ran before.</summary>
    private void ShowWorkspace(string id, string? home, bool force = false)
    {
        // Choosing the open workspace does nothing unless forced.
        if (id == _workspace.Id && !force) return;
        SaveLayout();
        _switching = true;
        // Every tab item of the open workspace is parked under it, and the workspace is remembered
        // in _open, so its terminals go on running while hidden.
        _workspace.Parked.Clear();
        _workspace.Parked.AddRange(_tabs.TabItems.OfType<TabViewItem>());
        _open[_workspace.Id] = _workspace;
        _tabs.TabItems.Clear();
        var target = _workspaces.FirstOrDefault(workspace => workspace.Id == id);
        if (target is null)
        {
            // An unknown id gets an empty workspace record with the given home.
            target = new SavedWorkspace(id, [], null, home, null);
            _workspaces.Add(target);
        }
        // Parked items of every open workspace are pooled, so a tab that Regroup moved is
        // reclaimed from wherever it was parked and removed from every Parked list.
        var parked = _open.Values.SelectMany(workspace => workspace.Parked).ToList();
        _workspace = new Workspace { Id = target.Id, Home = target.Home, SelectedTabId = target.SelectedTabId };
        foreach (var tab in target.Tabs)
        {
            if (parked.FirstOrDefault(item => ((TabHost)item.Tag).Saved.Id == tab.Id) is { } item)
            {
                foreach (var workspace in _open.Values) workspace.Parked.Remove(item);
                _tabs.TabItems.Add(item);
            }
            else foreach (var pane in AddTab(tab).Panes.Where(pane => !pane.IsRunning)) ShowConversation(pane);
        }
        _switching = false;
        // A workspace left without tabs gets a new one in its home folder, or in the user's
        // profile folder.
        if (_tabs.TabItems.Count == 0) AddNewTab(target.Home ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        var hosts = _tabs.TabItems.OfType<TabViewItem>().Select(item => (TabHost)item.Tag).ToList();
        // The workspace's saved selected tab is selected, or the first tab when that one is not
        // found.
        _tabs.SelectedItem = (hosts.FirstOrDefault(host => host.Saved.Id == target.SelectedTabId) ?? hosts[0]).Item;
        SaveLayout();
        RefreshPanel();
    }

    // ---- Tab groups ----

    private void SaveTabGroup()
    {
        if (Selected is not { } host) return;
        // A tab of a single pane is refused with a notice.
        if (!TabGroups.IsGroup(host.Saved))
        {
            ShowNotice("A tab group keeps a tab of two panes or more; split this tab first.");
            return;
        }
        var groups = TabGroups.Clean(_preferences.TabGroups);
        // A group saved exactly like the open tab is not saved again.
        if (TabGroups.Find(groups, host.Saved.Id) is { } saved && TabGroups.Same(saved, host.Saved))
        {
            ShowNotice("This tab group is saved as it is.");
            return;
        }
        // The notice is chosen before Put, while the list still shows whether this group was saved
        // before.
        ShowNotice(TabGroups.Contains(groups, host.Saved.Id) ? "The tab group was updated." : "The tab group was saved.");
        _preferences.TabGroups = TabGroups.Put(groups, host.Saved);
        SaveSettings();
        RefreshPanel();
    }

    /// <summary>An open group is selected, in whichever workspace holds it; otherwise its panes open as a new tab.</summary>
    private void OpenTabGroup(SavedTab group)
    {
        // A group not in any host but listed in another workspace's tabs switches to that
        // workspace first, which builds or unparks it, so it is found just below.
        if (!_hosts.Any(host => host.Saved.Id == group.Id)
            && _workspaces.FirstOrDefault(workspace => workspace.Id != _workspace.Id && workspace.Tabs.Any(tab => tab.Id == group.Id)) is { } holder)
            ShowWorkspace(holder.Id, holder.Home);
        if (_hosts.FirstOrDefault(host => host.Saved.Id == group.Id) is { } open)
        {
            ShowTab(open);
            return;
        }
        if (!RoomForTab()) return;
        var host = AddTab(group);
        _tabs.SelectedItem = host.Item;
        // A new group tab starts its shell panes right away; its agent panes are only previewed.
        foreach (var pane in host.Panes.Where(pane => pane.Descriptor.AgentId == "shell")) _ = StartPaneAsync(pane, "tab group");
        foreach (var pane in host.Panes.Where(pane => pane.Descriptor.AgentId != "shell")) ShowConversation(pane);
        SaveLayout();
    }

    // ---- Resume all ----

    /// <summary>Where an agent pane stands for Resume all.</summary>
    private PaneStartState StartStateOf(SessionPane pane) =>
        pane.IsRunning ? PaneStartState.Running
        : pane.Closing ? PaneStartState.Closing
        : !_agents.Any(agent => agent.Id == pane.Descriptor.AgentId && agent.IsOn) ? PaneStartState.AgentOff
        : pane.Descriptor.SessionId is null || pane.Descriptor.Unsaved ? PaneStartState.Unlinked
        : PaneStartState.Resumable;

    /// <summary>Every open tab's resumable agent panes, as steps per tab, with what is left out counted:
    /// the agent panes of the other workspaces, parked or not yet opened, among them.</summary>
    private ResumeAllPlan PlanResumeAll(IReadOnlyList<TabHost> hosts)
    {
        var steps = new List<ResumeAllStep>();
        var states = new List<PaneStartState>();
        // A step keeps the tab's position in hosts and its panes' positions in Panes order;
        // ResumeAllAsync looks them up again by position, so both lists must keep their order in
        // between.
        for (var tab = 0; tab < hosts.Count; tab++)
        {
            var panes = new List<int>();
            var list = hosts[tab].Panes.ToList();
            for (var index = 0; index < list.Count; index++)
            {
                // Shell panes are neither resumed nor counted.
                if (list[index].Descriptor.AgentId == "shell") continue;
                var state = StartStateOf(list[index]);
                states.Add(state);
                if (state == PaneStartState.Resumable) panes.Add(index);
            }
            if (panes.Count > 0) steps.Add(new ResumeAllStep(tab, panes));
        }
        // In other open workspaces, parked agent panes that are not running are counted; in
        // workspaces never opened, every agent pane of their saved tabs. Two such parked panes and
        // three unopened ones give five left over.
        var parked = _open.Values.Where(workspace => workspace.Id != _workspace.Id).SelectMany(workspace => workspace.Parked)
            .Sum(item => ((TabHost)item.Tag).Panes.Count(pane => pane.Descriptor.AgentId != "shell" && !pane.IsRunning));
        var unopened = _workspaces.Where(workspace => workspace.Id != _workspace.Id && !_open.ContainsKey(workspace.Id))
            .Sum(workspace => workspace.Tabs.Sum(tab => tab.Panes.Count(pane => pane.AgentId != "shell")));
        return new ResumeAllPlan(steps, states.Count(state => state == PaneStartState.Running), states.Count(state => state == PaneStartState.Unlinked),
            parked + unopened, states.Count(state => state == PaneStartState.AgentOff));
    }

    private async Task ResumeAllAsync()
    {
        // The index first, so conversations it confirms are resumed too.
        if (_indexRun is { } indexing) await indexing;
        var hosts = _tabs.TabItems.OfType<TabViewItem>().Select(item => (TabHost)item.Tag).ToList();
        var plan = PlanResumeAll(hosts);
        var failures = new List<string>();
        var started = 0;
        foreach (var step in plan.Steps)
        {
            // Exiting is checked between tabs, not between panes, so the tab under way is finished
            // first.
            if (_exiting) break;
            var panes = hosts[step.Tab].Panes.ToList();
            foreach (var index in step.Panes)
            {
                // Panes are resumed one at a time, in order; a pane that does not start is
                // reported by name.
                if (await Resume(panes[index], "resume all")) started++;
                else failures.Add(panes[index].NameText);
            }
        }
        var result = new ResumeAllResult(plan.Requested, started, failures, plan.Running, plan.Unlinked, plan.LeftOver, _exiting, plan.AgentOff);
        Diagnostics.Log($"resume all: {result}");
        // The notice names only the non-zero counts, as in "Resumed 2 of 3; did not start: X; 1
        // already running."
        ShowNotice($"Resumed {result.Started} of {result.Requested}" +
            (result.Failures.Count > 0 ? "; did not start: " + string.Join(", ", result.Failures) : "") +
            (result.Running > 0 ? $"; {result.Running} already running" : "") +
            (result.Unlinked > 0 ? $"; {result.Unlinked} without a saved conversation" : "") +
            (result.AgentOff > 0 ? $"; {result.AgentOff} with the agent off" : "") +
            (result.LeftOver > 0 ? $"; {result.LeftOver} in other workspaces" : "") + (result.Stopped ? "; stopped" : "") + ".");
    }
}
