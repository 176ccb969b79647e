/*
 * Two split orientations, with Columns as the zero default value.
 */
namespace Sic.Core.State;

public enum PaneSplit
{
    Columns = 0,
    Rows = 1,
}
