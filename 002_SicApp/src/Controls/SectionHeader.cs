/*
 * Lays out a section header on a seven-column Grid: chevron in column 0, mark in 2, label in 3,
 * count in 4, note in 5 and the caller's trailing buttons in 6. Column 5 is the only star column,
 * so the note takes the spare width and sits at its right edge. Fold state is only displayed here,
 * not acted on: the Folded and CanFold setters recompute the chevron glyph, and Describe rewrites
 * the accessible name and the chevron tooltip from the same two flags.
 */
namespace Sic.App.Controls;

using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Controls.Primitives;

/// <summary>A divider header with a chevron that flips between right and down, an optional mark,
/// a count and a note, and the divider's own trailing buttons at the far edge.</summary>
internal sealed class SectionHeader : Grid {
    private const string FoldedGlyph = "\uE76C";
    private const string UnfoldedGlyph = "\uE70D";
    private readonly FontIcon _chevron;
    private readonly TextBlock _mark;
    private readonly TextBlock _count;
    private readonly TextBlock _note;
    private readonly Theme _theme;

    internal TextBlock Label { get; }
    internal StackPanel Trailing { get; }

    internal SectionHeader(Theme theme, string label) {
        _theme = theme;
        ColumnSpacing = 6;
        MinHeight = 24;
        Background = theme.Transparent;
        for (int i = 0; i < 7; i++)
            ColumnDefinitions.Add(new ColumnDefinition { Width = i == 5 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
        _chevron = Theme.Icon(UnfoldedGlyph, 9, theme.TextSecondary);
        _chevron.Width = 12;
        _chevron.VerticalAlignment = VerticalAlignment.Center;
        Children.Add(_chevron);
        _mark = new TextBlock { FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        Grid.SetColumn(_mark, 2);
        Children.Add(_mark);
        Label = theme.Eyebrow(label);
        Label.FontSize = 12;
        Label.Foreground = theme.Text;
        Label.TextTrimming = TextTrimming.CharacterEllipsis;
        Grid.SetColumn(Label, 3);
        Children.Add(Label);
        _count = theme.Tertiary("");
        Grid.SetColumn(_count, 4);
        Children.Add(_count);
        _note = theme.Tertiary("");
        _note.HorizontalAlignment = HorizontalAlignment.Right;
        _note.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(_note, 5);
        Children.Add(_note);
        Trailing = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(Trailing, 6);
        Children.Add(Trailing);
        AutomationProperties.SetHeadingLevel(Label, AutomationHeadingLevel.Level2);
        Describe();
    }

    private bool _folded;
    private bool _canFold = true;

    internal bool Folded {
        get => _folded;
        set {
            _folded = value;
            // The folded glyph needs both flags; a header that cannot fold keeps the down chevron
            // even when Folded is true.
            _chevron.Glyph = value && _canFold ? FoldedGlyph : UnfoldedGlyph;
            Describe();
        }
    }
    internal bool CanFold {
        get => _canFold;
        set {
            _canFold = value;
            _chevron.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            // Reassigning Folded reapplies the glyph and Describe under the new CanFold, so
            // turning CanFold back on shows a fold that was set earlier.
            Folded = _folded;
        }
    }
    /// <summary>
    /// Zero and negative counts blank the text: 3 shows "3", 0 shows nothing.
    /// </summary>
    internal int Count { set => _count.Text = value > 0 ? value.ToString(CultureInfo.InvariantCulture) : ""; }
    internal string Note { set => _note.Text = value; }
    /// <summary>
    /// Null collapses the mark; an empty string keeps it visible with no text.
    /// </summary>
    internal string? Mark { set { _mark.Text = value ?? ""; _mark.Visibility = value == null ? Visibility.Collapsed : Visibility.Visible; } }
    internal Brush? Ink { set => Label.Foreground = value ?? _theme.Text; }

    private void Describe() {
        // Label.Text is read only at this call, so the name picks up later label changes only once
        // Folded or CanFold is set again; a folded label "Agents" reads "Agents, folded".
        AutomationProperties.SetName(this, Label.Text + (_canFold ? (_folded ? ", folded" : ", unfolded") : ""));
        ToolTipService.SetToolTip(_chevron, _canFold ? (_folded ? "Unfold" : "Fold") : (string?)null);
    }
}
