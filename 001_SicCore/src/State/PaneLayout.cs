/*
 * Builds, edits and lays out a tab's panes as a binary tree in which a leaf names one pane and a
 * split holds a direction word, a ratio and two sides. Each edit rebuilds the tree with record
 * with-copies and hands back the new root. A string of '0' (first side) and '1' (second side)
 * characters, read from the root, names each split, and Splits, WithRatio and Arrange's dividers
 * all use that scheme. Arrange turns a tree into pane and divider rectangles for a real size,
 * while Neighbor and NeighborsOf arrange the same tree in a unit square. Saved tabs go through
 * TreeOf, which either checks the stored tree with Check or builds one with Legacy.
 */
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

/// <summary>
/// Sic.Terminal's tab is a tree of panes. This lives in Sic.Core so building
/// one and walking one take no terminal.
/// </summary>
public static class PaneLayout
{
    /// <summary>
    /// The most panes a tab holds.
    /// </summary>
    public const int MaxPanes = 16;

    /// <summary>
    /// The smallest share a split gives its first side.
    /// </summary>
    public const double MinRatio = 0.1;

    /// <summary>
    /// As <see cref="MinRatio"/>, the other way.
    /// </summary>
    public const double MaxRatio = 0.9;

    /// <summary>
    /// The narrowest a pane is laid out when its split has room for two.
    /// </summary>
    public const double MinPaneWidth = 160;

    /// <summary>
    /// As <see cref="MinPaneWidth"/>, across.
    /// </summary>
    public const double MinPaneHeight = 120;

    /// <summary>
    /// Splits store their direction as one of these words. DirectionOf matches them ignoring case,
    /// and any other word reads as no direction.
    /// </summary>
    private const string ColumnsWord = "columns";
    private const string RowsWord = "rows";
    /// <summary>
    /// This is the slack for comparing computed edges and distances, since their floating-point
    /// sums rarely match exactly. It is also the floor that keeps DropSide from dividing by a zero
    /// size.
    /// </summary>
    private const double Tolerance = 1e-9;

    /// <summary>
    /// One pane, and the whole tab until a pane is added.
    /// </summary>
    public static PaneNode Leaf(string pane) =>
        new(pane, null, null, null, null);

    /// <summary>
    /// <paramref name="first"/> gets <paramref name="ratio"/>; the rest is
    /// <paramref name="second"/>'s.
    /// </summary>
    public static PaneNode SplitNode(PaneSplit direction, double ratio, PaneNode first, PaneNode second) =>
        new(null, Word(direction), ratio, first, second);

    /// <summary>
    /// A split's direction, or nothing for a leaf or a word neither build writes.
    /// </summary>
    public static PaneSplit? DirectionOf(PaneNode node) =>
        node.Split switch
        {
            _ when node.IsLeaf => null,
            not null when string.Equals(node.Split, ColumnsWord, StringComparison.OrdinalIgnoreCase) => PaneSplit.Columns,
            not null when string.Equals(node.Split, RowsWord, StringComparison.OrdinalIgnoreCase) => PaneSplit.Rows,
            _ => null,
        };

    /// <summary>
    /// Any value other than Columns writes the rows word.
    /// </summary>
    private static string Word(PaneSplit direction) => direction == PaneSplit.Columns ? ColumnsWord : RowsWord;

    /// <summary>
    /// Every leaf, first to last.
    /// </summary>
    public static IReadOnlyList<string> Leaves(PaneNode tree)
    {
        // The walk is depth-first, first side before second, which is the same order in which
        // Arrange places panes, so list positions line up with placements.
        var leaves = new List<string>();
        static void Walk(PaneNode node, List<string> into)
        {
            if (node.IsLeaf) { into.Add(node.Pane!); return; }
            Walk(node.First!, into);
            Walk(node.Second!, into);
        }
        Walk(tree, leaves);
        return leaves;
    }

    /// <summary>
    /// Every split, outermost first, with the path that names it. Built from
    /// one recursive walk per call.
    /// </summary>
    public static IReadOnlyList<(string Path, PaneSplit Direction)> Splits(PaneNode tree)
    {
        var into = new List<(string, PaneSplit)>();
        // The root's path is empty, and each step down appends '0' or '1'.
        Collect(tree, "", into);
        return into;
    }

