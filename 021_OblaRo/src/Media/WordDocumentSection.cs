/*
 * Groups a section's paragraphs and tables, both starting as empty read-only arrays.
 */
using OblaRo.Collections;
namespace OblaRo.Media;
public class WordDocumentSection:IWordDocumentSection
{
    public IReadOnlyArray<IWordDocumentParagraph> Paragraphs {get;set;}=ReadOnlyArray<IWordDocumentParagraph>.Empty;
    public IReadOnlyArray<IWordDocumentTable> Tables {get;set;}=ReadOnlyArray<IWordDocumentTable>.Empty;
}
