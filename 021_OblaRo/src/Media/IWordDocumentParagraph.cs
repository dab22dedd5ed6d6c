/*
 * Read-only view of a Word document paragraph, exposing only its text.
 */
namespace OblaRo.Media;

public interface IWordDocumentParagraph
{
    string Text { get; }
}
