/*
 * Gathers the folder wizard's user-facing strings as compile-time constants, so callers share one
 * wording.
 */
namespace Sic.App;

using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Sic.App.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

/// <summary>The folder wizard's wording.</summary>
internal static class FolderWizardText {
    internal const string Title = "Add folders";
    /// <summary>
    /// Its first sentence is repeated word for word at the start of CardLine, so a change to that
    /// wording belongs in both.
    /// </summary>
    internal const string Intro = "Each folder becomes a workspace for managing its tabs and conversations. Color and emojis increase visibility but are totally optional.";
    internal const string Empty = "No folders listed yet.";
    internal const string Suggested = "Used most in the agents' history";
    internal const string CardHeading = "Folders";
    internal const string CardLine =
        "Each folder becomes a workspace for managing its tabs and conversations. More can be added at any time from the Folders panel.";
    internal const string NewSessionLine = "Folders keep sessions organized.";
}
