// Stand-in for QuestPDF (not served here): a document composed by a handler; GeneratePdf writes it.
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document : IDocument
{
    private readonly Action<IDocumentContainer> _handler;

    private Document(Action<IDocumentContainer> handler) => _handler = handler;

    public static Document Create(Action<IDocumentContainer> handler) => new(handler);

    public void Compose(IDocumentContainer container) => _handler(container);
}
