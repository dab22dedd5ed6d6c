using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.ViewModels;

/// <summary>
/// Represents a view-model of a media bar.
/// </summary>
/// <remarks>
/// The media bar displays the available media, and content described by the current active
/// case. Along the top item, there are several tabs:
/// 
/// - Documents: Displays the documents that are contained in the active case
/// - Timeline Scripts: Displays the timeline scripts that are contained in the active case
/// - Models: Displays the 3-D models that are contained in the active case. 
/// </remarks>
public interface IMediaBarViewModel : IDockableViewModel
{
    /// <summary>
    /// Gets a collection of all the sidebars that can be displayed in the media bar.
    /// </summary>
    ObservableList<IMediaSidebarViewModel> Sidebars { get; }

    /// <summary>
    /// Gets the currently active media content in the media bar.
    /// </summary>
    IMediaTreeViewModel ActiveContent { get; }

    /// <summary>
    /// Gets the documents tab view-model hosted by this media bar.
    /// </summary>
    IDocumentsTabViewModel DocumentsTabModel { get; }

    /// <summary>
    /// Gets the timeline scripts tab view-model hosted by this media bar.
    /// </summary>
    ITimelineScriptsTabViewModel TimelineScriptsTabModel { get; }

    /// <summary>
    /// Gets the models tab view-model hosted by this media bar.
    /// </summary>
    IModelsTabViewModel ModelsTabModel { get; }

    /// <summary>
    /// Returns the currently selected records.
    /// </summary>
    IReadOnlyList<ICaseRecord> GetSelectedRecords();
} // interface IMediaBarViewModel
