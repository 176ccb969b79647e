/*
 * Flags enum where Both equals PowerShell | Agent, combining values bitwise.
 */
namespace Sic.Core.Shell;

[Flags]
public enum SetupGap
{
    None = 0,
    PowerShell = 1,
    Agent = 2,
    Both = 3,
}
