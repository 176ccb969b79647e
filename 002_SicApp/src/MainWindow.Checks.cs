/*
 * The terminal start check: it drives the real page and pane of a running shell through the calls
 * TerminalView and SessionPane hold for it, traces each stage beside the report, and says, for
 * each thing done, whether what was read back matches it. The report's success is all of them.
 */
using System.Text;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Sic.Core.Appearance;
using Sic.Core.State;
using Sic.Core.Terminals;

namespace Sic.App;

internal sealed partial class MainWindow
{
    /// <summary>How long a reading is waited for before the check counts it as missing.</summary>
    private static readonly TimeSpan CheckWait = TimeSpan.FromSeconds(10);

    /// <summary>Asks again every tenth of a second until the reading holds or the wait is over.</summary>
    private static async Task<bool> Within(Func<Task<bool>> holds)
    {
        for (var clock = System.Diagnostics.Stopwatch.StartNew(); clock.Elapsed < CheckWait; await Task.Delay(100))
            if (await holds()) return true;
        return await holds();
    }

    /// <summary>The checks on a running shell pane: what each did, what was read back, and whether the two agree.</summary>
    private async Task<(bool Success, object Report)> CheckTerminalAsync(SessionPane pane)
    {
        var terminal = pane.Terminal ?? throw new InvalidOperationException("The pane has no terminal.");
        var checks = new Dictionary<string, bool>();
        var readings = new Dictionary<string, object?>();
        void Stage(string name, bool ok)
        {
            checks[name] = ok;
            _options.Trace("check-" + name + (ok ? "" : "-failed"));
        }

        var (columns, rows) = await terminal.GetDimensionsAsync();
        readings["dimensions"] = new { columns, rows };
        var drawnRows = JsonSerializer.Deserialize<int>(await terminal.EvaluateForCheckAsync("document.querySelectorAll('.xterm-rows > div').length"));
        Stage("rows-drawn", drawnRows == rows);

        // Text written at a place on the screen is found there, coloured text and all.
        const string written = "sic-check";
        await terminal.RenderAsync($"\u001b7\u001b[{rows};10H{written} \u001b[31mred\u001b[0m\u001b8");
        Stage("render", await Within(async () => await terminal.RowOfAsync(written) == rows - 1 && await terminal.ColumnOfAsync(written) == 9
            && (await terminal.ReadScreenAsync()).Contains(written + " red", StringComparison.Ordinal)));

        // What the renderer sends reaches the shell, which answers with its console's size.
        await terminal.SendFromRendererAsync("Write-Output ('sic-size ' + [Console]::WindowWidth + 'x' + [Console]::WindowHeight)\r");
        Stage("typed-input", await Within(async () => (await terminal.ReadScreenAsync()).Contains("sic-size ", StringComparison.Ordinal)));
        // The echoed command holds the words too: the answer is the line that starts with them.
        string? console = null;
        await Within(async () => (console = (await terminal.ReadScreenAsync()).Split('\n').Select(line => line.Trim())
            .LastOrDefault(line => line.StartsWith("sic-size ", StringComparison.Ordinal))) is not null);
        (columns, rows) = await terminal.GetDimensionsAsync();
        readings["console"] = console;
        Stage("size", console == $"sic-size {columns}x{rows}");

        // A key the app owns reaches it from the page: Ctrl+Shift+F opens the find bar.
        Stage("key", await terminal.PressKeyAsync("F", ctrl: true, shift: true, code: "KeyF") && await Within(() => Task.FromResult(pane.Find.IsOpen)));
        pane.Find.Close();

        // Selecting copies: by itself where copy on select is on, else with Ctrl+C.
        var selected = await terminal.SelectAndReleaseAsync(written);
        if (!_preferences.CopyOnSelect) await terminal.PressKeyAsync("c", ctrl: true, code: "KeyC");
        Stage("select-copies", selected == written && await Within(() => Task.FromResult(pane.LastCopied == written)));

        // A paste is taken over by the app, which pastes the clipboard into the shell's line.
        var before = (await terminal.ReadScreenAsync()).Split(written).Length;
        Stage("paste", await terminal.PasteEventAsync(written) && await Within(async () => (await terminal.ReadScreenAsync()).Split(written).Length > before));
        await terminal.WriteAsync("\u001b");

        // A program's copy right after a click, then one long after any.
        var copies = new List<TimeSpan?>();
        Action<SessionPane, string, TimeSpan?> heard = (_, _, since) => copies.Add(since);
        pane.ProgramCopied += heard;
        await terminal.PressLeftAsync();
        await terminal.RenderAsync("\u001b]52;c;" + Convert.ToBase64String(Encoding.UTF8.GetBytes("sic-clicked")) + "\u0007");
        var clicked = await Within(() => Task.FromResult(copies.Count == 1)) && copies[0] is { } gap && gap < CheckWait && pane.LastCopied == "sic-clicked";
        await terminal.ForgetGestureAsync();
        await terminal.RenderAsync("\u001b]52;c;" + Convert.ToBase64String(Encoding.UTF8.GetBytes("sic-unasked")) + "\u0007");
        var unasked = await Within(() => Task.FromResult(copies.Count == 2)) && copies[1] is null && pane.LastCopied == "sic-unasked";
        pane.ProgramCopied -= heard;
        Stage("program-copy", clicked && unasked && await terminal.ProgramCopiedAsync());

        // A text dropped on the page is taken and the outline cleared.
        var drop = await terminal.DropTextAsync("sic-drop");
        readings["drop"] = new { drop.Accepted, drop.Outlined, drop.Outline, drop.Cleared };
        Stage("drop", drop.Accepted && drop.Cleared);
        await terminal.WriteAsync("\u001b");

        // The page shows what the app set on it.
        var (background, foreground) = await terminal.ReadAppearanceAsync();
        Stage("appearance", background == "#" + ThemeCatalog.Terminal.Background.ToLowerInvariant() && foreground == "#" + ThemeCatalog.Terminal.Foreground.ToLowerInvariant());
        var options = await terminal.ReadOptionsAsync();
        readings["options"] = new { options.CursorStyle, options.CursorInactiveStyle, options.CursorBlink, options.Scrollback, options.CopyOnSelect };
        Stage("options", options.CursorStyle == TerminalOptions.NormalizeCursorStyle(_preferences.CursorStyle) && options.CursorBlink == _preferences.CursorBlink
            && options.Scrollback == TerminalOptions.ClampScrollback(_preferences.Scrollback) && options.CopyOnSelect == _preferences.CopyOnSelect);
        var font = await terminal.ReadFontAsync();
        var lineHeight = await terminal.ReadLineHeightAsync();
        readings["font"] = new { font.Family, font.Loaded, font.CellWidth, lineHeight };
        Stage("font", font.Family == _preferences.FontFamily && font.CellWidth > 0 && lineHeight > 0);
        await terminal.EmulateReducedMotionAsync(true);
        var reduced = (await terminal.ReadCursorAsync()).ReducedMotion;
        await terminal.EmulateReducedMotionAsync(MotionSetting.Resolve(_preferences.Motion) ? null : true);
        Stage("reduced-motion", reduced);
        var host = HostOf(pane);
        Stage("neighbors", host.Content.Layout is { } tree && await terminal.ReadNeighborsAsync() == PaneLayout.NeighborsOf(tree, pane.Descriptor.Id));
        var pictures = await terminal.ReadPetImagesAsync();
        Stage("pet-images", pictures.GetProperty("on").GetBoolean() == _preferences.PetImages);
        var (backend, build) = await terminal.ReadWindowsPtyAsync();
        readings["pty"] = new { backend, build, host = terminal.PseudoconsoleHost };
        Stage("pty", backend == "conpty" && build > 0 && terminal.PseudoconsoleHost is not null);
        await terminal.FocusInputAsync();
        var cursor = await terminal.ReadCursorAsync();
        Stage("focus", terminal.HasFocus && cursor.Focused);

        // The pane's header as the user sees it.
        Stage("header-fits", pane.PathFitsBest());
        Stage("status", pane.StatusText is "Running" or "Working…" or "Needs you" && !pane.Resuming);
        Stage("pin", pane.PinShown == pane.IsPinned);
        Stage("folder-mark", pane.FolderMarkText == (_preferences.FolderEmoji.GetValueOrDefault(pane.Descriptor.WorkingDirectory) ?? ""));
        readings["pane"] = new
        {
            header = pane.Header.ActualHeight, headerFill = (pane.HeaderFill as SolidColorBrush)?.Color.ToString(), pane.HeaderAtBottom,
            split = pane.SplitButton.IsEnabled, pinButton = pane.PinButton.Opacity, pane.RingFaint, ring = pane.RingLine.BorderThickness.Left,
            context = new { pane.ContextShown, pane.ContextText, pane.ContextModelText, pane.ContextMeterShown,
                fill = (pane.ContextFill as SolidColorBrush)?.Color.ToString(), pane.ContextWords },
        };

        // A picture of the page beside the report.
        var capture = _options.ReportPath + ".png";
        await terminal.CaptureAsync(capture);
        Stage("capture", new FileInfo(capture) is { Exists: true, Length: > 0 });
        return (checks.Values.All(ok => ok), new { checks, readings, capture });
    }
}
