/*
 * Three context levels, numbered from Comfortable at zero to Near.
 */
namespace Sic.Core.Limits;

public enum ContextState
{
    Comfortable = 0,
    Filling = 1,
    Near = 2,
}
