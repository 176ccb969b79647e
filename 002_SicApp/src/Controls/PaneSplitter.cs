/*
 * Provides a resize grip between two panes: a Grid, thin on one axis, hosting a Thumb whose
 * template is parsed from a XAML string. Each drag step reads the current size through one
 * callback, adds the move along the chosen axis and hands the sum to a second callback; Released
 * fires when the drag ends.
 */
namespace Sic.App.Controls;

using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Controls.Primitives;

/// <summary>A draggable bar between two panes. Built on the native <see cref="Thumb"/>; the
/// template draws it as a one-pixel line, or, when no line is wanted, nothing at all.</summary>
internal sealed class PaneSplitter : Grid {
    /// <summary>
    /// Composite format string: {0} takes the Rectangle's size and alignment attributes, and the
    /// doubled braces come out of string.Format as the TemplateBinding braces; the Transparent Grid
    /// background keeps the whole grab area hit-testable.
    /// </summary>
    private const string TemplateXaml =
        "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
        "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"Thumb\">" +
        "<Grid Background=\"Transparent\"><Rectangle {0} Fill=\"{{TemplateBinding Foreground}}\" /></Grid></ControlTemplate>";

    internal const double GrabSize = 8d;
    private readonly Thumb _thumb;

    internal event Action? Released;
    /// <summary>True inverts the drag direction.</summary>
    internal bool Reversed { get; set; }
    /// <summary>True while the grip is being dragged.</summary>
    internal bool IsDragging => _thumb.IsDragging;

    internal PaneSplitter(bool rows, Func<double> size, Action<double> resize, Theme theme, bool line = true) {
        _thumb = new Thumb();
        if (rows)
            Height = GrabSize;
        else
            Width = GrabSize;
        Background = theme.Transparent;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        string line0 = rows ? "Height=\"1\" VerticalAlignment=\"Center\"" : "Width=\"1\" HorizontalAlignment=\"Center\"";
        _thumb.Template = (ControlTemplate)XamlReader.Load(string.Format(TemplateXaml, line0));
        // With line false the rectangle is drawn in Transparent, so the grip still works but
        // nothing is visible.
        _thumb.Foreground = line ? theme.StrokeStrong : theme.Transparent;
        _thumb.Background = theme.Transparent;
        _thumb.HorizontalAlignment = HorizontalAlignment.Stretch;
        _thumb.VerticalAlignment = VerticalAlignment.Stretch;
        _thumb.DragDelta += (_, args) => {
            double delta = rows ? args.VerticalChange : args.HorizontalChange;
            // Size is read afresh on each step and the sum is not clamped here; with size() at 300
            // and a 20-pixel move, resize gets 320, or 280 when Reversed.
            resize(size() + (Reversed ? -delta : delta));
        };
        _thumb.DragCompleted += (_, _) => Released?.Invoke();
        Children.Add(_thumb);
        ProtectedCursor = InputSystemCursor.Create(rows ? InputSystemCursorShape.SizeNorthSouth : InputSystemCursorShape.SizeWestEast);
    }
}
