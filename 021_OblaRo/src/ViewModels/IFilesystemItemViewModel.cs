using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.ViewModels;

/// <summary>
/// Represents a view-model of a filesystem item in the tree of files and folders.
/// </summary>
public interface IFilesystemItemViewModel : ITreeItemViewModel, ISelectable
{
    /// <summary>
    /// Gets or sets whether files are shown in the tree item.
    /// </summary>
    bool ShowFiles { get; set; }

    /// <summary>
    /// Gets or sets whether folders are shown in the tree item.
    /// </summary>
    bool ShowFolders { get; set; }

    /// <summary>
    /// Gets or sets the filesystem item that this item model is bound to.
    /// </summary>
    IFilesystemItem Item { get; set; }

    /// <summary>
    /// Adds a reference child item to the filesystem item.
    /// </summary>
    /// <param name="child">The child filesystem item to add.</param>
    /// <param name="status">The execution status used to track the add operation.</param>
    /// <returns>A task that completes when the child has been added to the tree.</returns>
    Task AddItemChild(IFilesystemItem child, IExecutionStatus status);
} // interface IFilesystemItemViewModel
