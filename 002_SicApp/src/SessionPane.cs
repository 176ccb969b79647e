/*
 * Hosts one terminal session inside a tiled layout: a header row, a find bar, and a frame whose
 * viewport shows either a preview page of a saved conversation or a live TerminalView. Until
 * StartAsync succeeds, ShowPreview builds the viewport content and offers resume, link and
 * fresh-start actions through host callbacks. StartAsync replaces the viewport with a new
 * TerminalView and routes its events into the presence tracker, the status line, the clipboard and
 * the find bar. The pane changes nothing outside itself: splits, pins, moves, zoom and close are
 * raised as events for the host. Header state changes go through SetStatus and Feed, which raise
 * StatusChanged and PresenceChanged.
 */
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Sic.App.Controls;
using Sic.Core.Agents;
using Sic.Core.Appearance;
using Sic.Core.Limits;
using Sic.Core.State;
using Sic.Core.Sessions;
using Sic.Core.Terminals;
using Windows.Foundation;
using Windows.UI.Text;

namespace Sic.App;

internal sealed class SessionPane : Grid, IAsyncDisposable
{
	/// <summary>
	/// Passed to every TerminalView that StartAsync creates.
	/// </summary>
	private readonly string _browserDirectory;
	private readonly AppPreferences _preferences;
	private readonly Theme _theme;
	/// <summary>
	/// Not readonly because Rechrome swaps the header palette after construction.
	/// </summary>
	private TabPaint _chrome;
	/// <summary>
	/// Awaited by the preview's launch button through ShowBusy, so the button stays disabled until
	/// the returned task ends.
	/// </summary>
	private readonly Func<SessionPane, Task> _resume;
	/// <summary>
	/// Called by both the header Link button and the preview's "Link saved conversation…" button.
	/// </summary>
	private readonly Func<SessionPane, Task> _link;
	/// <summary>
	/// Called by EndRenameAsync only on commit, with a trimmed, non-empty name that differs from
	/// the current Label.
	/// </summary>
	private readonly Func<SessionPane, string, Task> _rename;
	/// <summary>
	/// Maps the working directory to a mark; RefreshFolderMark treats a null result as an empty
	/// string.
	/// </summary>
	private readonly Func<string, string> _folderMark;
	/// <summary>
	/// Consulted only for shell panes, only when the preference is on and the paste spans lines; a
	/// false answer drops the paste.
	/// </summary>
	private readonly Func<string, Task<bool>> _confirmPaste;
	/// <summary>
	/// Called on every read of CanPin, so pinnability is never cached here.
	/// </summary>
	private readonly Func<SessionPane, bool> _canPin;
	private readonly Grid _header;
	/// <summary>
	/// Viewport and ring line share the one cell, so the ring draws on top of the terminal or
	/// preview.
	/// </summary>
	private readonly Grid _frame = new();
	private readonly ContentControl _viewport = new()
	{
		HorizontalContentAlignment = HorizontalAlignment.Stretch,
		VerticalContentAlignment = VerticalAlignment.Stretch,
	};
	/// <summary>
	/// Hit testing is off so the ring drawn over the content never takes pointer input meant for
	/// the terminal.
	/// </summary>
	private readonly Border _ringLine = new() { BorderThickness = new Thickness(1), IsHitTestVisible = false };
	private readonly Border _tileHost = new() { VerticalAlignment = VerticalAlignment.Center };
	private readonly TextBlock _name;
	private readonly TextBlock _mark;
	private readonly TextBlock _path;
	/// <summary>
	/// Never added to the tree; PathWidth uses it only to measure candidate folder strings at the
	/// size-11 text that _path uses.
	/// </summary>
	private readonly TextBlock _pathMeasure = new() { FontFamily = Theme.Mono, FontSize = 11 };
	private readonly Grid _titleArea = new() { ColumnSpacing = 8, VerticalAlignment = VerticalAlignment.Stretch };
	/// <summary>
	/// FitPath reads this star column's ActualWidth as the room the folder text must fit into.
	/// </summary>
	private readonly ColumnDefinition _pathColumn = new() { Width = new GridLength(1, GridUnitType.Star) };
	private readonly TextBlock _state;
	private readonly Ellipse _dot;
	private readonly Button _pinButton;
	/// <summary>
	/// The pinned state last pushed by ShowPinned; RenderPin draws from this and does not recompute
	/// IsPinned.
	/// </summary>
	private bool _pinShown;
	private readonly StackPanel _context;
	private readonly Grid _contextMeter;
	private readonly Border _contextTrack;
	private readonly Border _contextFill;
	private readonly TextBlock _contextModel;
	private readonly TextBlock _contextText;
	private readonly Button _linkButton;
	private readonly Button _splitButton;
	private readonly MenuFlyoutItem _splitRight;
	private readonly MenuFlyoutItem _splitDown;
	private readonly Button _folderButton;
	private readonly StackPanel _actions;
	private readonly FindBar _find;
	private readonly SolidColorBrush _ring = new(Microsoft.UI.Colors.Transparent);
	/// <summary>
	/// The conversation last given to ShowPreview; FillTranscriptAsync compares against it by
	/// reference to drop loads for a page that has been replaced.
	/// </summary>
	private Conversation? _previewed;
	/// <summary>
	/// True for the whole of StartAsync, so a second start that arrives before the first finishes
	/// is rejected.
	/// </summary>
	private bool _starting;
	/// <summary>
	/// TryExitAsync runs SendExitAsync through this.
	/// </summary>
	private readonly SingleFlight<bool> _exit = new();
	/// <summary>
	/// ResumeOnceAsync runs through this; ShowPreview reads Current to show a resume that is
	/// already in flight.
	/// </summary>
	private readonly SingleFlight<bool> _resuming = new();
	/// <summary>
	/// The last text the program copied; the terminal context menu offers it for Copy when nothing
	/// is selected.
	/// </summary>
	private string? _programCopy;
	/// <summary>
	/// Distance in either axis that a left press must travel before the header raises
	/// MoveRequested; moving 3 in x and 3 in y stays a press, while 4 in x starts a move.
	/// </summary>
	internal const double MoveThreshold = 4;
	/// <summary>
	/// Where the current header press began; null means no press can turn into a move.
	/// </summary>
	private Point? _pressedAt;
	private uint _pressedPointer;
	/// <summary>
	/// Opacity shared by the faint active ring and the context meter's track.
	/// </summary>
	private const double FaintRing = 0.35;
	/// <summary>
	/// Full width of the context meter; the fill is this width scaled by the used percentage.
	/// </summary>
	private const double ContextMeterWidth = 30;
	/// <summary>
	/// Set when focus was asked for before the pane or its terminal had loaded; FocusWhenLoaded
	/// acts on it later.
	/// </summary>
	private bool _focusWanted;
	internal const int TranscriptPreviewLimit = 120000;
	/// <summary>
	/// How many ended turns TakeEndedTurn has already reported for the current tracker.
	/// </summary>
	private int _turnsHeard;
	/// <summary>
	/// When the path column is laid out narrower than this, FitPath hides the folder text entirely.
	/// </summary>
	private const double MinFolderRoom = 72;
	/// <summary>
	/// Inputs of the last FitPath run; repeated size events with the same title width, column width
	/// and folder skip the work.
	/// </summary>
	private (double Width, double Available, string Folder)? _lastFit;
	/// <summary>
	/// Measured widths keyed by exact string, so FitPath can try many shortened candidates without
	/// measuring each one again.
	/// </summary>
	private readonly Dictionary<string, double> _pathWidths = new(StringComparer.Ordinal);
	internal SavedPane Descriptor { get; private set; }
	internal TerminalView? Terminal { get; private set; }
	internal PaneStatus Status { get; private set; }
	internal int? ExitCode { get; private set; }
	internal bool IsRunning => Terminal?.IsRunning == true;
	internal StartRequest? CurrentStart { get; private set; }
	internal bool Resuming => _resuming.Running;
	internal FindBar Find => _find;
	internal Brush HeaderFill => _header.Background;
	internal Grid Header => _header;
	internal Button SplitButton => _splitButton;
	/// <summary>
	/// Disabling also fades the button to 0.4 opacity so the disabled state is visible in the
	/// header.
	/// </summary>
	internal bool CanSplit
	{
		get => _splitButton.IsEnabled;
		set { _splitButton.IsEnabled = value; _splitButton.Opacity = value ? 1 : 0.4; }
	}
	/// <summary>
	/// Asks PaneLayout whether this pane's current size leaves room for a split in that direction.
	/// </summary>
	internal bool FitsSplit(PaneSplit direction) =>
		PaneLayout.CanSplit(direction, ActualWidth, ActualHeight, 8);

