/*
 * Checks what the side panel is built from. HistoryIndexer reads agent transcript folders into a
 * searchable ConversationCatalog database. ConversationGroups.Arrange splits conversations into
 * labelled sections, and small helpers decide fresh starts for saved panes, keep tab groups, clean
 * folder lists and prune folded sections. The indexing tests lay out fake Claude and Codex history
 * under a temporary home, call Refresh, and then query the catalog. The Hermes test writes a
 * SQLite state.db through LimitsAndPresenceTests.Execute. Talk gives both timestamps the same time
 * and leaves the last three strings empty.
 */
using Sic.Core.Agents;
using Sic.Core.Sessions;
using Sic.Core.State;

namespace Sic.Tests;

/// <summary>What the side panel rests on: the indexed catalog, its sections, resuming, folders and tab groups.</summary>
public class SidePanelTests
{
    private static Conversation Talk(string agent, string id, string? folder, DateTimeOffset updated, string title = "t") =>
        new(agent, id, title, folder, updated, updated, "", "", "");

    [Fact]
    public void HistoryIsIndexedIntoTheCatalogAndFoundByAWordOfItsText()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        var claude = new AgentDefinition("claude", "Claude Code", "claude", [], Path.Combine(home, ".claude"));
        var codex = new AgentDefinition("codex", "Codex", "codex", [], Path.Combine(home, ".codex"));
        // Claude history is read from projects/<folder>/<session id>.jsonl under the agent's
        // history folder.
        var project = Directory.CreateDirectory(Path.Combine(claude.HistoryDirectory, "projects", "C--work")).FullName;
        File.WriteAllLines(Path.Combine(project, "0b7c1d2e-1111-4222-8333-944445555666.jsonl"), [
            """{"type":"user","sessionId":"0b7c1d2e-1111-4222-8333-944445555666","cwd":"C:\\work","timestamp":"2026-12-24T10:00:00Z","message":{"role":"user","content":"Why does the zebra parser fail?"}}""",
            """{"type":"assistant","sessionId":"0b7c1d2e-1111-4222-8333-944445555666","cwd":"C:\\work","message":{"role":"assistant","content":[{"type":"text","text":"The stripes overflow."}]}}""",
        ]);
        // Codex history sits in sessions/year/month/day folders, as rollout files whose first line
        // carries the session meta.
        var day = Directory.CreateDirectory(Path.Combine(codex.HistoryDirectory, "sessions", "2026", "12", "24")).FullName;
        File.WriteAllLines(Path.Combine(day, "rollout-2026-12-24T11-00-00-abc.jsonl"), [
            """{"type":"session_meta","timestamp":"2026-12-24T11:00:00Z","payload":{"id":"abc","cwd":"C:\\other","timestamp":"2026-12-24T11:00:00Z"}}""",
            """{"type":"response_item","payload":{"type":"message","role":"user","content":[{"type":"input_text","text":"Rename the giraffe module"}]}}""",
        ]);
        var catalog = new ConversationCatalog(Path.Combine(home, "data", "catalog.db"));
        var indexer = new HistoryIndexer(catalog);

        // Refresh imports both transcripts, one for each agent.
        var first = indexer.Refresh([claude, codex]);
        Assert.Equal((2, 0), (first.Imported, first.Failed));
        // Search matches the start of a word, so "zebr" finds the conversation that mentions
        // zebra.
        var found = Assert.Single(catalog.Search("zebr"));
        Assert.Equal(("claude", @"C:\work"), (found.AgentId, found.WorkingDirectory));
        // The stored body holds the assistant's reply as well as the user's words.
        Assert.Contains("stripes overflow", catalog.GetBodyStart(found.Key, 1000).Text);
        // A second argument limits the search to one agent, and hiddenAgents leaves agents out.
        Assert.Equal("abc", Assert.Single(catalog.Search("giraffe", "codex")).SessionId);
        Assert.Empty(catalog.Search("giraffe", hiddenAgents: ["codex"]));
        // An empty query lists every conversation.
        Assert.Equal(2, catalog.Search("").Count);

