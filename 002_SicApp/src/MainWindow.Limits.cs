/*
 * The main window's limits rail, pane context and presence. Claude reports its limits and context
 * through the status-line program that its launch is given (SicTermStatusLine beside SicTerm);
 * the limits folder is watched and read back. The ChatGPT plan's reading is read from the same
 * folder, and Codex, Hermes and OpenCode panes' context from their own history. A one-second pulse
 * moves every pane's presence on, repaints the tabs whose state changed and rings the ready chime
 * when a turn ends.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Sic.Core.Agents;
using Sic.Core.Alerts;
using Sic.Core.Appearance;
using Sic.Core.Limits;
using Sic.Core.Sessions;
using Sic.Core.State;

namespace Sic.App;

internal sealed partial class MainWindow
{
    private readonly StackPanel _rail = new() { Orientation = Orientation.Horizontal, Spacing = 18, Margin = new(12, 3, 12, 3) };
    private DispatcherQueueTimer? _pulse, _blink;
    private bool _blinkDim;
    private FileSystemWatcher? _limitsWatcher;
    private DateTimeOffset? _lastRing;
    private GCHandle _playing;
    private int _ticks;
    /// <summary>Set while a refresh of the readings is queued or running, so a burst of file events reads once.</summary>
    private bool _limitsBusy;
    /// <summary>The rollout each new Codex pane's session was learnt from, by pane id, for its context before the next index.</summary>
    private readonly Dictionary<string, string> _rollouts = [];

    /// <summary>The status-line program Claude runs, shipped beside the executable.</summary>
    private static string StatusLineProgram => Path.Combine(AppContext.BaseDirectory, ClaudeStatusLine.ExecutableName);

    private void StartWatching()
    {
        _rail.Visibility = _preferences.ShowUsageLimits ? Visibility.Visible : Visibility.Collapsed;
        var folder = ClaudeStatusLine.ContextFolder(_options.DataDirectory);
        Directory.CreateDirectory(folder);
        ClaudeStatusLine.PruneContext(_options.DataDirectory, TimeSpan.FromDays(7), DateTimeOffset.UtcNow);
        _limitsWatcher = new FileSystemWatcher(ClaudeStatusLine.LimitsFolder(_options.DataDirectory)) { IncludeSubdirectories = true };
        FileSystemEventHandler changed = (_, _) => DispatcherQueue.TryEnqueue(RefreshLimits);
        _limitsWatcher.Changed += changed;
        _limitsWatcher.Created += changed;
        _limitsWatcher.Renamed += (_, args) => changed(_limitsWatcher, args);
        _limitsWatcher.EnableRaisingEvents = true;
        _pulse = DispatcherQueue.CreateTimer();
        _pulse.Interval = TimeSpan.FromSeconds(1);
        _pulse.Tick += (_, _) => Pulse();
        _pulse.Start();
        // A tab that wants you blinks its dot, where motion is on.
        _blink = DispatcherQueue.CreateTimer();
        _blink.Interval = StateDots.BlinkHalf;
        _blink.Tick += (_, _) =>
        {
            _blinkDim = !_blinkDim && MotionSetting.Resolve(_preferences.Motion);
            foreach (var host in _hosts)
                host.Dot.Opacity = _blinkDim && host.Presence is PaneState.Blocked or PaneState.Attention ? StateDots.BlinkDim : 1;
        };
        _blink.Start();
        RefreshLimits();
    }

    /// <summary>The extra launch arguments that give Claude the status line writing back to this data folder,
    /// keeping the user's own status line from the Claude home the pane runs with.</summary>
    private IReadOnlyList<string>? StatusLineArguments(AgentDefinition agent, string folder)
    {
        if (agent.Id != "claude") return null;
        var command = ClaudeStatusLine.Command(StatusLineProgram, _options.DataDirectory, ShortPath);
        var json = ClaudeStatusLine.SettingsJson(command, ClaudeStatusLine.UserStatusLine(agent.HistoryDirectory, folder));
        return ["--settings", ClaudeStatusLine.WriteSettings(_options.DataDirectory, json)];
    }

    private static string ShortPath(string path)
    {
        var buffer = new StringBuilder(1024);
        return GetShortPathNameW(path, buffer, buffer.Capacity) is > 0 and < 1024 ? buffer.ToString() : path;
    }

    private void Pulse()
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var host in _hosts)
        {
            var presence = PaneState.Idle;
            foreach (var pane in host.Panes)
            {
                var state = pane.RefreshPresence(now);
                if (state > presence) presence = state;
                if (pane.TakeEndedTurn()) Ring(pane, now);
            }
            if (presence != host.Presence) RefreshTab(host);
        }
        if (++_ticks % 10 == 0) RefreshLimits();
    }

    /// <summary>
    /// The rail's limits for each subscription, and each running agent pane's context, read off the
    /// window's thread; file events that come while a refresh is queued or running are read with it.
    /// The ChatGPT plan's reading is written from the newest Codex rollout that records it, and its
    /// row shows while a pane runs on that plan.
    /// </summary>
    private async void RefreshLimits()
    {
        if (_limitsBusy) return;
        _limitsBusy = true;
        try
        {
            await Task.Delay(200);
            var now = DateTimeOffset.UtcNow;
            var panes = _hosts.SelectMany(host => host.Panes).Where(pane => pane.IsRunning && pane.Descriptor.AgentId != "shell")
                .Select(pane => (Pane: pane, Saved: pane.Descriptor, Agent: _agents.FirstOrDefault(known => known.Id == pane.Descriptor.AgentId),
                    Since: pane.CurrentStart?.At ?? DateTimeOffset.MinValue,
                    Rollout: pane.Descriptor.SessionId is { } id && pane.Descriptor.AgentId == "codex"
                        ? _catalog?.GetHeader(TabLabels.Key("codex", id))?.SourcePath ?? _rollouts.GetValueOrDefault(pane.Descriptor.Id) : null))
                .ToList();
            var data = _options.DataDirectory;
            var (claude, chatGpt, contexts) = await Task.Run(() =>
            {
                var readings = new List<(SessionPane Pane, ContextReading? Reading, bool OnPlan)>();
                LimitReading? plan = null;
                foreach (var (pane, saved, agent, since, rollout) in panes)
                {
                    try
                    {
                        var id = saved.SessionId;
                        var reading = saved.AgentId switch
                        {
                            "claude" => ClaudeStatusLine.ReadPaneContext(data, saved.Id, since) ?? (id is null ? null : ClaudeStatusLine.ReadContext(data, id)),
                            "codex" when rollout is not null && id is not null => CodexContext.Read(id, rollout, now),
                            "hermes" when agent is not null && id is not null => HermesContext.Read(agent, id, now),
                            "opencode" when agent is not null && id is not null => OpenCodeContext.Read(agent, id, now),
                            _ => pane.Context,
                        };
                        if (rollout is not null && CodexContext.ReadPlan(rollout, now) is { } measured && (plan is null || measured.ReadAt > plan.ReadAt)) plan = measured;
                        var onPlan = saved.AgentId == "codex"
                            || saved.AgentId == "hermes" && agent is not null && ((id is not null ? HermesContext.Provider(agent, id) : null) ?? ChatGptPlan.HermesConfiguredProvider(agent.HistoryDirectory)) == ChatGptPlan.HermesProvider
                            || saved.AgentId == "opencode" && agent is not null && id is not null && OpenCodeHistoryReader.Provider(agent, id) == ChatGptPlan.OpenCodeProvider;
                        readings.Add((pane, reading, onPlan));
                    }
                    catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException or Microsoft.Data.Sqlite.SqliteException)
                    {
                        Diagnostics.Log($"context of {saved.Id}: {error.Message}");
                        readings.Add((pane, pane.Context, saved.AgentId == "codex"));
                    }
                }
                if (plan is not null) ChatGptPlan.Write(data, plan);
                return (ClaudeStatusLine.Read(data), readings.Any(each => each.OnPlan) ? ChatGptPlan.Read(data) : null, readings);
            });
            _rail.Children.Clear();
            foreach (var (name, reading) in new[] { ("Claude", claude), ("ChatGPT", chatGpt) })
            {
                if (reading is null) continue;
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                row.Children.Add(_theme.Caption(name));
                AddWindow(row, "5h", reading.Session, UsageLimits.SessionLength, now);
                AddWindow(row, "week", reading.Weekly, UsageLimits.WeeklyLength, now);
                _rail.Children.Add(row);
            }
            foreach (var (pane, reading, _) in contexts)
            {
                pane.AgentProcess = reading?.AgentProcess ?? pane.AgentProcess;
                pane.ShowContext(reading);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Diagnostics.Log("limits: " + error.Message);
        }
        finally
        {
            _limitsBusy = false;
        }
    }

    /// <summary>One window of a reading: a bar filled to its share, coloured by how it stands.</summary>
    private void AddWindow(Panel row, string label, LimitWindow? window, TimeSpan length, DateTimeOffset now)
    {
        window = UsageLimits.Current(window, now);
        var state = UsageLimits.State(window, length, now);
        Brush fill = state switch
        {
            LimitState.OnPace => _theme.LimitOnPace,
            LimitState.Ahead => _theme.LimitAhead,
            LimitState.Near or LimitState.Reached => _theme.LimitNear,
            _ => _theme.LimitUnknown,
        };
        var bar = new Grid { Width = 48, Height = 6, Background = _theme.LimitTrack, VerticalAlignment = VerticalAlignment.Center, CornerRadius = new(3) };
        bar.Children.Add(new Border { Width = 48 * Math.Clamp(window?.UsedPercent ?? 0, 0, 100) / 100, HorizontalAlignment = HorizontalAlignment.Left, Background = fill, CornerRadius = new(3) });
        var words = window is null ? "unknown" : $"{window.UsedPercent:0}%" + (window.ResetsAt is { } resets ? $", resets {resets.LocalDateTime:g}" : "");
        ToolTipService.SetToolTip(bar, $"{label}: {words} ({state})");
        row.Children.Add(_theme.Tertiary(label));
        row.Children.Add(bar);
        row.Children.Add(_theme.Tertiary(window is null ? "–" : $"{window.UsedPercent:0}%"));
    }

    /// <summary>The folder's sound, else the chosen one, when the chime is on and the last ring is far enough back.</summary>
    private void Ring(SessionPane pane, DateTimeOffset now)
    {
        if (!_preferences.ReadyChime || !ReadyChime.MayRing(_lastRing, now)) return;
        var choice = _preferences.FolderSound.GetValueOrDefault(pane.Descriptor.WorkingDirectory) ?? _preferences.Sound;
        if (Sound.SameId(choice, "none")) return;
        _lastRing = now;
        PlaySound(choice);
    }

    /// <summary>Plays the sound the id names, the chime when it names none; "none" stays silent.</summary>
    internal void PlaySound(string id)
    {
        if (Sound.SameId(id, "none")) return;
        var recipe = SoundRecipes.All.FirstOrDefault(each => Sound.SameId(each.Id, id)) ?? SoundRecipes.Chime;
        var image = recipe == SoundRecipes.Chime ? ReadyChime.Render() : SoundRecipes.Render(recipe);
        // The image must stay put while the sound plays; the previous one is released.
        var previous = _playing;
        _playing = GCHandle.Alloc(image, GCHandleType.Pinned);
        PlaySoundW(_playing.AddrOfPinnedObject(), IntPtr.Zero, 0x0004 /* SND_MEMORY */ | 0x0001 /* SND_ASYNC */ | 0x0002 /* SND_NODEFAULT */);
        if (previous.IsAllocated) previous.Free();
    }

    /// <summary>The next pane that wants the user, across the open tabs in strip order, after the one given, or from the start.</summary>
    private void JumpToWanted(SessionPane? from)
    {
        var panes = _tabs.TabItems.OfType<TabViewItem>().SelectMany(item => ((TabHost)item.Tag).Panes).ToList();
        if (WantedPanes.Next([.. panes.Select(pane => pane.PresenceState)], from is null ? -1 : panes.IndexOf(from)) is not { } next) return;
        _tabs.SelectedItem = HostOf(panes[next]).Item;
        Select(panes[next]);
        panes[next].FocusInput();
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetShortPathNameW(string path, StringBuilder shortPath, int length);

    [DllImport("winmm.dll")]
    private static extern bool PlaySoundW(IntPtr sound, IntPtr module, uint flags);
}
