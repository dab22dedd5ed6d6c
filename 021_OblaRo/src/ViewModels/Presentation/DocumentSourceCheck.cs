using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;

namespace OblaRo.ViewModels.Presentation;

/// <summary>
/// The decision to look at the showing record's document source: whether it is worth reading, and how
/// the read is interpreted.
/// </summary>
internal static class DocumentSourceCheck
{
    /// <summary>
    /// The document behind <paramref name="selected"/>, when its source is the one worth watching.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Nothing while on-air, or when automatic document updates are off.
    /// </para>
    /// <para>
    /// An attachment counts through its host.
    /// </para>
    /// </remarks>
    public static Document? FindDocument(bool autoUpdateDocuments, bool isPresentingOnAir,
        IMediaRecord? selected)
    {
        // Both guards come before the cast, so on-air or disabled updates never touch the record.
        if (!autoUpdateDocuments || isPresentingOnAir) return null;
        // The cast throws when selected is not an ICaseRecord; a null record, or a result that is
        // not a Document, yields null.
        return (Record.GetAttachmentOrSelf((ICaseRecord)selected, true) as IMediaRecord)?.FindL1Media() as Document;
    }

    /// <summary>
    /// Whether the outcome of reading a document's source means it must be recomposed.
    /// </summary>
    public static bool MustRecompose(PdfPageCheckOutcome outcome) =>
        outcome.ArePagesChanged();
}
