/*
 * Keeps, for each project tab, the WinUI controls that make up its header and content, together
 * with its saved record, terminal panes and theme brushes. TabHost only holds data: its controls
 * are fixed when it is created, while Saved, Editor, Presence, Closing and the pane list change
 * over the tab's life. TabPaint owns one set of brushes per tab, and Attach points the tab's
 * header resource keys at them. Changing a brush's Color afterwards therefore restyles the header
 * without touching the tab again.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Sic.App.Controls;
using Sic.Core.Agents;
using Sic.Core.State;

namespace Sic.App;

/// <summary>
/// One project tab and the stable hosts that bridge control state and live terminals.
/// </summary>
/// <remarks>
/// A host retains one item, editor, and layout across workspace parks, so
/// activation and relocation alter neither title nor zoom.
/// </remarks>
internal sealed class TabHost
{
    /// <summary>
    /// The control properties are init-only, so a host keeps the same item, content canvas and
    /// header parts for its whole life; Saved is the only one that can be replaced with a new
    /// record.
    /// </summary>
    internal required TabViewItem Item { get; init; }
    internal required SavedTab Saved { get; set; }
    internal required PaneCanvas Content { get; init; }
    internal required Grid Header { get; init; }
    internal required TextBlock Title { get; init; }
    internal required Ellipse Dot { get; init; }
    internal required ProgressRing Ring { get; init; }
    internal required Border TileHost { get; init; }
    internal required TextBlock Mark { get; init; }
    internal TextBox? Editor { get; set; }
    internal PaneState Presence { get; set; }
    /// <summary>
    /// Starts empty and is filled by callers; the host itself has no code that adds or removes
    /// panes.
    /// </summary>
    internal List<SessionPane> Panes { get; } = [];
    internal bool Closing { get; set; }
    internal TabPaint Paint { get; } = new();
}

/// <summary>A pane within a tab and the direction in which to split it.</summary>
internal sealed record SplitTarget(TabHost Host, SessionPane Pane, PaneSplit Direction);

/// <summary>
/// A tab surface owned by the theme pipeline.
/// </summary>
/// <remarks>
/// The stripe travels with the tab because it identifies the project beneath
/// the content area, not a modifier that is active.
/// </remarks>
internal sealed class TabPaint
{
    /// <summary>
    /// Built in the constructor and left collapsed. Its 3-pixel top border is drawn with the Stripe
    /// brush, so recolouring Stripe recolours the bar.
    /// </summary>
    internal Border Bar { get; }
    /// <summary>
    /// Every brush starts transparent and has no setter. The instances bound by Attach therefore
    /// never change, and later colour changes reach every resource that refers to them.
    /// </summary>
    internal SolidColorBrush Idle { get; } = new(Colors.Transparent);
    internal SolidColorBrush Hover { get; } = new(Colors.Transparent);
    internal SolidColorBrush Pressed { get; } = new(Colors.Transparent);
    internal SolidColorBrush Selected { get; } = new(Colors.Transparent);
    internal SolidColorBrush Ink { get; } = new(Colors.Transparent);
    internal SolidColorBrush SelectedInk { get; } = new(Colors.Transparent);
    internal SolidColorBrush CloseInk { get; } = new(Colors.Transparent);
    internal SolidColorBrush Stripe { get; } = new(Colors.Transparent);
    /// <summary>Custom title ink; resting and hover carry identical typographic weight.</summary>
    internal SolidColorBrush HeaderInk { get; } = new(Colors.Transparent);
    /// <summary>Lower-emphasis ink for non-selected tabs.</summary>
    internal SolidColorBrush HeaderInkMuted { get; } = new(Colors.Transparent);
    /// <summary>Presence and reorder pulse color.</summary>
    internal SolidColorBrush HeaderSuccess { get; } = new(Colors.Transparent);
    /// <summary>Output-silence hint ink.</summary>
    internal SolidColorBrush HeaderWarning { get; } = new(Colors.Transparent);
    internal SolidColorBrush Drag { get; } = new(Colors.Transparent);
    internal SolidColorBrush Edge { get; } = new(Colors.Transparent);

    internal TabPaint()
    {
        Bar = new Border
        {
            Height = 8, VerticalAlignment = VerticalAlignment.Top,
            BorderThickness = new Thickness(0, 3, 0, 0),
            CornerRadius = new CornerRadius(7, 7, 0, 0),
            BorderBrush = Stripe, IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
        };
        // The column span only takes effect once the bar is placed in a Grid, where it then covers
        // three columns.
        Grid.SetColumnSpan(Bar, 3);
    }

    /// <summary>Binds this paint's brushes to the tab's header resources.</summary>
    internal void Attach(TabViewItem tab)
    {
        // The resting background is set on the item directly rather than through a resource key.
        tab.Background = Idle;

        // Pointer-over and pressed text share Ink with the resting state. The close glyph uses
        // CloseInk on hover and press, but HeaderInk when the tab is selected.
        foreach ((string key, Brush brush) in new Dictionary<string, Brush>
        {
            ["TabViewItemHeaderBackgroundPointerOver"] = Hover,
            ["TabViewItemHeaderBackgroundPressed"] = Pressed,
            ["TabViewItemHeaderBackgroundSelected"] = Selected,
            ["TabViewSelectedItemBorderBrush"] = Edge,
            ["TabViewItemHeaderDragBackground"] = Drag,
            ["TabViewItemHeaderForeground"] = Ink,
            ["TabViewItemHeaderForegroundPointerOver"] = Ink,
            ["TabViewItemHeaderForegroundPressed"] = Ink,
            ["TabViewItemHeaderForegroundSelected"] = SelectedInk,
            ["TabViewItemHeaderSelectedCloseButtonForeground"] = HeaderInk,
            ["TabViewItemHeaderCloseButtonForegroundPointerOver"] = CloseInk,
            ["TabViewItemHeaderCloseButtonForegroundPressed"] = CloseInk,
        })
        {
            // Targets the tab's own Resources, so these overrides are scoped to this one item.
            Theme.Override(tab.Resources, key, brush);
        }
    }
}
