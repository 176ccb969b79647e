/*
 * Holds a workspace's id, its optional home folder, the id of its selected tab and the tab items
 * parked in it; a null home marks the scratch workspace.
 */
using Microsoft.UI.Xaml.Controls;

namespace Sic.App;

/// <summary>
/// A shell whose tab strip owns live hosts independently of window ordering.
/// </summary>
/// <remarks>
/// Tabs can migrate between these aggregates without serializing controls or
/// losing transcripts. A home of null is the one persistent scratch shell.
/// </remarks>
internal sealed class Workspace
{
    internal required string Id { get; init; }
    internal string? Home { get; init; }
    internal string? SelectedTabId { get; set; }
    internal List<TabViewItem> Parked { get; } = [];
    internal bool IsScratch => Home is null;
}
