/*
 * A collapsible find row that turns typing, Enter, Shift+Enter, Escape and button clicks into
 * FindRequested events carrying the query, a backward flag and a flag marking a search started by
 * the typing timer. Typing restarts a one-shot timer. Enter and the arrow buttons first flush any
 * pending timer search, then ask for their own step. The host reports outcomes through SetResults,
 * and Close hides the bar, clears the count and raises Closed.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using Windows.UI.Core;

namespace Sic.App.Controls;

// Chrome-style find
internal sealed class FindBar : Grid
{
    internal FindBar(Theme theme)
    {
        _typing = DispatcherQueue.CreateTimer();
        _typing.Interval = TypingPause;
        _typing.IsRepeating = false;
        // Each tick raises one forward search flagged as typing-driven, for the text as it stands
        // at that moment.
        _typing.Tick += (_, _) => FindRequested?.Invoke(_query.Text, false, true);

        Visibility = Visibility.Collapsed;
        Background = theme.Layer;
        BorderBrush = theme.Stroke;
        BorderThickness = new Thickness(0, 0, 0, 1);
        Padding = new Thickness(8, 6, 8, 6);
        ColumnSpacing = 6;
        ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        // The query column stretches but stops at 420; the star column 5 takes the leftover width,
        // which pushes the close button to the right edge.
        ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star), MaxWidth = 420 });
        ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        var icon = Theme.Icon("\uE721", 14, theme.TextSecondary);
        icon.Margin = new Thickness(4, 0, 2, 0);
        Children.Add(icon);

        _query.TextChanged += (_, _) =>
        {
            // Stop then Start restarts the pause, so typing "abc" quickly gives one search 100 ms
            // after the c, not three.
            _typing.Stop();
            _typing.Start();
        };
        _query.KeyDown += (_, args) =>
        {
            // KeyDown args carry no modifier state, so Shift is read from the thread's keyboard
            // source; only the Enter branch uses it.
            bool back = (InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift) & CoreVirtualKeyStates.Down) != 0;
            if(args.Key == VirtualKey.Enter)
            {
                // Flushing first means a query whose pause has not yet elapsed is searched as
                // typing before Enter steps, so the host sees both events in that order.
                FlushTyping();
                FindRequested?.Invoke(_query.Text, back, false);
                args.Handled = true;
            }
            else if(args.Key == VirtualKey.Escape)
            {
                Close();
                args.Handled = true;
            }
        };
        SetColumn(_query, 1);
        Children.Add(_query);

        _count = theme.Tertiary("");
        _count.MinWidth = 56;
        _count.Margin = new Thickness(6, 0, 2, 0);
        SetColumn(_count, 2);
        Children.Add(_count);

        var prev = theme.IconButton("\uE70E", "Previous match (Shift+Enter)", 28, 12, null);
        prev.Click += (_, _) =>
        {
            FlushTyping();
            FindRequested?.Invoke(_query.Text, true, false);
        };
        SetColumn(prev, 3);
        Children.Add(prev);
        var next = theme.IconButton("\uE70D", "Next match (Enter)", 28, 12, null);
        next.Click += (_, _) =>
        {
            FlushTyping();
            FindRequested?.Invoke(_query.Text, false, false);
        };
        SetColumn(next, 4);
        Children.Add(next);
        var close = theme.IconButton("\uE711", "Close (Esc)", 28, 12, null);
        close.Click += (_, _) => Close();
        SetColumn(close, 6);
        Children.Add(close);
    }

    internal event Action<string, bool, bool>? FindRequested;
    internal event Action? Closed;
    internal string Query => _query.Text;

    // TextChanged fires per keystroke; rather than search on every letter, wait a moment after the user
    // stops typing. Enter and the buttons search immediately.
    private static readonly TimeSpan TypingPause = TimeSpan.FromMilliseconds(100);

    private readonly TextBox _query = new()
    {
        PlaceholderText = "Find in terminal",
        MinWidth = 220,
        MaxLength = 512,
    };
    private readonly TextBlock _count;
    private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer _typing;

    /// <summary>
    /// Does nothing unless a pause is pending; otherwise it cancels the timer and raises the same
    /// event its tick would have.
    /// </summary>
    private void FlushTyping()
    {
        if(!_typing.IsRunning)
            return;
        _typing.Stop();
        FindRequested?.Invoke(_query.Text, false, true);
    }

    internal void Open()
    {
        // Close keeps the query text, so SelectAll lets new typing replace the previous search.
        Visibility = Visibility.Visible;
        _query.Focus(FocusState.Programmatic);
        _query.SelectAll();
    }
    internal void Close()
    {
        // Makes Close idempotent, so Closed is raised once per opening even if Escape and the
        // button both fire.
        if(Visibility == Visibility.Collapsed)
            return;
        // Stops a pending typing search from firing after the bar is hidden.
        _typing.Stop();
        Visibility = Visibility.Collapsed;
        _count.Text = "";
        Closed?.Invoke();
    }
    internal bool IsOpen => Visibility == Visibility.Visible;
    // index is 0-based, -1 when unknown (e.g. the buffer was trimmed out).
    internal void SetResults(int index, int count) => _count.Text = _query.Text.Length == 0 ? ""
        : count == 0 ? "No matches" : index < 0 ? $"{count} matches" : $"{index + 1} of {count}";
}
