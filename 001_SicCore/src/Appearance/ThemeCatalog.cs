/*
 * Defines the plain, settable shapes a theme is read into. A ThemeFile holds identity, optional
 * flags, a ThemeChrome of named interface color slots and a TerminalScheme of terminal colors.
 * ThemeProblem pairs a file with an error message. The types hold data only, with no validation or
 * defaults.
 */
namespace Sic.Core.Appearance;

/// <summary>
/// Light, Mica and SystemAccent are nullable, so a file can leave a flag unset as distinct from
/// false. Family and DisplayFont may be absent too.
/// </summary>
public sealed class ThemeFile
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string? Family { get; set; }
    public bool? Light { get; set; }
    public bool? Mica { get; set; }
    public bool? SystemAccent { get; set; }
    public string? DisplayFont { get; set; }
    public ThemeChrome Chrome { get; set; }
    public TerminalScheme Terminal { get; set; }
}

public sealed class ThemeChrome
{
    public string Base { get; set; }
    public string Rail { get; set; }
    public string RailText { get; set; }
    public string Panel { get; set; }
    public string Layer { get; set; }
    public string Hover { get; set; }
    public string Pressed { get; set; }
    public string Stroke { get; set; }
    public string StrokeStrong { get; set; }
    public string Text { get; set; }
    public string TextSecondary { get; set; }
    public string TextTertiary { get; set; }
    public string Accent { get; set; }
    public string AccentText { get; set; }
    public string AccentSoft { get; set; }
    public string Success { get; set; }
    public string Warning { get; set; }
    public string Danger { get; set; }
    public string Neutral { get; set; }
}

/// <summary>
/// Holds background, foreground, cursor and selection colors, followed by the eight normal and
/// eight bright ANSI colors, all stored as strings.
/// </summary>
public sealed class TerminalScheme
{
    public string Name { get; set; }
    public string Background { get; set; }
    public string Foreground { get; set; }
    public string CursorColor { get; set; }
    public string SelectionBackground { get; set; }
    public string Black { get; set; }
    public string Red { get; set; }
    public string Green { get; set; }
    public string Yellow { get; set; }
    public string Blue { get; set; }
    public string Purple { get; set; }
    public string Cyan { get; set; }
    public string White { get; set; }
    public string BrightBlack { get; set; }
    public string BrightRed { get; set; }
    public string BrightGreen { get; set; }
    public string BrightYellow { get; set; }
    public string BrightBlue { get; set; }
    public string BrightPurple { get; set; }
    public string BrightCyan { get; set; }
    public string BrightWhite { get; set; }
}

/// <summary>
/// Records which file failed and the reason, as text.
/// </summary>
public sealed record ThemeProblem(string File, string Error);