    /// <summary>
    /// <paramref name="pane"/> becomes a split of its two selves and
    /// <paramref name="newPane"/>.
    /// </summary>
    public static PaneNode Split(PaneNode tree, string pane, PaneSplit direction, string newPane)
    {
        var panes = Leaves(tree);
        // The checks run in order: the target must exist, the new name must be free, and the tab
        // must have room for one more. A full tab of 16 therefore throws even for valid names.
        if (!panes.Contains(pane))
            throw new ArgumentException("The tab holds no pane " + pane + ".", nameof(pane));
        if (panes.Contains(newPane))
            throw new ArgumentException("The tab already holds pane " + newPane + ".", nameof(newPane));
        if (panes.Count >= MaxPanes)
            throw new InvalidOperationException($"A tab holds up to {MaxPanes} panes.");
        // The old leaf stays first and the new pane goes second at half. A Columns split puts the
        // new pane on the right, and a Rows split puts it below.
        return Replace(tree, pane, leaf => SplitNode(direction, 0.5, leaf, Leaf(newPane)));
    }

    /// <summary>
    /// The split a drop on <paramref name="side"/> would make: columns for
    /// left and right, rows for up and down.
    /// </summary>
    public static PaneSplit SplitOf(PaneDirection side) =>
        side is PaneDirection.Left or PaneDirection.Right ? PaneSplit.Columns : PaneSplit.Rows;

    /// <summary>
    /// <paramref name="subtree"/> split off at the <paramref name="side"/> of
    /// <paramref name="pane"/>'s leaf, on a 50/50 split. It goes first on a
    /// left or up drop and second otherwise. Throws on a pane the tab does not
    /// hold, on a tree holding a pane already in the tab, and on a pane total
    /// past <see cref="MaxPanes"/>.
    /// </summary>
    public static PaneNode Insert(PaneNode tree, string pane, PaneDirection side, PaneNode subtree)
    {
        var panes = Leaves(tree);
        if (!panes.Contains(pane))
            throw new ArgumentException("The tab holds no pane " + pane + ".", nameof(pane));
        var incoming = Leaves(subtree);
        // A single name shared between the incoming tree and the tab rejects the whole insert.
        if (incoming.Any(panes.Contains))
            throw new ArgumentException("The tab already holds a pane of the tree being put in.", nameof(subtree));
        // This counts the total after the insert: 12 panes plus a 4-pane subtree makes 16 and
        // passes, while 12 plus 5 throws.
        if (panes.Count + incoming.Count > MaxPanes)
            throw new InvalidOperationException($"A tab holds up to {MaxPanes} panes.");
        // Left and Up put the incoming tree on the first side (left or top). Right and Down put it
        // second.
        var first = side is PaneDirection.Left or PaneDirection.Up;
        return Replace(tree, pane, leaf => SplitNode(SplitOf(side), 0.5,
            first ? subtree : leaf,
            first ? leaf : subtree));
    }

    /// <summary>
    /// The side of <paramref name="rect"/> (x, y down from its top-left) that
    /// <paramref name="x"/>, <paramref name="y"/> sits nearest, relative to the
    /// rect's size. Ties go Down, Right, Up, Left.
    /// </summary>
    public static PaneDirection DropSide(PaneRect rect, double x, double y)
    {
        // Each distance is taken as a fraction of the rect's width or height, so a long pane's
        // long sides don't win on raw pixels. The Tolerance floor avoids dividing by zero for an
        // empty rect.
        double width = Math.Max(rect.Width, Tolerance), height = Math.Max(rect.Height, Tolerance);
        double left = (x - rect.X) / width, right = (rect.Right - x) / width;
        double top = (y - rect.Y) / height, bottom = (rect.Bottom - y) / height;
        // Example: for rect (0, 0, 200, 100) and point (190, 50), left is 0.95, right 0.05, top
        // 0.5 and bottom 0.5. The least is 0.05, so the Right test is the first to match.
        double least = Math.Min(Math.Min(left, right), Math.Min(top, bottom));
        // The tests run in tie order, so a point at the exact centre, where all four distances are
        // 0.5, gives Down.
        if (bottom <= least + Tolerance) return PaneDirection.Down;
        if (right <= least + Tolerance) return PaneDirection.Right;
        if (top <= least + Tolerance) return PaneDirection.Up;
        return PaneDirection.Left;
    }

