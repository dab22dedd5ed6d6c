namespace OblaRo.IO.Packaging;

/// <summary>
/// A manifest entry for an audiovisual; its segments are <see cref="ISegmentEntry"/> entries
/// naming it.
/// </summary>
public interface IAudiovisualEntry : IManifestEntry
{
    string Id { get; }

    string Name { get; }
}
