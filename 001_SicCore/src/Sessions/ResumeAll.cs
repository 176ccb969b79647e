/*
 * Records for resuming sessions across tabs: per-tab pane steps, plan counts and the outcome.
 * Requested sums panes over steps, e.g. 2 and 3 give 5.
 */
namespace Sic.Core.Sessions;

using System;
using System.Collections.Generic;
using System.Linq;

public sealed record ResumeAllStep(int Tab, IReadOnlyList<int> Panes);

public sealed record ResumeAllPlan(IReadOnlyList<ResumeAllStep> Steps, int Running, int Unlinked, int LeftOver, int AgentOff = 0)
{ public int Requested => Steps.Sum(step => step.Panes.Count); }

public sealed record ResumeAllResult(int Requested, int Started, IReadOnlyList<string> Failures, int Running, int Unlinked, int LeftOver, bool Stopped, int AgentOff = 0);
