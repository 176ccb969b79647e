/*
 * Describes an agent the console can launch and how to make a running one quit. AgentDefinition's
 * Enabled is three-valued, and IsOn reads undecided as off. AgentExit.For picks, per agent id, the
 * keys that clear the input line and the quit command. SendAsync then sends clear, command and
 * Enter through the caller's write callback, asks the caller's waitForExit after each step whether
 * the agent has gone, and stops at the first yes.
 */
using System.Diagnostics;

namespace Sic.Core.Agents;

/// <summary>An agent the console can launch.</summary>
/// <param name="Enabled">
/// Whether the agent is switched on; <c>null</c> while that is not yet decided.
/// </param>
public sealed record AgentDefinition (
   string  Id,
   string  Name,
   string  Executable,
   string[] Arguments,
   string  HistoryDirectory,
   bool?   Enabled = true,
   string? Icon    = null)
{
   /// <summary>
   /// JsonIgnore keeps this derived value out of serialized JSON, so only Enabled is stored.
   /// </summary>
   [System.Text.Json.Serialization.JsonIgnore]
   public bool IsOn => Enabled ?? false;
}

/// <summary>
/// How to ask a running agent to exit: the keys that clear its input line, and
/// the command that makes it quit.
/// </summary>
public sealed record AgentExit (
   string   ClearLine,
   string   Command)
{
   /// <summary>
   /// Ctrl+E then Ctrl+U: in Emacs-style line editing, move to the end of the line, then delete
   /// everything before the cursor.
   /// </summary>
   const string EmacsClear = "\u0005\u0015";
   /// <summary>
   /// A single Escape character.
   /// </summary>
   const string PowerShellClear = "\u001B";

   /// <summary>How to ask the given agent to exit, or <c>null</c> for an agent without a known way.</summary>
   static public AgentExit? For (string agentId) => agentId switch
   {
      "hermes" => new AgentExit(ClearLine: EmacsClear, Command: "/exit"),
      "claude" => new AgentExit(ClearLine: EmacsClear, Command: "/exit"),
      "codex"  => new AgentExit(ClearLine: EmacsClear, Command: "/quit"),
      "opencode" => new AgentExit(ClearLine: EmacsClear, Command: "/exit"),
      "shell"  => new AgentExit(ClearLine: PowerShellClear, Command: "exit"),
      _        => null
   };

   /// <summary>How long to wait for an exit after clearing the input line.</summary>
   public static readonly TimeSpan ClearPause = TimeSpan.FromMilliseconds(200);

   /// <summary>How long to wait for an exit after typing the command.</summary>
   public static readonly TimeSpan EnterPause = TimeSpan.FromMilliseconds(500);

   /// <summary>How long to wait after pressing Enter before pressing it once more.</summary>
   public static readonly TimeSpan EnterRetry = TimeSpan.FromSeconds(2);

   /// <summary>
   /// Clears the agent's input line, types the exit command and presses Enter,
   /// once more if the agent is still running, all within <paramref name="budget"/>.
   /// </summary>
   /// <returns>Whether the agent exited.</returns>
   public async Task<bool> SendAsync(
      Func<string, Task> write,
      Func<TimeSpan, Task<bool>> waitForExit, TimeSpan budget)
   {
      // Times the whole exchange so the later waits can draw on what is left of the budget.
      var clock = Stopwatch.StartNew ();
      // Clamped at zero once the budget is spent, so it never goes negative.
      TimeSpan Remaining () => budget > clock.Elapsed ? budget - clock.Elapsed : TimeSpan.Zero;

      // Clearing first keeps leftover typed input from being joined to the exit command.
      await write(ClearLine);                            
      if (await waitForExit(ClearPause)) return true;

      // The command is typed without a carriage return, so only the Enter below submits it.
      await write(Command);
      if (await waitForExit(EnterPause)) return true;  

      await write("\r");
      // Waits EnterRetry or whatever budget is left, whichever is shorter; with a 3 s budget and
      // about 0.7 s already spent, it waits 2 s and leaves about 0.3 s for the second Enter.
      if (await waitForExit(Remaining() < EnterRetry ? Remaining() : EnterRetry)) return true;
      // Once the budget is used up, no second Enter is sent.
      if (Remaining() == TimeSpan.Zero) return false; 

      await write("\r");
      // The second Enter gets whatever budget remains.
      return await waitForExit(Remaining());
   }
}
