/*
 * Where a status-line run comes from: the pane named by SICTERM_PANE, which the app sets for a
 * Claude pane, and the agent process that started this one (its parent). RunUserCommand runs the
 * user's own status line through bash, the way Claude runs it, with the payload on stdin.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Sic.Core.Limits;

public static class PaneOrigin
{
    public const string PaneVariable = "SICTERM_PANE";

    public static (string? Pane, int? AgentProcess) Current() =>
        (Environment.GetEnvironmentVariable(PaneVariable) is { Length: > 0 } pane ? pane : null, Parent());

    /// <summary>This process's parent id, or null when it cannot be read.</summary>
    static int? Parent()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                var info = new BasicInformation();
                return NtQueryInformationProcess(Process.GetCurrentProcess().Handle, 0, ref info, Marshal.SizeOf<BasicInformation>(), out _) == 0
                    ? (int)info.InheritedFromUniqueProcessId : null;
            }
            // /proc/self/stat: "pid (name) state ppid ..."; the name may hold spaces, so split after its ')'.
            string stat = File.ReadAllText("/proc/self/stat");
            return int.Parse(stat[(stat.LastIndexOf(')') + 2)..].Split(' ')[1]);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException or DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    struct BasicInformation
    {
        public nint ExitStatus, PebBaseAddress, AffinityMask, BasePriority, UniqueProcessId, InheritedFromUniqueProcessId;
    }

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(nint process, int informationClass, ref BasicInformation information, int length, out int returned);
}

public static partial class ClaudeStatusLine {
	/// <summary>
	/// The user's own status line command, run through bash (Git Bash on Windows) with the payload
	/// on stdin; its standard output, or null when there is no bash, it fails to start or it
	/// outlives <see cref="UserCommandTimeout"/>.
	/// </summary>
	public static string? RunUserCommand(string command, string input) {
		string? bash = OperatingSystem.IsWindows() ? GitBash() : "/bin/bash";
		if (bash == null) return null;
		var start = new ProcessStartInfo(bash) { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
		start.ArgumentList.Add("-c");
		start.ArgumentList.Add(command);
		try {
			using var process = Process.Start(start);
			if (process == null) return null;
			Task<string> output = process.StandardOutput.ReadToEndAsync();
			try {
				process.StandardInput.Write(input);
				process.StandardInput.Close();
			} catch (IOException) {
			}
			if (!process.WaitForExit(UserCommandTimeout)) {
				process.Kill(entireProcessTree: true);
				return null;
			}
			return output.Result;
		} catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException or InvalidOperationException) {
			return null;
		}
	}
}
