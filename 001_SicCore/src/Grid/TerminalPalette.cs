/*
 * The colours the agent draws inside the terminal, each a "RRGGBB" hex: the four surface colours,
 * then the eight normal and eight bright ANSI colours.
 */
namespace Sic.Core.Grid;

public sealed record TerminalPalette(
    string Background, string Foreground, string Cursor, string Selection,
    string Black, string Red, string Green, string Yellow, string Blue, string Magenta, string Cyan, string White,
    string BrightBlack, string BrightRed, string BrightGreen, string BrightYellow,
    string BrightBlue, string BrightMagenta, string BrightCyan, string BrightWhite);
