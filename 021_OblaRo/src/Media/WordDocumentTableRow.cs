/*
 * Holds one table row's paragraphs; ToString joins their texts with spaces inside braces, so "a"
 * and "b" give {a b}.
 */
using System.Linq;
using OblaRo.Collections;
namespace OblaRo.Media;
public class WordDocumentTableRow:IWordDocumentTableRow
{
    public override string ToString()
    {
        string paragraphs=string.Join(" ",Paragraphs.Select(p=>p.Text));
        return $"{{{paragraphs}}}";
    }
    public IReadOnlyArray<IWordDocumentParagraph> Paragraphs {get;set;}=ReadOnlyArray<IWordDocumentParagraph>.Empty;
}
