namespace OblaRo.Commands;

/// <summary>
/// Represents necessary parameters for a command to rotate pages of a published document.
/// </summary>
public interface IRotatePagesCommandParameter : IRecordCommandParameter, IHasRecords
{
    /// <summary>
    /// Gets the number of degrees to rotate the pages of a published document.
    /// </summary>
    float? DegreesClockwise { get; }
}
