/*
 * Hosts a WebView2 page as the terminal renderer and a ConPTY session as the shell, and relays
 * data between them. The page is loaded from a virtual host mapped to the app's terminal assets,
 * and navigation is locked to that single URL. JSON web messages from the page are parsed in
 * HandleMessage and either raised as events or written to the shell. The page's "ready" message
 * completes Ready, and StartAsync, ApplyAppearanceAsync and every script helper wait on it, so the
 * shell starts only at the size the renderer reports. Disposal runs once: it cancels the pending
 * waits, stops the session and output pump, and then closes the webview.
 */
using System.Collections.Concurrent;
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using Sic.Core.Appearance;
using Sic.Core.State;
using Sic.Core.Terminals;

namespace Sic.App;

// Hosts one embedded terminal renderer and the ConPTY process behind it.
internal sealed partial class TerminalView : Grid, IAsyncDisposable
{
    /// <summary>
    /// Resolved once for the whole process; the constructor background, the page URL, PageTheme and
    /// the search colors all read from it.
    /// </summary>
    private static readonly Sic.Core.Grid.TerminalPalette Palette = Sic.Core.Appearance.ThemeCatalog.Terminal;
    // Built once from the palette and embedded in every `setAppearance` call.
    private static readonly object PageTheme =
        RendererTheme(Palette);
    /// <summary>
    /// Used only when serializing appearance, so anonymous members taken from preferences, such as
    /// FontFamily, become "fontFamily" in the JSON the page reads.
    /// </summary>
    private static readonly JsonSerializerOptions CamelCase = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
    // One WebView2 environment per distinct user-data folder, created once and reused.
    private static readonly ConcurrentDictionary<string, Task<CoreWebView2Environment>> Environments = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Static and settable, so changing it affects every pane; WaitForPageAsync applies it once the
    /// control has loaded.
    /// </summary>
    internal static TimeSpan LoadBudget { get; set; } = TimeSpan.FromSeconds(25);
    internal Task Ready => _ready.Task;
    /// <summary>
    /// True only while a session exists and its Completion task has not finished, so a pane whose
    /// shell has exited reports false even though _session is still set.
    /// </summary>
    internal bool IsRunning => (_session?.Completion is { IsCompleted: false });
    internal int? ProcessId => _session?.ProcessId;
    /// <summary>
    /// Stamped in UTC right after the session starts, and never cleared by StopAsync.
    /// </summary>
    internal DateTimeOffset? ProcessStartedAt { get; private set; }

    /// <summary>
    /// Failed collects initialization, navigation, renderer and drop errors, because the async void
    /// handlers that hit them have no caller to throw to.
    /// </summary>
    internal event Action<Exception>? Failed;
    internal event Action<int>? Exited;
    internal event Action<TimeSpan>? Activity;
    internal event Action? Bell;
    internal event Action<string>? TitleChanged;
    internal event Action<string>? StatusReported;
    internal event Action<string>? Input;
    internal event Action<TerminalContextMenuRequest>? ContextMenuRequested;
    internal event Action<string, string?>? Shortcut;
    internal event Action<string, TimeSpan?>? ProgramCopied;
    internal event Action<string>? Dropped;
    internal event Action<int>? ProgramCopyRefused;
    internal event Action<int, int>? SearchResults;
    internal bool PetImages
    {
        get => _petImages;
        init => _petImages = value;
    }
    private const string Host = "appassets.sic.local";
    private const string PageBase = $"https://{Host}/terminal.html";
    private string? _page;
    /// <summary>
    /// Built lazily and cached, so navigation, the NavigationStarting filter and the message source
    /// check all compare against the same string; for example, the default font is escaped to
    /// "Cascadia%20Mono%2C%20Consolas%2C%20monospace" and size 14 becomes "size=14".
    /// </summary>
    private string Page => _page ??= $"{PageBase}?bg={Palette.Background.ToLowerInvariant()}&fg={Palette.Foreground.ToLowerInvariant()}&font={Uri.EscapeDataString(FontFamily)}&size={FontSize.ToString(CultureInfo.InvariantCulture)}";
    /// <summary>
    /// Starts invisible and becomes visible on the page's "ready" message, so only the palette
    /// background shows until the renderer has drawn.
    /// </summary>
    private readonly WebView2 _webView = new() { Opacity = 0 };
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Completed when the control first loads; WaitForPageAsync awaits it before starting the
    /// LoadBudget clock, so time spent waiting for layout does not count against the budget.
    /// </summary>
    private readonly TaskCompletionSource _loaded = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly string _browserDirectory;
    private ConPtySession? _session;
    private Task? _initialization, _outputPump;
    /// <summary>
    /// These defaults hold only until the renderer reports its real size in a "ready" or "resize"
    /// message, and StartAsync passes the current pair to the session.
    /// </summary>
    private int _columns = 120, _rows = 30;
    private bool _disposed;
    private Task? _disposal;
    private volatile bool _petImages = true;
    private PaneNeighbors _neighbors;
    private readonly KittyImagePoster _images = new(48, 8 * 1024 * 1024);

