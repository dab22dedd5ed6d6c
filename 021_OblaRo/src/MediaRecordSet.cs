using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo;

/// <summary>
/// The records behind one shown media: <see cref="MediaRecord"/> is the record whose media is
/// shown, <see cref="ReferringRecord"/> the record that was asked to be shown (the media itself, a
/// link or a script scene), <see cref="MediaSourceRecord"/> the page or segment whose file holds
/// the media, and <see cref="SceneRecord"/> the scene being played, if any.
/// </summary>
public sealed record MediaRecordSet(
    IMediaRecord? MediaRecord,
    IMediaRecord? ReferringRecord,
    IL2Media? MediaSourceRecord,
    ISceneRecord? SceneRecord = null) : IEquivalence
{
    public static MediaRecordSet Empty { get; } = new(null, null, null);

    public bool IsEmpty => MediaRecord is null;

    /// <summary>
    /// The record sets <paramref name="record"/> shows. A scene or a link shows what is attached
    /// to it, and any other media shows itself; a scene or link with nothing attached shows
    /// nothing.
    /// </summary>
    public static Task<IReadOnlyList<MediaRecordSet>> Create(IMediaRecord record, IRepository repository) =>
        repository.Read(r => Create(record, r));

    public static async Task<IReadOnlyList<MediaRecordSet>> Create(IMediaRecord record, IRepositoryReadContext repository)
    {
        if (record is not IRecordWithAttachment referring)
            return [new MediaRecordSet(record, record, SourceOf(record))];

        var attachment = referring.Attachment ?? await ReadAttachment(referring, repository);
        if (attachment is null)
            return [];

        return [new MediaRecordSet(attachment, record, SourceOf(attachment), record as ISceneRecord)];
    }

    public bool IsEquivalent(object? other) => IsEquivalent(other, Tolerance.None);

    public bool IsEquivalent(object? other, Tolerance tolerance) =>
        other is MediaRecordSet set &&
        Same(MediaRecord, set.MediaRecord, tolerance) &&
        Same(ReferringRecord, set.ReferringRecord, tolerance) &&
        Same(MediaSourceRecord, set.MediaSourceRecord, tolerance) &&
        Same(SceneRecord, set.SceneRecord, tolerance);

    /// <summary>
    /// The page or segment whose file holds the record's media: the record itself for a page or
    /// segment, else the nearest such ancestor.
    /// </summary>
    private static IL2Media? SourceOf(IMediaRecord record) => record.MediaSourceRecord as IL2Media ?? record.FindL2Media();

    private static async Task<IMediaRecord?> ReadAttachment(IRecordWithAttachment record, IRepositoryReadContext repository)
    {
        if (record.AttachmentDatabaseId.IsEmpty)
            return null;

        var found = await repository.FindRecords(new[] { record.AttachmentDatabaseId }.AsReadOnlyArray());
        return found.Count > 0 ? found[0] as IMediaRecord : null;
    }

    private static bool Same(IEquivalence? a, IEquivalence? b, Tolerance tolerance) =>
        ReferenceEquals(a, b) || (a is not null && a.IsEquivalent(b, tolerance));
}
