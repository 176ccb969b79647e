/*
 * Builds a text box capped at 120 characters that starts focused with its text selected, and
 * routes Enter, Escape and focus loss into the caller's end callback.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace Sic.App;

/// <summary>The inline rename editor: Enter saves, Esc cancels, losing focus saves.</summary>
internal static class InlineRename
{
    /// <summary>
    /// The first bool given to end means save, the second means a key press caused the call.
    /// </summary>
    internal static TextBox Editor(Theme theme, string text, double height, double fontSize, double maxWidth, string automationName, Func<bool, bool, Task> end)
    {
        var editor = new TextBox { Text = text, MaxLength = 120, MinWidth = 160, MaxWidth = maxWidth, MinHeight = 0, Height = height, FontSize = fontSize, FontFamily = Theme.Body, Padding = new(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        theme.Accentuate(editor.Resources);
        ToolTipService.SetToolTip(editor, "Enter saves, Esc cancels. The agent's own history is not renamed.");
        AutomationProperties.SetName(editor, automationName);
        // Enter passes true, Escape false; marking the key handled keeps it from other handlers.
        editor.KeyDown += async (_, args) => { if (args.Key is not (VirtualKey.Enter or VirtualKey.Escape)) return; args.Handled = true; await end(args.Key == VirtualKey.Enter, true); };
        // Losing focus saves, with false marking that no key was pressed.
        editor.LostFocus += async (_, _) => await end(true, false);
        // Focus and selection wait for Loaded, once the box is in the visual tree.
        editor.Loaded += (_, _) => { editor.Focus(FocusState.Programmatic); editor.SelectAll(); };
        return editor;
    }
}