    internal PaneNeighbors Neighbors
    {
        get => _neighbors;
        set
        {
            // An unchanged value sends nothing to the page.
            if (_neighbors == value)
            {
                return;
            }
            _neighbors = value;
            SendNeighbors();
        }
    }

    /// <summary>
    /// Records the outline state last sent to the page, so the stream of DragOver events produces
    /// one script call per change.
    /// </summary>
    bool _dropOutlined;

    /// <summary>
    /// Shown as the drag caption only when the dragged data holds storage items; plain text shows
    /// "Paste".
    /// </summary>
    internal string FileDropCaption { get; init; } = "Paste path";
    // Chosen for terminal glyph coverage, not as a product identity.
    internal string FontFamily { get; init; } = "Cascadia Mono, Consolas, monospace";
    internal int FontSize { get; init; } = 14;

    internal TerminalView(string browserDirectory)
    {
        _browserDirectory = browserDirectory;
        // The grid and the webview's default background both use the palette background, so
        // nothing flashes while the page is still invisible.
        var color = Theme.Parse(Palette.Background);
        Background = new SolidColorBrush(color);
        _webView.DefaultBackgroundColor = color;
        Children.Add(_webView);
        AllowDrop = true;
        DragOver += OnDragOver;
        DragLeave += (_, _) => OutlineDrop(false);
        Drop += OnDrop;
        Loaded += async (_, _) =>
        {
            // Loaded can fire again when the control is re-parented; this guard keeps
            // initialization to a single run and skips it entirely once disposal has begun.
            if (_initialization is not null || _disposal is not null)
            {
                return;
            }
            // This has to happen before initialization starts, so a caller already waiting in
            // WaitForPageAsync moves on to the timed wait for Ready.
            _loaded.TrySetResult();
            _initialization = InitializeAsync();
            try
            {
                await _initialization;
            }
            catch (Exception exception)
            {
                // Faulting Ready makes any StartAsync or script call waiting on the page throw
                // this same exception instead of waiting out the budget.
                _ready.TrySetException(exception);
                Failed?.Invoke(exception);
            }
        };
    }

    /// <summary>
    /// Shared by WarmUp and InitializeAsync, so a pane created after warm-up reuses the environment
    /// task that warm-up already started for the same folder.
    /// </summary>
    internal static Task<CoreWebView2Environment> EnvironmentAsync(string browserDirectory) =>
        Environments.GetOrAdd(browserDirectory, CreateEnvironmentAsync);

    private static async Task<CoreWebView2Environment> CreateEnvironmentAsync(string browserDirectory)
    {
        try
        {
            // Passing null for the browser folder and options selects the installed runtime and
            // default options; only the user-data folder differs between cached entries.
            return await CoreWebView2Environment.CreateWithOptionsAsync(null, browserDirectory, null);
        }
        catch
        {
            // Forget the faulted task so a later attempt can create the
            // environment again instead of re-awaiting the same exception.
            Environments.TryRemove(browserDirectory, out _);
            throw;
        }
    }

    // Starts the runtime off the UI thread's critical path, so the browser
    // process starts while the window and workspace are still loading.
    internal static void WarmUp(string browserDirectory)
    {
        // The continuation runs only on failure, only to log it; a successful environment stays
        // cached in Environments for the first pane to use.
        _ = EnvironmentAsync(browserDirectory).ContinueWith(
            task => Diagnostics.Log($"browser warm-up: {task.Exception?.GetBaseException().Message}"),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);
    }

    private async Task InitializeAsync()
    {
        // Both awaits resume on the UI thread, which the webview settings and event wiring below
        // depend on.
        var environment = await EnvironmentAsync(_browserDirectory);
        await _webView.EnsureCoreWebView2Async(environment);
        var core = _webView.CoreWebView2;
        // Host objects, default menus, dev tools, accelerator keys, zoom, swipe, autofill and the
        // built-in error page are all disabled, so the page gets browser features only through the
        // messages handled here.
        core.Settings.AreHostObjectsAllowed = false;
        core.Settings.IsWebMessageEnabled = true;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.IsPinchZoomEnabled = false;
        core.Settings.IsSwipeNavigationEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.Settings.IsBuiltInErrorPageEnabled = false;
        // The host-to-folder mapping must be in place before Navigate, or the request for Page
        // could not be served from the app's Assets/terminal folder.
        core.SetVirtualHostNameToFolderMapping(Host, Path.Combine(AppContext.BaseDirectory, "Assets", "terminal"), CoreWebView2HostResourceAccessKind.DenyCors);
        core.NavigationStarting += (_, args) =>
        {
            // Any navigation except the exact page URL, compared case-insensitively, is canceled;
            // links reach the system browser only through the "link" message.
            if (!string.Equals(args.Uri, Page, StringComparison.OrdinalIgnoreCase))
            {
                args.Cancel = true;
            }
        };
        core.NewWindowRequested += (_, args) => args.Handled = true;
        // Every permission request, such as clipboard or notifications, is denied outright.
        core.PermissionRequested += (_, args) => args.State = CoreWebView2PermissionState.Deny;
        core.NavigationCompleted += (_, args) =>
        {
            // Only failures are handled here; success is signalled later by the page's own "ready"
            // message, not by navigation completing.
            if (!args.IsSuccess)
            {
                var exception = new InvalidOperationException("The terminal page failed to load: " + args.WebErrorStatus);
                _ready.TrySetException(exception);
                Failed?.Invoke(exception);
            }
        };
        // The message handler is attached before Navigate, so the page cannot post "ready" before
        // anyone is listening.
        core.WebMessageReceived += HandleMessage;
        core.Navigate(Page);
    }

