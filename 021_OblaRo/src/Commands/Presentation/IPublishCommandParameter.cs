namespace OblaRo.Commands.Presentation;

/// <summary>
/// Represents the parameter for the publish document command.
/// </summary>
public interface IPublishCommandParameter : IRecordCommandParameter, IHasRecords
{
    /// <summary>
    /// Gets a value indicating whether a single pane should be published as full size. False
    /// will publish full size to the program or secondary display and as thumbnails to pane
    /// preview.
    /// </summary>
    bool PublishSinglePaneAsFull { get; }

    /// <summary>
    /// Gets a value indicating whether find records should be called if none are supplied.
    /// </summary>
    bool FindRecordsIfNone { get; }
}