    /// <summary>
    /// The half of <paramref name="rect"/> <see cref="Insert"/> gives
    /// <paramref name="side"/>, with the <paramref name="divider"/> between the
    /// halves, and never past the pane's edge (a thinner pane gives more of its
    /// own half to the divider).
    /// </summary>
    public static PaneRect DropArea(PaneRect rect, PaneDirection side, double divider)
    {
        // Arrange at ratio one half gives the same numbers, because half of a room that fits two
        // floors already clears both. Example: width 300 and divider 4 give room 296, halves of
        // 148 and a gap of 4, so a Right drop starts at x + 152.
        double length = SplitOf(side) == PaneSplit.Columns ? rect.Width : rect.Height;
        double room = Math.Max(0, length - divider), first = room / 2;
        // When the pane is thinner than the divider, the gap shrinks to what lies past the first
        // half. For example, length 2 and divider 4 give room 0, halves of 0 and a gap of 2.
        double gap = Math.Min(divider, Math.Max(0, length - first));
        return side switch
        {
            PaneDirection.Left => new PaneRect(rect.X, rect.Y, first, rect.Height),
            PaneDirection.Right => new PaneRect(rect.X + first + gap, rect.Y, room - first, rect.Height),
            PaneDirection.Up => new PaneRect(rect.X, rect.Y, rect.Width, first),
            _ => new PaneRect(rect.X, rect.Y + first + gap, rect.Width, room - first),
        };
    }

    /// <summary>
    /// The tree without <paramref name="pane"/>'s leaf: its sibling takes the
    /// whole space, ratios and all. Throws on a pane the tab does not hold; a
    /// tree that was nothing but that pane comes back null.
    /// </summary>
    public static PaneNode Remove(PaneNode tree, string pane)
    {
        if (!Leaves(tree).Contains(pane))
            throw new ArgumentException("The tab holds no pane " + pane + ".", nameof(pane));
        PaneNode? Without(PaneNode node)
        {
            // The removed leaf comes back null. A split with one null side is replaced by its
            // other side whole, so the sibling takes the parent's slot with its own inner ratios,
            // and the parent's ratio is dropped.
            if (node.IsLeaf) return node.Pane == pane ? null : node;
            var first = Without(node.First!);
            var second = Without(node.Second!);
            // When both sides survive, the split is copied with the rebuilt sides, keeping its
            // ratio and direction.
            return first is null ? second : second is null ? first : node with { First = first, Second = second };
        }
        // Only a tree that was just this one leaf yields null here. The null-forgiving operator
        // only quiets the nullable warning.
        return Without(tree)!;
    }

    /// <summary>
    /// <paramref name="path"/>'s split at <paramref name="ratio"/>, every
    /// other ratio untouched. Throws on a path that names no split.
    /// </summary>
    public static PaneNode WithRatio(PaneNode tree, string path, double ratio)
    {
        // Reaching a leaf while path characters remain, or starting at a leaf root, means the path
        // names no split.
        if (tree.IsLeaf)
            throw new ArgumentException("No split lies at path \"" + path + "\".", nameof(path));
        // An empty path has arrived at its split. The ratio is stored clamped to 0.1 through 0.9,
        // and a non-finite value is stored as one half.
        if (path.Length == 0)
            return tree with { Ratio = ClampRatio(ratio) };
        // Each character steps down one level, so "10" goes to the second side and then to that
        // split's first side. Only the nodes along the path are copied.
        return path[0] switch
        {
            '0' => tree with { First = WithRatio(tree.First!, path[1..], ratio) },
            '1' => tree with { Second = WithRatio(tree.Second!, path[1..], ratio) },
            _ => throw new ArgumentException("A path is made of '0' and '1' only: \"" + path + "\".", nameof(path)),
        };
    }

    /// <summary>
    /// Every split at its sides' share of the leaves, so every pane gets the
    /// same room.
    /// </summary>
    public static PaneNode Even(PaneNode tree)
    {
        if (tree.IsLeaf) return tree;
        // Example: one leaf on the first side and three on the second give 0.25, so each pane gets
        // a quarter. A lopsided 1 against 15 gives 0.0625, which the clamp raises to 0.1.
        var first = Leaves(tree.First!).Count;
        var second = Leaves(tree.Second!).Count;
        return tree with
        {
            Ratio = ClampRatio(first / (double)(first + second)),
            First = Even(tree.First!),
            Second = Even(tree.Second!),
        };
    }

