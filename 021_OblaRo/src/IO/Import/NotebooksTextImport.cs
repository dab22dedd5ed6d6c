using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo.IO.Import;

/// <summary>
/// Imports a designation reading room notebooks file into the application database.
/// </summary>
public class NotebooksTextImport : TextMediaIdImport<Notebook, Notebook>
{
    /// <summary>
    /// Create an instance of the <see cref="NotebooksTextImport"/> class.
    /// </summary>
    /// <param name="path">The file path to evaluate.</param>
    /// <param name="importContext">The import context.</param>
    public NotebooksTextImport(string path, IImportContext importContext)
        : base(path, importContext)
    { }

    /// <summary>
    /// Create an instance of the <see cref="NotebooksTextImport"/> class.
    /// </summary>
    /// <param name="path">The file path to evaluate.</param>
    /// <param name="parent">The designation reading room notebook entry that is associated with this import.</param>
    /// <param name="importContext">The import context.</param>
    public NotebooksTextImport(
        string path, Notebook parent, IImportContext importContext)
        : base(path, parent, importContext)
    { }

    /// <summary>
    /// The notebook gathered under the previous ID is committed before the next ID becomes current,
    /// so it is named after its own ID, as the scripts' text import does.
    /// </summary>
    protected override Task OnMediaIdChanging(IExecutionStatus status) => CommitChanges(status);

    /// <inheritdoc/>
    protected override Notebook CreateParent()
    {
        // The notebook is only created here. This method does not write it to the repository.
        var notebook = ImportContext.Repository.CreateRecord<Notebook>();
        // Each new notebook is named after CurrentMediaId, its value when the parent is created.
        notebook.Name = CurrentMediaId;
        return notebook;
    }
}
