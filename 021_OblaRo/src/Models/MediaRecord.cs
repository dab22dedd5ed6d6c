using OblaRo.Collections;
using OblaRo.Media;

namespace OblaRo.Models;

/// <summary>
/// The media record classes and what is common to media records: their media types, labels and
/// file paths.
/// </summary>
public static class MediaRecord
{
    private static readonly (MediaType MediaType, Type Type)[] _types =
    [
        (MediaType.Audiovisual, typeof(Audiovisual)),
        (MediaType.AudiovisualSegment, typeof(AudiovisualSegment)),
        (MediaType.Clip, typeof(Clip)),
        (MediaType.Deposition, typeof(Deposition)),
        (MediaType.DepositionSegment, typeof(DepositionSegment)),
        (MediaType.Designation, typeof(Designation)),
        (MediaType.Link, typeof(Link)),
        (MediaType.Document, typeof(Document)),
        (MediaType.Page, typeof(Page)),
        (MediaType.Treatment, typeof(Treatment)),
        (MediaType.Model, typeof(Model)),
        (MediaType.ModelScene, typeof(ModelScene)),
        (MediaType.ModelTreatment, typeof(ModelTreatment)),
        (MediaType.MediaScript, typeof(MediaScript)),
        (MediaType.MediaScene, typeof(MediaScene)),
        (MediaType.DesignationScript, typeof(DesignationScript)),
        (MediaType.DesignationScene, typeof(DesignationScene)),
        (MediaType.TimelineScript, typeof(TimelineScript)),
        (MediaType.TimelineScene, typeof(TimelineScene)),
    ];

    /// <summary>
    /// The media types of the media record classes.
    /// </summary>
    public static MediaType[] AllMediaTypes { get; } = _types.Select(t => t.MediaType).ToArray();

    /// <summary>
    /// The media record classes.
    /// </summary>
    public static Type[] AllTypes { get; } = _types.Select(t => t.Type).ToArray();

    public static Type[] L1Types { get; } = TypesOf(typeof(IL1Media));

    public static Type[] L2Types { get; } = TypesOf(typeof(IL2Media));

    public static Type[] L3Types { get; } = TypesOf(typeof(IL3Media));

    public static Type[] L4Types { get; } = TypesOf(typeof(IL4Media));

    /// <summary>
    /// The classes of media records that have a parent (L2 to L4).
    /// </summary>
    public static Type[] ChildTypes { get; } = TypesOf(typeof(IChildMediaRecord));

    /// <summary>
    /// The classes of media records that have children.
    /// </summary>
    public static Type[] ParentTypes { get; } = _types.Where(t => t.MediaType.GetChildMediaType() != MediaType.None).Select(t => t.Type).ToArray();

    /// <summary>
    /// The classes of media records that show another record (scenes and links).
    /// </summary>
    public static Type[] TypesWithAttachments { get; } = TypesOf(typeof(IRecordWithAttachment));

    private static Type[] TypesOf(Type @interface) => AllTypes.Where(@interface.IsAssignableFrom).ToArray();

    /// <summary>
    /// The media type of a media record class (or of the class it derives from), or None.
    /// </summary>
    public static MediaType GetMediaType(Type? type)
    {
        foreach (var (mediaType, recordType) in _types)
        {
            if (type is not null && recordType.IsAssignableFrom(type))
                return mediaType;
        }

        return MediaType.None;
    }

    /// <summary>
    /// The record class of a media type, or null.
    /// </summary>
    public static Type? ToType(MediaType mediaType)
        => _types.FirstOrDefault(t => t.MediaType == mediaType).Type;

    /// <summary>
    /// True when every record is a media record of one media type, which is returned.
    /// </summary>
    public static bool TryGetSingleMediaType(IEnumerable<IRecord> records, out MediaType mediaType)
    {
        mediaType = MediaType.None;
        foreach (var record in records)
        {
            if (record is not IMediaRecord media || (mediaType != MediaType.None && media.MediaType != mediaType))
            {
                mediaType = MediaType.None;
                return false;
            }

            mediaType = media.MediaType;
        }

        return mediaType != MediaType.None;
    }