    /// <summary>
    /// Whether every split of <paramref name="tree"/> sits at half.
    /// </summary>
    public static bool Untouched(PaneNode tree) =>
        tree.IsLeaf
            || (ClampRatio(tree.Ratio) == 0.5 && Untouched(tree.First!) && Untouched(tree.Second!));

    private static PaneNode Replace(PaneNode node, string pane, Func<PaneNode, PaneNode> with)
    {
        // Leaves not named pane come back as the same node. Every split node is copied, whether or
        // not it holds the pane.
        if (node.IsLeaf) return node.Pane == pane ? with(node) : node;
        return node with
        {
            First = Replace(node.First!, pane, with),
            Second = Replace(node.Second!, pane, with),
        };
    }

    /// <summary>
    /// The tree a tab saved without a layout tree gets: two panes side by side,
    /// three with the second over the third, four in two rows with the fourth
    /// under the first and the third under the second. A null ratio is the half.
    /// </summary>
    public static PaneNode Legacy(IReadOnlyList<string> panes, double? splitRatio, double? rowRatio)
    {
        // Both ratios go through ClampRatio, so a missing or non-finite saved value becomes one
        // half.
        var outer = ClampRatio(splitRatio);
        var inner = ClampRatio(rowRatio);
        return panes.Count switch
        {
            1 => Leaf(panes[0]),
            2 => SplitNode(PaneSplit.Columns, outer, Leaf(panes[0]), Leaf(panes[1])),
            3 => SplitNode(PaneSplit.Columns, outer, Leaf(panes[0]),
                SplitNode(PaneSplit.Rows, inner, Leaf(panes[1]), Leaf(panes[2]))),
            4 => SplitNode(PaneSplit.Rows, inner,
                SplitNode(PaneSplit.Columns, outer, Leaf(panes[0]), Leaf(panes[1])),
                SplitNode(PaneSplit.Columns, outer, Leaf(panes[3]), Leaf(panes[2]))),
            _ => throw new ArgumentOutOfRangeException(nameof(panes), panes.Count, "A tab saved without a layout tree held one to four panes."),
        };
    }

    /// <summary>
    /// What is wrong with <paramref name="tree"/> as a well-formed tree naming
    /// exactly <paramref name="panes"/>, or null when nothing is.
    /// </summary>
    public static string? Check(PaneNode tree, IReadOnlyCollection<string> panes)
    {
        var leaves = new List<string>();
        // Structural problems are reported first and end the check. Only a tree that walks cleanly
        // is compared by names.
        var problem = Walk(tree, leaves);
        if (problem is not null) return problem;
        if (leaves.Count != leaves.Distinct(StringComparer.Ordinal).Count())
            return "The saved layout lists a pane twice.";
        // Names compare ordinally here and in the duplicate check above. For example, a tree
        // naming a and b fails against panes a, b and c.
        return leaves.ToHashSet(StringComparer.Ordinal).SetEquals(panes)
            ? null : "The saved layout does not match the tab's panes.";
    }

    /// <summary>
    /// The tree <paramref name="tab"/> was saved with: its layout tree, or for
    /// a tab of up to four panes saved without one, the legacy tree. Throws on
    /// a bad tab.
    /// </summary>
    public static PaneNode TreeOf(SavedTab tab)
    {
        // The count and duplicate checks run on the tab's own pane list before the layout is
        // looked at, so a bad pane list throws even when a layout is present.
        var panes = tab.Panes.Select(pane => pane.Id).ToList();
        if (panes.Count is < 1 or > MaxPanes)
            throw new InvalidDataException($"A saved tab must contain one to {MaxPanes} panes.");
        if (panes.Count != panes.Distinct(StringComparer.Ordinal).Count())
            throw new InvalidDataException("A saved tab lists a pane twice.");
        if (tab.Layout is null)
        {
            // Legacy only has shapes for one to four panes.
            if (panes.Count > 4)
                throw new InvalidDataException("A saved tab of more than four panes needs a layout.");
            return Legacy(panes, tab.SplitRatio, tab.RowRatio);
        }
        // A stored layout that checks out is returned as is, without re-clamping, so its ratios
        // are clamped later by Arrange's ClampRatio call.
        var problem = Check(tab.Layout, panes);
        return problem is null ? tab.Layout
            : throw new InvalidDataException(problem);
    }

