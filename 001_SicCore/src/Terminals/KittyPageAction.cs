/*
 * Internal three-value action, with None as the zero default value.
 */
namespace Sic.Core.Terminals;

internal enum KittyPageAction
{
    None = 0,
    Image = 1,
    Delete = 2,
}
