using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Commands;

/// <summary>
/// Represents the necessary parameters to register media files.
/// </summary>
public interface IRegisterMediaParameter
{
    /// <summary>
    /// Gets the paths to the media to register. The parameter can be a path to a file or
    /// folder. For folders, the operation is recursive, finding media files at all depths.
    /// </summary>
    IReadOnlyArray<string> Paths { get; }

    /// <summary>
    /// Gets the notebook to add the media files to.
    /// </summary>
    Notebook AddToDestinationNotebook { get; }

    /// <summary>
    /// Gets the index to add the media files to in the destination notebook.
    /// </summary>
    int AddToDestinationAtIndex { get; }

    /// <summary>
    /// Gets the setting that determines if notebooks above the destination notebook should be
    /// created if they do not exist.
    /// </summary>
    bool CreateNotebooks { get; }
}