    /// <summary>
    /// <paramref name="ratio"/> held inside the stops. A missing or non-finite
    /// value is the half.
    /// </summary>
    public static double ClampRatio(double? ratio) =>
        ratio is { } value && double.IsFinite(value) ? Math.Clamp(value, MinRatio, MaxRatio) : 0.5;

    /// <summary>
    /// <paramref name="ratio"/> held inside the stops and, where
    /// <paramref name="room"/> fits two <paramref name="minimum"/>s, where
    /// both sides keep that minimum. A room that fits no two minimums, or no
    /// minimum at all, takes only the stops.
    /// </summary>
    public static double ClampRatio(double ratio, double room, double minimum)
    {
        // Example: a room of 400 with a minimum of 160 narrows the stops to 0.4 through 0.6, so
        // 0.2 becomes 0.4. A room of 300 cannot fit two 160s and keeps 0.1 through 0.9.
        var stops = ClampRatio(ratio);
        if (room < 2 * minimum || minimum <= 0) return stops;
        return Math.Clamp(stops, Math.Max(MinRatio, minimum / room), Math.Min(MaxRatio, 1 - minimum / room));
    }

    /// <summary>
    /// The least room a split along <paramref name="direction"/> needs beside a
    /// divider between two panes held to their minimums.
    /// </summary>
    public static double LeastToSplit(PaneSplit direction, double divider) =>
        2 * (direction == PaneSplit.Columns ? MinPaneWidth : MinPaneHeight) + divider;

    /// <summary>
    /// Whether a split along <paramref name="direction"/> leaves both panes at
    /// their floors in a <paramref name="width"/> by <paramref name="height"/>
    /// tab. A tab not laid out yet fits anything.
    /// </summary>
    public static bool CanSplit(PaneSplit direction, double width, double height, double divider)
    {
        // A zero or negative length means there is no size yet, so the split is allowed. With a
        // divider of 4, Columns needs 324 and Rows needs 244.
        var length = direction == PaneSplit.Columns ? width : height;
        return length <= 0 || length >= LeastToSplit(direction, divider);
    }

    /// <summary>
    /// A split along the tab's longer axis.
    /// </summary>
    public static PaneSplit AutoSplit(double width, double height) =>
        width >= height ? PaneSplit.Columns : PaneSplit.Rows;

    /// <summary>
    /// The largest pane, by area; the first of equals.
    /// </summary>
    public static PanePlacement Largest(PaneArrangement arrangement)
    {
        if (arrangement.Panes.Count == 0)
            throw new ArgumentException("The arrangement has no panes.", nameof(arrangement));
        // This is only a placeholder, since the non-empty check guarantees the first iteration
        // replaces it.
        PanePlacement best = null!;
        // The strict greater-than keeps the earliest of equal areas, in Leaves order.
        foreach (var pane in arrangement.Panes)
            if (best is null || pane.Rect.Width * pane.Rect.Height > best.Rect.Width * best.Rect.Height)
                best = pane;
        return best;
    }

    /// <summary>
    /// The axis to split along: the longer one if its halves clear the panes'
    /// floors and the divider, the other if only that one does, none if
    /// neither does.
    /// </summary>
    public static PaneSplit? SplitThatFits(double width, double height, double divider)
    {
        // Examples with divider 4: 500 by 300 tries Columns first, and 500 clears 324. 300 by 260
        // fails Columns (300 < 324) and falls back to Rows (260 ≥ 244). 200 by 200 fits neither
        // and gets null.
        var first = AutoSplit(width, height);
        var other = first == PaneSplit.Columns ? PaneSplit.Rows : PaneSplit.Columns;
        if (CanSplit(first, width, height, divider)) return first;
        return CanSplit(other, width, height, divider) ? other : null;
    }

