using Humanizer;

namespace OblaRo.Media;

/// <summary>
/// The record hierarchy of the media types: each family runs from an L1 type (a file or a script)
/// down through its children.
/// </summary>
public static class MediaTypeExtensions
{
    private static readonly MediaType[][] _families =
    [
        [MediaType.Audiovisual, MediaType.AudiovisualSegment, MediaType.Clip],
        [MediaType.Deposition, MediaType.DepositionSegment, MediaType.Designation, MediaType.Link],
        [MediaType.Document, MediaType.Page, MediaType.Treatment],
        [MediaType.Model, MediaType.ModelScene, MediaType.ModelTreatment],
        [MediaType.MediaScript, MediaType.MediaScene],
        [MediaType.DesignationScript, MediaType.DesignationScene],
        [MediaType.TimelineScript, MediaType.TimelineScene],
    ];

    private static bool TryFind(MediaType type, out MediaType[] family, out int level)
    {
        foreach (var f in _families)
        {
            level = Array.IndexOf(f, type);
            if (level >= 0)
            {
                family = f;
                return true;
            }
        }

        family = [];
        level = -1;
        return false;
    }

    /// <summary>
    /// The type at <paramref name="level"/> (1 to 4) of the family of <paramref name="type"/>, or None.
    /// </summary>
    private static MediaType GetLevelType(MediaType type, int level)
        => TryFind(type, out var family, out _) && level - 1 < family.Length ? family[level - 1] : MediaType.None;

    private static bool IsLevel(MediaType type, int level) => TryFind(type, out _, out var l) && l == level - 1;

    public static MediaType GetL1MediaType(this MediaType type) => GetLevelType(type, 1);

    public static MediaType GetL2MediaType(this MediaType type) => GetLevelType(type, 2);

    public static MediaType GetL3MediaType(this MediaType type) => GetLevelType(type, 3);

    public static MediaType GetL4MediaType(this MediaType type) => GetLevelType(type, 4);

    public static bool IsL1MediaType(this MediaType type) => IsLevel(type, 1);

    public static bool IsL2MediaType(this MediaType type) => IsLevel(type, 2);

    public static bool IsL3MediaType(this MediaType type) => IsLevel(type, 3);

    public static bool IsL4MediaType(this MediaType type) => IsLevel(type, 4);

    /// <summary>
    /// The type of the children of a record of this type, or None for the last level.
    /// </summary>
    public static MediaType GetChildMediaType(this MediaType type)
        => TryFind(type, out var family, out var level) && level + 1 < family.Length ? family[level + 1] : MediaType.None;

    /// <summary>
    /// The type of the parent of a record of this type, or None for an L1 type.
    /// </summary>
    public static MediaType GetParentMediaType(this MediaType type)
        => TryFind(type, out var family, out var level) && level > 0 ? family[level - 1] : MediaType.None;

    public static bool IsScriptType(this MediaType type)
        => type is MediaType.MediaScript or MediaType.DesignationScript or MediaType.TimelineScript;

    public static bool IsSceneType(this MediaType type)
        => type is MediaType.MediaScene or MediaType.DesignationScene or MediaType.TimelineScene;

    public static bool IsDocumentType(this MediaType type)
        => type is MediaType.Document or MediaType.Page or MediaType.Treatment;

    /// <summary>
    /// True for media that plays over time: audiovisuals and depositions with their parts.
    /// </summary>
    public static bool IsAudiovisualType(this MediaType type)
        => type is MediaType.Audiovisual or MediaType.AudiovisualSegment or MediaType.Clip
            or MediaType.Deposition or MediaType.DepositionSegment or MediaType.Designation
            or MediaType.Audio or MediaType.Video;

    /// <summary>
    /// The name shown to users, e.g. "Deposition segment".
    /// </summary>
    public static string GetLabel(this MediaType type) => type switch
    {
        MediaType.None => string.Empty,
        MediaType.MediaScript => "Script",
        MediaType.MediaScene => "Scene",
        _ => type.ToString().Humanize(LetterCasing.Sentence),
    };
}
