/*
 * Exercises state persistence, workspace grouping, pane tree geometry and agent launch building,
 * calling static helpers and a JSON store without creating any window. Each test builds its own
 * data. Only the first test touches disk, and it uses a fresh temporary folder. Split and Remove
 * return the tree that the test then keeps, so later calls act on the result of earlier ones.
 */
using Sic.Core.Agents;
using Sic.Core.State;

namespace Sic.Tests;

/// <summary>What the main window rests on: its state files, its workspaces, its pane layout and its launches.</summary>
public class WindowStateTests
{
    /// <summary>
    /// The id fills both the first and third positional slots, the agent defaults to "shell" and
    /// the session to null.
    /// </summary>
    private static SavedPane Pane(string id, string folder, string agent = "shell", string? session = null) =>
        new(id, agent, id, folder, session);

    [Fact]
    public void LayoutIsWrittenAndReadBackAndADamagedFileIsNamedAndLeftAlone()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(folder, "layout.json");
        var store = new JsonStateStore<WorkspaceLayout>(path);
        // No file exists yet, so Load falls back to the factory's empty layout.
        Assert.Empty(store.Load(() => new()).Tabs);

        // Pane p2 is split off to the side of p1, and p2 is zoomed, so the tree and the zoom must
        // both survive a round trip.
        var tab = new SavedTab("t1", "work", [Pane("p1", @"C:\work"), Pane("p2", @"C:\work")],
            Layout: PaneLayout.Split(PaneLayout.Leaf("p1"), "p1", PaneSplit.Columns, "p2"), Zoomed: "p2");
        store.Save(new WorkspaceLayout { Tabs = [tab], SelectedTabId = "t1" });
        var read = store.Load(() => new());
        Assert.Equal("t1", read.SelectedTabId);
        // TreeOf rebuilds the tree from the saved tab, and Leaves lists the panes in order.
        Assert.Equal(["p1", "p2"], PaneLayout.Leaves(PaneLayout.TreeOf(read.Tabs[0])));
        Assert.Equal("p2", read.Tabs[0].Zoomed);

