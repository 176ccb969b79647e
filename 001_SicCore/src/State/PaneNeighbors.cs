/*
 * Which sides of a pane have another pane beside them.
 */
namespace Sic.Core.State;

public readonly record struct PaneNeighbors(bool Left, bool Right, bool Up, bool Down);
