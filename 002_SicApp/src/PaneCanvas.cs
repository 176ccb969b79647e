/*
 * The panel a tab's content is: it lays its panes out by the tab's PaneLayout tree, placing each
 * SessionPane in its rectangle and a PaneSplitter on each divider. Dragging a divider changes that
 * split's ratio and raises LayoutChanged when the drag ends, so the window can save it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Sic.App.Controls;
using Sic.Core.Appearance;
using Sic.Core.State;
using Windows.Foundation;

namespace Sic.App;

internal sealed class PaneCanvas : Panel
{
    private readonly Theme _theme;
    private readonly Dictionary<(string Path, PaneSplit Direction), PaneSplitter> _splitters = [];
    private readonly Border _dropHint = new() { IsHitTestVisible = false, Visibility = Visibility.Collapsed, Opacity = 0.35 };
    private PaneArrangement? _arrangement;
    private PaneNode? _layout;

    internal PaneCanvas(Theme theme)
    {
        _theme = theme;
        _dropHint.Background = theme.Accent;
        Canvas.SetZIndex(_dropHint, 2);
        Children.Add(_dropHint);
    }

    /// <summary>Where a dragged pane would land, shown over the panes; null hides it.</summary>
    internal PaneRect? DropHint
    {
        get => _dropHintRect;
        set
        {
            _dropHintRect = value;
            _dropHint.Visibility = value is null ? Visibility.Collapsed : Visibility.Visible;
            InvalidateArrange();
        }
    }
    private PaneRect? _dropHintRect;

    /// <summary>Raised when a divider drag ends, with the tree holding the new ratio.</summary>
    internal event Action<PaneNode>? LayoutChanged;

    /// <summary>The tree the panes are laid out by; setting it lays them out again.</summary>
    internal PaneNode? Layout
    {
        get => _layout;
        set { _layout = value; InvalidateMeasure(); }
    }

    /// <summary>The pane shown alone over the whole tab, when one is zoomed.</summary>
    internal string? Zoomed
    {
        get => _zoomed;
        set { _zoomed = value; InvalidateMeasure(); }
    }
    private string? _zoomed;

    /// <summary>How much of the tab a zoomed pane fills while the others stay behind it (PaneZoom).</summary>
    internal int ZoomPercent
    {
        get => _zoomPercent;
        set { _zoomPercent = value; InvalidateMeasure(); }
    }
    private int _zoomPercent = PaneZoom.DefaultPercent;

    /// <summary>The panes, by their saved id.</summary>
    internal IEnumerable<SessionPane> Panes => Children.OfType<SessionPane>();

    /// <summary>Each pane's rectangle in the last layout pass.</summary>
    internal PaneRect? RectOf(string pane) => _arrangement?.Panes.FirstOrDefault(item => item.Pane == pane)?.Rect;

    protected override Size MeasureOverride(Size available)
    {
        var width = double.IsInfinity(available.Width) ? 0 : available.Width;
        var height = double.IsInfinity(available.Height) ? 0 : available.Height;
        _arrangement = _layout is null ? null : PaneLayout.Arrange(_layout, width, height, PaneSplitter.GrabSize);
        SyncSplitters();
        foreach (var child in Children)
        {
            var rect = Place(child, width, height);
            child.Measure(new Size(rect.Width, rect.Height));
        }
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        foreach (var child in Children)
        {
            var rect = Place(child, final.Width, final.Height);
            child.Arrange(new Rect(rect.X, rect.Y, rect.Width, rect.Height));
        }
        return final;
    }

    private PaneRect Place(UIElement child, double width, double height)
    {
        var hidden = new PaneRect(0, 0, 0, 0);
        if (child is SessionPane pane)
        {
            if (_zoomed is null) return RectOf(pane.Descriptor.Id) ?? hidden;
            var card = PaneZoom.ShowsCard(Panes.Count());
            Canvas.SetZIndex(pane, pane.Descriptor.Id == _zoomed ? 1 : 0);
            if (pane.Descriptor.Id == _zoomed) return card ? PaneZoom.Card(new PaneRect(0, 0, width, height), _zoomPercent) : new PaneRect(0, 0, width, height);
            return card ? RectOf(pane.Descriptor.Id) ?? hidden : hidden;
        }
        if (child == _dropHint) return _dropHintRect ?? hidden;
        if ((_zoomed is null || PaneZoom.ShowsCard(Panes.Count())) && child is PaneSplitter splitter
            && _splitters.Where(item => item.Value == splitter).Select(item => item.Key.Path).FirstOrDefault() is { } path)
            return _arrangement?.Dividers.FirstOrDefault(divider => divider.Path == path)?.Rect ?? hidden;
        return hidden;
    }

    /// <summary>One splitter per divider of the current tree: new dividers get one, gone ones lose theirs.</summary>
    private void SyncSplitters()
    {
        var dividers = _arrangement?.Dividers ?? [];
        foreach (var key in _splitters.Keys.Where(key => dividers.All(divider => (divider.Path, divider.Direction) != key)).ToList())
        {
            Children.Remove(_splitters[key]);
            _splitters.Remove(key);
        }
        foreach (var divider in dividers.Where(divider => !_splitters.ContainsKey((divider.Path, divider.Direction))))
        {
            var path = divider.Path;
            var splitter = new PaneSplitter(divider.Direction == PaneSplit.Rows,
                () => _arrangement?.Dividers.FirstOrDefault(item => item.Path == path)?.Before ?? 0,
                before =>
                {
                    if (_layout is null || _arrangement?.Dividers.FirstOrDefault(item => item.Path == path) is not { Room: > 0 } current) return;
                    Layout = PaneLayout.WithRatio(_layout, path, before / current.Room);
                }, _theme);
            splitter.Released += () => { if (_layout is not null) LayoutChanged?.Invoke(_layout); };
            _splitters[(path, divider.Direction)] = splitter;
            Children.Add(splitter);
        }
    }
}