        File.WriteAllText(path, "{\"Tabs\": [ {\"Id\": }");
        // The JSON ends mid-object, so loading must fail with an error that names the file and the
        // line, rather than returning the default layout.
        var error = Assert.Throws<StateFileException>(() => store.Load(() => new()));
        Assert.Equal(path, error.FilePath);
        Assert.Equal(1, error.Line);
        Assert.Contains("layout file", error.Notice);
        // The damaged file must stay byte for byte as it was and not be replaced by a fresh
        // layout.
        Assert.Equal("{\"Tabs\": [ {\"Id\": }", File.ReadAllText(path));
    }

    [Fact]
    public void TabsAreRegroupedUnderTheirFolders()
    {
        var layout = new WorkspaceLayout
        {
            Tabs = [new SavedTab("a", "a", [Pane("p1", @"C:\work\api")]), new SavedTab("b", "b", [Pane("p2", @"D:\other")])],
            SelectedTabId = "b",
        };
        var (saved, selected) = Workspaces.Read(layout);
        // Tab "a" sits under C:\work\api and so joins the C:\work workspace. D:\other matches no
        // folder, so tab "b" lands in scratch, and the selection follows "b" there.
        var (groups, chosen) = Workspaces.Regroup(saved, selected, [@"C:\work"]);

        var work = groups.Single(group => group.Id == Workspaces.IdFor(@"C:\work"));
        Assert.Equal(["a"], work.Tabs.Select(tab => tab.Id));
        Assert.Equal(["b"], groups.Single(group => group.Id == Workspaces.ScratchId).Tabs.Select(tab => tab.Id));
        Assert.Equal(Workspaces.ScratchId, chosen);
    }

    [Fact]
    public void SplitNeighboursAndCloseOfPanes()
    {
        var tree = PaneLayout.Split(PaneLayout.Leaf("a"), "a", PaneSplit.Columns, "b");
        // The tree is now a beside a column that holds b above c.
        tree = PaneLayout.Split(tree, "b", PaneSplit.Rows, "c");
        Assert.Equal(new PaneNeighbors(false, true, false, false), PaneLayout.NeighborsOf(tree, "a"));
        // a sets only its second flag and b sets its first and fourth, matching b's place beside a
        // and above c.
        Assert.Equal(new PaneNeighbors(true, false, false, true), PaneLayout.NeighborsOf(tree, "b"));

        // Removing b collapses its split, so c takes b's whole place beside a.
        var closed = PaneLayout.Remove(tree, "b");
        Assert.Equal(["a", "c"], PaneLayout.Leaves(closed));
        Assert.Equal(new PaneNeighbors(true, false, false, false), PaneLayout.NeighborsOf(closed, "c"));
    }

    [Fact]
    public void AgentResumeCarriesTheStoredIdAndRefusesAnythingElse()
    {
        var codex = new AgentDefinition("codex", "Codex", "codex", [], "");
        var request = AgentLaunchBuilder.Build("pwsh.exe", codex, @"C:\work", resumeId: "0199a213-81c0-7800-8aa1-bbab2a035a53");
        Assert.Equal("pwsh.exe", request.FileName);
        Assert.Equal(@"C:\work", request.WorkingDirectory);
        // The script is the last argument, Base64 of UTF-16 text, so the test decodes it to
        // inspect it.
        var script = System.Text.Encoding.Unicode.GetString(Convert.FromBase64String(request.Arguments[^1]));
        Assert.Contains("'resume' '0199a213-81c0-7800-8aa1-bbab2a035a53' '--cd'", script);
        // A resume id shaped like a flag is refused rather than passed on.
        Assert.Throws<ArgumentException>(() => AgentLaunchBuilder.Build("pwsh.exe", codex, @"C:\work", resumeId: "--last"));
        var quoted = AgentLaunchBuilder.Build("pwsh.exe", codex, "C:\\Ann\u2019s work");
        // PowerShell treats U+2019 as a single quote too, so it is doubled like an apostrophe.
        Assert.Contains("Set-Location -LiteralPath 'C:\\Ann\u2019\u2019s work';", System.Text.Encoding.Unicode.GetString(Convert.FromBase64String(quoted.Arguments[^1])));
    }

    [Fact]
    public void TheSplitShortcutSplitsTheLargestPaneAlongTheAxisThatFits()
    {
        var tree = PaneLayout.SplitNode(PaneSplit.Columns, 0.7, PaneLayout.Leaf("a"), PaneLayout.Leaf("b"));
        // With a 0.7 ratio, a gets most of the 1000 width, so it is the largest pane.
        var largest = PaneLayout.Largest(PaneLayout.Arrange(tree, 1000, 600, 8));
        Assert.Equal("a", largest.Pane);
        Assert.Equal(PaneSplit.Columns, PaneLayout.SplitThatFits(largest.Rect.Width, largest.Rect.Height, 8));
        Assert.Equal(PaneSplit.Rows, PaneLayout.SplitThatFits(300, 260, 8));
        // At 200 by 200 neither axis leaves room for two panes plus the 8 gap.
        Assert.Null(PaneLayout.SplitThatFits(200, 200, 8));
    }

    [Fact]
    public void ADroppedPaneLandsOnTheHalfNearestThePointer()
    {
        var rect = new PaneRect(100, 0, 300, 200);
        // x 390 lies near the right edge of a rect that spans 100 to 400.
        Assert.Equal(PaneDirection.Right, PaneLayout.DropSide(rect, 390, 100));
        // Half of 300 is 150, and half the 4 gap leaves 148, placed against the right edge at 400
        // - 148 = 252.
        Assert.Equal(new PaneRect(252, 0, 148, 200), PaneLayout.DropArea(rect, PaneDirection.Right, 4));
        Assert.Equal(new PaneRect(100, 0, 300, 98), PaneLayout.DropArea(rect, PaneDirection.Up, 4));
    }

    [Fact]
    public void DigitKeysPickATabAndALayoutPastTheTabLimitIsRefused()
    {
        Assert.Equal(2, Workspaces.IndexForDigit(5, 3));
        Assert.Equal(6, Workspaces.IndexForDigit(9, 7));
        // A digit past the tab count picks the last tab, and with no tabs the result is -1.
        Assert.Equal(-1, Workspaces.IndexForDigit(1, 0));

        var tabs = Enumerable.Range(0, Workspaces.MaxTabs + 1).Select(index => new SavedTab("t" + index, "t", [Pane("p" + index, @"C:\work")])).ToList();
        var layout = new WorkspaceLayout { Workspaces = [new SavedWorkspace("w", tabs, null, null, null)] };
        // One tab over MaxTabs makes Read throw rather than trim the tabs.
        var error = Assert.Throws<InvalidDataException>(() => Workspaces.Read(layout));
        Assert.Contains("has not been changed", error.Message);
    }
}
