/*
 * Holds the built-in agent list and the rules that turn a saved list plus detection results into
 * the agents the console uses. Create builds four definitions with Enabled left null. Merge lays
 * saved definitions over them by id and appends the user's own agents. Decide switches on
 * undecided agents that detection reports as installed, and ForgetDetectedOffs resets switched-off
 * agents to undecided, so a later Decide can switch them on again if they are detected. Both
 * return null when nothing changed, letting callers tell an unchanged list apart.
 */
namespace Sic.Core.Agents;

/// <summary>
/// The agents the console knows before the user has saved any, and the rules
/// that merge them with the saved ones and settle whether each is switched on.
/// </summary>
public static class BuiltInAgents
{
   /// <summary>
   /// The built-in agents, their history directories taken from each agent's own
   /// environment variable or resolved under <paramref name="userHome"/>. None is
   /// switched on or off yet.
   /// </summary>
   static public IReadOnlyList<AgentDefinition> Create (string userHome, string hermesHome)
   {
      // Any set value of CLAUDE_CONFIG_DIR or CODEX_HOME is used as it is, empty included, while
      // XDG_DATA_HOME counts only when non-empty; without it, OpenCode's directory is
      // userHome/.local/share/opencode.
      return
      [
         new AgentDefinition(Id: "claude", Name: "Claude Code", Executable: "claude", Arguments: [],
            HistoryDirectory: Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR") ?? System.IO.Path.Combine(userHome, ".claude"), Enabled: null),
         new AgentDefinition(Id: "codex", Name: "Codex", Executable: "codex", Arguments: [],
            HistoryDirectory: Environment.GetEnvironmentVariable("CODEX_HOME") ?? System.IO.Path.Combine(userHome, ".codex"), Enabled: null),
         new AgentDefinition(Id: "hermes", Name: "Hermes", Executable: "hermes", Arguments: [],
            HistoryDirectory: hermesHome, Enabled: null),
         new AgentDefinition(Id: "opencode", Name: "OpenCode", Executable: "opencode", Arguments: [],
                        HistoryDirectory: System.IO.Path.Combine((Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } xdg ? xdg : System.IO.Path.Combine(userHome, ".local", "share")), "opencode"), Enabled: null)
      ];
   }

   /// <summary>
   /// The built-in agents, each replaced by the saved agent of the same id where
   /// there is one, followed by the saved agents that are not built in.
   /// </summary>
   static public List<AgentDefinition> Merge (IEnumerable<AgentDefinition> saved, IEnumerable<AgentDefinition> builtIn)
   {
      // Both inputs are materialized once, since each is searched repeatedly below.
      var kept     = saved.ToList();
      var builtIns = builtIn.ToList();

      // A saved agent takes the place of the built-in one with its id.
      var merged = builtIns
         .Select(agent => kept.FirstOrDefault(existing => existing.Id == agent.Id) ?? agent)
         .ToList();

      // The user's own agents follow.
      merged.AddRange(kept.Where(existing => !builtIns.Any(agent => agent.Id == existing.Id)));

      // Example: saved [codex', mine] over built-in [claude, codex, hermes, opencode] gives
      // [claude, codex', hermes, opencode, mine]. Where saved ids repeat, a built-in slot takes
      // the first match, while repeats of a user's own id are all kept.
      return merged;
   }

   /// <summary>
   /// Switches on every agent not yet decided whose installation was detected.
   /// </summary>
   /// <returns>The agents, or <c>null</c> when none changed.</returns>
   static public List<AgentDefinition>? Decide (IEnumerable<AgentDefinition> agents, Func<string, bool?> detected)
   {
      var changed = false;
      var agentList = agents.Select(agent =>
      {
         // Only undecided agents for which detected returns true change; a false or null from
         // detected leaves the agent undecided, and a saved true or false is never overridden.
         if (agent.Enabled is not null || detected(agent.Id) is not true) return agent;
         changed = true;
         return agent with { Enabled = true };
      }).ToList();

      // Changed is set inside the Select lambda, so it is meaningful only after ToList has run
      // over every element.
      return changed ? agentList : null;
   }

   /// <summary>
   /// Returns every agent switched off to the undecided state.
   /// </summary>
   /// <returns>The agents, or <c>null</c> when none changed.</returns>
   static public List<AgentDefinition>? ForgetDetectedOffs (IEnumerable<AgentDefinition> agents)
   {
      var changed = false;
      var agentList = agents.Select(agent =>
      {
         // Only false becomes null; switched-on and undecided agents pass through unchanged.
         if (agent.Enabled is not false) return agent;
         changed = true;
         return agent with { Enabled = null };
      }).ToList();
      return changed ? agentList : null;
   }
}