	internal bool KeepEven { get; set; }
	/// <summary>
	/// Stored here as well as forwarded, so a TerminalView created later by StartAsync starts with
	/// the same neighbours.
	/// </summary>
	internal PaneNeighbors Neighbors
	{
		get => _neighbors;
		set
		{
			_neighbors = value;
			if (Terminal is not null) Terminal.Neighbors = value;
		}
	}
	private PaneNeighbors _neighbors;
	/// <summary>
	/// Only a real change re-lays the rows, because PlaceHeader rewrites row heights and the header
	/// border.
	/// </summary>
	internal bool HeaderAtBottom
	{
		get => _headerAtBottom;
		set
		{
			if (_headerAtBottom == value) return;
			_headerAtBottom = value;
			PlaceHeader();
		}
	}
	private bool _headerAtBottom;
	internal long LastActive { get; set; }
	internal PresenceTracker Presence { get; private set; }
	internal PaneState PresenceState { get; private set; }
	internal string StatusText => _state.Text;
	internal string NameText => _name.Text;
	internal string FolderMarkText => _mark.Text;

	/// <summary>
	/// An empty mark collapses the TextBlock and removes its tooltip, so the header column takes no
	/// space.
	/// </summary>
	internal void RefreshFolderMark()
	{
		var mark = _folderMark(Descriptor.WorkingDirectory) ?? "";
		if (_mark.Text != mark) _mark.Text = mark;
		_mark.Visibility = mark.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
		ToolTipService.SetToolTip(_mark, mark.Length == 0 ? null : "The emoji of this pane's pinned folder");
	}

	internal TextBox? Editor { get; private set; }
	internal string? LastCopied { get; private set; }
	internal event Action<SessionPane, string, TimeSpan?>? ProgramCopied;
	internal event Action<SessionPane, int>? ProgramCopyRefused;
	internal event Action<SessionPane>? Selected;
	internal event Action? StatusChanged;
	internal event Action<SessionPane>? PresenceChanged;
	internal event Action<SessionPane, PaneSplit>? SplitRequested;
	internal event Action<SessionPane, bool>? KeepEvenRequested;
	internal event Action<SessionPane>? DuplicateRequested;
	internal event Action<SessionPane>? MoveOutRequested;
	internal event Action<SessionPane, MenuFlyout>? ExtendingMenu;
	internal event Action<SessionPane>? PinRequested;
	internal event Action<SessionPane>? PinAndCloseRequested;

	/// <summary>
	/// Null for shell panes and for panes without a session id, so neither can match a pinned
	/// conversation key.
	/// </summary>
	internal string? ConversationKey =>
		Descriptor.AgentId != "shell" && Descriptor.SessionId is { } id
			? TabLabels.Key(Descriptor.AgentId, id)
			: null;

	internal bool IsPinned => ConversationKey is { } key && _preferences.PinnedConversations.Contains(key);
	internal bool CanPin => _canPin(this);
	internal bool TypedInto { get; private set; }

	/// <summary>
	/// The host pushes pinned state and pinnability; being pinned always counts as pinnable so the
	/// pane can still be unpinned.
	/// </summary>
	internal void ShowPinned(bool pinned, bool pinnable)
	{
		_pinShown = pinned;
		RenderPin(pinnable);
	}

	/// <summary>
	/// Pinnability is the pushed pinned flag or the host's CanPin answer at this moment.
	/// </summary>
	private void RenderPin() => RenderPin(_pinShown || CanPin);

	/// <summary>
	/// The icon is rebuilt only when the pinned flag or the header ink changes, as cached in
	/// _pinDrawn; opacity and tooltip are written only when they differ. The tooltip has three
	/// cases: pinned gives "Unpin", pinnable gives the pin hint, and otherwise the text explains
	/// there is nothing to pin.
	/// </summary>
	private void RenderPin(bool pinnable)
	{
		pinnable |= _pinShown;
		if (_pinDrawn != (_pinShown, _chrome.HeaderInk))
		{
			_pinButton.Content = _pinShown
				? PinMark.Create(_chrome.HeaderInk, 11)
				: Theme.Icon(Theme.PinGlyph, 11, _chrome.HeaderInk);
			_pinDrawn = (_pinShown, _chrome.HeaderInk);
			AutomationProperties.SetName(_pinButton, _pinShown ? "Unpin pane" : "Pin pane");
		}
		var opacity = pinnable ? 1.0 : 0.45;
		if (_pinButton.Opacity != opacity) _pinButton.Opacity = opacity;
		var tip = _pinShown ? "Unpin" : pinnable ? "Pin to the top of Sessions" : "Nothing to pin yet";
		if (_pinButton.GetValue(ToolTipService.ToolTipProperty) as string != tip)
			_pinButton.SetValue(ToolTipService.ToolTipProperty, tip);
	}
	internal bool PinShown => _pinShown;
	internal Button PinButton => _pinButton;
	/// <summary>
	/// Null until the first render, so the first RenderPin call always builds the icon.
	/// </summary>
	private (bool Pinned, Brush Ink)? _pinDrawn;
	internal event Action<SessionPane, PointerRoutedEventArgs>? MoveRequested;
	internal bool CanMoveOut { get; set; }
	internal bool IsZoomed { get; set; }
	internal event Action<SessionPane>? ZoomRequested;
	internal event Action<string>? TurnOnAgentRequested;
	internal event Action<SessionPane>? StartNewHereRequested;
	internal string? HistoryMissing { get; set; }
	/// <summary>
	/// True for a non-shell pane whose agent id is not among the agents switched on in preferences;
	/// an id missing from the list counts as off too.
	/// </summary>
	private bool AgentOff =>
		Descriptor.AgentId != "shell" && !_preferences.Agents.Any(agent => agent.Id == Descriptor.AgentId && agent.IsOn);
	/// <summary>
	/// Because &amp;&amp; binds before ||, the link is offered for non-shell panes that either have
	/// no session id and are not Unsaved, or have no working directory.
	/// </summary>
	private bool LinkOffered => Descriptor.AgentId != "shell" && (
		Descriptor.SessionId is null && !Descriptor.Unsaved || Descriptor.WorkingDirectory.Length == 0);
	/// <summary>
	/// The header Link button shows for a non-shell pane without a session id, once a terminal
	/// exists or when the pane is not marked Unsaved.
	/// </summary>
	private void RefreshLinkButton() => _linkButton.Visibility =
		Descriptor.AgentId != "shell" && Descriptor.SessionId is null && (Terminal is not null || !Descriptor.Unsaved)
			? Visibility.Visible : Visibility.Collapsed;

	/// <summary>
	/// While no terminal is shown, rebuilds the preview from the same conversation and warning, for
	/// example after names or agent settings change.
	/// </summary>
	internal void RefreshPreview()
	{
		if (Terminal is null) ShowPreview(_previewed, PreviewWarning);
	}

	internal event Action<SessionPane>? CloseRequested;
	internal event Action<string>? Shortcut;

