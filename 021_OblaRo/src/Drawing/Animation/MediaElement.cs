/*
 * A timed element whose content is either given up front or built lazily from a media record the
 * first time it is referenced. On that first reference it builds the content once, then references
 * every media item behind the content's media drawings. It keeps those media and drawings in
 * lists, so the last reference releases exactly that set. Content itself survives release, so a
 * later first reference reuses it instead of asking the provider again.
 */
using OblaRo.Collections;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.Drawing.Animation;

public class MediaElement : ScriptElement
{
    public MediaElement(TimeSpan begin, IMediaRecord record, ICanvasContext canvasContext)
        : this(begin, record, false, false, canvasContext) { }


    public MediaElement(TimeSpan begin, IMediaRecord record, bool hideText, bool hideVideo, ICanvasContext canvasContext)
        : base(begin, canvasContext)
    {
        // OwnsContent is true only for content the element builds itself from the record.
        OwnsContent = true;

        Record = record;
        HideText = hideText;
        HideVideo = hideVideo;
    }


    public MediaElement(TimeSpan begin, CanvasDrawing content, bool hideText, bool hideVideo, ICanvasContext canvasContext)
        : base(begin, content, canvasContext)
    {
        OwnsContent = false;

        HideText = hideText;
        HideVideo = hideVideo;
    }


    protected ReferenceHoldingList<CanvasDrawing> Drawings { get; } = [];
    protected IndexedList<IMedia> Media { get; } = [];

    /// <summary>
    /// Renders as the hexadecimal hash code, the record barcode and the begin time.
    /// </summary>
    public override string ToString() => $"{{MEx{GetHashCode():X} {Record?.Barcode} @ {Begin}}}";

    protected virtual CanvasDrawing? CreateContent(IReadOnlyArray<MediaDrawing> drawings) => drawings?.FirstOrDefault();

    protected override async Task OnFirstReferenceAdded(IExecutionStatus status)
    {
        await base.OnFirstReferenceAdded(status);

        ReferenceHoldingList<MediaDrawing>? drawings = null;

        if (Content is null && Record is not null)
        {
            drawings = await CanvasContext.MediaProvider.GetMediaDrawings(Record.AsReadOnlyArrayOf<IRecord>(), false, CanvasContext);
            Content = CreateContent(drawings.ReadOnly);
        }

        CanvasDrawing? content = Content;

        if (content is not null)
        {
            Drawings.Add(content);

            IReadOnlyArray<MediaDrawing> related = content.FindRelations<MediaDrawing>(RelationScope.CurrentAndDescendants);
            IReadOnlyArray<IMedia> media = related.SelectToReadOnlyWhereNotNull(i => i.Media);

            // All media references are requested in parallel, and the media are recorded only
            // after every one of them completes.
            await Task.WhenAll(media.SelectToReadOnly(i => i.AddReference(status)));

            Media.AddRange(media);
            Drawings.AddRange(related);
        }

        // The provider's list is emptied once the content has been built from it.
        drawings?.Clear();
    }


    protected override async Task OnLastReferenceRemoved()
    {
        IReadOnlyArray<IMedia> media = Media.ReadOnly;

        await Task.WhenAll(media.SelectToReadOnly(i => i.RemoveReference()));

        Media.Clear();
        Drawings.Clear();

        await base.OnLastReferenceRemoved();
    }


    protected bool OwnsContent { get; }
    protected IMediaRecord? Record { get; }

    public bool HideText { get; }
    public bool HideVideo { get; }
}
