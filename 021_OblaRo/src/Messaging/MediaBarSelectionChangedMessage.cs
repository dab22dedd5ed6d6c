/*
 * Reports the records now selected in the media bar, exposed as a read-only list. It also says
 * whether showing them in the viewer was requested, which is false by default.
 */
using System.Collections.Immutable;

namespace OblaRo.Messaging;

public class MediaBarSelectionChangedMessage : Message
{
    public MediaBarSelectionChangedMessage(ImmutableArray<IRecord> value,
                                           bool isShowInViewerRequested = false)
    {
        IsShowInViewerRequested = isShowInViewerRequested;
        Records                 = value;
    }

    public IReadOnlyList<IRecord> Records { get; }
    public bool IsShowInViewerRequested { get; }
}
