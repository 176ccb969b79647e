/*
 * Four directions, numbered zero to three starting from Left.
 */
namespace Sic.Core.State;

public enum PaneDirection
{
    Left = 0,
    Right = 1,
    Up = 2,
    Down = 3,
}
