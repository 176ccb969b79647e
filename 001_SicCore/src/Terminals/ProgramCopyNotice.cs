/*
 * Three notice levels, with None as the zero default value.
 */
namespace Sic.Core.Terminals;

public enum ProgramCopyNotice
{
    None = 0,
    Brief = 1,
    Held = 2,
}
