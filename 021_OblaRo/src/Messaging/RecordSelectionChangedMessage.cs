/*
 * Reports the selected records and whether showing them in the viewer was requested, which
 * defaults to false.
 */
namespace OblaRo.Messaging;

public class RecordSelectionChangedMessage : Message
{
    public RecordSelectionChangedMessage(IReadOnlyArray<IRecord> value,
            bool isShowInViewerRequested = false)
    {
        IsShowInViewerRequested = isShowInViewerRequested;
        Records                 = value;
    }

    public IReadOnlyArray<IRecord> Records { get; }
    public bool IsShowInViewerRequested { get; }
}
