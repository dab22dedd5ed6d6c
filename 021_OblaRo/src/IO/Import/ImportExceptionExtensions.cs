using System;
using System.Collections.Generic;
using OblaRo.Collections;
using OblaRo.Logging;

namespace OblaRo.IO.Import;

/// <summary>
/// Contains helper methods for working with data import exceptions.
/// </summary>
public static class ImportExceptionExtensions
{
    /// <summary>
    /// Adds the specified exception to the collection, wrapping it in an
    /// <see cref="ImportException"/> if needed.
    /// </summary>
    /// <param name="errors">The error list to update.</param>
    /// <param name="ex">The exception to add.</param>
    /// <param name="source">An optional value indicating the source of the import.</param>
    /// <returns>
    /// The number of exceptions added to the list.
    /// </returns>
    /// <remarks>
    /// When <paramref name="ex"/> represents an aggregate exception, all children are added to
    /// the list.
    /// </remarks>
    public static int AddImportExceptions(
        this IIndexedList<Exception> errors, Exception? ex, IImport source)
    {
        // An existing ImportException is added as is, so it is never wrapped a second time.
        switch (ex)
        {
            case ImportException i:
                errors.Add(i);
                return 1;
            case AggregateException a:
                // Only one level is unpacked: a nested AggregateException is wrapped like any
                // other child. An aggregate with no children adds nothing and returns 0.
                int count = a.InnerExceptions.Count;
                errors.AddRange(a.InnerExceptions.SelectToReadOnly(
                    e => e as ImportException ?? new ImportException(source, e)));
                return count;
            case not null:
                errors.Add(new ImportException(source, ex));
                return 1;
        }

        // Reached only when ex is null.
        Guard.ThrowUnexpected(nameof(AddImportExceptions));
        return 0;
    }
}
