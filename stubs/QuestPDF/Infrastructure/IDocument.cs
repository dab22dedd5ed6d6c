// Stand-in for QuestPDF (not served here): a document that lays out its pages into a container.
namespace QuestPDF.Infrastructure;

public interface IDocument
{
    void Compose(IDocumentContainer container);
}
