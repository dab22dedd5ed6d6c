namespace OblaRo.IO.Packaging;

/// <summary>
/// A manifest entry for a document; its pages are <see cref="IPageEntry"/> entries naming it.
/// </summary>
public interface IDocumentEntry : IManifestEntry
{
    string Id { get; }

    string Name { get; }
}