	/// <summary>
	/// Builds three rows (header, find bar, frame) and six header columns: agent tile, folder mark,
	/// title area, status, Link button and action buttons.
	/// </summary>
	internal SessionPane(SavedPane descriptor, string browserDirectory, AppPreferences preferences, Theme theme, TabPaint chrome,
		Func<SessionPane, Task> resume, Func<SessionPane, Task> link, Func<SessionPane, string, Task> rename,
		Func<string, string> folderMark, Func<string, Task<bool>> confirmPaste, Func<SessionPane, bool> canPin)
	{
		Descriptor = descriptor;
		_browserDirectory = browserDirectory;
		_preferences = preferences;
		_chrome = chrome;
		_theme = theme;
		_resume = resume;
		_link = link;
		_rename = rename;
		_folderMark = folderMark;
		_confirmPaste = confirmPaste;
		_canPin = canPin;
		Presence = new PresenceTracker(descriptor.AgentId, false);
		Background = _theme.Terminal;
		// Row heights are swapped by PlaceHeader when the header moves to the bottom; the find bar
		// always stays in row 1.
		RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

		var header = new Grid
		{
			Background = chrome.Selected,
			BorderBrush = _theme.Stroke,
			BorderThickness = new Thickness(0, 0, 0, 1),
			Height = 24,
			Padding = new Thickness(8, 0, 2, 0),
			ColumnSpacing = 6,
		};
		_header = header;
		header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		_tileHost.Child = _theme.AgentTile(descriptor.AgentId, 14);
		header.Children.Add(_tileHost);
		_mark = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
		Grid.SetColumn(_mark, 1);
		header.Children.Add(_mark);

		_titleArea.Background = _theme.Transparent;
		_titleArea.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		_titleArea.ColumnDefinitions.Add(_pathColumn);
		_name = _theme.BodyText(Label, 11, 600);
		_name.Foreground = chrome.SelectedInk;
		_name.MaxWidth = 180;
		_titleArea.Children.Add(_name);
		_path = _theme.MonoText(descriptor.WorkingDirectory);
		_path.FontSize = 11;
		_path.Foreground = chrome.HeaderInk;
		// A change in header size changes the room left for the path, so the folder text is fitted
		// again.
		header.SizeChanged += (_, _) => FitPath();
		// A drag can only start from a left press made while no rename editor is open.
		header.PointerPressed += (_, args) =>
		{
			var point = args.GetCurrentPoint(header);
			if (!point.Properties.IsLeftButtonPressed || Editor is not null) return;
			_pressedAt = point.Position;
			_pressedPointer = args.Pointer.PointerId;
		};
		// A different pointer, or a released left button, drops the pending press so a later move
		// cannot start a drag.
		header.PointerMoved += (_, args) =>
		{
			if (_pressedAt is not { } start || args.Pointer.PointerId != _pressedPointer ||
				!args.GetCurrentPoint(header).Properties.IsLeftButtonPressed)
			{
				_pressedAt = null;
				return;
			}
			var position = args.GetCurrentPoint(header).Position;
			if (Math.Abs(position.X - start.X) < MoveThreshold && Math.Abs(position.Y - start.Y) < MoveThreshold) return;
			_pressedAt = null;
			// Clearing _pressedAt first makes sure a single press raises MoveRequested at most
			// once.
			MoveRequested?.Invoke(this, args);
		};
		// Any end of the press forgets its start point.
		header.PointerReleased += (_, _) => _pressedAt = null;
		header.PointerCaptureLost += (_, _) => _pressedAt = null;
		header.PointerCanceled += (_, _) => _pressedAt = null;
		// Handles the request so the header's own pane menu replaces any default; keyboard
		// requests have no position and open at the header.
		header.ContextRequested += (_, args) =>
		{
			args.Handled = true;
			ShowPaneMenu(header, args.TryGetPosition(header, out var point) ? point : null);
		};
		_titleArea.SizeChanged += (_, _) => FitPath();
		_name.SizeChanged += (_, _) => FitPath();
		ToolTipService.SetToolTip(_path, descriptor.WorkingDirectory);
		Grid.SetColumn(_path, 1);
		_titleArea.Children.Add(_path);
		// Registered with handledEventsToo set to true, so a double-tap on the name or path starts
		// a rename even if a child marked it handled; ignored while editing.
		_titleArea.AddHandler(UIElement.DoubleTappedEvent, new DoubleTappedEventHandler((_, args) =>
		{
			if (Editor is not null) return;
			args.Handled = true;
			BeginRename();
		}), true);
		Grid.SetColumn(_titleArea, 2);
		header.Children.Add(_titleArea);
		// Runs after _name exists so the label, tooltip and automation name are set from the
		// descriptor.
		RefreshName();

		_dot = Theme.Dot(_theme.Neutral, 5);
		_state = _theme.Tertiary("Not started");
		_state.FontSize = 11;
		_state.Foreground = chrome.HeaderInkMuted;
		var status = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 6,
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(0, 0, 4, 0),
		};
		_context = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 5,
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(0, 0, 2, 0),
			Visibility = Visibility.Collapsed,
		};
		_contextModel = _theme.Tertiary("");
		_contextModel.FontSize = 11;
		_contextModel.Foreground = chrome.HeaderInk;
		_contextModel.MaxWidth = 140;
		// The meter is a grid so the track and the fill overlay each other, with the fill
		// left-aligned over the track.
		_contextMeter = new Grid { Width = ContextMeterWidth, Height = 8, VerticalAlignment = VerticalAlignment.Center };
		_contextTrack = new Border
		{
			Height = 4,
			CornerRadius = new CornerRadius(2),
			Background = chrome.HeaderInkMuted,
			Opacity = FaintRing,
			VerticalAlignment = VerticalAlignment.Center,
		};
		// Starts at 2 wide, the same minimum ShowContext enforces, so even a tiny reading shows a
		// sliver.
		_contextFill = new Border
		{
			Height = 4,
			Width = 2,
			CornerRadius = new CornerRadius(2),
			HorizontalAlignment = HorizontalAlignment.Left,
			VerticalAlignment = VerticalAlignment.Center,
		};
		_contextMeter.Children.Add(_contextTrack);
		_contextMeter.Children.Add(_contextFill);
		_contextText = _theme.Tertiary("");
		_contextText.FontSize = 11;
		_contextText.Foreground = chrome.HeaderInkMuted;
		_context.Children.Add(_contextModel);
		_context.Children.Add(_contextMeter);
		_context.Children.Add(_contextText);
		status.Children.Add(_context);
		status.Children.Add(_dot);
		status.Children.Add(_state);
		Grid.SetColumn(status, 3);
		header.Children.Add(status);

		_linkButton = Theme.TextButton("Link", "Associate this pane with an exact saved conversation");
		_linkButton.Padding = new Thickness(6, 0, 6, 1);
		_linkButton.MinHeight = 20;
		_linkButton.FontSize = 11;
		RefreshLinkButton();
		_linkButton.Click += async (_, _) => await _link(this);
		Grid.SetColumn(_linkButton, 4);
		header.Children.Add(_linkButton);

		_actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
		_pinButton = _theme.MarkButton(new Border(), "Pin to the top of Sessions", 22);
		_pinButton.Click += (_, _) => PinRequested?.Invoke(this);
		_actions.Children.Add(_pinButton);
		// Runs after the button is in the action strip; _chrome is already assigned, so the ink is
		// known.
		RenderPin();
		_folderButton = _theme.IconButton("\uE838", "Open the working folder in File Explorer (Ctrl+Shift+E)", 22, 11, chrome.HeaderInk);
		_folderButton.Click += (_, _) => OpenFolder();
		// Enabled state depends only on whether a working directory is recorded, not on whether it
		// exists.
		UpdateFolderButton();
		var find = _theme.IconButton("\uE721", "Find in terminal (Ctrl+Shift+F)", 22, 11, chrome.HeaderInk);
		find.Click += (_, _) => OpenFind();
		_splitButton = _theme.IconButton("\uE90D", "Split this pane: a new session to its right or below it", 22, 11, chrome.HeaderInk);
		var splitMenu = new MenuFlyout { Placement = FlyoutPlacementMode.Bottom };
		_splitRight = SplitItem(PaneSplit.Columns);
		_splitDown = SplitItem(PaneSplit.Rows);
		var keepEven = KeepEvenItem();
		splitMenu.Items.Add(_splitRight);
		splitMenu.Items.Add(_splitDown);
		splitMenu.Items.Add(keepEven);
		// Enabled states are worked out at each opening because the pane's size, and so FitsSplit,
		// can change between openings.
		splitMenu.Opening += (_, _) =>
		{
			RefreshSplitItems(_splitRight, _splitDown);
			keepEven.IsChecked = KeepEven;
		};
		_splitButton.Flyout = splitMenu;
		var close = _theme.IconButton("\uE711", "Close pane", 22, 10, chrome.HeaderInk);
		close.Click += (_, _) => CloseRequested?.Invoke(this);
		_actions.Children.Add(_folderButton);
		_actions.Children.Add(find);
		_actions.Children.Add(_splitButton);
		_actions.Children.Add(close);
		Grid.SetColumn(_actions, 5);
		header.Children.Add(_actions);
		Children.Add(header);

		_find = new FindBar(_theme);
		// Searches only once the terminal reports Ready as completed successfully; errors show in
		// the status text and leave Status unchanged.
		_find.FindRequested += async (query, backward, incremental) =>
		{
			if (Terminal is not { Ready.IsCompletedSuccessfully: true } terminal) return;
			try
			{
				await terminal.FindAsync(query, backward, incremental);
			}
			catch (Exception error) when (error is not OutOfMemoryException)
			{
				SetStatus(Status, "Error: " + error.Message);
			}
		};
		// Closing the bar clears highlights and then hands keyboard focus back to the terminal
		// input.
		_find.Closed += async () =>
		{
			if (Terminal is not { Ready.IsCompletedSuccessfully: true } terminal) return;
			try
			{
				await terminal.ClearFindAsync();
				await terminal.FocusInputAsync();
			}
			catch (Exception error) when (error is not OutOfMemoryException)
			{
				SetStatus(Status, "Error: " + error.Message);
			}
		};
		Grid.SetRow(_find, 1);
		Children.Add(_find);

		_ringLine.BorderBrush = _ring;
		_frame.Children.Add(_viewport);
		_frame.Children.Add(_ringLine);
		Grid.SetRow(_frame, 2);
		Children.Add(_frame);
		// GotFocus bubbles from children, so HoldsFocus confirms the focused element really lies
		// inside this pane before selecting it.
		GotFocus += (_, _) =>
		{
			if (HoldsFocus()) Selected?.Invoke(this);
		};
		PointerPressed += (_, _) => Selected?.Invoke(this);
		// Handles a focus request that arrived before the pane loaded.
		Loaded += FocusWhenLoaded;
		RefreshFolderMark();
	}

	internal string DisplayName => TabLabels.PaneTitle(Descriptor, _preferences.ConversationNames);
	internal string Label => TabLabels.WithoutAgentName(DisplayName);

	/// <summary>
	/// Text is written only when it changes; the tooltip shows the full display name, folder and
	/// rename hint.
	/// </summary>
	internal void RefreshName()
	{
		if (_name.Text != Label) _name.Text = Label;
		ToolTipService.SetToolTip(_name, DisplayName + "\n" + Descriptor.WorkingDirectory + "\nDouble-click to rename this pane (F2)");
		AutomationProperties.SetName(_name, $"Pane name: {DisplayName}");
	}

	/// <summary>
	/// A new item on each call, because the header flyout and every context menu need their own
	/// instances.
	/// </summary>
	private MenuFlyoutItem SplitItem(PaneSplit direction)
	{
		var right = direction == PaneSplit.Columns;
		var item = Theme.SplitMenuItem(direction);
		ToolTipService.SetToolTip(item,
			right ? "A new session to the right of this pane, in the same tab" : "A new session below this pane, in the same tab");
		item.Click += (_, _) => SplitRequested?.Invoke(this, direction);
		return item;
	}

	/// <summary>
	/// The click has already flipped IsChecked, so the host receives the new wish; KeepEven itself
	/// is set back by the host.
	/// </summary>
	private ToggleMenuFlyoutItem KeepEvenItem()
	{
		var item = new ToggleMenuFlyoutItem { Text = "Keep panes even", IsChecked = KeepEven };
		ToolTipService.SetToolTip(item, Theme.KeepEvenTip);
		item.Click += (_, _) => KeepEvenRequested?.Invoke(this, item.IsChecked);
		return item;
	}

	/// <summary>
	/// An item is enabled only when splitting is allowed at all and the pane is large enough in
	/// that direction.
	/// </summary>
	private void RefreshSplitItems(MenuFlyoutItem right, MenuFlyoutItem down)
	{
		right.IsEnabled = CanSplit && FitsSplit(PaneSplit.Columns);
		down.IsEnabled = CanSplit && FitsSplit(PaneSplit.Rows);
	}

	/// <summary>
	/// A second call refocuses the open editor. Otherwise the editor spans both title columns and
	/// hides name and path; CancelFocus stops a pending deferred focus from taking focus away from
	/// the editor.
	/// </summary>
	internal void BeginRename()
	{
		if (Editor is { } open)
		{
			open.Focus(FocusState.Programmatic);
			return;
		}
		var editor = InlineRename.Editor(_theme, Label, 22, 11, 320, "Pane name", EndRenameAsync);
		editor.HorizontalAlignment = HorizontalAlignment.Left;
		Editor = editor;
		CancelFocus();
		_name.Visibility = _path.Visibility = Visibility.Collapsed;
		Grid.SetColumnSpan(editor, 2);
		_titleArea.Children.Add(editor);
	}

	/// <summary>
	/// Editor is cleared first so a repeated call, for example from a focus loss after Enter,
	/// returns at once. Only a trimmed, non-empty, changed name reaches the host: "  api  " commits
	/// "api", and all spaces commits nothing.
	/// </summary>
	internal async Task EndRenameAsync(bool commit, bool refocus)
	{
		if (Editor is not { } editor) return;
		Editor = null;
		var name = editor.Text.Trim();
		_titleArea.Children.Remove(editor);
		_name.Visibility = _path.Visibility = Visibility.Visible;
		if (commit && name.Length > 0 && name != Label) await _rename(this, name);
		// Refocus goes to the terminal only when one is running; the returned task is not awaited.
		if (refocus && IsRunning) _ = Terminal?.FocusInputAsync();
	}

	/// <summary>
	/// Swaps rows 0 and 2 so the frame takes the star row and the header the auto row; the find bar
	/// stays between them in row 1. The header border moves to the edge that meets the frame, and
	/// the split flyout opens upward.
	/// </summary>
	private void PlaceHeader()
	{
		var bottom = _headerAtBottom;
		RowDefinitions[0].Height = bottom ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
		RowDefinitions[2].Height = bottom ? GridLength.Auto : new GridLength(1, GridUnitType.Star);
		Grid.SetRow(_header, bottom ? 2 : 0);
		Grid.SetRow(_frame, bottom ? 0 : 2);
		_header.BorderThickness = bottom ? new Thickness(0, 1, 0, 0) : new Thickness(0, 0, 0, 1);
		if (_splitButton.Flyout is MenuFlyout menu)
			menu.Placement = bottom ? FlyoutPlacementMode.Top : FlyoutPlacementMode.Bottom;
	}

	/// <summary>
	/// Active panes use RingColor or, when that is null, the theme accent; faint only dims an
	/// active ring, and inactive rings are transparent at full opacity.
	/// </summary>
	internal void SetActive(bool active, bool faint = false)
	{
		_ring.Color = active ? RingColor ?? _theme.Accent.Color : Microsoft.UI.Colors.Transparent;
		_ringLine.Opacity = active && faint ? FaintRing : 1;
	}

	internal bool RingFaint => _ringLine.Opacity < 1;
	internal Windows.UI.Color? RingColor { get; set; }
	/// <summary>
	/// Reads the left edge as the width, since the setter always applies the same thickness to
	/// every side.
	/// </summary>
	internal double RingWidth
	{
		get => _ringLine.BorderThickness.Left;
		set => _ringLine.BorderThickness = new Thickness(value);
	}
	internal Border RingLine => _ringLine;

	/// <summary>
	/// Reapplies every header brush from the new palette. Only action buttons whose content is a
	/// FontIcon are recoloured, and the pin is redrawn separately. SetStatus runs again with the
	/// same status and text just to recolour the dot, which also raises StatusChanged.
	/// </summary>
	internal void Rechrome(TabPaint chrome)
	{
		_chrome = chrome;
		_header.Background = chrome.Selected;
		_name.Foreground = chrome.SelectedInk;
		_path.Foreground = chrome.HeaderInk;
		_state.Foreground = chrome.HeaderInkMuted;
		_contextTrack.Background = chrome.HeaderInkMuted;
		_contextText.Foreground = chrome.HeaderInkMuted;
		_contextModel.Foreground = chrome.HeaderInk;
		foreach (var button in _actions.Children.OfType<Button>())
		{
			if (button.Content is FontIcon icon) icon.Foreground = chrome.HeaderInk;
		}
		RenderPin();
		SetStatus(Status, _state.Text);
		ShowContext(Context);
	}

	internal ContextReading? Context { get; private set; }
	internal int? AgentProcess { get; set; }
	internal bool ContextShown => _context.Visibility == Visibility.Visible;
	internal string ContextText => _contextText.Text;
	internal string ContextModelText => _contextModel.Text;
	internal bool ContextMeterShown => _contextMeter.Visibility == Visibility.Visible;
	internal Brush ContextFill => _contextFill.Background;
	internal string? ContextWords => ToolTipService.GetToolTip(_context) as string;

	/// <summary>
	/// An empty or missing reading hides the whole group. The fill width is 30 × clamped percent /
	/// 100, at least 2: 50% gives 15, 3% gives 0.9 raised to 2, and 130% is clamped to 30. Without
	/// a percentage the meter and share text hide, but the model name and tooltip still show.
	/// </summary>
	internal void ShowContext(ContextReading? reading)
	{
		Context = reading;
		if (reading is null || !reading.HasContent)
		{
			_context.Visibility = Visibility.Collapsed;
			return;
		}
		var model = reading.Model?.Trim() ?? "";
		_contextModel.Text = model;
		_contextModel.Visibility = model.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
		if (reading.UsedPercent is { } used)
		{
			_contextFill.Width = Math.Max(2, ContextMeterWidth * Math.Clamp(used, 0, 100) / 100);
			_contextFill.Background = reading.State switch
			{
				ContextState.Near => _theme.Danger,
				ContextState.Filling => _chrome.HeaderWarning,
				_ => _chrome.HeaderSuccess,
			};
			_contextText.Text = ContextWindow.Share(reading);
			// The share text turns bold only in the near state.
			_contextText.FontWeight = new FontWeight { Weight = (ushort)(reading.State == ContextState.Near ? 700 : 400) };
		}
		else
		{
			_contextText.Text = "";
		}
		_contextMeter.Visibility = _contextText.Visibility =
			reading.UsedPercent.HasValue ? Visibility.Visible : Visibility.Collapsed;
		var words = ContextWindow.Describe(reading);
		ToolTipService.SetToolTip(_context, words);
		AutomationProperties.SetName(_context, words);
		_context.Visibility = Visibility.Visible;
	}

	/// <summary>
	/// Walks up the visual tree from the focused element; a pane not in a XAML tree never holds
	/// focus.
	/// </summary>
	internal bool HoldsFocus()
	{
		if (XamlRoot is null) return false;
		for (var element = FocusManager.GetFocusedElement(XamlRoot) as DependencyObject;
			element is not null;
			element = VisualTreeHelper.GetParent(element))
		{
			if (ReferenceEquals(element, this)) return true;
		}
		return false;
	}

	/// <summary>
	/// If the pane or its terminal has not loaded yet, it records the wish and returns, and
	/// FocusWhenLoaded retries. Once loaded, the flag is reset and focus goes to the terminal
	/// input, or to the first focusable element of the preview page.
	/// </summary>
	internal void FocusInput()
	{
		_focusWanted = !IsLoaded || Terminal is { IsLoaded: false };
		if (_focusWanted) return;
		if (Terminal is { } terminal)
		{
			_ = terminal.FocusInputAsync();
			return;
		}
		if (FocusManager.FindFirstFocusableElement(_viewport) is Control control)
			control.Focus(FocusState.Keyboard);
	}

	internal void CancelFocus() => _focusWanted = false;

	/// <summary>
	/// Attached to the pane's Loaded event and to each terminal's Loaded event. The retry is queued
	/// on the dispatcher and checks the flag again, since CancelFocus may clear it in between;
	/// KeyboardHeldElsewhere lets the host veto the retry.
	/// </summary>
	private void FocusWhenLoaded(object sender, RoutedEventArgs args)
	{
		if (!_focusWanted) return;
		DispatcherQueue.TryEnqueue(() =>
		{
			if (!_focusWanted) return;
			if (KeyboardHeldElsewhere?.Invoke() == true)
			{
				_focusWanted = false;
				return;
			}
			FocusInput();
		});
	}

	internal Func<bool>? KeyboardHeldElsewhere { get; set; }
	internal string? PreviewWarning { get; private set; }

	/// <summary>
	/// Builds a new page on every call and replaces the viewport content. With both a conversation
	/// and a loader, it shows a placeholder and FillTranscriptAsync fills the transcript later.
	/// </summary>
	internal void ShowPreview(Conversation? conversation, string? warning = null, Func<Task<string>>? loadBody = null)
	{
		_previewed = conversation;
		PreviewWarning = warning;
		var loading = conversation is not null && loadBody is not null;
		var page = new StackPanel
		{
			Spacing = 16,
			Padding = new Thickness(28, 24, 28, 24),
			MaxWidth = 900,
			HorizontalAlignment = HorizontalAlignment.Left,
		};
		page.ContextRequested += (_, args) =>
		{
			// A right-click on selectable transcript text keeps its own copy menu; anywhere else
			// on the page opens the pane menu.
			if (args.OriginalSource is TextBlock { IsTextSelectionEnabled: true }) return;
			args.Handled = true;
			ShowPaneMenu(page, args.TryGetPosition(page, out var point) ? point : null);
		};

		var heading = new Grid { ColumnSpacing = 14 };
		heading.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		heading.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		var tile = _theme.AgentTile(Descriptor.AgentId, 40);
		tile.VerticalAlignment = VerticalAlignment.Top;
		heading.Children.Add(tile);
		var titles = new StackPanel { Spacing = 4 };
		var title = _theme.Heading(DisplayName, 18);
		title.TextWrapping = TextWrapping.Wrap;
		title.TextTrimming = TextTrimming.None;
		titles.Children.Add(title);
		// Unsaved is checked first, then a session id, then shell, so an unsaved pane never reads
		// as a saved conversation.
		var summary = Descriptor.Unsaved
			? "New " + Theme.AgentName(Descriptor.AgentId) + " session · nothing has been saved in it yet, so Start session begins it again in this folder."
			: Descriptor.SessionId is not null
				? "Saved conversation · " + Theme.AgentName(Descriptor.AgentId) + " · " + Descriptor.SessionId
				: Descriptor.AgentId == "shell"
					? "A PowerShell terminal starts only when you choose Start terminal."
					: "This pane is not linked to a saved conversation. Choose Link to attach the exact session.";
		var caption = _theme.Caption(summary);
		caption.TextWrapping = TextWrapping.Wrap;
		caption.TextTrimming = TextTrimming.None;
		titles.Children.Add(caption);
		Grid.SetColumn(titles, 1);
		heading.Children.Add(titles);
		page.Children.Add(heading);

		var folder = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
		folder.Children.Add(Theme.Icon("\uE8B7", 14, _theme.TextTertiary));
		var folderText = _theme.MonoText(Descriptor.WorkingDirectory.Length > 0 ? Descriptor.WorkingDirectory : "Working folder unknown");
		folderText.TextWrapping = TextWrapping.Wrap;
		folderText.TextTrimming = TextTrimming.None;
		folderText.Foreground = _theme.Text;
		folder.Children.Add(folderText);
		page.Children.Add(folder);

		if (warning is not null)
			page.Children.Add(Banner(_theme.Danger, "\uE7BA", warning));
		// Ignored for unsaved panes; one fixed sentence is removed from the message before the
		// fresh-start explanation is added.
		if (HistoryMissing is { } missing && !Descriptor.Unsaved)
			page.Children.Add(Banner(_theme.Danger, "\uE7BA",
				missing.Replace(" No replacement conversation has been started.", "", StringComparison.Ordinal) +
				" Start new session here begins a new conversation in this folder under a new ID, so the missing one is left alone should its history come back.",
				760));
		// A conversation whose text was not fully indexed gets a warning that only part was
		// imported.
		if (conversation is { TextIndexed: false })
			page.Children.Add(Banner(_theme.Warning, "\uE946",
				(conversation.TextNote ?? "Only the first message was imported.") + " Resume still opens the exact conversation.", 760));

		// When the agent is off, the banner offers a button that raises TurnOnAgentRequested with
		// this agent id.
		var off = AgentOff;
		if (off)
		{
			var agent = Theme.AgentName(Descriptor.AgentId);
			var turnOn = Theme.TextButton("Turn on " + agent, null);
			turnOn.Click += (_, _) => TurnOnAgentRequested?.Invoke(Descriptor.AgentId);
			page.Children.Add(Banner(_theme.Warning, "\uE7BA",
				agent + " is off in Settings → Agents, so this conversation cannot be resumed until it is on.", trailing: turnOn));
		}

		var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
		// Shell and unsaved panes start fresh; every other pane resumes.
		var starts = Descriptor.AgentId == "shell" || Descriptor.Unsaved;
		var label = Descriptor.AgentId == "shell" ? "Start terminal" : Descriptor.Unsaved ? "Start session" : "Resume conversation";
		var busy = starts ? "Starting…" : "Resuming…";
		var launch = _theme.PrimaryButton(label, null);
		// Enabled unless the agent is off, and only for a fresh start or when a session id or
		// creation name exists to resume by.
		var launchable = !off && (starts || Descriptor.SessionId is not null || Descriptor.CreationName is not null);
		launch.IsEnabled = launchable;

		// Disables the button and shows the busy label for the whole flight; finally restores both
		// even on failure, and the error still reaches the caller.
		async Task ShowBusy(Task flight)
		{
			launch.IsEnabled = false;
			launch.Content = busy;
			try
			{
				await flight;
			}
			finally
			{
				launch.IsEnabled = launchable;
				launch.Content = label;
			}
		}

		// A page rebuilt during a resume that is already running shows that resume as busy too.
		if (_resuming.Current is { } current) _ = ShowBusy(current);
		launch.Click += async (_, _) => await ShowBusy(_resume(this));
		buttons.Children.Add(launch);
		if (LinkOffered)
		{
			var linkButton = Theme.TextButton("Link saved conversation…", null);
			linkButton.Click += async (_, _) => await _link(this);
			buttons.Children.Add(linkButton);
		}
		// FreshStart decides whether the "Start new session here" button appears; it stays
		// disabled while the agent is off.
		if (FreshStart.Offered(Descriptor, HistoryMissing is not null))
		{
			var fresh = Theme.TextButton("Start new session here",
				"A new " + Theme.AgentName(Descriptor.AgentId) + " session in " + Descriptor.WorkingDirectory + ", in this pane");
			fresh.IsEnabled = !off;
			fresh.Click += (_, _) => StartNewHereRequested?.Invoke(this);
			buttons.Children.Add(fresh);
		}
		page.Children.Add(buttons);
		page.Children.Add(_theme.Divider());

		// A shell or unsaved pane without a conversation gets an empty body, so no transcript
		// section is added at all.
		var body = loading
			? "Loading transcript…"
			: conversation?.Body ?? (Descriptor.AgentId == "shell" || Descriptor.Unsaved
				? ""
				: "The saved transcript appears here once the pane is linked to a conversation. Restoring this pane never starts an agent.");
		if (body.Length > 0)
		{
			// Panes whose text was not indexed label the text "First message", matching the banner
			// above.
			page.Children.Add(_theme.Eyebrow(conversation is { TextIndexed: false } ? "First message" : "Transcript"));
			var transcript = new TextBlock
			{
				Text = Bounded(body),
				IsTextSelectionEnabled = true,
				TextWrapping = TextWrapping.Wrap,
				Foreground = _theme.Text,
				FontFamily = Theme.Body,
				FontSize = 13,
				LineHeight = 20,
			};
			page.Children.Add(transcript);
			// Not awaited; FillTranscriptAsync swaps in the text when the loader finishes.
			if (loading) _ = FillTranscriptAsync(conversation!, transcript, loadBody!);
		}
		_viewport.Content = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
	}

	/// <summary>
	/// The third column exists only with a trailing element, and the right padding shrinks from 12
	/// to 8 to make room for it.
	/// </summary>
	private Border Banner(Brush edge, string glyph, string message, double? maxWidth = default, FrameworkElement? trailing = null)
	{
		var grid = new Grid { ColumnSpacing = 10 };
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		var icon = Theme.Icon(glyph, 14, edge);
		icon.VerticalAlignment = VerticalAlignment.Center;
		grid.Children.Add(icon);
		var text = _theme.BodyText(message, 13, 400);
		text.TextWrapping = TextWrapping.Wrap;
		text.TextTrimming = TextTrimming.None;
		text.VerticalAlignment = VerticalAlignment.Center;
		if (maxWidth is { } width) text.MaxWidth = width;
		Grid.SetColumn(text, 1);
		grid.Children.Add(text);
		if (trailing is not null)
		{
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			Grid.SetColumn(trailing, 2);
			grid.Children.Add(trailing);
		}
		return new Border
		{
			Background = _theme.Layer,
			BorderBrush = edge,
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(6),
			Padding = new Thickness(12, 8, trailing is null ? 12 : 8, 8),
			Child = grid,
		};
	}

	/// <summary>
	/// A body of 150,000 characters shows its first 120,000 followed by the note; 120,000 or fewer
	/// are shown whole.
	/// </summary>
	private static string Bounded(string body) =>
		body.Length <= TranscriptPreviewLimit
			? body
			: body.Substring(0, TranscriptPreviewLimit) + "\n\n[Preview limited to 120,000 characters; the full imported text remains searchable.]";

	/// <summary>
	/// A loader failure becomes a readable message instead of an exception. If another ShowPreview
	/// replaced the conversation meanwhile, the result is dropped. Otherwise the body is stored on
	/// _previewed so later rebuilds skip the loader, and the shown TextBlock is updated in place,
	/// or the preview is rebuilt if the page changed.
	/// </summary>
	private async Task FillTranscriptAsync(Conversation shown, TextBlock transcript, Func<Task<string>> loadBody)
	{
		string body;
		try
		{
			body = await loadBody();
		}
		catch (Exception error)
		{
			body = "The saved transcript could not be read: " + error.Message;
		}
		if (!ReferenceEquals(_previewed, shown)) return;
		_previewed = shown with { Body = body ?? "" };
		if (_viewport.Content is ScrollViewer { Content: StackPanel page } && page.Children.Contains(transcript))
			transcript.Text = Bounded(body ?? "");
		else
			RefreshPreview();
	}

	internal Task<bool> ResumeOnceAsync(Func<Task<bool>> resume) => _resuming.RunAsync(resume);

	/// <summary>
	/// Throws PaneStartedException when a terminal is running or a start is still in progress; when
	/// CurrentStart is null, the exception carries a placeholder start stamped with the current
	/// time.
	/// </summary>
	internal async Task StartAsync(TerminalLaunchRequest request, StartRequest origin, Func<bool>? mayStart = null)
	{
		if (IsRunning || _starting)
			throw new PaneStartedException(CurrentStart ?? new StartRequest("an earlier start", DateTimeOffset.UtcNow),
				IsRunning, Terminal?.ProcessId, Terminal?.ProcessStartedAt);
		_starting = true;
		CurrentStart = origin;
		AgentProcess = null;
		// Works on a copy of the caller's environment, so adding the pane variable leaves the
		// caller's dictionary unchanged.
		request = request with
		{
			Environment = new Dictionary<string, string>(request.Environment ?? new Dictionary<string, string>())
			{
				[PaneOrigin.PaneVariable] = Descriptor.AgentId == "claude" ? Descriptor.Id : null!,
			},
		};
		try
		{
			// Any previous terminal, for example one that has exited, is disposed before the new
			// view replaces it.
			if (Terminal is not null) await Terminal.DisposeAsync();
			var view = new TerminalView(_browserDirectory)
			{
				Neighbors = _neighbors,
				FileDropCaption = Descriptor.AgentId == "shell" ? "Paste path" : "Add to prompt",
				PetImages = _preferences.PetImages,
				FontFamily = _preferences.FontFamily,
				FontSize = _preferences.FontSize,
			};
			Terminal = view;
			view.Loaded += FocusWhenLoaded;
			// A new tracker keeps only the selection state; the ended-turn counter restarts
			// because TurnsEnded starts over on the new tracker.
			ExitedOnRequest = false;
			Presence = new PresenceTracker(Descriptor.AgentId, Presence.IsSelected);
			_turnsHeard = 0;
			// Input classified as typed by the user marks activity and, the first time, sets
			// TypedInto and redraws the pin; other input counts as sent to the program.
			view.Input += data =>
			{
				if (PresenceTracker.IsUserInput(data))
				{
					Presence.Input(DateTimeOffset.UtcNow);
					if (!TypedInto)
					{
						TypedInto = true;
						RenderPin();
					}
				}
				else
				{
					Presence.Sent(DateTimeOffset.UtcNow);
				}
			};
			// Events from a view that has since been replaced are ignored, so an old terminal's
			// exit cannot overwrite the new one's status.
			view.Exited += code =>
			{
				if (Terminal != view) return;
				ExitCode = code;
				SetStatus(PaneStatus.Exited, "Exited · " + code);
				Feed((tracker, now) => tracker.Exited(now));
			};
			view.Failed += exception =>
			{
				if (Terminal == view) SetStatus(PaneStatus.Failed, "Error: " + exception.Message);
			};
			// Output, bell, title and status reports all go through Feed, so each one also raises
			// PresenceChanged.
			view.Activity += age => Feed((tracker, now) => tracker.Output(now, age));
			view.Bell += () => Feed((tracker, now) => tracker.Bell(now));
			view.TitleChanged += title => Feed((tracker, now) => tracker.Title(title, now));
			view.StatusReported += body =>
			{
				// Reports that ProgramStatus cannot parse are ignored.
				if (ProgramStatus.Parse(body) is { } status)
					Feed((tracker, now) => tracker.Report(status, now));
			};
			view.ContextMenuRequested += ShowContextMenu;
			view.Shortcut += HandleShortcut;
			// If the clipboard write throws, the error shows in the status and the copy is neither
			// remembered nor announced.
			view.ProgramCopied += (text, sinceGesture) =>
			{
				if (Terminal != view) return;
				try
				{
					CopyToClipboard(text);
				}
				catch (Exception error)
				{
					SetStatus(Status, "Error: " + error.Message);
					return;
				}
				_programCopy = text;
				ProgramCopied?.Invoke(this, text, sinceGesture);
			};
			view.ProgramCopyRefused += length =>
			{
				if (Terminal == view) ProgramCopyRefused?.Invoke(this, length);
			};
			// Drop errors are caught here because nothing awaits this handler.
			view.Dropped += async dropped =>
			{
				if (Terminal != view) return;
				try
				{
					await PasteTextAsync(dropped);
				}
				catch (Exception error)
				{
					SetStatus(Status, "Error: " + error.Message);
				}
			};
			view.SearchResults += (index, count) => _find.SetResults(index, count);
			_viewport.Content = view;
			// A warning from an earlier failed start no longer applies once a new terminal takes
			// the viewport.
			PreviewWarning = null;
			RefreshLinkButton();
			SetStatus(PaneStatus.Starting, "Starting");
			try
			{
				await view.StartAsync(request, mayStart);
				await ApplyAppearanceAsync();
			}
			catch (Exception error) when (!view.IsRunning && error is not OperationCanceledException)
			{
				Terminal = null;
				CurrentStart = null;
				SetStatus(PaneStatus.Failed, "Error");
				RefreshLinkButton();
				ShowPreview(_previewed, "The terminal did not start: " + error.Message);
				try
				{
					await view.DisposeAsync();
				}
				catch (Exception disposal) when (disposal is not OutOfMemoryException)
				{
				}
				throw;
			}
			finally
			{
				// Runs on success and failure alike; only a view that is running and still current
				// marks the pane Running.
				if (view.IsRunning && Terminal == view) SetStatus(PaneStatus.Running, "Running");
			}
		}
		finally
		{
			// Cleared in the outer finally so a throw anywhere, including disposal of the old
			// terminal, allows a later start.
			_starting = false;
		}
	}

	/// <summary>
	/// The status text follows presence only while it is one of the three presence texts, so
	/// "Exiting…" or an error set while running is not overwritten.
	/// </summary>
	internal PaneState RefreshPresence(DateTimeOffset now)
	{
		PresenceState = Presence.State(now);
		if (Status == PaneStatus.Running && _state.Text is "Running" or "Working…" or "Needs you")
		{
			_state.Text = PresenceState switch
			{
				PaneState.Working => "Working…",
				PaneState.Blocked => "Needs you",
				_ => "Running",
			};
		}
		return PresenceState;
	}

	/// <summary>
	/// With TurnsEnded at 3 and 1 already heard, this returns true and records 3; the next call
	/// returns false until another turn ends.
	/// </summary>
	internal bool TakeEndedTurn()
	{
		var ended = Presence.TurnsEnded > _turnsHeard;
		_turnsHeard = Presence.TurnsEnded;
		return ended;
	}

	/// <summary>
	/// Does nothing until the terminal's Ready task has completed successfully.
	/// </summary>
	internal async Task ApplyAppearanceAsync()
	{
		if (Terminal is not { } terminal || !terminal.Ready.IsCompletedSuccessfully) return;
		await terminal.ApplyAppearanceAsync(_preferences);
	}

	/// <summary>
	/// The name's maximum width is the title width clamped to 24–180: 100 gives 100, 300 gives 180,
	/// 10 gives 24. Before layout the available width is 0 and the full folder is shown; once laid
	/// out, a column narrower than MinFolderRoom hides the path.
	/// </summary>
	private void FitPath()
	{
		var width = _titleArea.ActualWidth;
		var available = _pathColumn.ActualWidth;
		var folder = System.IO.Path.TrimEndingDirectorySeparator(Descriptor.WorkingDirectory);
		if (_lastFit == (width, available, folder)) return;
		_lastFit = (width, available, folder);
		if (width > 0)
		{
			var nameWidth = Math.Max(24, Math.Min(180, width));
			if (_name.MaxWidth != nameWidth) _name.MaxWidth = nameWidth;
		}
		// Paths.Fit receives a test that accepts a candidate only if its measured width fits the
		// column.
		var shown = available > 0 ? Paths.Fit(folder, candidate => PathWidth(candidate) <= available) : folder;
		if (_path.Text != shown) _path.Text = shown;
		_path.Visibility = width > 0 && available < MinFolderRoom ? Visibility.Collapsed : Visibility.Visible;
	}

	/// <summary>
	/// Measures with unlimited room to get the natural width. The cache is emptied when it holds
	/// more than 256 entries, so it grows to at most 257.
	/// </summary>
	private double PathWidth(string text)
	{
		if (_pathWidths.TryGetValue(text, out var width)) return width;
		_pathMeasure.Text = text;
		_pathMeasure.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
		width = _pathMeasure.DesiredSize.Width;
		if (_pathWidths.Count > 256) _pathWidths.Clear();
		_pathWidths[text] = width;
		return width;
	}

	/// <summary>
	/// Checks that the shown folder text is the best fit for the current room; it is false before
	/// layout. When hidden, the room must be below the minimum; if the full folder fits, it must be
	/// shown whole; otherwise the text must end with the folder's leaf and either fit or equal
	/// Paths.Shorten(folder, 1).
	/// </summary>
	internal bool PathFitsBest()
	{
		var folder = System.IO.Path.TrimEndingDirectorySeparator(Descriptor.WorkingDirectory);
		var available = _pathColumn.ActualWidth;
		if (_titleArea.ActualWidth <= 0) return false;
		if (_path.Visibility == Visibility.Collapsed) return available < MinFolderRoom;
		if (available <= 0) return false;
		if (PathWidth(folder) <= available) return _path.Text == folder;
		return _path.Text.EndsWith(Paths.Leaf(folder), StringComparison.Ordinal) &&
			(PathWidth(_path.Text) <= available || _path.Text == Paths.Shorten(folder, 1));
	}

	/// <summary>
	/// A changed session id or creation name clears HistoryMissing, since that warning described
	/// the previous identity. FitPath fits again because _lastFit includes the folder.
	/// </summary>
	internal void UpdateIdentity(SavedPane descriptor)
	{
		if (descriptor.SessionId != Descriptor.SessionId || descriptor.CreationName != Descriptor.CreationName)
			HistoryMissing = null;
		Descriptor = descriptor;
		RefreshName();
		RefreshFolderMark();
		FitPath();
		ToolTipService.SetToolTip(_path, descriptor.WorkingDirectory);
		_tileHost.Child = _theme.AgentTile(descriptor.AgentId, 14);
		RefreshLinkButton();
		UpdateFolderButton();
		RenderPin();
	}

	/// <summary>
	/// Checks the disk on every read, so a folder removed after start reads as null.
	/// </summary>
	internal string? FolderToOpen =>
		Descriptor.WorkingDirectory is { Length: > 0 } folder && Directory.Exists(folder) ? folder : null;

	/// <summary>
	/// Mirrors the button, which only requires a recorded folder; OpenFolder still reports one that
	/// no longer exists.
	/// </summary>
	internal bool CanOpenFolder => _folderButton.IsEnabled;

	private void UpdateFolderButton()
	{
		var known = Descriptor.WorkingDirectory.Length > 0;
		_folderButton.IsEnabled = known;
		_folderButton.Opacity = known ? 1 : 0.4;
	}

	/// <summary>
	/// A missing folder is reported in the status text without changing Status; only Win32Exception
	/// and InvalidOperationException from opening File Explorer are caught.
	/// </summary>
	internal void OpenFolder()
	{
		if (FolderToOpen is not { } folder)
		{
			SetStatus(Status, "Folder not found: " + Descriptor.WorkingDirectory);
			return;
		}
		try
		{
			Paths.OpenInExplorer(folder);
		}
		catch (Exception error) when (error is Win32Exception or InvalidOperationException)
		{
			SetStatus(Status, "Error: " + error.Message);
		}
	}

	internal void OpenFind()
	{
		if (Terminal is null) return;
		_find.Open();
	}

	/// <summary>
	/// Async void, so every error is caught and shown in the status. "paste-or-key" sends the raw
	/// control character U+0016, the byte Ctrl+V produces, when the clipboard gave nothing to
	/// paste; unknown names go to the host through Shortcut.
	/// </summary>
	private async void HandleShortcut(string name, string text)
	{
		try
		{
			switch (name)
			{
				case "find":
					OpenFind();
					break;
				case "copy":
					if (!string.IsNullOrEmpty(text)) CopyToClipboard(text);
					break;
				case "paste":
					await PasteFromClipboardAsync(false);
					break;
				case "paste-or-key":
					if (!await PasteFromClipboardAsync(false) && Terminal is not null)
						await Terminal.WriteAsync("\u0016");
					break;
				default:
					Shortcut?.Invoke(name);
					break;
			}
		}
		catch (Exception error)
		{
			SetStatus(Status, "Error: " + error.Message);
		}
	}

	/// <summary>
	/// Copy uses the program's copied text only when there is no selection and the request reports
	/// a program copy. With mouse reporting on and nothing to copy, the label hints at Shift+drag.
	/// When the menu closes, focus returns to the terminal if it still runs and no rename is open.
	/// </summary>
	private void ShowContextMenu(TerminalContextMenuRequest request)
	{
		if (Terminal is not { } terminal) return;
		var menu = new MenuFlyout();
		var programCopy = !request.HasSelection && request.ProgramCopied ? _programCopy : null;
		var canCopy = request.HasSelection || programCopy is not null;
		AddItem(menu, canCopy || !request.MouseReporting ? "Copy" : "Copy (Shift+drag to select)", "\uE8C8", canCopy, async () =>
		{
			var text = programCopy ?? await terminal.GetSelectionAsync();
			if (text.Length > 0) CopyToClipboard(text);
			await terminal.FocusInputAsync();
		});
		AddItem(menu, "Paste", "\uE77F", true, () => PasteFromClipboardAsync(false));
		AddItem(menu, "Paste as path", "\uE8B7", true, () => PasteFromClipboardAsync(true));
		menu.Items.Add(new MenuFlyoutSeparator());
		AddItem(menu, "Find…", "\uE721", true, () =>
		{
			OpenFind();
			return Task.CompletedTask;
		});
		AddItem(menu, "Clear scrollback", "\uE894", true, async () =>
		{
			await terminal.ClearAsync();
			await terminal.FocusInputAsync();
		});
		AddItem(menu, "Open folder in File Explorer", "\uE838", CanOpenFolder, () =>
		{
			OpenFolder();
			return Task.CompletedTask;
		}, "Ctrl+Shift+E");
		menu.Items.Add(new MenuFlyoutSeparator());
		AddPaneItems(menu);
		menu.Closed += async (_, _) =>
		{
			if (IsRunning && Editor is null) await terminal.FocusInputAsync();
		};
		menu.ShowAt(terminal, new FlyoutShowOptions { Position = new Point(request.X, request.Y) });
	}

	/// <summary>
	/// No menu while a rename is open, so the editor keeps focus.
	/// </summary>
	private void ShowPaneMenu(FrameworkElement at, Point? position)
	{
		if (Editor is not null) return;
		var menu = new MenuFlyout();
		AddItem(menu, "Open folder in File Explorer", "\uE838", CanOpenFolder, () =>
		{
			OpenFolder();
			return Task.CompletedTask;
		}, "Ctrl+Shift+E");
		menu.Items.Add(new MenuFlyoutSeparator());
		AddPaneItems(menu);
		menu.ShowAt(at, position is { } point ? new FlyoutShowOptions { Position = point } : new FlyoutShowOptions());
	}

	/// <summary>
	/// Split items are built fresh and checked against the current size. ExtendingMenu lets the
	/// host insert items after "Move pane to new tab". The duplicate entry is left out while the
	/// agent is off, and both pin entries are disabled when the pane is not pinnable.
	/// </summary>
	private void AddPaneItems(MenuFlyout menu)
	{
		AddItem(menu, "Rename pane…", "\uE8AC", true, () =>
		{
			BeginRename();
			return Task.CompletedTask;
		}, "F2");
		var right = SplitItem(PaneSplit.Columns);
		var down = SplitItem(PaneSplit.Rows);
		RefreshSplitItems(right, down);
		menu.Items.Add(right);
		menu.Items.Add(down);
		menu.Items.Add(KeepEvenItem());
		AddItem(menu, IsZoomed ? "Zoom out" : "Zoom pane", IsZoomed ? "\uE73F" : "\uE740", true, () =>
		{
			ZoomRequested?.Invoke(this);
			return Task.CompletedTask;
		}, "Ctrl+Shift+Z");
		AddItem(menu, "Move pane to new tab", "\uE8A7", CanMoveOut, () =>
		{
			MoveOutRequested?.Invoke(this);
			return Task.CompletedTask;
		});
		ExtendingMenu?.Invoke(this, menu);
		if (!AgentOff)
		{
			AddItem(menu, "New " + Theme.AgentName(Descriptor.AgentId) + " session in this folder", "\uE710", true, () =>
			{
				DuplicateRequested?.Invoke(this);
				return Task.CompletedTask;
			});
		}
		var pinnable = CanPin;
		// The label reads "Unpin" only when the pane is pinnable and pinned.
		var pinned = pinnable && IsPinned;
		AddItem(menu, pinned ? "Unpin pane" : "Pin pane", pinned ? Theme.UnpinGlyph : Theme.PinGlyph, pinnable, () =>
		{
			PinRequested?.Invoke(this);
			return Task.CompletedTask;
		});
		AddItem(menu, "Pin and close pane", Theme.PinGlyph, pinnable, () =>
		{
			PinAndCloseRequested?.Invoke(this);
			return Task.CompletedTask;
		});
		AddItem(menu, "Close pane", "\uE711", true, () =>
		{
			CloseRequested?.Invoke(this);
			return Task.CompletedTask;
		}, "Ctrl+Shift+W");
	}

	/// <summary>
	/// Errors from the action, synchronous or awaited, are shown in the status text instead of
	/// escaping the click handler.
	/// </summary>
	private MenuFlyoutItem AddItem(MenuFlyout menu, string text, string glyph, bool enabled, Func<Task> action, string? accelerator = null)
	{
		var item = new MenuFlyoutItem
		{
			Text = text,
			Icon = new FontIcon { Glyph = glyph, FontFamily = Theme.Icons },
			IsEnabled = enabled,
		};
		if (accelerator is not null) item.KeyboardAcceleratorTextOverride = accelerator;
		item.Click += async (_, _) =>
		{
			try
			{
				await action();
			}
			catch (Exception error)
			{
				SetStatus(Status, "Error: " + error.Message);
			}
		};
		menu.Items.Add(item);
		return item;
	}

	/// <summary>
	/// LastCopied changes only after the clipboard write returns without throwing.
	/// </summary>
	private void CopyToClipboard(string text)
	{
		ClipboardWrite.SetText(text);
		LastCopied = text;
	}

	/// <summary>
	/// Copied files take priority over text and are joined as paths; with asPath the trimmed text
	/// is quoted. Nothing to paste refocuses and returns false, which lets "paste-or-key" send the
	/// control byte instead. True means text was passed on, even if the confirmation later drops
	/// it.
	/// </summary>
	private async Task<bool> PasteFromClipboardAsync(bool asPath)
	{
		if (Terminal is not { } terminal) return false;
		var content = await Win32Clipboard.ReadAsync();
		string? paste = null;
		if (content.Files.Count > 0)
			paste = PathPaste.Join(content.Files);
		else if (content.Text is { } text)
			paste = asPath ? PathPaste.Quote(text.Trim()) : text;
		if (string.IsNullOrEmpty(paste))
		{
			await terminal.FocusInputAsync();
			return false;
		}
		await PasteTextAsync(paste);
		return true;
	}

	/// <summary>
	/// Shell pastes are trimmed when they hold a single line and may need confirmation when they
	/// span lines. The terminal is compared again after the await, so a paste confirmed after a
	/// restart does not go to the new terminal; focus returns to the input either way.
	/// </summary>
	internal async Task PasteTextAsync(string text)
	{
		if (Terminal is not { } terminal) return;
		var paste = ClipboardText.ForPaste(text);
		if (Descriptor.AgentId == "shell")
		{
			paste = ClipboardText.TrimSingleLine(paste);
			if (_preferences.ConfirmMultiLinePaste && ClipboardText.IsMultiLine(paste) && !await _confirmPaste(paste))
				paste = "";
		}
		if (paste.Length > 0 && Terminal == terminal) await terminal.PasteAsync(paste);
		await terminal.FocusInputAsync();
	}

	/// <summary>
	/// Runs SendExitAsync under _exit, with the caller's time budget.
	/// </summary>
	internal Task<bool> TryExitAsync(TimeSpan budget) => _exit.RunAsync(() => SendExitAsync(budget));

	internal bool ExitedOnRequest { get; private set; }
	internal bool Closing { get; set; }

	/// <summary>
	/// Returns true when nothing is running and false when the agent has no exit sequence.
	/// "Exiting…" is shown while Status stays Running, so RefreshPresence leaves the text alone.
	/// Write errors report whether the process has stopped; an exit that failed while the process
	/// still runs restores "Running".
	/// </summary>
	private async Task<bool> SendExitAsync(TimeSpan budget)
	{
		if (Terminal is not { } terminal || !IsRunning) return true;
		if (AgentExit.For(Descriptor.AgentId) is not { } exit) return false;
		SetStatus(PaneStatus.Running, "Exiting…");
		bool exited;
		try
		{
			exited = await exit.SendAsync(terminal.WriteAsync, terminal.WaitForExitAsync, budget);
		}
		catch (Exception error) when (error is System.IO.IOException or ObjectDisposedException or InvalidOperationException)
		{
			if (IsRunning) SetStatus(PaneStatus.Running, "Running");
			return !IsRunning;
		}
		if (!exited && IsRunning) SetStatus(PaneStatus.Running, "Running");
		ExitedOnRequest = exited;
		return exited;
	}

	/// <summary>A word for the header's status, such as why a start waits; the status stays.</summary>
	internal void ShowStatusText(string text) => SetStatus(Status, text);

	/// <summary>
	/// Every call raises StatusChanged, even when status and text are unchanged.
	/// </summary>
	private void SetStatus(PaneStatus status, string text)
	{
		Status = status;
		_state.Text = text;
		_dot.Fill = status switch
		{
			PaneStatus.Running => _chrome.HeaderSuccess,
			PaneStatus.Failed => _theme.Danger,
			PaneStatus.Starting => _chrome.HeaderWarning,
			_ => _theme.Neutral,
		};
		StatusChanged?.Invoke();
	}

	/// <summary>
	/// Disposes only the current terminal; a pane with no terminal does nothing.
	/// </summary>
	public async ValueTask DisposeAsync()
	{
		if (Terminal is not null) await Terminal.DisposeAsync();
	}

	/// <summary>
	/// Each event is stamped with the current UTC time, and PresenceChanged follows every one.
	/// </summary>
	private void Feed(Action<PresenceTracker, DateTimeOffset> feed)
	{
		feed(Presence, DateTimeOffset.UtcNow);
		PresenceChanged?.Invoke(this);
	}
}
