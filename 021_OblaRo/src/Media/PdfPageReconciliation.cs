namespace OblaRo.Media;

/// <summary>
/// The pure decision behind a stored PDF's page check: was the file
/// revised, and, comparing the revised pages to the stored ones, what's
/// added or removed. No document and no database access.
/// </summary>
internal static class PdfPageReconciliation
{
    /// <summary>
    /// Whether the file was revised since the store recorded it, judged
    /// by byte size.
    /// </summary>
    /// <remarks>
    /// The page count is only read when the file size changed. Equal page
    /// counts mean a content change; otherwise the larger or smaller count
    /// decides between pages added and pages removed.
    /// </remarks>
    public static PdfFileChange Classify(
        long storedFileSize,
        int storedPageCount,
        long fileSize,
        Func<int> readPageCount,
        out int filePageCount)
    {
        // Size alone decides "unchanged": a same-size edit is reported as None, and the document
        // is never opened in that case.
        if (fileSize == storedFileSize)
        {
            // The out value must still be set on this path; it echoes the stored count, e.g.
            // stored 12 pages gives 12.
            filePageCount = storedPageCount;

            return PdfFileChange.None;
        }

        // The delegate runs at most once, and only when the sizes differ, so any failure it throws
        // escapes to the caller.
        filePageCount = readPageCount();

        if (filePageCount == storedPageCount)
        {
            // Same number of pages - but a page could be retouched
            // without adding or removing one.
            return PdfFileChange.Content;
        }

        // For example, stored 10 and file 12 gives PagesAdded; stored 10 and file 7 gives
        // PagesRemoved.
        return filePageCount > storedPageCount ? PdfFileChange.PagesAdded : PdfFileChange.PagesRemoved;
    }

    /// <summary>The 1-based page slots the revised file has that the stored pages don't.</summary>
    public static int[] PagesToAdd(IEnumerable<int> existingPageNumbers, int filePageCount) =>
        Enumerable.Range(1, Math.Max(filePageCount, 0))
            .Except(existingPageNumbers)
            .OrderBy(p => p)
            .ToArray();

    /// <summary>The stored page slots outside the revised file's 1-based page range.</summary>
    public static int[] PagesToRemove(IEnumerable<int> existingPageNumbers, int filePageCount) =>
        existingPageNumbers
            .Where(p => p > filePageCount || p < 1)
            .Distinct()
            .OrderBy(p => p)
            .ToArray();
}
