using System;

namespace OblaRo.IO.Packaging;

/// <summary>
///     A view of a manifest entry that represent an audiovisual segment.
/// </summary>
public interface ISegmentEntry : IManifestEntry
{
    /// <summary>
    ///     Gets the identifier of the audiovisual manifest entry.
    /// </summary>
    Guid AudiovisualEntryId { get; }
}
