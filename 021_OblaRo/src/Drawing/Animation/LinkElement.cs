/*
 * Media element built from a link: the hide-text, hide-video and split-screen flags come from the
 * link's attributes and are false when there are none. A link without an attachment skips loading,
 * so its Content stays null and no media is referenced.
 */
using OblaRo.Collections;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.Drawing.Animation;

public class LinkElement : LinkedMediaElement
{
    public LinkElement(TimeSpan begin, Link link, ICanvasContext canvasContext)
        : base(begin, (IMediaRecord)link, link.Attributes?.HideText ?? false, link.Attributes?.HideVideo ?? false, link.Attributes?.IsSplitScreen ?? false, canvasContext) { }


    protected override async Task OnFirstReferenceAdded(IExecutionStatus status)
    {
        if (!Unlink)
            await base.OnFirstReferenceAdded(status);
    }

    public bool Unlink => ((Link)Record)?.Attachment is null;
}
