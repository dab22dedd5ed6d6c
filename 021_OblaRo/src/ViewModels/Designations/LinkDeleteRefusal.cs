/*
 * An internal set of values naming why a link delete is refused.
 */
namespace OblaRo.ViewModels.Designations;

internal enum LinkDeleteRefusal
{
    None,

    DeleteInFlight,

    RowsJustMoved,
}
