/*
 * States that ProgramStatus.Parse maps from the lowercase state token values.
 */
namespace Sic.Core.Agents;

public enum ProgramState
{
    Idle = 0,
    Working = 1,
    Done = 2,
    Blocked = 3,
    Error = 4,
    Clear = 5,
}
