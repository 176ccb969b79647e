/*
 * Drives ClaudeStatusLine, which reads a status-line JSON payload from its input and records rate
 * limits and per-session context in a data folder. It then runs the user's own status-line command
 * and passes that output on. Run points the process-wide CLAUDE_CONFIG_DIR at a temp home whose
 * settings.json echoes "user line", then calls ClaudeStatusLine.Run on in-memory streams. Read,
 * ReadContext and ReadPaneContext get the recorded values back. Each test instance gets its own
 * temp root, which Dispose deletes.
 */
using System.Text;
using Sic.Core.Limits;

namespace Sic.Tests;

public sealed class StatusLineTests : IDisposable
{
    private const string Session = "3f2b6c1e-8a4d-4e2f-9b1a-2c3d4e5f6a7b";
    /// <summary>
    /// The payload carries a five-hour share of 42 with a reset time, a seven-day share of 10 and a
    /// context share of 30.
    /// </summary>
    private const string Payload = "{\"session_id\":\"" + Session + "\",\"model\":{\"display_name\":\"Opus\"},"
        + "\"rate_limits\":{\"five_hour\":{\"used_percentage\":42,\"resets_at\":1767000000},\"seven_day\":{\"used_percentage\":10}},"
        + "\"context_window\":{\"used_percentage\":30,\"context_window_size\":200000}}";
    private readonly string _root = Directory.CreateTempSubdirectory("sic-status-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private string Folder(string name) => Directory.CreateDirectory(Path.Combine(_root, name)).FullName;

    private static void Settings(string folder, string command) =>
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(folder).FullName, "settings.json"),
            "{\"statusLine\":{\"type\":\"command\",\"command\":\"" + command + "\"}}");

    /// <summary>
    /// defaultData is where records go when --data-dir is not given at the front.
    /// </summary>
    private (int Code, string Output) Run(string[] arguments, string input, string defaultData)
    {
        var claudeHome = Folder("home");
        Settings(claudeHome, "echo user line");
        Environment.SetEnvironmentVariable("CLAUDE_CONFIG_DIR", claudeHome);
        using var output = new MemoryStream();
        var code = ClaudeStatusLine.Run(arguments, new MemoryStream(Encoding.UTF8.GetBytes(input)), output, defaultData);
        return (code, Encoding.UTF8.GetString(output.ToArray()));
    }

    [Fact]
    public void RunRecordsLimitsAndContextThatTheReadersGetBack()
    {
        var data = Path.Combine(_root, "data");
        var (code, output) = Run(["--data-dir", data], Payload, Folder("unused"));

        Assert.Equal(0, code);
        Assert.Equal("user line", output.Trim());
        var limits = ClaudeStatusLine.Read(data);
        // five_hour is read as Session and seven_day as Weekly.
        Assert.Equal(42, limits?.Session?.UsedPercent);
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1767000000), limits?.Session?.ResetsAt);
        Assert.Equal(10, limits?.Weekly?.UsedPercent);
        var context = ClaudeStatusLine.ReadContext(data, Session);
        Assert.Equal(30, context?.UsedPercent);
        Assert.Equal("Opus", context?.Model);
    }

    [Fact]
    public void AShareThatIsNoNumberIsLeftOutAndAPaneKeepsItsNewestSession()
    {
        var data = Path.Combine(_root, "data");
        // A null share drops only that limit; context is still recorded.
        var (code, _) = Run(["--data-dir", data], Payload.Replace("\"used_percentage\":42", "\"used_percentage\":null"), Folder("unused"));
        Assert.Equal(0, code);
        Assert.Null(ClaudeStatusLine.Read(data)?.Session);
        Assert.Equal(30, ClaudeStatusLine.ReadContext(data, Session)?.UsedPercent);

        const string cleared = "9a1b2c3d-0000-4000-8000-000000000001";
        var start = DateTimeOffset.UtcNow.AddMinutes(-1);
        // Each call passes the payload, the data folder, a time, a callback answering null, and
        // the pane with a number. pane-1 sees two sessions, while pane-2 sees the first session
        // again.
        ClaudeStatusLine.Handle(Payload, data, start.AddSeconds(10), (_, _) => null, ("pane-1", 7));
        ClaudeStatusLine.Handle(Payload.Replace(Session, cleared).Replace("\"used_percentage\":30", "\"used_percentage\":2"), data, start.AddSeconds(20), (_, _) => null, ("pane-1", 8));
        ClaudeStatusLine.Handle(Payload, data, start.AddSeconds(30), (_, _) => null, ("pane-2", 9));
        // Returns the newest session recorded for pane-1 since start: the cleared one at 2
        // percent, not the first one or pane-2's.
        var newest = ClaudeStatusLine.ReadPaneContext(data, "pane-1", start);
        Assert.Equal((cleared, 2d), (newest?.SessionId, newest?.UsedPercent));
        // Every record is under a minute after start, so nothing is newer than five minutes after
        // it.
        Assert.Null(ClaudeStatusLine.ReadPaneContext(data, "pane-1", start.AddMinutes(5)));
    }

    [Fact]
    public void DataDirCountsOnlyAsTheFirstTwoArguments()
    {
        var fallback = Folder("fallback");
        var elsewhere = Path.Combine(_root, "elsewhere");
        // --data-dir after another argument is ignored, so records go to the fallback folder and
        // the named folder is never created.
        Run(["--verbose", "--data-dir", elsewhere], Payload, fallback);

        Assert.NotNull(ClaudeStatusLine.Read(fallback));
        Assert.False(Directory.Exists(elsewhere));
    }

    [Fact]
    public void EmptyInputOrNoLimitsEndsQuietly()
    {
        var data = Path.Combine(_root, "data");
        // Empty input, and a payload with no limits, still exit with 0 and record nothing.
        Assert.Equal(0, Run(["--data-dir", data], "", Folder("unused")).Code);
        Assert.Equal(0, Run(["--data-dir", data], "{\"session_id\":\"" + Session + "\"}", Folder("unused")).Code);
        Assert.Null(ClaudeStatusLine.Read(data));
        Assert.Null(ClaudeStatusLine.ReadContext(data, Session));
    }

    [Fact]
    public void UserStatusLineTakesTheLastLayerThatHasOne()
    {
        // The layers are the user settings, then the project's .claude/settings.json, then
        // settings.local.json. The last layer with a statusLine wins.
        var home = Folder("home");
        var project = Folder("project");
        Settings(home, "user");
        Assert.Equal("user", ClaudeStatusLine.UserStatusLine(home, project)?["command"]?.GetValue<string>());

        Settings(Path.Combine(project, ".claude"), "project");
        Assert.Equal("project", ClaudeStatusLine.UserStatusLine(home, project)?["command"]?.GetValue<string>());
        // With no project folder, only the user layer counts.
        Assert.Equal("user", ClaudeStatusLine.UserStatusLine(home, null)?["command"]?.GetValue<string>());

        // The local file has a trailing comma and no type, and is still read.
        File.WriteAllText(Path.Combine(project, ".claude", "settings.local.json"), "{\"statusLine\":{\"command\":\"local\"},}");
        Assert.Equal("local", ClaudeStatusLine.UserStatusLine(home, project)?["command"]?.GetValue<string>());

        // An unreadable later layer is skipped, keeping the earlier choice.
        File.WriteAllText(Path.Combine(project, ".claude", "settings.local.json"), "{ not json");
        Assert.Equal("project", ClaudeStatusLine.UserStatusLine(home, project)?["command"]?.GetValue<string>());
    }

    [Fact]
    public void UserStatusLineRefusesItsOwnCommand()
    {
        var home = Folder("home");
        // A command naming SicTermStatusLine.exe is refused as its own.
        Settings(home, "C:/Apps/SicTerm/SicTermStatusLine.exe --data-dir x");
        Assert.Null(ClaudeStatusLine.UserStatusLine(home, null));
        // A command that is not a string is also refused.
        File.WriteAllText(Path.Combine(home, "settings.json"), "{\"statusLine\":{\"command\":42}}");
        Assert.Null(ClaudeStatusLine.UserStatusLine(home, null));
    }
}
