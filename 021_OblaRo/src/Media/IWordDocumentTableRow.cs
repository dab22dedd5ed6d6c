/*
 * Row view exposing a read-only paragraph array, the same paragraph type sections use.
 */
using OblaRo.Collections;

namespace OblaRo.Media;

public interface IWordDocumentTableRow
{
    IReadOnlyArray<IWordDocumentParagraph> Paragraphs { get; }
}
