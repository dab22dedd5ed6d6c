/*
 * Dockable media tree contract that reloads asynchronously from case records and carries a
 * settable add caption and add flags.
 */
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.ViewModels.MediaTrees;

public interface IMediaSidebarViewModel : IMediaTreeViewModel, IDockableViewModel
{
    /// <summary>
    /// Both flags default to false, so Reload(records) takes the default path for each.
    /// </summary>
    Task Reload(IReadOnlyArray<ICaseRecord> records, bool showAllRecords = false, bool doNotExpandSingle = false);

    string? AddCaption { get; set; }

    bool CanAdd { get; set; }

    bool IsAddEnabled { get; set; }
}
