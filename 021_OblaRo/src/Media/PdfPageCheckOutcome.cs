namespace OblaRo.Media;

/// <summary>
/// The result of checking a PDF's on-disk pages against the ones stored
/// for it.
/// </summary>
public enum PdfPageCheckOutcome
{
    /// <summary>The pages are the ones stored.</summary>
    Current,

    /// <summary>The opened file has pages the stored ones didn't - added pages.</summary>
    PagesAdded,

    /// <summary>The opened file has fewer pages than the stored ones - pages removed.</summary>
    PagesRemoved,

    /// <summary>The stored pages don't match the file's content.</summary>
    ContentChanged,

    /// <summary>The check couldn't read the document.</summary>
    Unreadable,

    /// <summary>The user declined to take the changed pages in. Distinct from the change kinds.</summary>
    Declined,

    /// <summary>Zero means unchanged: the same as <see cref="Current"/>.</summary>
    Unchanged = Current,
}

/// <summary>
/// Only PagesRemoved and ContentChanged return true here; PagesAdded, Current and Unreadable all
/// return false, so callers keyed on this flag treat added pages like an unchanged file.
/// </summary>
public static class PdfPageCheckOutcomeExtensions
{
    /// <summary>True when the outcome counts as a page change.</summary>
    public static bool ArePagesChanged(this PdfPageCheckOutcome outcome) =>
        outcome is PdfPageCheckOutcome.PagesRemoved
            or PdfPageCheckOutcome.ContentChanged;
}
