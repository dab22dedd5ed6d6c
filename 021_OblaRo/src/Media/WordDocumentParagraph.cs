/*
 * Holds one paragraph's text; ToString returns it, or empty for null.
 */
namespace OblaRo.Media;
public class WordDocumentParagraph:IWordDocumentParagraph
{
    public override string ToString()
    {
        return Text??string.Empty;
    }
    public string Text{get;set;}=string.Empty;
}
