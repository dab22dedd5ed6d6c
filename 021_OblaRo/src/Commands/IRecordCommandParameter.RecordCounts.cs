using OblaRo.Data;

namespace OblaRo.Commands;

/// <summary>
/// Represents required parameters for commands that act upon records.
/// </summary>
public partial interface IRecordCommandParameter : IHasRecords
{
    /// <summary>
    /// Gets the minimum number of records required for the command. Defaults to 1.
    /// </summary>
    int MinCount { get; }

    /// <summary>
    /// Gets the maximum number of records allowed for the command. Defaults to <c>int.MaxValue</c>.
    /// </summary>
    int MaxCount { get; }
}
