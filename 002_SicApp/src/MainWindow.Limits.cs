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
using Sic.Core.State;

namespace Sic.App;

internal sealed partial class MainWindow
{
    private readonly StackPanel _rail = new() { Orientation = Orientation.Horizontal, Spacing = 18, Margin = new(12, 3, 12, 3) };
    private DispatcherQueueTimer? _pulse;
    private FileSystemWatcher? _limitsWatcher;
    private DateTimeOffset? _lastRing;
    private GCHandle _playing;
    private int _ticks;

    /// <summary>The status-line program Claude runs, shipped beside the executable.</summary>
    private static string StatusLineProgram => Path.Combine(AppContext.BaseDirectory, "SicTermStatusLine.exe");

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
        _limitsWatcher.Renamed += (_, _) => DispatcherQueue.TryEnqueue(RefreshLimits);
        _limitsWatcher.EnableRaisingEvents = true;
        _pulse = DispatcherQueue.CreateTimer();
        _pulse.Interval = TimeSpan.FromSeconds(1);
        _pulse.Tick += (_, _) => Pulse();
        _pulse.Start();
        RefreshLimits();
    }

    /// <summary>The extra launch arguments that give Claude the status line writing back to this data folder.</summary>
    private IReadOnlyList<string>? StatusLineArguments(string agentId, string folder)
    {
        if (agentId != "claude") return null;
        var command = ClaudeStatusLine.Command(StatusLineProgram, _options.DataDirectory, ShortPath);
        var json = ClaudeStatusLine.SettingsJson(command, ClaudeStatusLine.UserStatusLine(ClaudeStatusLine.Home(), folder));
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

    /// <summary>The rail's limits for each subscription, and each running agent pane's context.</summary>
    private void RefreshLimits()
    {
        var now = DateTimeOffset.UtcNow;
        _rail.Children.Clear();
        foreach (var (name, reading) in new[] { ("Claude", ClaudeStatusLine.Read(_options.DataDirectory)), ("ChatGPT", ChatGptPlan.Read(_options.DataDirectory)) })
        {
            if (reading is null) continue;
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            row.Children.Add(_theme.Caption(name));
            AddWindow(row, "5h", reading.Session, UsageLimits.SessionLength, now);
            AddWindow(row, "week", reading.Weekly, UsageLimits.WeeklyLength, now);
            _rail.Children.Add(row);
        }
        foreach (var pane in _hosts.SelectMany(host => host.Panes))
        {
            if (!pane.IsRunning || pane.Descriptor.SessionId is not { } id) continue;
            var agent = _agents.FirstOrDefault(known => known.Id == pane.Descriptor.AgentId);
            try
            {
                pane.ShowContext(pane.Descriptor.AgentId switch
                {
                    "claude" => ClaudeStatusLine.ReadContext(_options.DataDirectory, id),
                    "codex" when _catalog?.GetHeader(TabLabels.Key("codex", id)) is { } conversation => CodexContext.Read(id, conversation.SourcePath, now),
                    "hermes" when agent is not null => HermesContext.Read(agent, id, now),
                    "opencode" when agent is not null => OpenCodeContext.Read(agent, id, now),
                    _ => pane.Context,
                });
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                Diagnostics.Log($"context of {pane.Descriptor.Id}: {error.Message}");
            }
        }
    }

    /// <summary>One window of a reading: a bar filled to its share, coloured by how it stands.</summary>
    private void AddWindow(Panel row, string label, LimitWindow? window, TimeSpan length, DateTimeOffset now)
    {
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

    /// <summary>The next pane that wants the user, across the open tabs in strip order.</summary>
    private void JumpToWanted(SessionPane from)
    {
        var panes = _tabs.TabItems.OfType<TabViewItem>().SelectMany(item => ((TabHost)item.Tag).Panes).ToList();
        if (WantedPanes.Next([.. panes.Select(pane => pane.PresenceState)], panes.IndexOf(from)) is not { } next) return;
        _tabs.SelectedItem = HostOf(panes[next]).Item;
        Select(panes[next]);
        panes[next].FocusInput();
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetShortPathNameW(string path, StringBuilder shortPath, int length);

    [DllImport("winmm.dll")]
    private static extern bool PlaySoundW(IntPtr sound, IntPtr module, uint flags);
}
