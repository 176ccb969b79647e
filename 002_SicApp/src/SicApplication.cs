/*
 * Turns the command line into an immutable StartupOptions record, then drives startup from Main.
 * Velopack's install, update and uninstall hooks run first. Then the options are parsed,
 * diagnostics start in the data folder, and a quit request, a hand-off to a running instance or a
 * pending update can each end the process early. Otherwise legacy state is seeded when migrating,
 * first-chance exceptions are logged beside any report, and WinUI starts on a dispatcher-backed
 * synchronization context. An exception thrown out of that sequence is logged, written to the
 * report when options were parsed, and sets exit code 1.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.Web.WebView2.Core;
using Sic.Core;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Input;
using Microsoft.Windows.Storage.Pickers;
using Sic.Core.Shell;
using Windows.Graphics;
using Windows.Storage;
using Windows.System;
using WinRT.Interop;
using Velopack;
using Velopack.Sources;

namespace Sic.App;

/// <summary>The options the application was started with, parsed from its command line.</summary>
internal sealed record StartupOptions(
    bool SmokeTest,
    string DataDirectory,
    string? ReportPath,
    bool RestoreOnly = false,
    bool MigrateLegacyState = false,
    bool Quit = false,
    /// <summary>A folder to open as a new tab when a SIC is already running - the Explorer verb's case.</summary>
    OpenRequest? Open = null,
    /// <summary>A named scratch data root the smoke tests run under, so a test that restores or 
    /// resumes can never meet the real folder's exclusive lease - and so a personal SIC left open 
    /// on the same machine cannot fail the suite with "already running".</summary>
    bool Isolated = false,
    /// <summary>The load a hidden-output measurement drives, when one was asked for.</summary>
    OutputMeasure? Measure = null,
    bool WithoutIdentity = false,
    SetupGap? SetupGaps = null)
{
    /// <summary>The folder's name here, its historical one beside it.</summary>
    internal const string DataFolderName = "SuperIntelligentChat";
    internal const string LegacyDataFolderName = "CommandCentral";

    /// <summary>
    /// Walks the arguments once. Each value-taking option consumes the next argument through
    /// ++index, and its guard skips it when no value follows, so a trailing "--report" falls to
    /// default and throws. For example, "--measure-rate 500 --data-dir x --measure-hidden-output"
    /// gives Kilobytes 500 with the other defaults, because ??= keeps the earlier record.
    /// </summary>
    internal static StartupOptions Parse(string[] arguments)
    {
        bool smoke = false, restoreOnly = false, quit = false, common = false;
        SetupGap? setupGaps = null;
        // Overridden by --data-dir, which also marks the run as isolated.
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DataFolderName);
        var isolated = false;
        string? reportPath = null, openDirectory = null, agent = null;
        OutputMeasure? measure = null;
        // A bad number in any --measure-* value makes Number throw FormatException rather than
        // ArgumentException; Main's catch-all handles both.
        for (var index = 0; index < arguments.Length; index++) switch (arguments[index])
        {
            case "--terminal-smoke-test": smoke = true; break;
            case "--restore-smoke-test": smoke = restoreOnly = true; break;
            case "--measure-hidden-output": smoke = true; measure ??= new OutputMeasure(); break;
            // The cast truncates, so "2.9" becomes 2 kilobytes per second.
            case "--measure-rate" when index + 1 < arguments.Length: measure = (measure ?? new OutputMeasure()) with { Kilobytes = (int)Number(arguments[++index]) }; break;
            case "--measure-minutes" when index + 1 < arguments.Length: measure = (measure ?? new OutputMeasure()) with { HiddenMinutes = Number(arguments[++index]) }; break;
            case "--measure-tray-minutes" when index + 1 < arguments.Length: measure = (measure ?? new OutputMeasure()) with { TrayMinutes = Number(arguments[++index]) }; break;
            case "--measure-burst" when index + 1 < arguments.Length: measure = (measure ?? new OutputMeasure()) with { BurstMegabytes = (int)Number(arguments[++index]) }; break;
            case "--measure-burst-after" when index + 1 < arguments.Length: measure = (measure ?? new OutputMeasure()) with { BurstAfterSeconds = Number(arguments[++index]) }; break;
            case "--data-dir" when index + 1 < arguments.Length: directory = Path.GetFullPath(arguments[++index]); isolated = true; break;
            case "--report" when index + 1 < arguments.Length: reportPath = Path.GetFullPath(arguments[++index]); break;
            case "--quit": quit = true; break;
            case "--without-identity": common = true; break;
            // The enum parse sits in the guard, so an unrecognised name fails the case and reaches
            // default, which throws.
            case "--setup-gaps" when index + 1 < arguments.Length && Enum.TryParse<SetupGap>(arguments[index + 1], ignoreCase: true, out var named) && Enum.IsDefined(named):
                setupGaps = named; index++; break;
            case "--open" when index + 1 < arguments.Length: openDirectory = Path.GetFullPath(arguments[++index]); break;
            case "--agent" when index + 1 < arguments.Length: agent = arguments[++index]; break;
            default:
                throw new ArgumentException($"Unknown or incomplete application option: {arguments[index]}");
        }

        if (smoke && reportPath is null) throw new ArgumentException("The smoke test requires --report.");
        if (agent is not null && openDirectory is null) throw new ArgumentException("--agent needs --open <folder>.");
        if (openDirectory is not null && (smoke || quit))
            throw new ArgumentException("--open cannot be combined with --quit or a smoke test.");
        // Validation runs only after every argument is read, so option order never matters. For
        // example, a rate of 0 or 100001, a measurement without --data-dir, or one combined with
        // --restore-smoke-test all throw.
        if (measure is not null && ((restoreOnly || !isolated) || measure.Kilobytes is < 1 or > 100_000
            || measure.BurstMegabytes is < 0 or > 1_000 || measure.BurstAfterSeconds < 0
            || measure.HiddenMinutes < 0 || measure.TrayMinutes < 0))
            throw new ArgumentException("--measure-hidden-output needs --data-dir, a rate from 1 to 100000 KB/s, a burst of at most 1000 MB and no negative times, and is not a restore check.");
        // Migration is asked for only on a plain launch: the default data folder, no smoke test
        // and no quit.
        return new StartupOptions(smoke, directory, reportPath, restoreOnly, !isolated && !smoke && !quit, quit,
            openDirectory is null ? null : new OpenRequest(openDirectory, agent),
            Isolated: isolated, Measure: measure, WithoutIdentity: common, SetupGaps: setupGaps);
    }

    /// <summary>One-time seed of a folder empty of its own state - never a sync, never into the 
    /// read-only legacy tree.</summary>
    internal static bool CopyLegacyState(string directory)
    {
        // The legacy tree is only read; nothing is written back to it.
        var legacy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), LegacyDataFolderName);
        // settings.json is the marker. If it already exists here, or the legacy folder has none,
        // the method returns false and copies nothing.
        if (File.Exists(Path.Combine(directory, "settings.json")) || !File.Exists(Path.Combine(legacy, "settings.json"))) return false;
        Directory.CreateDirectory(directory);
        // Each file is optional, so a missing one is skipped. With overwrite off, an existing
        // target file makes File.Copy throw IOException, which Main ignores.
        foreach (var file in new[] { "settings.json", "layout.json", "catalog.db", "catalog.db-wal", "catalog.db-shm" })
        {
            var source = Path.Combine(legacy, file);
            if (File.Exists(source)) File.Copy(source, Path.Combine(directory, file), overwrite: false);
        }
        return true;
    }

    /// <summary>
    /// Does nothing without a report path. Otherwise it creates the parent folder and replaces the
    /// whole file with indented JSON of the given object.
    /// </summary>
    internal void WriteReport(object report)
    {
        if (ReportPath is null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(ReportPath)!);
        File.WriteAllText(ReportPath, JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Leaves a file beside the report at every step - the only way to see which phase an 
    /// in-process probe last completed when it dies without reaching its own report. Does nothing 
    /// outside a smoke test, so the production path pays nothing for it.</summary>
    internal void Trace(string stage)
    {
        if (!SmokeTest || ReportPath is null) return;
        // Appends one line per stage with a round-trip UTC timestamp, so earlier stages from the
        // same run stay in the file; the report's folder is created first, as WriteReport does.
        Directory.CreateDirectory(Path.GetDirectoryName(ReportPath)!);
        File.AppendAllText(ReportPath + ".trace", $"{DateTimeOffset.UtcNow:O} {stage}{Environment.NewLine}");
    }

    /// <summary>
    /// Invariant culture makes "2.5" parse the same on every locale; Float allows a sign, decimals
    /// and an exponent.
    /// </summary>
    internal static double Number(string text) => double.Parse(text, System.Globalization.NumberStyles.Float,
        System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>The load a hidden-output measurement drives: a rate in KB/s, the minutes hidden and in
/// the tray, and an optional burst.</summary>
internal sealed record OutputMeasure(int Kilobytes = 100,
    double HiddenMinutes = 10, double TrayMinutes = 2,
    /// <summary>Optional extra load on one hidden console.</summary>
    int BurstMegabytes = 0, double BurstAfterSeconds = 90)
{ }

internal static class Program
{
    /// <summary>
    /// WinUI needs the UI thread to be single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main(string[] arguments)
    {
        // Velopack first, every time the binary starts.
        VelopackApp.Build()
            .SetAutoApplyOnStartup(false)
            .OnAfterInstallFastCallback(_ => ExplorerMenuRegistration.TryRegisterInstalled(fresh: true))
            .OnAfterUpdateFastCallback(_ => ExplorerMenuRegistration.TryRegisterInstalled(fresh: false))
            .OnBeforeUninstallFastCallback(_ =>
            {
                ExplorerMenuRegistration.TryUnregisterInstalled();
                // The installed start-at-logon entry goes with the install - best effort as the hook requires.
                StartupRegistration.TryRemoveInstalled();
            }).Run();
        // Declared outside the try so the fatal handler can still write a report when parsing
        // succeeded and a later step failed.
        StartupOptions? options = null;
        try
        {
            options = StartupOptions.Parse(arguments);
            // The folder must exist before diagnostics start writing into it.
            Directory.CreateDirectory(options.DataDirectory);
            Diagnostics.Start(options.DataDirectory);
            Diagnostics.Log("launch: " + (arguments.Length == 0 ? "(no arguments)" : string.Join(' ', arguments))
                + " from " + Environment.ProcessPath);
            if (options.Quit)
            {
                Diagnostics.Log("quit requested of the running SIC");
                // Only signals the holder of this data folder; this process never takes the
                // instance itself.
                SingleInstance.RequestQuit(options.DataDirectory);
                // These early returns leave the try without reaching the final exit log.
                return;
            }
            // A false result means another instance holds this data folder, and the open request
            // is passed to TryAcquire, so this process simply exits.
            if (!SingleInstance.TryAcquire(options.DataDirectory, options.Open))
            {
                Diagnostics.Log("handed to the running SIC; exiting");
                return;
            }
            // Smoke tests never apply updates. The original arguments go to
            // ApplyPendingAndRestart.
            if (!options.SmokeTest && Updates.ApplyPendingAndRestart(arguments))
            {
                Diagnostics.Log("applying a pending update and restarting");
                return;
            }
            // Only I/O and access failures are ignored, leaving whatever was copied. Any other
            // exception reaches the fatal handler.
            if (options.MigrateLegacyState)
                try { StartupOptions.CopyLegacyState(options.DataDirectory); } catch (IOException) { } 
                catch (UnauthorizedAccessException) { }
            // Every first-chance exception, with the managed stack at the throw, beside the report.
            if (options.ReportPath is not null)
            {
                var firstChanceLog = options.ReportPath + ".firstchance";
                // Logs every thrown exception, including those caught later, together with the
                // stack at the throw. The inner catch stops a failed write from raising a further
                // exception out of the handler, and the flag stops that write's own exceptions from
                // entering the handler again.
                var writing = new ThreadLocal<bool>();
                AppDomain.CurrentDomain.FirstChanceException += (_, args) =>
                {
                    if (writing.Value) return;
                    writing.Value = true;
                    try { File.AppendAllText(firstChanceLog, $"{DateTimeOffset.UtcNow:O} {args.Exception}{Environment.NewLine}"
                        + $"--- managed stack at throw ---{Environment.NewLine}{Environment.StackTrace}{Environment.NewLine}{Environment.NewLine}"); }
                    catch (Exception) { }
                    finally { writing.Value = false; }
                };
            }
            // The trace stages bracket each native step, so a process that dies here shows its
            // last completed stage in the trace file.
            options.Trace("managed-entry");
            WinRT.ComWrappersSupport.InitializeComWrappers();
            options.Trace("com-wrappers-ready");
            Microsoft.UI.Xaml.Application.Start(_ =>
            {
                options.Trace("application-start-callback");
                var queue = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
                // Await continuations in the application then resume on this dispatcher's UI
                // thread.
                SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(queue));
                // Application.Start blocks until the UI exits. The application object is created
                // inside its callback, once the dispatcher queue exists.
                new SicApplication(options);
            });
        }
        catch (Exception error)
        {
            Diagnostics.Log("fatal: " + error);
            // options is null when Parse itself threw, so no report is written in that case.
            options?.WriteReport(new { success = false, error = error.ToString() });
            Environment.ExitCode = 1;
        }
        // Reached after a normal UI exit or a fatal error, but not after the early returns above.
        Diagnostics.Log("exit " + Environment.ExitCode);
    }
}
