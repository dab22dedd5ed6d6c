using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media;
using OblaRo.Models;
using MediaType = OblaRo.Media.MediaType;

namespace OblaRo.Extensions;

/// <summary>
/// What the presentation needs to know of a record: the media it shows and how it is named on
/// screen.
/// </summary>
public static class MediaRecordPresentationExtensions
{
    /// <summary>
    /// The media the record shows: a page its page of the file, a treatment its page, a clip its
    /// range of the segment's file, a model its file, any other media the file of its page or
    /// segment. Null for a record with no file behind it.
    /// </summary>
    public static MediaDescriptor? ToDescriptor(this IMediaRecord record)
    {
        switch (record)
        {
            case Page page:
                return new MediaDescriptor.Image(page.GetAbsoluteFilePath(), page.GetPageNumberInFile(), page.GetAttributes().RotationDegrees);
            case Treatment { Parent: Page page }:
                return page.ToDescriptor();
            case Model model:
                return new MediaDescriptor.Model(model.GetAbsoluteFilePath());
            case IRecordWithAttachment { Attachment: IMediaRecord attachment } when !ReferenceEquals(attachment, record):
                return attachment.ToDescriptor();
            case IHasLimit { Limit: not null } clip when clip.FindL2Media() is IL2MediaWithFile file:
                return new MediaDescriptor.Clip(file.GetAbsoluteFilePath(), clip.TimeRange);
        }

        if (record.FindL2Media() is not IL2MediaWithFile source)
        {
            return null;
        }

        var path = source.GetAbsoluteFilePath();
        return IsTimeBased(source.MediaType)
            ? new MediaDescriptor.Audiovisual(path)
            : new MediaDescriptor.Image(path);
    }

    /// <summary>
    /// How the record is named on screen, with the barcode that finds it again. A scene names
    /// what it plays, stamped with its own barcode and type.
    /// </summary>
    public static MediaDisplayInfo ToDisplayInfo(this IMediaRecord record)
    {
        if (record is ISceneRecord { Attachment: IMediaRecord attachment } scene && !ReferenceEquals(attachment, record))
        {
            return attachment.ToDisplayInfo() with
            {
                MediaType = scene.MediaType == MediaType.DesignationScene ? MediaType.DesignationScene : attachment.MediaType,
                SceneId = scene.Barcode,
                SceneType = scene.MediaType
            };
        }

        return new MediaDisplayInfo(
            record.GetLabel(),
            record.Barcode,
            record.Name,
            record.FindL2Media()?.BatesNumber,
            record.MediaType);
    }

    private static bool IsTimeBased(MediaType type) => type is MediaType.Audiovisual or MediaType.AudiovisualSegment or MediaType.Video
        or MediaType.Audio or MediaType.Deposition or MediaType.DepositionSegment or MediaType.Segment or MediaType.Clip or MediaType.VideoClip;
}