    private async void HandleMessage(object sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        // Messages are accepted only from the exact page URL, and any payload longer than 1 MiB of
        // JSON text is dropped before it is parsed.
        if (!string.Equals(args.Source, Page, StringComparison.OrdinalIgnoreCase)
            || args.WebMessageAsJson.Length > 1024 * 1024)
        {
            return;
        }
        try
        {
            using var document = JsonDocument.Parse(args.WebMessageAsJson);
            var root = document.RootElement;
            // A message with no "type" property throws into the generic catch and raises Failed;
            // an unknown type matches no case and is ignored.
            switch (root.GetProperty("type").GetString())
            {
                case "ready":
                    // The renderer's measured size replaces the 120x30 defaults before Ready
                    // completes, so a StartAsync waiting on Ready launches the shell at that size.
                    _columns = root.GetProperty("columns").GetInt32();
                    _rows = root.GetProperty("rows").GetInt32();
                    _webView.Opacity = 1;
                    _ready.TrySetResult();
                    // The startup neighbors were reported at creation, before
                    // the renderer listened; ship one now that it can hear it.
                    SendNeighbors();
                    break;
                case "renderer-error":
                    var exception = new InvalidOperationException("Terminal renderer: " + root.GetProperty("message").GetString());
                    _ready.TrySetException(exception);
                    Failed?.Invoke(exception);
                    break;
                // When no shell is running, the guard makes this case fail to match, so keystrokes
                // are dropped without an error.
                case "input" when IsRunning:
                    var input = root.GetProperty("data").GetString() ?? "";
                    Input?.Invoke(input);
                    // Input is raised to listeners before the write, so they see the keystroke
                    // even if the write throws.
                    await _session!.WriteInputAsync(input);
                    break;
                case "resize":
                    // The size is stored even when no shell is running, so a later StartAsync
                    // launches at the current size; zero dimensions are kept but never sent to the
                    // session.
                    _columns = root.GetProperty("columns").GetInt32();
                    _rows = root.GetProperty("rows").GetInt32();
                    if (IsRunning && _columns > 0 && _rows > 0)
                    {
                        _session!.Resize(_columns, _rows);
                    }
                    break;
                case "link":
                    if (root.GetProperty("uri").GetString() is string uri
                        && Uri.TryCreate(uri, UriKind.Absolute, out var target)
                        && target.Scheme is "http" or "https")
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true });
                    }
                    break;
                case "activity":
                    // A missing or non-numeric age becomes zero, and negative ages are clamped, so
                    // -5 ms is reported as TimeSpan.Zero.
                    Activity?.Invoke(TimeSpan.FromMilliseconds(
                        root.TryGetProperty("age", out var age) && age.TryGetDouble(out var milliseconds)
                            ? Math.Max(0, milliseconds) : 0));
                    break;
                case "bell":
                    Bell?.Invoke();
                    break;
                case "title":
                    TitleChanged?.Invoke(root.GetProperty("title").GetString() ?? "");
                    break;
                case "program-status":
                    // A notification bubble shows one short line.
                    if (root.GetProperty("body").GetString() is { Length: > 0 and <= 4096 } body)
                    {
                        StatusReported?.Invoke(body);
                    }
                    break;
                case "contextmenu":
                    // x and y are required and throw when missing; each flag counts as set only
                    // when its JSON value is literally true, so a missing flag or a string "true"
                    // reads as false.
                    ContextMenuRequested?.Invoke(new TerminalContextMenuRequest(
                        root.GetProperty("x").GetDouble(), root.GetProperty("y").GetDouble(),
                        root.TryGetProperty("hasSelection", out var selection) && selection.ValueKind == JsonValueKind.True,
                        root.TryGetProperty("mouseReporting", out var reporting) && reporting.ValueKind == JsonValueKind.True,
                        root.TryGetProperty("programCopied", out var settled) && settled.ValueKind == JsonValueKind.True));
                    break;
                case "program-copy":
                    if (root.GetProperty("text").GetString() is { Length: > 0 } copied)
                    {
                        // sinceGesture becomes null when it is missing, not a number, or negative;
                        // for example, 120 becomes 120 ms and -1 becomes null.
                        ProgramCopied?.Invoke(copied,
                            root.TryGetProperty("sinceGesture", out var gap)
                                && gap.ValueKind == JsonValueKind.Number
                                && gap.TryGetDouble(out var ms) && ms >= 0
                                    ? TimeSpan.FromMilliseconds(ms) : null);
                    }
                    break;
                case "program-copy-refused":
                    // A missing or non-integer length is reported as 0.
                    ProgramCopyRefused?.Invoke(root.TryGetProperty("length", out var refusedLength)
                        && refusedLength.TryGetInt32(out var untrusted) ? untrusted : 0);
                    break;
                case "shortcut":
                    Shortcut?.Invoke(root.GetProperty("name").GetString() ?? "",
                        root.TryGetProperty("text", out var custom) ? custom.GetString() : null);
                    break;
                case "drop" when IsRunning:
                    var files = args.AdditionalObjects;
                    // Files attached to the message as additional objects take priority over the
                    // message's "text" field; an empty result from either path is discarded in
                    // PasteDrop.
                    PasteDrop(files is null || files.Count <= 0
                        ? PathPaste.FromText(root.TryGetProperty("text", out var dropText) ? dropText.GetString() ?? "" : "")
                        : PathPaste.Join(files.OfType<CoreWebView2File>().Select(file => file.Path)));
                    break;
                case "search-results":
                    SearchResults?.Invoke(root.GetProperty("index").GetInt32(),
                        root.GetProperty("count").GetInt32());
                    break;
                case "kitty-miss":
                    // A resend is answered only while the setting is on and _images still holds
                    // the entry; Resend's result is posted back to the page as it is.
                    if (_petImages && root.TryGetProperty("key", out var missed)
                        && missed.TryGetInt64(out var id)
                        && _images.Resend(id) is { } pixels)
                    {
                        _webView.CoreWebView2.PostWebMessageAsJson(pixels);
                    }
                    break;
            }
        }
        // A message still in flight during disposal finds the webview gone.
        catch (ObjectDisposedException) when (!IsRunning)
        {
        }
        catch (Exception exception)
        {
            // Exceptions from an awaited WriteInputAsync land here too, because this handler is
            // async void and has no caller to receive them.
            Failed?.Invoke(exception);
        }
    }

    internal void HoldFit(bool held)
    {
        // Calls made before the page is ready or after disposal starts are ignored rather than
        // queued.
        if (!Ready.IsCompletedSuccessfully || _disposal is not null)
        {
            return;
        }
        try
        {
            _webView.CoreWebView2.PostWebMessageAsJson(held
                ? """{"type":"zooming","on":true}"""
                : """{"type":"zooming","on":false}""");
        }
        catch (Exception exception) when (exception is COMException or ObjectDisposedException)
        {
        }
    }

    private void SendNeighbors()
    {
        if (!Ready.IsCompletedSuccessfully || _disposal is not null)
        {
            return;
        }
        // A snapshot of all four edges goes out on every change, so a report the page drops is
        // corrected by the next one rather than needing a resend.
        var message = JsonSerializer.Serialize(new
        {
            type = "neighbors", left = _neighbors.Left, right = _neighbors.Right, up = _neighbors.Up, down = _neighbors.Down,
        });
        try
        {
            _webView.CoreWebView2.PostWebMessageAsJson(message);
        }
        catch (Exception exception) when (exception is COMException or ObjectDisposedException)
        {
            // Mid-disposal, or the renderer process died; the next report
            // corrects whatever boundary this costs.
        }
    }

    private async Task WaitForPageAsync()
    {
        // This first waits, without any limit, for the control to load; only the wait for Ready is
        // timed, and disposal cancels both waits.
        await _loaded.Task;
        try
        {
            await Ready.WaitAsync(LoadBudget);
        }
        catch (TimeoutException)
        {
            // The original TimeoutException is replaced with one that names the elapsed budget.
            throw new TimeoutException("The terminal page did not load within " + StartConflict.Elapsed(LoadBudget) + ".");
        }
    }

    /// <summary>
    /// mayStart is checked after the possibly long page wait, so a caller can cancel a launch that
    /// has become unwanted; returning false, or disposal starting, throws
    /// OperationCanceledException.
    /// </summary>
    internal async Task StartAsync(TerminalLaunchRequest request, Func<bool>? mayStart = null)
    {
        await WaitForPageAsync();
        if (_disposal is not null || mayStart?.Invoke() == false)
        {
            throw new OperationCanceledException("The terminal was closed before it started.");
        }
        if (IsRunning)
        {
            throw new InvalidOperationException("This pane already owns a running terminal.");
        }
        EnvironmentRefresh.Apply();
        // The request's own Columns and Rows are replaced with the renderer's last reported size.
        _session = ConPtySession.Start(request with { Columns = _columns, Rows = _rows });
        ProcessStartedAt = DateTimeOffset.UtcNow;
        // The pty build and the image setting reach the page before the output pump starts, so the
        // renderer has them before the first output arrives.
        SendPty(_session.Host);
        _webView.CoreWebView2.PostWebMessageAsJson(_petImages
            ? """{"type":"pet-images","on":true}"""
            : """{"type":"pet-images","on":false}""");
        _outputPump = PumpOutputAsync(_session);
        // Focus is moved to the terminal only after the pump is running.
        await FocusInputAsync();
    }

    internal string? PseudoconsoleHost => _session?.Host;

    private void SendPty(string host)
    {
        // A packaged host reports at least build 21376.
        var build = Environment.OSVersion.Version.Build;
        // For example, a packaged host on build 19045 reports 21376, while an unpackaged host on
        // the same system reports 19045; any build above 21376 is reported unchanged.
        var reported = host == "packaged" ? Math.Max(build, 21376) : build;
        _webView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
        {
            type = "pty",
            buildNumber = reported,
        }));
    }

    private const int OutputBatchLimit = 128 * 1024;
    private const string OutputPrefix = "{\"type\":\"output\",\"data\":\"";
    private const string OutputSuffix = "\"}";

    /// <summary>
    /// Preallocates the exact message length, since Base64 of n bytes takes (n + 2) / 3 * 4
    /// characters; 5 bytes give 8, plus the 25-character prefix and 2-character suffix, for 35.
    /// Base64 characters need no JSON escaping, so the result is valid JSON as it stands.
    /// </summary>
    private static string OutputMessage(ReadOnlyMemory<byte> bytes) => string.Create(
        OutputPrefix.Length + (bytes.Length + 2) / 3 * 4 + OutputSuffix.Length, bytes, static (span, state) =>
        {
            OutputPrefix.CopyTo(span);
            Convert.TryToBase64Chars(state.Span, span[OutputPrefix.Length..], out var written);
            // The suffix is placed after the characters actually written, which equals the
            // precomputed Base64 length.
            OutputSuffix.CopyTo(span[(OutputPrefix.Length + written)..]);
        });

    // Runs on the UI thread, returning once the action has executed.
    private Task DispatchAsync(Action action)
    {
        // On the UI thread the action runs inline, and any exception is thrown directly instead of
        // being captured in the task.
        if (DispatcherQueue.HasThreadAccess)
        {
            action();
            return Task.CompletedTask;
        }
        var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!DispatcherQueue.TryEnqueue(() =>
        {
            try
            {
                action();
                completed.TrySetResult();
            }
            catch (Exception exception)
            {
                completed.TrySetException(exception);
            }
        }))
        {
            // TryEnqueue returns false when the dispatcher queue is shutting down; the task then
            // faults with ObjectDisposedException instead of never completing.
            completed.TrySetException(new ObjectDisposedException(nameof(TerminalView)));
        }
        return completed.Task;
    }

    /// <summary>
    /// For example, "009DC1" becomes "#009dc1"; the input must not already start with "#".
    /// </summary>
    private static string Css(string hex) => "#" + hex.ToLowerInvariant();

    // The renderer's palette, one key per theme color.
    private static object RendererTheme(Sic.Core.Grid.TerminalPalette palette) => new
    {
        background = Css(palette.Background),
        foreground = Css(palette.Foreground),
        cursor = Css(palette.Cursor),
        selectionBackground = Css(palette.Selection),
        black = Css(palette.Black),
        red = Css(palette.Red),
        green = Css(palette.Green),
        yellow = Css(palette.Yellow),
        blue = Css(palette.Blue),
        magenta = Css(palette.Magenta),
        cyan = Css(palette.Cyan),
        white = Css(palette.White),
        brightBlack = Css(palette.BrightBlack),
        brightRed = Css(palette.BrightRed),
        brightGreen = Css(palette.BrightGreen),
        brightYellow = Css(palette.BrightYellow),
        brightBlue = Css(palette.BrightBlue),
        brightMagenta = Css(palette.BrightMagenta),
        brightCyan = Css(palette.BrightCyan),
        brightWhite = Css(palette.BrightWhite),
    };

    internal async Task ApplyAppearanceAsync(AppPreferences preferences)
    {
        // The renderer is constructed once per pane and outlives any settings
        // revision. Waiting here makes a preference saved during startup apply
        // to that pane instead of being dropped.
        await WaitForPageAsync();
        // The same fixed color is used for the active search match and the accent, while other
        // matches use the palette's selection color.
        var accent = Css(ThemeCatalog.TerminalAccent);
        // Only the theme comes from the static palette; fonts, cursor, scrollback, copy and image
        // settings come from preferences, with cursor style normalized and scrollback clamped
        // first.
        var appearance = JsonSerializer.Serialize(new
        {
            theme = PageTheme,
            preferences.FontFamily,
            preferences.FontSize,
            searchMatch = Css(Palette.Selection),
            searchActive = accent,
            accent,
            cursorStyle = TerminalOptions.NormalizeCursorStyle(preferences.CursorStyle),
            preferences.CursorBlink,
            scrollback = TerminalOptions.ClampScrollback(preferences.Scrollback),
            preferences.CopyOnSelect,
            preferences.PetImages,
        }, CamelCase);
        // Turning the setting off takes effect and clears the cached images before the script
        // runs, so no "kitty-miss" resend is answered while the page is being updated.
        if (!preferences.PetImages && _petImages)
        {
            _petImages = false;
            _images.Clear();
        }
        // The appearance JSON is spliced directly into the script as an object literal argument.
        await _webView.CoreWebView2.ExecuteScriptAsync($"window.sic.setAppearance({appearance})");
        if (preferences.PetImages)
        {
            // Turning the setting on takes effect only after the page has applied it, so resends
            // start only once the renderer expects them.
            _petImages = true;
        }
    }

    private async Task<string> ScriptAsync(string expression)
    {
        // Every query helper below goes through here, so each one waits for the page or fails with
        // that wait's timeout, load error or cancellation.
        await WaitForPageAsync();
        // ExecuteScriptAsync returns the script's result encoded as JSON, which is why callers
        // parse or deserialize it rather than using the string directly.
        return await _webView.CoreWebView2.ExecuteScriptAsync(expression);
    }

    internal async Task<(string Background, string Foreground)> ReadAppearanceAsync()
    {
        // GetProperty throws KeyNotFoundException if the page's result object lacks either color.
        using var document = JsonDocument.Parse(await ScriptAsync("window.sic.appearance()"));
        return (document.RootElement.GetProperty("background").GetString() ?? "",
            document.RootElement.GetProperty("foreground").GetString() ?? "");
    }

    internal async Task<(string CursorStyle, string CursorInactiveStyle, bool CursorBlink, int Scrollback, bool CopyOnSelect)> ReadOptionsAsync()
    {
        using var document = JsonDocument.Parse(await ScriptAsync("window.sic.options()"));
        var root = document.RootElement;
        return (root.GetProperty("cursorStyle").GetString() ?? "",
            root.GetProperty("cursorInactiveStyle").GetString() ?? "",
            root.GetProperty("cursorBlink").GetBoolean(),
            root.GetProperty("scrollback").GetInt32(),
            root.GetProperty("copyOnSelect").GetBoolean());
    }

    internal async Task<(bool Focused, string Classes, string Animation, bool ReducedMotion)> ReadCursorAsync()
    {
        using var document = JsonDocument.Parse(await ScriptAsync("window.sic.cursor()"));
        var root = document.RootElement;
        return (root.GetProperty("focused").GetBoolean(),
            root.GetProperty("classes").GetString() ?? "",
            root.GetProperty("animation").GetString() ?? "",
            root.GetProperty("reducedMotion").GetBoolean());
    }

    // Forces prefers-reduced-motion for the page through the DevTools
    // protocol's media emulation. null clears the override.
    internal async Task EmulateReducedMotionAsync(bool? reduce)
    {
        await WaitForPageAsync();
        // null sends an empty feature list, which clears the override; true sends
        // prefers-reduced-motion set to "reduce", and false sets it to "no-preference".
        var features = reduce is null
            ? "[]"
            : JsonSerializer.Serialize(new[]
            {
                new { name = "prefers-reduced-motion", value = reduce.Value ? "reduce" : "no-preference" },
            });
        await _webView.CoreWebView2.CallDevToolsProtocolMethodAsync(
            "Emulation.setEmulatedMedia",
            $$"""{"features":{{features}}}""");
    }

    internal async Task RenderAsync(string text)
    {
        // Serializing the text produces a quoted, escaped JSON string, which is also a valid
        // JavaScript string literal. The page's render resolves once the text is drawn, and only
        // the DevTools protocol's evaluate waits for that.
        await WaitForPageAsync();
        await _webView.CoreWebView2.CallDevToolsProtocolMethodAsync("Runtime.evaluate", JsonSerializer.Serialize(new
        {
            expression = "window.sic.render(" + JsonSerializer.Serialize(text) + ")", awaitPromise = true,
        }));
    }

    /// <summary>
    /// The page's result arrives JSON-encoded, so Deserialize strips the quotes; a JSON null result
    /// becomes an empty string.
    /// </summary>
    internal async Task<string> SelectAndReleaseAsync(string text) =>
        JsonSerializer.Deserialize<string>(await ScriptAsync($"window.sic.selectAndRelease({JsonSerializer.Serialize(text)})")) ?? "";

    internal async Task<bool> ProgramCopiedAsync() =>
        JsonSerializer.Deserialize<bool>(await ScriptAsync("window.sic.programCopied()"));

    internal async Task PressLeftAsync() =>
        await ScriptAsync("window.dispatchEvent(new MouseEvent('mousedown', { button: 0 }))");

    internal async Task ForgetGestureAsync() => await ScriptAsync("window.sic.forgetGesture()");

    internal async Task<bool> PasteEventAsync(string text) =>
        JsonSerializer.Deserialize<bool>(await ScriptAsync($"window.sic.pasteEvent({JsonSerializer.Serialize(text)})"));

    internal async Task<double> ReadLineHeightAsync() =>
        JsonSerializer.Deserialize<double>(await ScriptAsync("window.sic.lineHeight()"));

    internal async Task<(string Family, bool Loaded, double CellWidth)> ReadFontAsync()
    {
        using var document = JsonDocument.Parse(await ScriptAsync("window.sic.font()"));
        var root = document.RootElement;
        return (root.GetProperty("family").GetString() ?? "",
            root.GetProperty("loaded").GetBoolean(),
            root.GetProperty("cellWidth").GetDouble());
    }

    internal async Task SendFromRendererAsync(string text)
    {
        await ScriptAsync("window.sic.input(" + JsonSerializer.Serialize(text) + ")");
    }

    internal async Task<bool> PressKeyAsync(string key, bool ctrl = false, bool shift = false,
        bool alt = false, string code = "")
    {
        // Produces, for example, {"ctrlKey":true,"shiftKey":false,"altKey":false,"code":""}, which
        // is passed as the second argument after the key string.
        var descriptor = JsonSerializer.Serialize(new { ctrlKey = ctrl, shiftKey = shift, altKey = alt, code });
        return JsonSerializer.Deserialize<bool>(await ScriptAsync(
            "window.sic.key(" + JsonSerializer.Serialize(key) + "," + descriptor + ")"));
    }

    internal async Task<PaneNeighbors> ReadNeighborsAsync()
    {
        using var document = JsonDocument.Parse(await ScriptAsync("window.sic.neighbors()"));
        var root = document.RootElement;
        return new PaneNeighbors(root.GetProperty("left").GetBoolean(), root.GetProperty("right").GetBoolean(),
            root.GetProperty("up").GetBoolean(), root.GetProperty("down").GetBoolean());
    }

    /// <summary>
    /// Any focus state except Unfocused counts, whether focus came from the pointer, the keyboard
    /// or code.
    /// </summary>
    internal bool HasFocus => _webView.FocusState != FocusState.Unfocused;

    /// <summary>
    /// Drags offering neither files nor text are refused in both DragOver and Drop.
    /// </summary>
    private static bool Droppable(DataPackageView data) =>
        data.Contains(StandardDataFormats.StorageItems) || data.Contains(StandardDataFormats.Text);

    private void OnDragOver(object sender, DragEventArgs args)
    {
        // With no running shell, the drag is refused and no outline is drawn.
        if (!IsRunning || !Droppable(args.DataView))
        {
            args.AcceptedOperation = DataPackageOperation.None;
            return;
        }
        args.AcceptedOperation = DataPackageOperation.Copy;
        args.DragUIOverride.Caption = args.DataView.Contains(StandardDataFormats.StorageItems) ? FileDropCaption : "Paste";
        OutlineDrop(true);
    }

    private async void OnDrop(object sender, DragEventArgs args)
    {
        // The outline is cleared on every drop, even a refused one, since DragLeave does not fire
        // after a drop.
        OutlineDrop(false);
        if (!IsRunning || !Droppable(args.DataView))
        {
            return;
        }
        // The deferral keeps the drag data readable across the awaits below and is completed in
        // the finally block, even after a failure.
        var deferral = args.GetDeferral();
        try
        {
            // Storage items take priority over text when the drag offers both.
            var pasted = args.DataView.Contains(StandardDataFormats.StorageItems)
                ? PathPaste.Join((await args.DataView.GetStorageItemsAsync()).Select(item => item.Path))
                : PathPaste.FromText(await args.DataView.GetTextAsync());
            PasteDrop(pasted);
        }
        catch (Exception exception)
        {
            Failed?.Invoke(exception);
        }
        finally
        {
            deferral.Complete();
        }
    }

    // Fire-and-forget: a failed outline update leaves at most one stale frame.
    private async void OutlineDrop(bool on)
    {
        // Repeated calls with the same state return before any script call is made.
        if (_dropOutlined == on)
        {
            return;
        }
        // The flag is updated before the await, so a quick change back compares against the new
        // state even while the first script call is still pending.
        _dropOutlined = on;
        try
        {
            await ScriptAsync($"window.sic.outlineDrop({(on ? "true" : "false")})");
        }
        catch (Exception)
        {
        }
    }

    private void PasteDrop(string dropped)
    {
        // An empty result, such as a drop that yields no paths, raises nothing.
        if (dropped.Length > 0)
        {
            Dropped?.Invoke(dropped);
        }
    }

    // xterm owns cursor state, newline normalization, and paste mode.
    internal async Task PasteAsync(string text) =>
        await ScriptAsync("window.sic.paste(" + JsonSerializer.Serialize(ClipboardText.ForPaste(text)) + ")");

    internal async Task<(bool Accepted, bool Outlined, string Outline, bool Cleared)> DropTextAsync(string text)
    {
        using var document = JsonDocument.Parse(
            await ScriptAsync("window.sic.drop(" + JsonSerializer.Serialize(text) + ")"));
        var root = document.RootElement;
        // Each field is read with GetProperty, so a result that lacks one throws instead of
        // falling back to a default.
        return (root.GetProperty("accepted").GetBoolean(),
            root.GetProperty("outlined").GetBoolean(),
            root.GetProperty("outline").GetString() ?? "",
            root.GetProperty("cleared").GetBoolean());
    }

    internal async Task<string> GetSelectionAsync() =>
        JsonSerializer.Deserialize<string>(await ScriptAsync("window.sic.selection()")) ?? "";

    internal async Task ClearAsync() => await ScriptAsync("window.sic.clear()");

    /// <summary>
    /// The raw script result is compared with the JSON literal "true", so any other result,
    /// including null, is treated as not found.
    /// </summary>
    internal async Task<bool> FindAsync(string text, bool backward = false, bool incremental = false) =>
        await ScriptAsync("window.sic.find(" + JsonSerializer.Serialize(text) + ","
            + JsonSerializer.Serialize(new { backward, incremental }) + ")") == "true";

    internal async Task ClearFindAsync() => await ScriptAsync("window.sic.clearFind()");

    internal async Task<string> ReadScreenAsync() =>
        JsonSerializer.Deserialize<string>(await ScriptAsync("window.sic.screenText()")) ?? "";

    internal async Task<int> ColumnOfAsync(string text) =>
        JsonSerializer.Deserialize<int>(await ScriptAsync("window.sic.columnOf(" + JsonSerializer.Serialize(text) + ")"));

    internal async Task<int> RowOfAsync(string text) =>
        JsonSerializer.Deserialize<int>(await ScriptAsync("window.sic.rowOf(" + JsonSerializer.Serialize(text) + ")"));

    internal async Task<JsonElement> ReadPetImagesAsync()
    {
        using var document = JsonDocument.Parse(await ScriptAsync("window.sic.petImages()"));
        // The clone outlives the parsed document, which is disposed when the method returns.
        return document.RootElement.Clone();
    }

    // The backend and build number the renderer was told about.
    internal async Task<(string? Backend, int? BuildNumber)> ReadWindowsPtyAsync()
    {
        using var document = JsonDocument.Parse(await ScriptAsync("window.sic.windowsPty()"));
        var root = document.RootElement;
        // A missing property becomes null rather than throwing, so a page that was never sent
        // "pty" reports both values as null.
        return (
            root.TryGetProperty("backend", out var backend) ? backend.GetString() : null,
            root.TryGetProperty("buildNumber", out var buildNumber) ? buildNumber.GetInt32() : null);
    }

    /// <summary>
    /// Evaluates any script once the page is ready and returns its result as raw JSON text.
    /// </summary>
    internal Task<string> EvaluateForCheckAsync(string script) => ScriptAsync(script);

    internal async Task<(int Columns, int Rows)> GetDimensionsAsync()
    {
        using var document = JsonDocument.Parse(await ScriptAsync("window.sic.dimensions()"));
        return (document.RootElement.GetProperty("columns").GetInt32(),
            document.RootElement.GetProperty("rows").GetInt32());
    }

    internal async Task FocusInputAsync()
    {
        // Native focus goes to the webview control before the page focuses its own input element.
        _webView.Focus(FocusState.Programmatic);
        await ScriptAsync("window.sic.focus()");
    }

    internal async Task CaptureAsync(string path)
    {
        // File.Create overwrites any existing file at the path; the PNG is written through a WinRT
        // stream wrapped around it.
        await using var stream = File.Create(path);
        using var output = stream.AsRandomAccessStream();
        await _webView.CoreWebView2.CapturePreviewAsync(
            CoreWebView2CapturePreviewImageFormat.Png, output);
    }

    internal async Task WriteAsync(string text)
    {
        // With no running shell, the text is dropped silently rather than raising an error.
        if (_session is not null && IsRunning)
        {
            await _session.WriteInputAsync(text);
        }
    }

    internal async Task<bool> WaitForExitAsync(TimeSpan budget)
    {
        // A pane that never started a shell counts as already exited.
        if (_session is null)
        {
            return true;
        }
        try
        {
            await _session.Completion.WaitAsync(budget);
            return true;
        }
        catch (TimeoutException)
        {
            // On timeout the shell is left running; stopping it is up to the caller.
            return false;
        }
    }

    internal async Task StopAsync()
    {
        if (_session is not null)
        {
            // The session is disposed first so its output ends, then the pump is awaited, so
            // StopAsync returns only after both have finished.
            await _session.DisposeAsync();
        }
        if (_outputPump is not null)
        {
            await _outputPump;
        }
    }

    // Runs the teardown once; later calls share the same task.
    public ValueTask DisposeAsync()
    {
        // The ??= assignment stores the task on the first call, and each later call wraps that
        // same task.
        return new ValueTask(_disposal ??= DisposeOnceAsync());
    }

    private async Task DisposeOnceAsync()
    {
        // Canceling these waits makes a pending StartAsync or script call throw
        // TaskCanceledException instead of waiting out LoadBudget.
        _loaded.TrySetCanceled();
        _ready.TrySetCanceled();
        await StopAsync();
        _disposed = true;
        // The webview is closed only after the session and the output pump have finished.
        _webView.Close();
    }
}
