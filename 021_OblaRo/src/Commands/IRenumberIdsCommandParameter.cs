namespace OblaRo.Commands;

/// <summary>
/// Represents necessary parameters for a command to renumber record IDs.
/// </summary>
public interface IRenumberIdsCommandParameter : IRecordCommandParameter, IHasRecords
{
    /// <summary>
    /// Gets the starting ID number.
    /// </summary>
    int? StartingId { get; }
}
