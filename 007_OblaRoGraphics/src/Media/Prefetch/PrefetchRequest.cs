namespace OblaRo.Graphics.Media.Prefetch;

/// <summary>
/// A single unit of prefetch work: what media to pre-initialize and at what
/// priority. Scopes (cues, decks) reference requests; the coordinator does
/// the rest.
/// </summary>
public sealed record PrefetchRequest(
    MediaDescriptor Descriptor,
    PrefetchPriority Priority,
    string? Instance = null);
