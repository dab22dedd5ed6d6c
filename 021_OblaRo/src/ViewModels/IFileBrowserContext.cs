using OblaRo.IO;
using OblaRo.Threading;

namespace OblaRo.ViewModels;

/// <summary>
/// Represents the view-model context for browsing files.
/// </summary>
public interface IFileBrowserContext : ITreeContext<IFilesystemRootViewModel, IFilesystemItem, IFilesystemItemViewModel>
{
    /// <summary>
    /// Factory method to create a filesystem item from a path.
    /// </summary>
    /// <param name="path">The path to create the filesystem item from.</param>
    /// <returns>The created filesystem item.</returns>
    IFilesystemItem CreateFilesystemItem(string path);

    /// <summary>
    /// Gets the filesystem root.
    /// </summary>
    IFilesystemItem FilesystemRoot { get; }

    /// <summary>
    /// Gets the work operation that loads files and folders.
    /// </summary>
    WorkOperation LoadFilesOp { get; }
}
