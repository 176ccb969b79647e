/*
 * Five pane start states, with Running as the zero default value.
 */
namespace Sic.Core.Sessions;

public enum PaneStartState
{
    Running = 0,
    Closing = 1,
    Unlinked = 2,
    Resumable = 3,
    AgentOff = 4,
}
