namespace Sic.Core.State;

/// <summary>
/// The pane layout as data: splits within the window, described recursively.
///
/// A leaf names one pane; a branch names a split and the two subtrees it
/// divides. A leaf is a node that has a <see cref="Pane"/>, a branch is a node
/// that has a <see cref="Split"/> and two children.
/// </summary>
/// <param name="Pane">Set on a leaf: the pane it names.</param>
/// <param name="Split">Set on a branch: the direction of the split.</param>
/// <param name="Ratio">Set on a branch: the share of <see cref="First"/>.</param>
/// <param name="First">Set on a branch: the left (or top) subtree.</param>
/// <param name="Second">Set on a branch: the right (or bottom) subtree.</param>
public sealed record PaneNode(
    string? Pane = null,
    string? Split = null,
    double? Ratio = null,
    PaneNode? First = null,
    PaneNode? Second = null)
{
    /// <summary>True on a leaf node; false on a branch.</summary>
    public bool IsLeaf => Pane is not null;
};

/// <summary>
/// A rectangle within the window.
/// </summary>
public readonly record struct PaneRect(double X, double Y, double Width, double Height)
{
    /// <summary>The right edge.</summary>
    public double Right => X + Width;

    /// <summary>The bottom edge.</summary>
    public double Bottom => Y + Height;
};

/// <summary>
/// One pane's place in the arrangement.
/// </summary>
/// <param name="Pane">The pane.</param>
/// <param name="Rect">Its rectangle.</param>
public sealed record PanePlacement(string Pane, PaneRect Rect);

/// <summary>
/// One divider's place in the arrangement -- the strip that lets a split be
/// dragged.
/// </summary>
/// <param name="Path">The path of the split that owns this divider.</param>
/// <param name="Direction">The direction of that split.</param>
/// <param name="Rect">The strip's rectangle.</param>
/// <param name="Before">The extent, along the split's axis, before the divider.</param>
/// <param name="Room">The length, along the split's axis, the split divides.</param>
public sealed record DividerPlacement(string Path, PaneSplit Direction, PaneRect Rect, double Before, double Room);

/// <summary>
/// Every pane's rectangle and every divider's strip, for one layout.
/// </summary>
public sealed record PaneArrangement(
    IReadOnlyList<PanePlacement> Panes,
    IReadOnlyList<DividerPlacement> Dividers);
