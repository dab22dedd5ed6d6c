namespace OblaRo.ViewModels.MediaTrees;

/// <summary>
/// Represents the options for showing media records.
/// </summary>
[Flags]
public enum MediaSidebarOptions
{
    /// <summary>
    /// Selected record flag.
    /// </summary>
    SelectedRecordFlag = 1,

    /// <summary>
    /// New sidebar flag.
    /// </summary>
    NewSidebarFlag = 2,


    /// <summary>
    /// Shows all records in an existing sidebar.
    /// </summary>
    AllRecordsInPreviousSidebar
        = 0,

    /// <summary>
    /// Shows all records in a new sidebar.
    /// </summary>
    AllRecordsInNewSidebar
        = NewSidebarFlag,

    /// <summary>
    /// Shows selected record in a existing sidebar.
    /// </summary>
    SelectedRecordInPreviousSidebar
        = SelectedRecordFlag,

    /// <summary>
    /// Shows selected recordd in a new sidebar.
    /// </summary>
    SelectedRecordInNewSidebar
        = SelectedRecordFlag | NewSidebarFlag
};
