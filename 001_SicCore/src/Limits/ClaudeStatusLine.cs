/*
 * Records what Claude's status line reports and passes the user's own status line through. Handle
 * parses the stdin payload into a limits reading, written to limits/claude.json, and a per-session
 * context reading, written under limits/context. Both writes go to a temp file that is then moved
 * over the target. Handle then finds the user's own statusLine across the settings layers, runs
 * its command with the same payload and returns that output. Run wraps Handle with stream I/O and
 * an exit code. ContextWindow parses, stores and formats the context readings.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Sic.Core.Agents;

namespace Sic.Core.Limits;

/// <summary>
/// The Claude source for the window's limits bar: `sicterm statusline` reads the one statusLine
/// invocation Claude owns and writes the shared `limits/claude.json`, while Claude still gets back
/// its own line, since only one command owns the slot. Every step is best-effort.
/// </summary>
public static partial class ClaudeStatusLine {
	/// <summary>The executable Claude pins as its status line: SicTerm's own name.</summary>
	public const string ExecutableName = "SicTermStatusLine.exe";
	/// <summary>
	/// IsSicsOwn also matches this name, so a command naming either executable is treated as
	/// SicTerm's own.
	/// </summary>
	public const string FormerExecutableName = "SIChatStatusLine.exe";
	/// <summary>
	/// The limits reading inside LimitsFolder: Handle and Write store it and Read loads it.
	/// </summary>
	public const string ReadingFile = "claude.json";
	public static string LimitsFolder(string dataDirectory) => Path.Combine(dataDirectory, "limits");
	public static string ContextFolder(string dataDirectory) => Path.Combine(LimitsFolder(dataDirectory), "context");
	/// <summary>
	/// Null unless the id passes the Claude session-id check. The id is lowercased, so ids that
	/// differ only in case map to one file.
	/// </summary>
	public static string? ContextFile(string dataDirectory, string sessionId) {
		if (!AgentLaunchBuilder.IsExactSessionId("claude", sessionId)) return null;
		return Path.Combine(ContextFolder(dataDirectory) ?? "", sessionId.ToLowerInvariant() + ".json");
	}
	/// <summary>
	/// Reverse of ContextFile: the base name comes back only for a .json file whose name passes the
	/// same id check, in the case it has on disk.
	/// </summary>
	public static string? ContextSessionOf(string path) {
		string name = Path.GetFileNameWithoutExtension(path);
		if (!path.EndsWith(".json", StringComparison.OrdinalIgnoreCase) || !AgentLaunchBuilder.IsExactSessionId("claude", name)) return null;
		return name;
	}
	/// <summary>
	/// Null for a rejected id or a missing or unreadable file; blank or malformed content also
	/// gives null through Deserialize.
	/// </summary>
	public static ContextReading? ReadContext(string dataDirectory, string sessionId) {
		string? file = ContextFile(dataDirectory, sessionId);
		if (file == null) return null;
		try {
			return ContextWindow.Deserialize(File.ReadAllText(file));
		} catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
			return null;
		}
	}
	/// <summary>
	/// The newest reading the pane's status line wrote since <paramref name="since"/>, whichever
	/// session it was for: a Claude pane changes session with /clear or /resume.
	/// </summary>
	public static ContextReading? ReadPaneContext(string dataDirectory, string pane, DateTimeOffset since) {
		try {
			if (!Directory.Exists(ContextFolder(dataDirectory))) return null;
			return Directory.EnumerateFiles(ContextFolder(dataDirectory), "*.json")
				.Select(ContextSessionOf).OfType<string>()
				.Select(session => ReadContext(dataDirectory, session))
				.Where(reading => reading?.Pane == pane && reading.ReadAt >= since)
				.MaxBy(reading => reading!.ReadAt);
		} catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
			return null;
		}
	}
	/// <summary>
	/// Deletes context files last written more than keep before now; with keep of one day, a file
	/// written 25 hours earlier goes. A per-file IOException is ignored so one locked file does not
	/// end the sweep, while a failure to list the folder ends it silently.
	/// </summary>
	public static void PruneContext(string dataDirectory, TimeSpan keep, DateTimeOffset now) {
		try {
			if (!Directory.Exists(ContextFolder(dataDirectory))) return;
			foreach (FileInfo file in new DirectoryInfo(ContextFolder(dataDirectory) ?? "").EnumerateFiles("*.json")) {
				if (now - file.LastWriteTimeUtc > keep) {
					try {
						file.Delete();
					} catch (IOException) {
					}
				}
			}
		} catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
		}
	}

	/// <summary>
	/// The spawn command for Claude's --settings file: the executable and, when given, the data
	/// directory, each written with forward slashes and, when it holds a space and a short-path
	/// lookup is supplied, in its short form so it needs no quoting.
	/// </summary>
	public static string Command(string executable, string? dataDirectory, Func<string, string>? shortPath = null) {
		// For example, C:\Tools\SicTermStatusLine.exe with data directory C:\Data gives
		// "C:/Tools/SicTermStatusLine.exe --data-dir C:/Data".
		string line = Mixed(executable, shortPath);
		return dataDirectory == null ? line : line + " --data-dir " + Mixed(dataDirectory, shortPath);
	}

	public static readonly TimeSpan UserCommandTimeout = TimeSpan.FromSeconds(10);

	/// <summary>
	/// The short-path lookup runs only for a path with a space, and backslashes are flipped after
	/// it. Without a lookup, a spaced path keeps its space and only has its slashes changed.
	/// </summary>
	internal static string Mixed(string path, Func<string, string>? shortPath) =>
		(path.Contains(' ') && shortPath != null ? shortPath(path) : path).Replace('\\', '/');

	/// <summary>
	/// One status-line run: Claude's payload in on stdin, the line for Claude out on stdout. The
	/// streams keep it testable and leave the process exit to the caller.
	/// </summary>
	public static int Run(string[] arguments, Stream input, Stream output, string defaultDataDirectory) {
		try {
			// --data-dir is honoured only as the first two arguments, and other arguments are
			// ignored. A relative path resolves against the current directory, and a malformed one
			// throws ArgumentException, which ends in the catch below with no output.
			string dataDirectory = arguments.Length >= 2 && arguments[0] == "--data-dir"
				? Path.GetFullPath(arguments[1]) : defaultDataDirectory;
			// UTF-8 without a byte-order mark, so the bytes written to Claude start with the
			// line's own text.
			var encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
			using var reader = new StreamReader(input, encoding);
			string json = reader.ReadToEnd();
			string line = Handle(json, dataDirectory, DateTimeOffset.UtcNow, RunUserCommand, PaneOrigin.Current());
			// A failed write or pipe is the same as no output: Claude falls back to its default
			// line, so it never gets an error here.
			if (line.Length > 0) {
				output.Write(encoding.GetBytes(line));
				output.Flush();
			}
			// Exit code 0 on success and on the caught failures below; exceptions of other types
			// still reach the caller.
			return 0;
		} catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) {
			return 0;
		}
	}

	/// <summary>
	/// The `--settings` file's whole content: a copy of the user's own statusLine entry, when there
	/// is one, with its `type` and `command` replaced by this command.
	/// </summary>
	public static string SettingsJson(string command, JsonObject? userStatusLine) {
		// The clone keeps the caller's node unchanged and free of a second parent, and it carries
		// over any extra keys of the user's entry. With no entry, the object starts empty.
		JsonObject pinned = userStatusLine?.DeepClone().AsObject() ?? [];
		pinned["type"] = "command";
		pinned["command"] = command;
		// SettingsJson("C:/x.exe", null) gives
		// {"statusLine":{"type":"command","command":"C:/x.exe"}}.
		return new JsonObject { ["statusLine"] = pinned }.ToJsonString();
	}

	public static string WriteSettings(string dataDirectory, string json) {
		string folder = LimitsFolder(dataDirectory)!;
		Directory.CreateDirectory(folder);
		// The name comes from the first 16 hex characters of the content's SHA-256, lowercased, so
		// identical content always maps to one file and an existing file is reused unwritten.
		string name = "claude-settings-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)))[..16].ToLowerInvariant() + ".json";
		string path = Path.Combine(folder, name);
		if (!File.Exists(path)) WriteAtomically(path, json);
		return path;
	}

	/// <summary>
	/// The user's own Claude statusLine, the user level first and the project levels after, the last
	/// layer that has one winning. Null when none is configured, its command is not a string, or the
	/// command is SicTerm's own, which would recurse forever. An unreadable layer is skipped.
	/// </summary>
	public static JsonObject? UserStatusLine(string claudeHome, string? workingDirectory) {
		// Later layers override earlier ones: user settings, then the project's settings.json,
		// then its settings.local.json.
		var layers = new List<string> { Path.Combine(claudeHome, "settings.json") };
		if (!string.IsNullOrWhiteSpace(workingDirectory)) {
			layers.Add(Path.Combine(workingDirectory, ".claude", "settings.json"));
			layers.Add(Path.Combine(workingDirectory, ".claude", "settings.local.json"));
		}
		JsonObject? winning = null;
		foreach (string layer in layers) {
			try {
				if (!File.Exists(layer)) continue;
				// Comments and trailing commas are tolerated. A layer without a statusLine object
				// leaves the earlier choice in place.
				if (JsonNode.Parse(File.ReadAllText(layer),
					documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })
					is JsonObject doc && doc["statusLine"] is JsonObject line) winning = line;
			} catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) {
			}
		}
		// The command and own-command checks apply only to the winning layer: if it fails them the
		// result is null, and earlier layers are not consulted again.
		if (winning is not { } chosen) return null;
		string? command = CommandOf(chosen);
		return command != null && !IsSicsOwn(command) ? chosen : null;
	}

	/// <summary>True when the command is a SicTerm command, whatever its quoting or location.</summary>
	static bool IsSicsOwn(string command) =>
		new[] { ExecutableName, FormerExecutableName }.Any(name => command.Contains(Path.GetFileNameWithoutExtension(name), StringComparison.OrdinalIgnoreCase));

	/// <summary>
	/// Null when command is missing or is not a JSON string.
	/// </summary>
	static string? CommandOf(JsonObject line) =>
		line["command"] is JsonValue value && value.TryGetValue(out string? text) ? text : null;

	/// <summary>The user's CLAUDE_CONFIG_DIR or ~/.claude, the one place their settings live.</summary>
	public static string Home() => Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR") is { Length: > 0 } configured
		? configured
		: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude");

	/// <summary>
	/// One invocation: record the limits reading and the session's context reading, then re-run the
	/// user's own line with the same payload. Never null: the empty string when there is nothing to show.
	/// The origin names the pane and agent process the context reading is stored with.
	/// </summary>
	public static string Handle(string input, string dataDirectory, DateTimeOffset now,
		Func<string, string, string?> runUserCommand, (string? Pane, int? AgentProcess) origin = default) {
		// The two writes sit in separate try blocks, so a failed limits write does not stop the
		// context write, and neither stops the user's line.
		try {
			LimitReading? usage = UsageLimits.FromClaudeStatusLine(input, now);
			if (usage != null) {
				string folder = LimitsFolder(dataDirectory);
				Directory.CreateDirectory(folder);
				WriteAtomically(Path.Combine(folder, ReadingFile), UsageLimits.Serialize(usage));
			}
		} catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
		}
		try {
			ContextReading? context = ContextWindow.FromClaudeStatusLine(input, now);
			if (context != null) {
				// A session id that fails the id check gives no file, and the reading is dropped.
				string? file = ContextFile(dataDirectory, context.SessionId);
				if (file != null) {
					Directory.CreateDirectory(ContextFolder(dataDirectory));
					// The pane and agent process from origin replace the reading's own values.
					// With the default origin both are null and are left out of the stored JSON.
					WriteAtomically(file, ContextWindow.Serialize(context with { Pane = origin.Pane, AgentProcess = origin.AgentProcess }));
				}
			}
		} catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
		}
		// The payload's working directory selects the project layers; without one only the user
		// layer is read.
		JsonObject? userLine = UserStatusLine(Home(), WorkingDirectory(input));
		string? command = userLine is { } line ? CommandOf(line) : null;
		// A blank command, or a null result from runUserCommand, yields the empty string.
		return string.IsNullOrWhiteSpace(command) ? "" : runUserCommand(command, input) ?? "";
	}

	/// <summary>The payload's current working directory: the nested shape first, the flat one second.</summary>
	public static string? WorkingDirectory(string input) {
		// {"workspace":{"current_dir":"C:/p"},"cwd":"C:/q"} gives C:/p; without a string
		// current_dir it gives C:/q, and a non-object root gives null.
		try {
			using var doc = JsonDocument.Parse(input);
			if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
			if (doc.RootElement.TryGetProperty("workspace", out var workspace) && workspace.ValueKind == JsonValueKind.Object && workspace.TryGetProperty("current_dir", out var nested) && nested.ValueKind == JsonValueKind.String) return nested.GetString();
			return doc.RootElement.TryGetProperty("cwd", out var flat) && flat.ValueKind == JsonValueKind.String ? flat.GetString() : null;
		} catch (JsonException) {
			return null;
		}
	}

	/// <summary>
	/// The Git Bash to use: <c>CLAUDE_CODE_GIT_BASH_PATH</c> when it names an existing file, else the
	/// <c>bin\bash.exe</c> beside the parent of the first <c>PATH</c> entry holding <c>git.exe</c> that
	/// has one. Null when neither exists.
	/// </summary>
	public static string? GitBash() {
		if (Environment.GetEnvironmentVariable("CLAUDE_CODE_GIT_BASH_PATH") is { Length: > 0 } configured &&
			File.Exists(configured)) return configured;
		foreach (string entry in (Environment.GetEnvironmentVariable("PATH") ?? "")
			.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)) {
			try {
				if (!File.Exists(Path.Combine(entry, "git.exe"))) continue;
				// Trimming the trailing backslash makes the parent the Git folder: C:\Git\cmd\
				// gives C:\Git and then C:\Git\bin\bash.exe.
				string? parent = Path.GetDirectoryName(Path.GetFullPath(entry).TrimEnd('\\'));
				string? sibling = parent == null ? null : Path.Combine(parent, "bin", "bash.exe");
				if (sibling != null && File.Exists(sibling)) return sibling;
			} catch (Exception e) when (e is ArgumentException or IOException) {
			}
		}
		return null;
	}

	static void WriteAtomically(string path, string text) {
		// The process id keeps concurrent status-line runs from sharing a temp file. The finished
		// text then replaces the target by a move instead of being written into it, so a reader
		// finds a complete file. Exceptions reach the caller.
		string temp = path + "." + Environment.ProcessId + ".tmp";
		File.WriteAllText(temp, text);
		File.Move(temp, path, overwrite: true);
	}

	/// <summary>The last stored Claude limits reading, or null when none can be read.</summary>
	public static LimitReading? Read(string dataDirectory) {
		try {
			// A missing folder or file raises an IOException subtype and gives null.
			return UsageLimits.Deserialize(File.ReadAllText(Path.Combine(LimitsFolder(dataDirectory)!, ReadingFile)));
		} catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
			return null;
		}
	}

	public static void Write(string dataDirectory, LimitReading reading) => WriteReading(dataDirectory, ReadingFile, reading);

	/// <summary>
	/// Stores any reading under any file name in the limits folder. Unlike Handle, failures
	/// propagate.
	/// </summary>
	public static void WriteReading(string dataDirectory, string fileName, LimitReading reading) {
		string folder = LimitsFolder(dataDirectory)!;
		Directory.CreateDirectory(folder);
		WriteAtomically(Path.Combine(folder, fileName), UsageLimits.Serialize(reading));
	}
}

/// <summary>
/// One context-window reading of a Claude session, taken from the statusLine payload and stored
/// under its session id together with the pane and agent process it came from.
/// </summary>
public sealed record ContextReading(
	string SessionId,
	double? UsedPercent,
	long? WindowTokens,
	long? UsedTokens,
	string? Model,
	DateTimeOffset ReadAt,
	string? Pane = null,
	int? AgentProcess = null) {
	/// <summary>
	/// Computed members are kept out of the stored JSON. State is null without a share.
	/// </summary>
	[System.Text.Json.Serialization.JsonIgnore]
	public ContextState? State => UsedPercent is { } percent ? ContextWindow.State(percent) : null;
	[System.Text.Json.Serialization.JsonIgnore]
	public bool HasContent => UsedPercent != null || !string.IsNullOrWhiteSpace(Model);
}

/// <summary>
/// Parses Claude's context_window payload into readings, stores them as compact JSON and formats
/// them for display.
/// </summary>
public static class ContextWindow {
	/// <summary>Thresholds on the share of the window in use.</summary>
	public const double FillingPercent = 70;
	public const double NearPercent = 90;
	/// <summary>
	/// 69.9 gives Comfortable, 70 gives Filling and 90 or more gives Near.
	/// </summary>
	public static ContextState State(double usedPercent) => usedPercent >= NearPercent ? ContextState.Near
		: usedPercent >= FillingPercent ? ContextState.Filling : ContextState.Comfortable;

	/// <summary>
	/// Required session id and object context_window; the share is used_percentage, else the current
	/// usage over the window size, and without either the payload is ignored.
	/// </summary>
	public static ContextReading? FromClaudeStatusLine(string json, DateTimeOffset readAt) {
		try {
			using var doc = JsonDocument.Parse(json);
			JsonElement root = doc.RootElement;
			if (root.ValueKind != JsonValueKind.Object
				|| !root.TryGetProperty("session_id", out var session) || session.ValueKind != JsonValueKind.String
				|| session.GetString() is not { Length: > 0 } sessionId
				|| !root.TryGetProperty("context_window", out var window) || window.ValueKind != JsonValueKind.Object) return null;
			long? windowTokens = Integer(window, "context_window_size");
			long? usedTokens = null;
			if (window.TryGetProperty("current_usage", out var usage) && usage.ValueKind == JsonValueKind.Object) {
				// Missing parts count as zero, but the total stays null when all three are
				// missing. For example, 1000 + 0 + 49000 = 50000 in use.
				long?[] parts = [Integer(usage, "input_tokens"), Integer(usage, "cache_creation_input_tokens"), Integer(usage, "cache_read_input_tokens")];
				if (parts.Any(part => part.HasValue)) usedTokens = parts.Sum(part => part.GetValueOrDefault());
			}
			double? percent = Number(window, "used_percentage");
			// Used only when used_percentage is absent or not a number: 50000 used of a 200000
			// window gives 25.
			if (percent == null && usedTokens is { } used && windowTokens is { } size && size > 0) percent = 100d * used / size;
			// Without a share the payload yields nothing, even when the model is known.
			if (percent is not { } share) return null;
			string? model = root.TryGetProperty("model", out var modelElement) && modelElement.ValueKind == JsonValueKind.Object
				&& modelElement.TryGetProperty("display_name", out var displayName) && displayName.ValueKind == JsonValueKind.String
				? displayName.GetString() : null;
			// The share is clamped to 0..100, so a reported 104 is stored as 100.
			return new ContextReading(sessionId, Math.Clamp(share, 0d, 100d), windowTokens, usedTokens, model, readAt);
		} catch (JsonException) {
			return null;
		}
	}

	static double? Number(JsonElement element, string name) =>
		element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out double number)
			? number : null;

	static long? Integer(JsonElement element, string name) {
		if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number) return null;
		if (value.TryGetInt64(out long whole)) return whole;
		// A non-integral number is truncated toward zero, so 1.9 becomes 1.
		return value.TryGetDouble(out double number) ? (long)number : null;
	}

	public static string Serialize(ContextReading reading) => JsonSerializer.Serialize(reading, StoreOptions);

	public static ContextReading? Deserialize(string json) {
		// Blank text and malformed JSON both give null.
		if (string.IsNullOrWhiteSpace(json)) return null;
		try {
			return JsonSerializer.Deserialize<ContextReading>(json, StoreOptions);
		} catch (JsonException) {
			return null;
		}
	}

	/// <summary>
	/// Math.Round rounds halves to even, so 62.5 shows as "62%". Without a share the result is
	/// empty.
	/// </summary>
	public static string Share(ContextReading reading) => reading.UsedPercent is { } percent
		? Math.Round(percent).ToString(CultureInfo.InvariantCulture) + "%"
		: "";

	/// <summary>
	/// Readings with both counts show tokens, as in "Context window · 50k of 200k tokens · Opus".
	/// Otherwise the share is shown, as in "25% used".
	/// </summary>
	public static string Describe(ContextReading reading) {
		string model = string.IsNullOrWhiteSpace(reading.Model) ? "" : " · " + reading.Model;
		if (reading.UsedPercent == null) {
			return reading.UsedTokens is { } inUse
				? "Context window · " + Tokens(inUse) + " tokens in use, window size unknown" + model
				: "Model" + model + " · context usage not reported";
		}
		string share = reading.UsedTokens is { } used && reading.WindowTokens is { } size && size > 0
			? Tokens(used) + " of " + Tokens(size) + " tokens"
			: Share(reading) + " used";
		return "Context window · " + share + model;
	}

	public static string Tokens(long tokens) {
		// 1_500_000 gives "1.5M", 12_345 gives "12k" and 999 stays "999".
		if (tokens >= 1_000_000) return (tokens / 1e6).ToString("0.#", CultureInfo.InvariantCulture) + "M";
		if (tokens >= 1000) return Math.Round(tokens / 1000d).ToString(CultureInfo.InvariantCulture) + "k";
		return tokens.ToString(CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Null fields are left out when writing, and Deserialize reads their absence back as null.
	/// </summary>
	private static readonly JsonSerializerOptions StoreOptions = new() {
		WriteIndented = false,
		DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
	};
}