    /// <summary>
    /// The rectangles a tree lays out in a <paramref name="width"/> by
    /// <paramref name="height"/> tab, with the dividers between them. Each
    /// split gives its first side its ratio of the room left after its
    /// divider, held to the minimums where the room fits two.
    /// </summary>
    public static PaneArrangement Arrange(PaneNode tree, double width, double height,
        double divider, double minWidth = MinPaneWidth, double minHeight = MinPaneHeight)
    {
        var panes = new List<PanePlacement>();
        var dividers = new List<DividerPlacement>();
        // Place records a node and then recurses into its first side before its second. Pane order
        // therefore matches Leaves, and divider order matches Splits.
        void Place(PaneNode node, PaneRect rect, string path)
        {
            if (node.IsLeaf)
            {
                panes.Add(new PanePlacement(node.Pane!, rect));
                return;
            }
            // A split word that DirectionOf cannot read stops the whole arrangement with
            // InvalidDataException.
            var direction = DirectionOf(node)
                ?? throw new InvalidDataException("A split in the layout has no known direction.");
            var along = direction == PaneSplit.Columns;
            var length = direction == PaneSplit.Columns ? rect.Width : rect.Height;
            // The divider's width comes off the top, and room is floored at zero when the rect is
            // thinner than the divider.
            var room = Math.Max(0, length - divider);
            var minimum = along ? minWidth : minHeight;
            // Example: width 1000 with divider 4 gives room 996. A ratio of 0.1 gives 99.6, which
            // the floor raises to 160, leaving 836 for the second side. A room under twice the
            // minimum skips the floor, and both sides shrink by ratio.
            var firstRoom = room * ClampRatio(node.Ratio);
            if (room >= 2 * minimum) firstRoom = Math.Clamp(firstRoom, minimum, room - minimum);
            var secondRoom = room - firstRoom;
            // Never more than the rect owns — a thinner parent gives more of
            // its own room to its dividers.
            var gap = Math.Min(divider, Math.Max(0, length - firstRoom));
            if (along)
            {
                // The divider carries firstRoom and room alongside its rect, so firstRoom / room
                // is the ratio actually applied after the floors.
                dividers.Add(new DividerPlacement(path, direction,
                    new PaneRect(rect.X + firstRoom, rect.Y, gap, rect.Height), firstRoom, room));
                Place(node.First!, new PaneRect(rect.X, rect.Y, firstRoom, rect.Height), path + "0");
                Place(node.Second!, new PaneRect(rect.X + firstRoom + gap, rect.Y, secondRoom, rect.Height), path + "1");
            }
            else
            {
                dividers.Add(new DividerPlacement(path, direction,
                    new PaneRect(rect.X, rect.Y + firstRoom, rect.Width, gap), firstRoom, room));
                Place(node.First!, new PaneRect(rect.X, rect.Y, rect.Width, firstRoom), path + "0");
                Place(node.Second!, new PaneRect(rect.X, rect.Y + firstRoom + gap, rect.Width, secondRoom), path + "1");
            }
        }
        // Negative tab sizes are laid out as zero, and the root split's path is the empty string.
        Place(tree, new PaneRect(0, 0, Math.Max(0, width), Math.Max(0, height)), "");
        return new PaneArrangement(panes, dividers);
    }

    /// <summary>
    /// The pane <paramref name="direction"/> of <paramref name="pane"/> that
    /// was most recently focused (<paramref name="lastFocused"/> returns a
    /// ticket, zero for a pane that never took focus), ties to the one sharing
    /// the longest edge with it, or nothing when no pane lies that way.
    /// </summary>
    public static string? Neighbor(PaneNode tree, string pane, PaneDirection direction, Func<string, long>? lastFocused = null)
    {
        // The layout is computed in unit proportions, so the answer is the same at any window
        // size. An unknown pane throws from RectOf.
        var placements = Proportions(tree);
        return Beside(placements, RectOf(placements, pane), pane, direction, lastFocused);
    }

    /// <summary>
    /// Which sides of <paramref name="pane"/> hold another pane.
    /// </summary>
    public static PaneNeighbors NeighborsOf(PaneNode tree, string pane)
    {
        var placements = Proportions(tree);
        var from = RectOf(placements, pane);
        // No focus ticket is passed, so only whether some abutting pane exists matters.
        bool Has(PaneDirection direction) => Beside(placements, from, pane, direction, null) is not null;
        return new PaneNeighbors(Has(PaneDirection.Left), Has(PaneDirection.Right), Has(PaneDirection.Up), Has(PaneDirection.Down));
    }

