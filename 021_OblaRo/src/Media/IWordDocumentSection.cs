/*
 * Section view exposing its paragraphs and tables as read-only arrays.
 */
using OblaRo.Collections;

namespace OblaRo.Media;

public interface IWordDocumentSection
{
    IReadOnlyArray<IWordDocumentParagraph> Paragraphs { get; }
    IReadOnlyArray<IWordDocumentTable> Tables { get; }
}
