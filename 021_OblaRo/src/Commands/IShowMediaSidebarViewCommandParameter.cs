using OblaRo.Settings;

namespace OblaRo.Commands;

/// <summary>
/// Represents the necessary parameters to show the media sidebar.
/// </summary>
public interface IShowMediaSidebarViewCommandParameter : IRecordCommandParameter, IHasRecords
{
    /// <summary>
    /// Gets a value indicating whether all records should be shown. Defaults to <c>false</c>
    /// and only show records that the media tree filter is set to filter on.
    /// </summary>
    bool ShowAllRecords { get; }

    /// <summary>
    /// Gets setting overrides.
    /// </summary>
    MediaTreeSettings Settings { get; }
}