        // A new indexer over the same catalog finds both files unchanged and imports nothing, so
        // what has been read is recorded in the catalog, not in the indexer.
        var again = new HistoryIndexer(catalog).Refresh([claude, codex]);
        Assert.Equal((0, 2), (again.Imported, again.Unchanged));
    }

    [Fact]
    public void ConversationsAreArrangedByDayFolderAndAgentWithPinnedFirst()
    {
        var now = new DateTimeOffset(2026, 12, 24, 12, 0, 0, TimeSpan.Zero);
        Conversation[] all =
        [
            Talk("claude", "a", @"C:\work\app", now.AddHours(-1)),
            Talk("codex", "b", @"C:\play", now.AddDays(-1)),
            Talk("claude", "c", @"D:\elsewhere", now.AddDays(-5)),
            Talk("codex", "d", @"C:\work", now.AddDays(-6)),
        ];
        // Pinned entries are written as agent:session.
        var pinned = new HashSet<string> { "codex:d" };
        // Flattens each section to "Label:id,id" so the whole arrangement can be compared in one
        // assertion.
        string[] Labels(IReadOnlyList<ConversationSection> sections) => [.. sections.Select(section => section.Label + ":" + string.Join(",", section.Conversations.Select(c => c.SessionId)))];

        // By day, the pinned d comes first and is not repeated in its day section. a falls under
        // Today, b under Yesterday, and c, five days old, under Earlier.
        Assert.Equal(["Pinned:d", "Today:a", "Yesterday:b", "Earlier:c"],
            Labels(ConversationGroups.Arrange(all, pinned, now, TimeZoneInfo.Utc, "day")));
        // By folder, each conversation goes under the last name of the root its folder lies in, so
        // C:\work\app goes under work. A folder under no root goes to Scratch.
        Assert.Equal(["Pinned:d", "work:a", "play:b", "Scratch:c"],
            Labels(ConversationGroups.Arrange(all, pinned, now, TimeZoneInfo.Utc, "folder", folderOf: c => c.WorkingDirectory!, roots: [@"C:\work", @"C:\play"])));
        // By agent, there is no Pinned section when nothing is pinned, and sections are named
        // through agentName, newest first within each.
        Assert.Equal(["Claude Code:a,c", "Codex:b,d"],
            Labels(ConversationGroups.Arrange(all, new HashSet<string>(), now, TimeZoneInfo.Utc, "agent", agentName: id => id == "claude" ? "Claude Code" : "Codex")));
        // "date" is also read as grouping by day. With every title the same, c stays ahead of d.
        Assert.Equal(["Today:a", "Yesterday:b", "Earlier:c,d"],
            Labels(ConversationGroups.Arrange(all, new HashSet<string>(), now, TimeZoneInfo.Utc, "date", "title")));
    }

    [Fact]
    public void AnUnsavedPaneStartsAfreshUnlessItsConversationIsReady()
    {
        var unsaved = new SavedPane("p", "claude", "Claude Code", @"C:\work", "id-1", Unsaved: true);
        // Only a Ready verdict keeps an unsaved pane's conversation. Every other verdict, and no
        // verdict at all, replaces it with a fresh start.
        Assert.False(FreshStart.Replaces(unsaved, ResumeVerdict.Ready));
        foreach (ResumeVerdict? verdict in new ResumeVerdict?[] { null, ResumeVerdict.SourceMissing, ResumeVerdict.SessionMissing, ResumeVerdict.IdentityChanged })
            Assert.True(FreshStart.Replaces(unsaved, verdict));
        // A saved pane with no verdict is not replaced.
        Assert.False(FreshStart.Replaces(unsaved with { Unsaved = false }, null));

        var saved = unsaved with { Unsaved = false };
        // A fresh start is offered when history is missing or the pane has no session id, but not
        // for a shell pane.
        Assert.True(FreshStart.Offered(saved, historyMissing: true));
        Assert.False(FreshStart.Offered(saved, historyMissing: false));
        Assert.True(FreshStart.Offered(saved with { SessionId = null }, historyMissing: false));
        Assert.False(FreshStart.Offered(saved with { AgentId = "shell" }, historyMissing: true));

        // For claude, Renewed gives an unsaved pane with a different session id; for codex the id
        // is null.
        var renewed = FreshStart.Renewed(saved, "Claude Code", @"C:\h", DateTimeOffset.UtcNow);
        Assert.True(renewed.Unsaved);
        Assert.NotEqual("id-1", renewed.SessionId);
        Assert.Null(FreshStart.Renewed(saved with { AgentId = "codex" }, "Codex", @"C:\h", DateTimeOffset.UtcNow).SessionId);
    }

    [Fact]
    public void TabGroupsKeepWholeGroupsInTheirPlace()
    {
        SavedTab Group(string id, int panes) =>
            new(id, id, [.. Enumerable.Range(0, panes).Select(n => new SavedPane(id + n, "shell", "PowerShell", @"C:\work"))]);
        // Clean drops the null entry, the one-pane group and the later duplicate of "a", keeping
        // the first "a" with its two panes.
        var cleaned = TabGroups.Clean([Group("a", 2), Group("one", 1), Group("b", 3), Group("a", 4), null!]);
        Assert.Equal(["a", "b"], cleaned.Select(group => group.Id));
        Assert.Equal(2, cleaned[0].Panes.Count);

        // Put replaces a group with the same id in place, and appends a new id at the end.
        var replaced = TabGroups.Put(cleaned, Group("a", 5));
        Assert.Equal(["a", "b"], replaced.Select(group => group.Id));
        Assert.Equal(5, replaced[0].Panes.Count);
        Assert.Equal(["a", "b", "c"], TabGroups.Put(replaced, Group("c", 2)).Select(group => group.Id));
        Assert.Equal(["b"], TabGroups.Remove(replaced, "a").Select(group => group.Id));
        var unfiled = new SavedTab("u", "u", [new SavedPane("u0", "shell", "PowerShell", null!), new SavedPane("u1", "shell", "PowerShell", @"C:\work\app")]);
        // With C:\work passed in, the group is shown; the pane whose folder is null does not stop
        // it.
        Assert.True(TabGroups.Shown(unfiled, null, @"C:\work", []));
    }

    [Fact]
    public void FoldersAreCleanedToggledAndTheirFoldsForgotten()
    {
        // Clean turns slashes into backslashes, drops blanks and trailing separators, and gives a
        // bare drive its root backslash. It removes duplicates that differ only in case, keeping
        // the first spelling.
        Assert.Equal([@"c:\work", @"D:\"], PinnedFolders.Clean([" c:/work/ ", @"C:\Work", "", "D:"]));
        // Toggle adds a missing folder in cleaned form.
        Assert.Equal([@"C:\work", @"C:\play"], PinnedFolders.Toggle([@"C:\work"], "C:/play/"));
        // Toggling a folder removes every spelling of it.
        Assert.Empty(PinnedFolders.Toggle([@"C:\work", "c:/WORK"], @"C:\Work\"));
        Assert.Equal([@"C:\a"], WorkplaceFolders.Clean(["C:/a", @"c:\A\"]));

        // With adds a key when the flag is true; Root and Tabs build the keys.
        var folds = SectionFolds.With(SectionFolds.With([], SectionFolds.Root(@"C:\a"), true), SectionFolds.Root(@"D:\b"), true);
        folds = SectionFolds.With(folds, SectionFolds.Tabs(Workspaces.ScratchId), true);
        // A workspace: key, not made by Root or Tabs, is added straight to the set.
        folds.Add("workspace:legacy");
        // Prune keeps root keys only for the listed folders, matched by any spelling, and keeps
        // the scratch tabs key. It drops both D:\b and the workspace: key.
        var pruned = SectionFolds.Prune(folds, ["c:/a/"]);
        Assert.Equal(new HashSet<string>([SectionFolds.Root(@"C:\a"), "tabs:scratch"], StringComparer.OrdinalIgnoreCase), pruned);
        // With false removes the key whatever its case.
        Assert.DoesNotContain(SectionFolds.Root(@"C:\a"), SectionFolds.With(pruned, "root:C:\\A", false));
    }

    [Fact]
    public void SidechainsEmptyFilesAndAHalfWrittenLineLeaveOnlyTheConversationsThemselves()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        var claude = new AgentDefinition("claude", "Claude Code", "claude", [], Path.Combine(home, ".claude"));
        var codex = new AgentDefinition("codex", "Codex", "codex", [], Path.Combine(home, ".codex"));
        var project = Directory.CreateDirectory(Path.Combine(claude.HistoryDirectory, "projects", "C--work")).FullName;
        // The session id comes from the file name; the lines inside carry a different one.
        const string id = "0b7c1d2e-1111-4222-8333-944445555666";
        var parent = Path.Combine(project, id + ".jsonl");
        // The first user line is a slash command and is not used as the title. The sidechain line
        // and the cut-off last line are left out of the index.
        File.WriteAllLines(parent, [
            """{"type":"user","sessionId":"ffffffff-1111-4222-8333-944445555666","cwd":"C:\\work","message":{"role":"user","content":"<command-name>/init</command-name>"}}""",
            """{"type":"user","sessionId":"ffffffff-1111-4222-8333-944445555666","cwd":"C:\\work","message":{"role":"user","content":"Tidy the walrus loader"}}""",
            """{"type":"user","isSidechain":true,"sessionId":"ffffffff-1111-4222-8333-944445555666","message":{"role":"user","content":"helper octopus task"}}""",
            """{"type":"assistant","sessionId":"ffffffff-1111-4222-8333-94444555""",
        ]);
        // A separate agent- file holding only a sidechain is not imported.
        File.WriteAllLines(Path.Combine(project, "agent-1a2b3c.jsonl"), [
            """{"type":"user","isSidechain":true,"sessionId":"0b7c1d2e-1111-4222-8333-944445555666","message":{"role":"user","content":"sidechain narwhal"}}""",
        ]);
        // An empty transcript and an empty Codex rollout count neither as imported nor as failed.
        File.WriteAllText(Path.Combine(project, "1c7c1d2e-1111-4222-8333-944445555666.jsonl"), "");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(codex.HistoryDirectory, "sessions")).FullName, "rollout-2026-12-24-x.jsonl"), "");
        var catalog = new ConversationCatalog(Path.Combine(home, "catalog.db"));

        var result = new HistoryIndexer(catalog).Refresh([claude, codex]);
        Assert.Equal((1, 0), (result.Imported, result.Failed));
        var found = Assert.Single(catalog.Search(""));
        Assert.Equal((id, "Tidy the walrus loader", parent), (found.SessionId, found.Title, found.SourcePath));
        Assert.Empty(catalog.Search("octopus"));
        Assert.Empty(catalog.Search("narwhal"));

        // With "large", the body begins with a "You" line followed by the user's text.
        var large = TranscriptReader.ReadMetadata(claude, parent, "large")!;
        Assert.Equal(("Tidy the walrus loader", "You\nTidy the walrus loader"), (large.Title, large.Body));
    }

    [Fact]
    public void ANewHermesSessionIsFoundByItsFolderAndStartAndFoldersBySpelling()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        var hermes = new AgentDefinition("hermes", "Hermes", "hermes", [], home);
        var folder = Path.Combine(home, "work");
        // The new session's cwd ends in a separator, and a third session starts one second later
        // in a different folder.
        LimitsAndPresenceTests.Execute(Path.Combine(home, "state.db"), $"""
            CREATE TABLE sessions(id TEXT, source TEXT, started_at REAL, cwd TEXT, title TEXT);
            CREATE TABLE messages(id INTEGER, session_id TEXT, role TEXT, content TEXT);
            INSERT INTO sessions VALUES('20261224_100000_before', 'cli', 1766570400, '{folder}', 'old');
            INSERT INTO sessions VALUES('20261224_110000_abc123', 'cli', 1766574000, '{folder}{Path.DirectorySeparatorChar}', 'new');
            INSERT INTO sessions VALUES('20261224_110001_elsewhere', 'cli', 1766574001, '{home}', 'other');
            INSERT INTO messages VALUES(1, '20261224_110000_abc123', 'user', 'Count the penguins');
            """);

        // The given start lies between the first two sessions' start times. Only the session in
        // that folder is returned, matched with or without its trailing separator, and the one
        // elsewhere is left out.
        var created = Assert.Single(HermesHistoryReader.FindCreated(hermes, folder, DateTimeOffset.FromUnixTimeSeconds(1766573000)));
        Assert.Equal(("20261224_110000_abc123", "You\nCount the penguins"), (created.SessionId, created.Body));
        Assert.True(HermesHistoryReader.Exists(hermes, "20261224_100000_before"));
        Assert.False(HermesHistoryReader.Exists(hermes, "20261224_100000_gone00"));
        Assert.True(FolderIdentity.Same(folder + Path.DirectorySeparatorChar, folder));
        // Two empty folders do not count as the same.
        Assert.False(FolderIdentity.Same("", ""));
    }

    [Fact]
    public void TheViewMenuWordsGroupAndSortAndFolderActivityGivesRecentFolders()
    {
        var now = new DateTimeOffset(2026, 12, 24, 12, 0, 0, TimeSpan.Zero);
        Conversation[] all = [Talk("claude", "a", @"C:\work", now, "zebra"), Talk("codex", "b", @"C:\work", now.AddHours(-1), "apple")];
        // Other words are mapped too: "customtabs" to ByFolder and "alphabetical" to ByName.
        Assert.Equal((ConversationListing.ByFolder, ConversationListing.ByName), (ConversationListing.NormalizeGrouping("customtabs"), ConversationListing.NormalizeSort("alphabetical")));
        // Groupings[0] puts everything in one section, and Sorts[1] orders by title, so apple (b)
        // comes before zebra (a).
        var byName = ConversationGroups.Arrange(all, new HashSet<string>(), now, TimeZoneInfo.Utc, ConversationListing.Groupings[0], ConversationListing.Sorts[1]);
        Assert.Equal(["b", "a"], Assert.Single(byName).Conversations.Select(c => c.SessionId));

        var catalog = new ConversationCatalog(Path.Combine(Directory.CreateTempSubdirectory().FullName, "catalog.db"));
        catalog.Upsert(Talk("claude", "a", @"C:\work", now));
        catalog.Upsert(Talk("claude", "b", @"C:\old", now.AddDays(-40)));
        catalog.Upsert(Talk("claude", "c", null, now));
        // FolderActivity lists each folder with its time since the cut-off. The folder forty days
        // old and the conversation with no folder are left out.
        Assert.Equal([(@"C:\work", now)], catalog.FolderActivity(now.AddDays(-30)));
    }
}