    /// <summary>
    /// The tree in unit proportions — no divider room, no floors — so what
    /// "beside" means between two panes does not hang on one window's size.
    /// </summary>
    private static IReadOnlyList<PanePlacement> Proportions(PaneNode tree) =>
        Arrange(tree, 1, 1, 0, 0, 0).Panes;

    /// <summary>
    /// This throws ArgumentException for a pane the tree does not place.
    /// </summary>
    private static PaneRect RectOf(IReadOnlyList<PanePlacement> placements, string pane) =>
        (placements.FirstOrDefault(placement => placement.Pane == pane)
            ?? throw new ArgumentException("The tab holds no pane " + pane + ".", nameof(pane))).Rect;

    /// <summary>
    /// The <paramref name="direction"/> pane of <paramref name="from"/>: of the
    /// panes touching that edge, the most recently focused, ties to the longest
    /// overlap.
    /// </summary>
    private static string? Beside(IReadOnlyList<PanePlacement> placements, PaneRect from, string pane,
        PaneDirection direction, Func<string, long>? lastFocused)
    {
        // Left and Right measure overlap along the vertical, while Up and Down measure it along
        // the horizontal.
        var horizontal = direction is PaneDirection.Left or PaneDirection.Right;
        string? best = null;
        double overlap = 0;
        long focused = 0;
        foreach (var (other, rect) in placements)
        {
            // near is the edge of from that faces the direction, and far is the candidate's
            // opposite edge. They must coincide within Tolerance, so only panes that abut from
            // qualify.
            var (near, far) = direction switch
            {
                PaneDirection.Left => (from.X, rect.Right),
                PaneDirection.Right => (from.Right, rect.X),
                PaneDirection.Up => (from.Y, rect.Bottom),
                _ => (from.Bottom, rect.Y),
            };
            // A zero or negative overlap means the panes meet only at a corner or not at all, and
            // the candidate is skipped.
            var length = horizontal
                ? Math.Min(from.Bottom, rect.Bottom) - Math.Max(from.Y, rect.Y)
                : Math.Min(from.Right, rect.Right) - Math.Max(from.X, rect.X);
            if (other == pane || Math.Abs(near - far) > Tolerance || length <= Tolerance)
                continue;
            // Without lastFocused every ticket is zero, so the longest overlap decides.
            var ticket = lastFocused?.Invoke(other) ?? 0;
            // A newer ticket always wins, an equal ticket wins only with an overlap longer by more
            // than Tolerance, and an older ticket never wins. For example, if b (ticket 5) and c
            // (ticket 7) each cover half of a tall pane's left side, c wins. With equal tickets
            // and overlaps, the earlier pane in Leaves order stays.
            if (best is null || ticket >= focused && (ticket != focused || length > overlap + Tolerance))
            {
                best = other;
                overlap = length;
                focused = ticket;
            }
        }
        return best;
    }

    internal static void Collect(PaneNode node, string path, List<(string Path, PaneSplit Direction)> into)
    {
        if (node.IsLeaf) return;
        // The walk is pre-order, so a split is listed before anything inside it. A split whose
        // word DirectionOf cannot read makes .Value throw InvalidOperationException.
        into.Add((path, DirectionOf(node)!.Value));
        Collect(node.First!, path + "0", into);
        Collect(node.Second!, path + "1", into);
    }

    internal static string? Walk(PaneNode node, List<string> leaves)
    {
        if (node.IsLeaf)
        {
            // A leaf that carries any split field is malformed.
            if (node.Split is not null || node.First is not null || node.Second is not null)
                return "A pane in the saved layout is also a split.";
            leaves.Add(node.Pane!);
            return null;
        }
        // The direction is checked before the sides, so a split with a bad word and missing sides
        // gets the direction message.
        if (DirectionOf(node) is null)
            return "A split in the saved layout has no known direction.";
        if (node.First is null || node.Second is null)
            return "A split in the saved layout is missing a side.";
        // The first side's problem is reported without walking the second side. When there is no
        // problem, leaves collect in first-to-last order.
        return Walk(node.First, leaves) ?? Walk(node.Second, leaves);
    }
}
