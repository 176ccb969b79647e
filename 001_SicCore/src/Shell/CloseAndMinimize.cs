namespace Sic.Core.Shell;

/// <summary>
/// What the close button and the minimize button do: both send the window to the tray,
/// only close does, or neither does.
/// </summary>
public static class CloseAndMinimize
{
    /// <summary>Both send the window to the tray.</summary>
    public const string Tray = "tray";
    /// <summary>Close sends the window to the tray, minimize to the taskbar.</summary>
    public const string CloseToTray = "close-to-tray";
    /// <summary>Close quits, minimize goes to the taskbar.</summary>
    public const string Quit = "quit";

    /// <summary>Anything unrecognised, the empty default included, is <see cref="Tray"/>.</summary>
    public static string Normalize(string? choice) => choice?.Trim().ToLowerInvariant() switch
    {
        CloseToTray => CloseToTray,
        Quit => Quit,
        _ => Tray,
    };

    /// <summary>Whether the close button sends the window to the tray.</summary>
    public static bool ClosesToTray(string? choice) => Normalize(choice) != Quit;

    /// <summary>Whether minimizing sends the window to the tray; otherwise it goes to the taskbar as usual.</summary>
    public static bool MinimizesToTray(string? choice) => Normalize(choice) == Tray;

    /// <summary>The menu's label for each choice.</summary>
    public static string Label(string? choice) => Normalize(choice) switch
    {
        CloseToTray => "Close to tray, minimize to taskbar",
        Quit => "Close quits, minimize to taskbar",
        _ => "Close and minimize to tray",
    };

    /// <summary>The stored value written next to each menu label.</summary>
    public static IReadOnlyList<string> Choices { get; } = [Tray, CloseToTray, Quit];
}
