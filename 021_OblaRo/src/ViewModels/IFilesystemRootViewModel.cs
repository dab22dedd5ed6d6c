using OblaRo.Models;

namespace OblaRo.ViewModels;

/// <summary>
/// Represents a view-model of a filesystem root item in the tree of files and folders.
/// </summary>
public interface IFilesystemRootViewModel : IFilesystemItemViewModel, ITreeRootViewModel
{
    /// <summary>
    /// Expands the view-model along the given path.
    /// </summary>
    /// <param name="path">Full path of a folder to be expanded.</param>
    /// <returns>A task that completes when expansion is done.</returns>
    Task<IFilesystemItemViewModel> ExpandPath(string path);
} // interface IFilesystemRootViewModel