    /// <summary>
    /// The label of a media record made of the chosen fields, e.g. "DEP001.2 Morning session".
    /// </summary>
    public static string GetLabel(this IMediaRecord record, MediaLabelField fields)
    {
        var parts = new List<string?>();
        if (fields.HasFlag(MediaLabelField.Barcode))
            parts.Add(record.Barcode);
        if (fields.HasFlag(MediaLabelField.DisplayOrder) && record is IChildRecord child)
            parts.Add(child.DisplayOrder.ToString());
        if (fields.HasFlag(MediaLabelField.BatesNumber) && record is IL2Media l2)
            parts.Add(l2.BatesNumber);
        if (fields.HasFlag(MediaLabelField.Name))
            parts.Add(record.Name);
        if (fields.HasFlag(MediaLabelField.Filename) && record is IRecordWithFile file)
            parts.Add(file.Filename);

        var label = string.Join(" ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        return label.Length > 0 ? label : record.Name ?? record.Barcode ?? string.Empty;
    }

    /// <summary>
    /// The folder of a record's file relative to its case folder: its own relative path, else the
    /// one of its nearest ancestor that has one.
    /// </summary>
    public static string GetRelativeFolderPath(IMediaRecord record)
    {
        for (IMediaRecord? r = record; r is not null; r = (r as IChildMediaRecord)?.Parent)
        {
            var path = r switch
            {
                IL1Media l1 => l1.RelativePath,
                IL2Media l2 => l2.RelativePath,
                _ => null,
            };

            if (!string.IsNullOrEmpty(path))
                return path;
        }

        return string.Empty;
    }

    /// <summary>
    /// The path of a record's file relative to its case folder, or null when it has no file name.
    /// </summary>
    public static string? GetRelativeFilePath(IRecordWithFile record)
    {
        if (string.IsNullOrEmpty(record.Filename))
            return null;

        var folder = record.GetRelativeFolderPath();
        return string.IsNullOrEmpty(folder) ? record.Filename : System.IO.Path.Combine(folder, record.Filename);
    }

    /// <summary>
    /// True when the record's file exists, whose absolute path is returned.
    /// </summary>
    public static bool TryFindExistingMediaPath(IRecordWithFile record, out string absolutePath)
    {
        absolutePath = record.GetAbsoluteFilePath();
        if (!string.IsNullOrEmpty(absolutePath) && System.IO.File.Exists(absolutePath))
            return true;

        absolutePath = string.Empty;
        return false;
    }

    /// <summary>
    /// True when a deposition segment's file is a synced video rather than the no-sync placeholder.
    /// </summary>
    public static bool IsTranscriptSynched(string? filename)
        => !string.IsNullOrWhiteSpace(filename)
            && !string.Equals(filename, Constants.FilenameNoSync, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when the transcript of a deposition (or of the deposition of a segment or designation)
    /// is synced to video.
    /// </summary>
    public static bool IsTranscriptSynced(this IMediaRecord? record) => record switch
    {
        DepositionSegment segment => IsTranscriptSynched(segment.Filename),
        Designation designation => IsTranscriptSynced(designation.Parent),
        Deposition deposition => deposition.Children.ReadOnly.Any(s => IsTranscriptSynched(s.Filename)),
        _ => false,
    };

    /// <summary>
    /// Whether an L2 record probably has a next sibling, judged from its display order and its
    /// parent's child count without reading the database.
    /// </summary>
    public static bool HasNextSiblingProbably(this IL2Media? l2Media)
        => l2Media?.Parent is { } parent && l2Media.DisplayOrder < parent.ChildCount;

    /// <summary>
    /// Orders a designation's links by their start times and renumbers their display order; returns
    /// the links whose display order changed.
    /// </summary>
    public static IReadOnlyArray<Link> SortChildrenByStartTime(Designation designation)
    {
        var sorted = designation.Children.ReadOnly.OrderBy(l => l.StartTime).ThenBy(l => l.DisplayOrder).ToArray();
        designation.Children.SetItems(sorted.AsReadOnlyArray());
        return designation.Children.ReassignDisplayOrder();
    }
}
