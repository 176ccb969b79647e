/*
 * Six pane states; WantedPanes.Next gives Blocked priority over the others.
 */
namespace Sic.Core.Agents;

public enum PaneState
{
    Idle = 0,
    Working = 1,
    Done = 2,
    Error = 3,
    Attention = 4,
    Blocked = 5,
}
