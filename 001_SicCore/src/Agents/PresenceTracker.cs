/*
 * Tracks one pane's presence by folding timed events into a few flags. Each event method calls
 * Update before changing anything, so a transition is judged at the new time against the old
 * inputs, and again afterwards when the change can flip working. Update decides working from a
 * program report first, then the title, then output within QuietAfter. On a fall from working it
 * may raise attention and count TurnsEnded, and State ranks the result for display.
 */
namespace Sic.Core.Agents;

/// <summary>
/// The presence state machine of one pane, driven by its output, input, title, bell and
/// status reports. Output means working; the agent going quiet out of view after a turn
/// that ran at least <see cref="MinimumTurn"/> raises attention and counts an ended turn.
/// </summary>
public sealed class PresenceTracker(string agentId, bool selected = true)
{
    public static readonly TimeSpan EchoWindow = TimeSpan.FromMilliseconds(250);
    public static readonly TimeSpan QuietAfter = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan MinimumTurn = TimeSpan.FromSeconds(5);

    private DateTimeOffset? _lastOutput;
    private DateTimeOffset? _lastInput;
    private DateTimeOffset? _lastSent;
    private bool? _titleWorking;
    private bool _working;
    private bool _attention;
    private ProgramState? _reported;
    public string? BlockedKind { get; private set; }
    public int TurnsEnded { get; private set; }
    private bool _ended;
    /// <summary>
    /// Set by Input and cleared on every working-to-quiet transition, so one burst of typing counts
    /// at most one turn.
    /// </summary>
    private bool _inputSinceRest;
    /// <summary>
    /// Never cleared: once the user has typed, any unseen fall from working can raise attention.
    /// </summary>
    private bool _typed;

    public bool IsSelected { get; private set; } = selected;

    /// <summary>
    /// The state last reported by the program itself, or null when the program has to be
    /// read from its title and screen.
    /// </summary>
    public ProgramState? Reported => _reported;

    /// <summary>
    /// Whether a read from this pane's own input is a user typing, as opposed to the pane
    /// answering on its own (a terminal query, whose first byte is ESC).
    /// </summary>
    public static bool IsUserInput(string data) => data.Length > 0 && data[0] != '\u001b';

    public void Output(DateTimeOffset now, TimeSpan age = default)
    {
        // Example of the echo drop: Input at t=0, then Output at t=0.1 while idle is dropped, and
        // Output at t=0.3 starts working.
        Update(now);
        // The age is how long before now the output happened.
        var when = now - age;
        // Drop the first ~250 ms of output right after typing: terminals echo keystrokes as
        // output before the agent does any work.
        if (!_working && _lastSent is { } sent && when >= sent && when - sent < EchoWindow) return;
        // _lastOutput only moves forward, so late output with a large age cannot pull the quiet
        // timer back.
        if (_lastOutput is not { } last || when > last) _lastOutput = when;
        Update(now);
    }

    public void Input(DateTimeOffset now)
    {
        Update(now);
        // Input also sets _lastSent, so typed keys get the echo window; Sent sets only the window
        // and does not mark input for turn counting.
        _lastInput = _lastSent = now;
        _inputSinceRest = _typed = true;
    }

    public void Sent(DateTimeOffset now)
    {
        Update(now);
        _lastSent = now;
    }

    public void Title(string title, DateTimeOffset now)
    {
        Update(now);
        // Null when the title says nothing, and the screen fallback then decides.
        _titleWorking = AgentTitles.Working(agentId, title);
        Update(now);
    }

    public void Bell(DateTimeOffset now)
    {
        Update(now);
        // A bell in view, or after the program exited, raises nothing.
        if (!IsSelected && !_ended) _attention = true;
    }

    public void Report(ProgramStatus status, DateTimeOffset now)
    {
        Update(now);
        if (status.Id is not null) return; // a live connection owns this report
        var previous = _reported;
        if (status.State == ProgramState.Clear)
        {
            // Clear hands the pane back to its title and screen.
            _reported = null;
            BlockedKind = null;
            Update(now);
            return;
        }
        // A finish reported while the pane is in view is already seen.
        _reported = status.State is ProgramState.Done or ProgramState.Error && IsSelected
            ? ProgramState.Idle
            : status.State;
        BlockedKind = _reported == ProgramState.Blocked ? status.Kind : null;
        // TurnsEnded is sampled before Update, so a turn the update already counted is not counted
        // again for the same Blocked report.
        var turns = TurnsEnded;
        Update(now);
        // Becoming blocked out of view ends a turn, unless the update already counted one.
        if (_reported == ProgramState.Blocked && previous != ProgramState.Blocked
            && TurnsEnded == turns && !IsSelected && !_ended && agentId != "shell")
            TurnsEnded++;
    }

    public void Selected(bool selected, DateTimeOffset now)
    {
        Update(now);
        IsSelected = selected;
        if (!selected) return;
        _attention = false;
        // Selecting a finished terminal reads as acknowledging that status.
        if (_reported is ProgramState.Done or ProgramState.Error) _reported = ProgramState.Idle;
    }

    public void Exited(DateTimeOffset now)
    {
        Update(now);
        // A program that exits mid-work or while blocked shows idle. A reported Done or Error
        // stays, and then no attention is raised because the finish shows itself.
        if (_reported is ProgramState.Working or ProgramState.Blocked)
        {
            _reported = ProgramState.Idle;
            BlockedKind = null;
        }
        if (!_ended && !IsSelected && _reported is not (ProgramState.Done or ProgramState.Error)) _attention = true;
        _ended = true;
        Update(now);
    }

    // A block outranks attention, which outranks a reported finish.
    public PaneState State(DateTimeOffset now)
    {
        // Example: a pane with attention and a reported Done shows Attention; Selected(true)
        // clears attention and turns Done into Idle, after which it shows Working or Idle.
        Update(now);
        return _reported == ProgramState.Blocked
            ? PaneState.Blocked
            : _attention
                ? PaneState.Attention
                : _reported == ProgramState.Error
                    ? PaneState.Error
                    : _reported == ProgramState.Done ? PaneState.Done : _working ? PaneState.Working : PaneState.Idle;
    }

    private void Update(DateTimeOffset now)
    {
        // A reported state outranks the title, and the title outranks the screen.
        var working = !_ended && (_reported is { } state ? state == ProgramState.Working :
            _titleWorking ?? (_lastOutput is { } output && now - output < QuietAfter));
        // Turn rule, traced: Input at t=0, output until t=7, Update at t=10 sees 10-7 ≥ QuietAfter
        // and stops working. The quiet moment is 7, and 7-0 ≥ MinimumTurn, so an unselected
        // non-shell pane counts a turn. Had output stopped at t=4, 4-0 < 5 and nothing is counted.
        if (_working && !working)
        {
            // A reported block or finish shows its own state and needs no attention.
            var reportedEnd = _reported is ProgramState.Blocked or ProgramState.Done or ProgramState.Error;
            if (!IsSelected && _typed && !reportedEnd) _attention = true;
            // With a report or title in charge, the turn is measured up to now; otherwise it ends
            // at the last output, when the screen went quiet.
            var quietAt = _reported is not null || _titleWorking is not null ? now : _lastOutput ?? now;
            var turnEnded = reportedEnd
                ? _reported == ProgramState.Blocked || _inputSinceRest
                : _inputSinceRest && _lastInput is { } input && quietAt - input >= MinimumTurn;
            if (turnEnded && !_ended && !IsSelected && agentId != "shell") TurnsEnded++;
            _inputSinceRest = false;
        }
        _working = working;
    }
}
