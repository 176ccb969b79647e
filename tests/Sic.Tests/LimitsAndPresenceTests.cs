/*
 * Tests the core pieces behind agent panes. One test reads usage limits and context fill from each
 * agent's own files and SQLite databases. Others check how a limit window's pace maps to a state,
 * how PresenceTracker moves between pane states, and which pane the jump picks. The last checks
 * the chime's rate limit and that every sound renders to a WAV of the right length and loudness.
 * Every "now" is passed in explicitly from the fixed T0, and each fixture lives in its own
 * temporary directory.
 */
using Microsoft.Data.Sqlite;
using Sic.Core.Agents;
using Sic.Core.Alerts;
using Sic.Core.Limits;

namespace Sic.Tests;

/// <summary>What the limits rail, the pane context, presence and the ready chime rest on.</summary>
public class LimitsAndPresenceTests
{
    /// <summary>
    /// This fixed instant is the only clock the tests use, so every time below is an offset from
    /// it.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2026, 12, 24, 10, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Pooling=False makes disposing the connection close the database file instead of keeping it
    /// open in a pool. The file is created if it is absent.
    /// </summary>
    internal static void Execute(string database, string sql)
    {
        using var connection = new SqliteConnection("Data Source=" + database + ";Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    [Fact]
    public void EachAgentsLimitsAndContextAreReadFromItsOwnFiles()
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(ClaudeStatusLine.LimitsFolder(data));
        File.WriteAllText(Path.Combine(ClaudeStatusLine.LimitsFolder(data), ChatGptPlan.ReadingFile),
            UsageLimits.Serialize(new LimitReading(new LimitWindow(61, T0.AddHours(2)), null, T0)));
        Assert.Equal(61, ChatGptPlan.Read(data)?.Session?.UsedPercent);
        // A fresh, empty data folder has no limits file, so the read gives null.
        Assert.Null(ChatGptPlan.Read(Directory.CreateTempSubdirectory().FullName));

        var rollout = Path.Combine(data, "rollout.jsonl");
        File.WriteAllLines(rollout, [
            """{"type":"turn_context","payload":{"model":"gpt-5-codex"}}""",
            """{"type":"event_msg","payload":{"type":"token_count","info":{"last_token_usage":{"total_tokens":142000},"model_context_window":272000}}}""",
        ]);
        var codex = CodexContext.Read("s1", rollout, T0);
        Assert.Equal((50d, "gpt-5-codex"), (codex?.UsedPercent, codex?.Model));
        // Up to here the rollout has no rate_limits line, so there is no plan reading.
        Assert.Null(CodexContext.ReadPlan(rollout, T0));
        File.AppendAllLines(rollout, [
            """{"timestamp":"2026-12-24T10:00:00Z","type":"event_msg","payload":{"type":"token_count","rate_limits":{"primary":{"used_percent":12.5,"window_minutes":300,"resets_in_seconds":600},"secondary":{"used_percent":40,"resets_at":1767000000}}}}""",
        ]);
        // Read two days on, the reading keeps its line's time, so a newer rollout's reading wins.
        var plan = CodexContext.ReadPlan(rollout, T0.AddDays(2));
        // resets_in_seconds counts from the line's timestamp, T0, so 600 seconds gives T0 plus ten
        // minutes. ReadAt is also T0, even though the read happens two days later.
        Assert.Equal((12.5, T0.AddMinutes(10), T0), (plan?.Session?.UsedPercent, plan?.Session?.ResetsAt, plan?.ReadAt));
        // The weekly window has an absolute resets_at given in Unix seconds.
        Assert.Equal((40d, DateTimeOffset.FromUnixTimeSeconds(1767000000)), (plan?.Weekly?.UsedPercent, plan?.Weekly?.ResetsAt));

        var hermes = new AgentDefinition("hermes", "Hermes", "hermes", [], Directory.CreateTempSubdirectory().FullName);
        Execute(Path.Combine(hermes.HistoryDirectory, "state.db"),
            """CREATE TABLE sessions(id TEXT, model TEXT, model_config TEXT); INSERT INTO sessions VALUES('h1','openrouter/qwen-coder','{"provider":"openrouter","_usage_anchor":{"prompt_tokens":50000}}');""");
        File.WriteAllText(Path.Combine(hermes.HistoryDirectory, "config.yaml"), "model:\n  context_length: 200000\n");
        var read = HermesContext.Read(hermes, "h1", T0);
        // Here 50000 prompt tokens against a context_length of 200000 must read as 25%. The model
        // must be reported as the part after "openrouter/".
        Assert.Equal((25d, "qwen-coder"), (read?.UsedPercent, read?.Model));
        Assert.Null(HermesContext.Read(hermes, "missing", T0));

        var openCode = new AgentDefinition("opencode", "OpenCode", "opencode", [], Directory.CreateTempSubdirectory().FullName);
        Execute(Path.Combine(openCode.HistoryDirectory, "opencode.db"), """
            CREATE TABLE session_v2(id TEXT, model TEXT); INSERT INTO session_v2 VALUES('o1','{"id":"big-model","providerID":"p"}');
            CREATE TABLE session_message(session_id TEXT, type TEXT, seq INTEGER, data TEXT);
            INSERT INTO session_message VALUES('o1','assistant',1,'{"tokens":{"input":9000,"output":1}}');
            INSERT INTO session_message VALUES('o1','assistant',2,'{"tokens":{"input":1000,"output":500,"cache":{"read":20}}}');
            """);
        var context = OpenCodeContext.Read(openCode, "o1", T0);
        // Only the message with the highest seq counts: 1000 input, 500 output and 20 cache-read
        // make 1520. The 9000 from seq 1 is ignored.
        Assert.Equal((1520L, "big-model"), (context?.UsedTokens, context?.Model));
    }

    [Fact]
    public void LimitWindowsStandByTheirPace()
    {
        var length = UsageLimits.SessionLength;
        Assert.Equal(LimitState.Unknown, UsageLimits.State(null, length, T0));
        Assert.Equal(LimitState.OnPace, UsageLimits.State(new LimitWindow(40, T0.AddHours(2)), length, T0)); // 60% of the time passed
        Assert.Equal(LimitState.Ahead, UsageLimits.State(new LimitWindow(40, T0.AddHours(4)), length, T0));  // 20% passed
        Assert.Equal(LimitState.OnPace, UsageLimits.State(new LimitWindow(40, null), length, T0));
        Assert.Equal(LimitState.Near, UsageLimits.State(new LimitWindow(95, T0.AddMinutes(1)), length, T0));
        // A window at 100% before its reset is Reached; at 95% with a minute left it is only Near.
        Assert.Equal(LimitState.Reached, UsageLimits.State(new LimitWindow(100, T0.AddHours(1)), length, T0));
        // Once the reset time has passed, the old reading says nothing, whatever its percentage.
        Assert.Equal(LimitState.Unknown, UsageLimits.State(new LimitWindow(100, T0.AddMinutes(-1)), length, T0));
        // A window that resets at the very moment of reading is not current.
        Assert.Null(UsageLimits.Current(new LimitWindow(100, T0), T0));
    }

    [Fact]
    public void PresenceFollowsTitlesReportsAndQuiet()
    {
        var claude = new PresenceTracker("claude", selected: false);
        claude.Input(T0);
        claude.Title("\u25D0 Claude", T0.AddSeconds(1));
        Assert.Equal(PaneState.Working, claude.State(T0.AddSeconds(2)));
        // A title whose leading mark changes from the spinner glyph ends a turn. The pane then
        // wants attention, and the turn is counted.
        claude.Title("\u2733 Claude", T0.AddSeconds(8));
        Assert.Equal(PaneState.Attention, claude.State(T0.AddSeconds(9)));
        Assert.Equal(1, claude.TurnsEnded);
        claude.Selected(true, T0.AddSeconds(10));
        // Selecting the pane turns Attention into Idle.
        Assert.Equal(PaneState.Idle, claude.State(T0.AddSeconds(10)));

        claude.Report(ProgramStatus.Parse("state=blocked:kind=permission")!, T0.AddSeconds(11));
        Assert.Equal((PaneState.Blocked, "permission"), (claude.State(T0.AddSeconds(11)), claude.BlockedKind));
        claude.Report(ProgramStatus.Parse("state=clear")!, T0.AddSeconds(12));
        Assert.Equal(PaneState.Idle, claude.State(T0.AddSeconds(12)));
        // A report whose state is unknown, or that cannot be parsed at all, is rejected as null.
        Assert.Null(ProgramStatus.Parse("state=sleepy"));
        Assert.Null(ProgramStatus.Parse("?"));

        var shell = new PresenceTracker("shell", selected: false);
        shell.Input(T0);
        shell.Output(T0.AddSeconds(1));
        Assert.Equal(PaneState.Working, shell.State(T0.AddSeconds(2)));
        // A shell has no title marks, so output followed by quiet becomes Attention, but no turn
        // is counted.
        Assert.Equal(PaneState.Attention, shell.State(T0.AddSeconds(10)));
        Assert.Equal(0, shell.TurnsEnded);

        var quick = new PresenceTracker("codex", selected: false);
        quick.Input(T0);
        quick.Output(T0.AddMilliseconds(100)); // the echo of the typing
        Assert.Equal(PaneState.Idle, quick.State(T0.AddMilliseconds(200)));
    }

    [Fact]
    public void TheJumpGoesToABlockedPaneFirstThenToTheNextWantedOne()
    {
        PaneState[] panes = [PaneState.Idle, PaneState.Done, PaneState.Working, PaneState.Blocked, PaneState.Attention];
        // The Blocked pane at index 3 wins, even though the search starts at 4.
        Assert.Equal(3, WantedPanes.Next(panes, 4));
        panes[3] = PaneState.Idle;
        // With nothing blocked, the search moves forward from the current pane: from 1 it skips
        // Working at 2 and Idle at 3 and reaches Attention at 4.
        Assert.Equal(4, WantedPanes.Next(panes, 1));
        // From the last pane it wraps around to Done at 1. A start of -1 is read as before the
        // first pane.
        Assert.Equal(1, WantedPanes.Next(panes, 4));
        Assert.Equal(1, WantedPanes.Next(panes, -1));
        Assert.Null(WantedPanes.Next([PaneState.Idle, PaneState.Working], 0));
    }

    [Fact]
    public void TheChimeRingsAtMostEveryGapAndEverySoundRendersAudibly()
    {
        Assert.True(ReadyChime.MayRing(null, T0));
        Assert.False(ReadyChime.MayRing(T0.AddSeconds(-1), T0));
        // A ring exactly one Gap after the last one is allowed.
        Assert.True(ReadyChime.MayRing(T0 - ReadyChime.Gap, T0));

        foreach (var recipe in SoundRecipes.All)
        {
            var samples = SoundRecipes.Samples(recipe);
            var image = SoundRecipes.Render(recipe);
            Assert.Equal(samples.Length / (double)SoundRecipes.SampleRate, WavImage.Seconds(image), 6);
            // PCM samples are 16-bit and start after the 44-byte canonical WAV header, at offset
            // 44 + 2i.
            var loudest = Enumerable.Range(0, samples.Length).Max(i => Math.Abs((int)BitConverter.ToInt16(image, 44 + 2 * i)));
            // The rendered peak must land within 1% of the recipe's Peak, as a fraction of full
            // scale.
            Assert.InRange(loudest / (double)short.MaxValue, recipe.Peak * 0.99, recipe.Peak * 1.01);
        }
        Assert.Equal(ReadyChime.Length.TotalSeconds, WavImage.Seconds(ReadyChime.Render()), 6);
    }
}
