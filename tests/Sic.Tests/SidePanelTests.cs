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
        var project = Directory.CreateDirectory(Path.Combine(claude.HistoryDirectory, "projects", "C--work")).FullName;
        File.WriteAllLines(Path.Combine(project, "0b7c1d2e-1111-4222-8333-944445555666.jsonl"), [
            """{"type":"user","sessionId":"0b7c1d2e-1111-4222-8333-944445555666","cwd":"C:\\work","timestamp":"2026-12-24T10:00:00Z","message":{"role":"user","content":"Why does the zebra parser fail?"}}""",
            """{"type":"assistant","sessionId":"0b7c1d2e-1111-4222-8333-944445555666","cwd":"C:\\work","message":{"role":"assistant","content":[{"type":"text","text":"The stripes overflow."}]}}""",
        ]);
        var day = Directory.CreateDirectory(Path.Combine(codex.HistoryDirectory, "sessions", "2026", "12", "24")).FullName;
        File.WriteAllLines(Path.Combine(day, "rollout-2026-12-24T11-00-00-abc.jsonl"), [
            """{"type":"session_meta","timestamp":"2026-12-24T11:00:00Z","payload":{"id":"abc","cwd":"C:\\other","timestamp":"2026-12-24T11:00:00Z"}}""",
            """{"type":"response_item","payload":{"type":"message","role":"user","content":[{"type":"input_text","text":"Rename the giraffe module"}]}}""",
        ]);
        var catalog = new ConversationCatalog(Path.Combine(home, "data", "catalog.db"));
        var indexer = new HistoryIndexer(catalog);

        var first = indexer.Refresh([claude, codex]);
        Assert.Equal((2, 0), (first.Imported, first.Failed));
        var found = Assert.Single(catalog.Search("zebr"));
        Assert.Equal(("claude", @"C:\work"), (found.AgentId, found.WorkingDirectory));
        Assert.Contains("stripes overflow", catalog.GetBodyStart(found.Key, 1000).Text);
        Assert.Equal("abc", Assert.Single(catalog.Search("giraffe", "codex")).SessionId);
        Assert.Empty(catalog.Search("giraffe", hiddenAgents: ["codex"]));
        Assert.Equal(2, catalog.Search("").Count);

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
        var pinned = new HashSet<string> { "codex:d" };
        string[] Labels(IReadOnlyList<ConversationSection> sections) => [.. sections.Select(section => section.Label + ":" + string.Join(",", section.Conversations.Select(c => c.SessionId)))];

        Assert.Equal(["Pinned:d", "Today:a", "Yesterday:b", "Earlier:c"],
            Labels(ConversationGroups.Arrange(all, pinned, now, TimeZoneInfo.Utc, "day")));
        Assert.Equal(["Pinned:d", "work:a", "play:b", "Scratch:c"],
            Labels(ConversationGroups.Arrange(all, pinned, now, TimeZoneInfo.Utc, "folder", folderOf: c => c.WorkingDirectory!, roots: [@"C:\work", @"C:\play"])));
        Assert.Equal(["Claude Code:a,c", "Codex:b,d"],
            Labels(ConversationGroups.Arrange(all, new HashSet<string>(), now, TimeZoneInfo.Utc, "agent", agentName: id => id == "claude" ? "Claude Code" : "Codex")));
        Assert.Equal(["Today:a", "Yesterday:b", "Earlier:c,d"],
            Labels(ConversationGroups.Arrange(all, new HashSet<string>(), now, TimeZoneInfo.Utc, "date", "title")));
    }

    [Fact]
    public void AnUnsavedPaneStartsAfreshUnlessItsConversationIsReady()
    {
        var unsaved = new SavedPane("p", "claude", "Claude Code", @"C:\work", "id-1", Unsaved: true);
        Assert.False(FreshStart.Replaces(unsaved, ResumeVerdict.Ready));
        foreach (ResumeVerdict? verdict in new ResumeVerdict?[] { null, ResumeVerdict.SourceMissing, ResumeVerdict.SessionMissing, ResumeVerdict.IdentityChanged })
            Assert.True(FreshStart.Replaces(unsaved, verdict));
        Assert.False(FreshStart.Replaces(unsaved with { Unsaved = false }, null));

        var saved = unsaved with { Unsaved = false };
        Assert.True(FreshStart.Offered(saved, historyMissing: true));
        Assert.False(FreshStart.Offered(saved, historyMissing: false));
        Assert.True(FreshStart.Offered(saved with { SessionId = null }, historyMissing: false));
        Assert.False(FreshStart.Offered(saved with { AgentId = "shell" }, historyMissing: true));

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
        var cleaned = TabGroups.Clean([Group("a", 2), Group("one", 1), Group("b", 3), Group("a", 4), null!]);
        Assert.Equal(["a", "b"], cleaned.Select(group => group.Id));
        Assert.Equal(2, cleaned[0].Panes.Count);

        var replaced = TabGroups.Put(cleaned, Group("a", 5));
        Assert.Equal(["a", "b"], replaced.Select(group => group.Id));
        Assert.Equal(5, replaced[0].Panes.Count);
        Assert.Equal(["a", "b", "c"], TabGroups.Put(replaced, Group("c", 2)).Select(group => group.Id));
        Assert.Equal(["b"], TabGroups.Remove(replaced, "a").Select(group => group.Id));
    }

    [Fact]
    public void FoldersAreCleanedToggledAndTheirFoldsForgotten()
    {
        Assert.Equal([@"c:\work", @"D:\"], PinnedFolders.Clean([" c:/work/ ", @"C:\Work", "", "D:"]));
        Assert.Equal([@"C:\work", @"C:\play"], PinnedFolders.Toggle([@"C:\work"], "C:/play/"));
        Assert.Empty(PinnedFolders.Toggle([@"C:\work", "c:/WORK"], @"C:\Work\"));
        Assert.Equal([@"C:\a"], WorkplaceFolders.Clean(["C:/a", @"c:\A\"]));

        var folds = SectionFolds.With(SectionFolds.With([], SectionFolds.Root(@"C:\a"), true), SectionFolds.Root(@"D:\b"), true);
        folds = SectionFolds.With(folds, SectionFolds.Tabs(Workspaces.ScratchId), true);
        folds.Add("workspace:legacy");
        var pruned = SectionFolds.Prune(folds, ["c:/a/"]);
        Assert.Equal(new HashSet<string>([SectionFolds.Root(@"C:\a"), "tabs:scratch"], StringComparer.OrdinalIgnoreCase), pruned);
        Assert.DoesNotContain(SectionFolds.Root(@"C:\a"), SectionFolds.With(pruned, "root:C:\\A", false));
    }
}
