// Stand-in for QuestPDF (not served here): receives a document's pages (see DocumentContainerExtensions.Page).
namespace QuestPDF.Infrastructure;

public interface IDocumentContainer
{
}
