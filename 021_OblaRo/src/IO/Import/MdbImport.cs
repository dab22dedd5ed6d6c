using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.IO.Import;

/// <summary>
/// Provides a base class for importing data to a database.
/// </summary>
public abstract class MdbImport : FileBase, IFileImport
{
    /// <summary>
    /// Creates an instance of the <see cref="MdbImport"/> class.
    /// </summary>
    /// <param name="path">
    /// The path to the file to import.
    /// </param>
    /// <param name="importContext">
    /// The import context.
    /// </param>
    public MdbImport(string path, IImportContext importContext)
        : base(path, importContext.FileManager)
    {
        // The file manager given to the base class comes from this same context, so both always
        // use the same one.
        ImportContext = importContext;
        // Filename is set by the base constructor. DisplayName is get-only, so it keeps the name
        // taken here.
        DisplayName = Filename;
    }

    /// <summary>
    /// Gets the import context.
    /// </summary>
    public IImportContext ImportContext { get; }

    /// <summary>
    /// Gets the display name.
    /// </summary>
    public string DisplayName { get; }

    /// <inheritdoc/>
    public abstract Task Import(IExecutionStatus status);
}
