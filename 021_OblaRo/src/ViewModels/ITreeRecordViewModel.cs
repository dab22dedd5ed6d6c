/*
 * Contract for a tree node backed by a case record, with context, root, parent and children
 * narrowed to record types. Pasting has a check, CanAcceptPaste, and an async AcceptPaste; both
 * take a child index and a list of records. ExpandToRecord returns a node for the record, or null,
 * and accepts a cancellation token.
 */
using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.ViewModels
{
    public interface ITreeRecordViewModel : ITreeItemViewModel
    {
        string DisplayName { get; }
        Task<IReadOnlyArray<ICaseRecord>> AcceptPaste(int atChildIndex, IReadOnlyArray<ICaseRecord> items);
        bool CanAcceptPaste(int atChildIndex, IReadOnlyArray<ICaseRecord> items);
        Task<ITreeRecordViewModel?> ExpandToRecord(ICaseRecord record, CancellationToken token = default);
        void RefreshHighlighter();
        void RefreshItemProperties();

        new IMediaTreeContext TreeContext { get; }
        new ITreeRecordRootViewModel Root { get; }
        new TreeRecordList Children { get; }
        new ICaseRecord Item { get; set; }
        new ITreeRecordViewModel? Parent { get; }
        IFilesystemItem? NativeItem { get; }
        bool? IsExpandableOverride { get; set; }
        bool AutoLoadChildren { get; set; }
    }
}
