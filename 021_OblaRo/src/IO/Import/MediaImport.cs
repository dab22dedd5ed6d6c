using System;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Dto;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.IO.Import;

/// <summary>
/// Represents the result of a media import operation.
/// </summary>
public class MediaImportResult : IMediaImportResult
{
    /// <summary>
    /// Gets an empty <see cref="MediaImportResult"/>.
    /// </summary>
    public static IMediaImportResult Empty { get; } = new MediaImportResult();

    /// <inheritdoc/>
    public bool IsEmpty => ImportedMedia.Count == 0 && ImportedMediaKeys.Count == 0;

    /// <inheritdoc/>
    public IReadOnlyArray<IMediaRecord> ImportedMedia { get; set; }
        = ReadOnlyArray<IMediaRecord>.Empty;

    /// <inheritdoc/>
    public IReadOnlyArray<MediaDatabaseKey> ImportedMediaKeys { get; set; }
        = ReadOnlyArray<MediaDatabaseKey>.Empty;
}

/// <summary>
/// Provides extension methods for the <see cref="IMediaImportResult"/> interface.
/// </summary>
public static class MediaImportResultExtensions
{
    /// <summary>
    /// Concatenates the results of two <see cref="IMediaImport"/> objects.
    /// </summary>
    /// <param name="r">The base result.</param>
    /// <param name="other">The additional result to concatenate to <paramref name="r"/>.</param>
    /// <returns>
    /// The concatenated result.
    /// </returns>
    public static IMediaImportResult Concat(this IMediaImportResult r, IMediaImportResult other)
    {
        // If other is empty, r itself is returned, and the reverse. No copy is made. Empty means
        // both lists have no items.
        if (other.IsEmpty)
        {
            return r;
        }
        if (r.IsEmpty)
        {
            return other;
        }

        // A new result holds r's items before other's, in both lists.
        return new MediaImportResult()
        {
            ImportedMedia = r.ImportedMedia.Concat(other.ImportedMedia),
            ImportedMediaKeys = r.ImportedMediaKeys.Concat(other.ImportedMediaKeys)
        };
    }
}

/// <summary>
/// Base for imports that build media records from a set of DTOs. The result lists start empty, and
/// only subclasses can set them. IsEmpty ignores Errors, so an import that only failed still counts
/// as empty.
/// </summary>
public abstract class MediaImportBase<TDto>(IReadOnlyArray<TDto> sources, IFileImport file)
    : IMediaImport where TDto : DataTransferObject
{
    /// <inheritdoc/>
    public IFileImport File { get; } = file;

    /// <inheritdoc/>
    public string DisplayName { get; set; } = string.Empty;

    /// <inheritdoc/>
    public IImportContext ImportContext => File.ImportContext;

    /// <summary>
    /// Gets the source data.
    /// </summary>
    public IReadOnlyArray<TDto> Sources { get; } = sources;

    /// <inheritdoc/>
    public IReadOnlyArray<IMediaRecord> ImportedMedia { get; protected set; }
        = ReadOnlyArray<IMediaRecord>.Empty;

    /// <inheritdoc/>
    public IReadOnlyArray<MediaDatabaseKey> ImportedMediaKeys { get; protected set; }
        = ReadOnlyArray<MediaDatabaseKey>.Empty;

    /// <inheritdoc/>
    public IReadOnlyArray<Exception> Errors { get; protected set; }
        = ReadOnlyArray<Exception>.Empty;

    /// <inheritdoc/>
    public bool IsEmpty => ImportedMedia.Count == 0 && ImportedMediaKeys.Count == 0;

    /// <inheritdoc/>
    public abstract Task Import(IExecutionStatus status);
}
