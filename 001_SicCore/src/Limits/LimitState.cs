/*
 * Five limit levels, with Unknown as the zero default value.
 */
namespace Sic.Core.Limits;

public enum LimitState
{
    Unknown = 0,
    OnPace = 1,
    Ahead = 2,
    Near = 3,
    Reached = 4,
}
