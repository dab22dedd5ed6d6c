using System.Collections;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using GongSolutions.Wpf.DragDrop;
using GongSolutions.Wpf.DragDrop.Utilities;
using OblaRo.Collections;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.ViewModels;
using DragDrop = GongSolutions.Wpf.DragDrop.DragDrop;
using IDataObject = System.Windows.IDataObject;

namespace OblaRo.Services;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IDragDropListener))]
public class GongDragDropListener : DragDropListener, IDropTarget, IDragSource
{
    // Data format through which a file drag advertises its preferred drop
    // effect. See CreateDragDataObject.
    public const string PreferredDropEffectFormat = "Preferred DropEffect";

    /// <summary>
    /// Only these types carry files out of the app. Records of any other type drag in-app only.
    /// </summary>
    public static readonly IReadOnlyArray<MediaType> DraggableFileMediaTypes
        = new ReadOnlyArray<MediaType>(new [ ] { MediaType.Video, MediaType.Audio,
            MediaType.Document, MediaType.Image }, true);

    public GongDragDropListener(Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
    { }

    #region IDragSource
    void IDragSource.StartDrag(IDragInfo dragInfo)
    {
        var draggedItems = TypeUtilities
            .CreateDynamicallyTypedList(dragInfo.SourceItems).Cast<object>()
            .Where(o => (o as ISelectable)?.IsSelected ?? true)
            .ToList();
        // One item that is itself a non-string sequence is sent inside a list, just like several
        // items, so the data is never a bare sequence. Strings stay single values. With no items
        // the data is null.
        var data = draggedItems.Count > 1 ? (object)draggedItems :
            draggedItems.FirstOrDefault() is IEnumerable and not string ?
                draggedItems : draggedItems.FirstOrDefault();

        dragInfo.Data = data;
        // This first value only covers the null case before the early return. GetAllowedEffects
        // replaces it whenever there is data.
        dragInfo.Effects = data == null ?
            DragDropEffects.None : DragDropEffects.Move | DragDropEffects.Copy;
        if (data == null) return;

        // Vend a DataObject that carries the dragged data in the drag's data
        // format and, when the items resolve to media files, those files as a
        // file drop list, so the drag can also be dropped outside the app.
        var filePaths = GetDraggedFilePaths(draggedItems);
        // When the drag has no format of its own, the library's default format is used.
        var dataFormat = dragInfo.DataFormat?.Name ?? DragDrop.DataFormat.Name;
        var isMacOS = OperatingSystem.IsMacOS();

        dragInfo.Effects = GetAllowedEffects(filePaths.Count > 0, isMacOS);
        dragInfo.DataObject = CreateDragDataObject(data, dataFormat, filePaths,
            isMacOS);

        // A drag that carries files is cancelled while shift is held.
        if (filePaths.Count > 0)
            dragInfo.DragDropHandler = DoDragDropWithShiftGuard;
    }

    // The existing file paths of the media records behind the dragged items.
    // Each item resolves attachment-first, an annotation resolves to its media
    // source, and only draggable media types are carried. The paths dedupe
    // case-insensitively.
    public static IReadOnlyArray<string> GetDraggedFilePaths(
        IEnumerable draggedItems)
    {
        var paths = new List<string>();
        // "C:\A.mp4" and "c:\a.mp4" count as one path, and the first spelling is the one kept.
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string path = null;

        foreach (var item in draggedItems)
        {
            // Items that are not tree records resolve to null and are skipped.
            var record = (item as ITreeRecordViewModel)?.Item?
                .GetAttachmentOrSelf(true);
            if (record is IAnnotationRecord annotation)
                record = annotation.MediaSourceRecord;

            if (record is not IMediaRecordWithFile mediaRecord
                || !DraggableFileMediaTypes.Contains(mediaRecord.MediaType))
                continue;

            foreach (var media in GetRawMediaRecords(mediaRecord))
            {
                if (media.TryFindExistingMediaPath(out path)
                    && seenPaths.Add(path))
                    paths.Add(path);
            }
        }

        // The result is empty when no item resolves to an existing file, and the caller then
        // treats the drag as in-app only.
        return new ReadOnlyArray<string>(paths.ToArray(), true);
    }

    static IEnumerable<IMediaRecordWithFile> GetRawMediaRecords(
        IMediaRecordWithFile media)
    {
        // An unshared video whose children are loaded yields the media files
        // among its children; any other record yields just itself.
        if (media is IL1MediaWithFile { IsFileShared: false } &&
            media.MediaType == MediaType.Video &&
            media is IParentRecord parent && parent.HasLoadedChildren)
            return parent.Children.OfType<IMediaRecordWithFile>();

        return [media];
    }

    // A drag that carries files on macOS only allows Copy; every other drag
    // allows Move | Copy.
    public static DragDropEffects GetAllowedEffects(bool carriesFiles,
        bool isMacOS) => carriesFiles && isMacOS ? DragDropEffects.Copy
            : DragDropEffects.Move | DragDropEffects.Copy;

    // The move effect for an allowed drop: Copy where the drag's allowed
    // effects exclude Move, otherwise Move.
    public static DragDropEffects ToMoveEffect(DragDropEffects? allowedEffects) =>
        allowedEffects?.HasFlag(DragDropEffects.Move) != false ?
            DragDropEffects.Move : DragDropEffects.Copy;

    // Builds the vended drag DataObject. dataFormat carries the dragged data
    // for the in-app drop. When filePaths is non-empty the same object also
    // carries them as a file drop list. On macOS the result is wrapped in a
    // FileDropOnlyDataObject; everywhere else "Preferred DropEffect" is set to
    // Copy.
    public static IDataObject CreateDragDataObject(object data,
        string dataFormat, IReadOnlyArray<string> filePaths, bool isMacOS)
    {
        var dataObject = new DataObject();
        dataObject.SetData(dataFormat, data);

        // Without files the object carries only the in-app format, with no file list and no
        // preferred effect.
        if (filePaths.Count == 0) return dataObject;

        var fileDrop = new global::System.Collections.Specialized.StringCollection();
        foreach (var path in filePaths) fileDrop.Add(path);
        dataObject.SetFileDropList(fileDrop);

        if (isMacOS) return new FileDropOnlyDataObject(dataObject);

        // The effect goes in as the four bytes of its int value inside a stream. macOS returned
        // earlier and never gets this entry.
        dataObject.SetData(PreferredDropEffectFormat,
            new MemoryStream(BitConverter.GetBytes((int)DragDropEffects.Copy)));
        return dataObject;
    }

    // A drag that carries files cancels while shift is held.
    public static bool ShouldCancelDrag(DragDropKeyStates keyStates,
        bool carriesFiles) =>
        carriesFiles && keyStates.HasFlag(DragDropKeyStates.ShiftKey);

    // Runs the drag for a drag that carries files, cancelling it through
    // QueryContinueDrag while shift is held.
    static DragDropEffects DoDragDropWithShiftGuard(DependencyObject source,
        object data, DragDropEffects allowedEffects)
    {
        // An element that is not a UIElement has no QueryContinueDrag event, so its drag runs
        // without the shift guard.
        if (source is not UIElement element)
            return System.Windows.DragDrop.DoDragDrop(source, data, allowedEffects);

        void OnQueryContinueDrag(object _, QueryContinueDragEventArgs e)
        {
            if (ShouldCancelDrag(e.KeyStates, carriesFiles: true))
                e.Action = DragAction.Cancel;
        }

        // The handler is attached only while DoDragDrop runs. The finally removes it even when the
        // drag throws, so it never outlives this drag.
        element.QueryContinueDrag += OnQueryContinueDrag;
        try { return System.Windows.DragDrop.DoDragDrop(source, data, allowedEffects); }
        finally { element.QueryContinueDrag -= OnQueryContinueDrag; }
    }

    /// <summary>
    /// Every drag may start. StartDrag gives None when nothing is selected.
    /// </summary>
    bool IDragSource.CanStartDrag(IDragInfo dragInfo) => true;

    void IDragSource.Dropped(IDropInfo dropInfo)
    { }

    void IDragSource.DragDropOperationFinished(DragDropEffects operationResult,
        IDragInfo dragInfo)
    {
        // Any failure to reach or set the property is ignored, so it never surfaces after the drag
        // ends.
        try
        {
            // Clear the library's static drag preview through reflection
            typeof(DragDrop)
                .GetProperty("DragDropPreview",
                    System.Reflection.BindingFlags.Static
                    | System.Reflection.BindingFlags.NonPublic)
                .SetValue(null, null);
        }
        catch
        { }
    }

    void IDragSource.DragCancelled()
    { }
    #endregion

    #region IDropTarget
    void IDropTarget.DragEnter(IDropInfo dropInfo)
    {
        AcceptDropsOntoItems(dropInfo);
    }

    void IDropTarget.DragLeave(IDropInfo dropInfo)
    { }

    /// <summary>
    /// This lets a drop land onto an item, not only between items. Enter, over and drop all set it.
    /// </summary>
    static void AcceptDropsOntoItems(IDropInfo dropInfo)
    {
        dropInfo.AcceptChildItem = true;
    }

    bool IDragSource.TryCatchOccurredException(Exception exception) => false;

    void IDropTarget.DragOver(IDropInfo dropInfo)
    {
        // A cancellation from the handlers rejects the drop with None. Any other exception is
        // logged, and the effects are left as they were.
        try
        {
            AcceptDropsOntoItems(dropInfo);
            // The flag is true only while the handlers run, and the finally resets it even on an
            // exception. IsDragging reads it.
            _isDragging = true;
            var dragDrop = dropInfo.ToDragDropInfo();
            var args = new DragDropEventArgs(dragDrop);

            RaiseDragOver(args);
            if (args.IsHandled)
            {
                SetInfo(dropInfo, dragDrop);
            }
        }
        catch (OperationCanceledException) { dropInfo.Effects = DragDropEffects.None; }
        catch (Exception ex) { Log.Handle(ex); }
        finally { _isDragging = false; }
    }

    void IDropTarget.Drop(IDropInfo dropInfo)
    {
        try
        {
            AcceptDropsOntoItems(dropInfo);
            _isDropping = true;
            var dragDrop = dropInfo.ToDragDropInfo();
            var args = new DragDropEventArgs(dragDrop);

            // Dropping is always raised before Dropped, and both get the same args.
            RaiseDropping(args);
            RaiseDropped(args);

            // Unlike DragOver, a drop also has to be valid before its effects and adorner are
            // applied.
            if (args.IsHandled && dragDrop.IsValidDrop)
            {
                SetInfo(dropInfo, dragDrop);
            }
        }
        catch (OperationCanceledException) { dropInfo.Effects = DragDropEffects.None; }
        catch (Exception ex) { Log.Handle(ex); }
        finally { _isDropping = false; }
    }

    private void SetInfo(IDropInfo dropInfo, IDragDropInfo dragDrop)
    {
        // When DragInfo or its effects are null, as in a drag coming from outside the app,
        // ToMoveEffect returns Move.
        dropInfo.Effects = dragDrop.Operation switch
        {
            DragDropOperation.Copy => DragDropEffects.Copy,
            DragDropOperation.Link => DragDropEffects.Link,
            DragDropOperation.Reparent or DragDropOperation.Reorder =>
                ToMoveEffect(dropInfo.DragInfo?.Effects),
            _ => DragDropEffects.None
        };
        // Onto the item wins over before and after it when the flags are combined. With none of
        // them set, the adorner is cleared.
        if (dragDrop.DropPosition.HasFlag(DropPosition.OnItem))
        {
            dropInfo.DropTargetAdorner = typeof(DropTargetHighlightAdorner);
        }
        else if (dragDrop.DropPosition.HasFlag(DropPosition.BeforeItem) ||
            dragDrop.DropPosition.HasFlag(DropPosition.AfterItem))
        {
            dropInfo.DropTargetAdorner = typeof(DropTargetInsertionAdorner);
        }
        else
        {
            dropInfo.DropTargetAdorner = null;
        }
        dropInfo.EffectText = dragDrop.Message;
    }

    bool _isDragging,
        _isDropping;
    protected override bool IsDragging => _isDragging;
    protected override bool IsDropping => _isDropping;
    #endregion
}

public class DropTargetHighlightAdorner : GongSolutions.Wpf.DragDrop
    .DropTargetHighlightAdorner
{
    public DropTargetHighlightAdorner(UIElement adornedElement,
        DropInfo dropInfo) : base(adornedElement, dropInfo)
    { }

    protected override Size ArrangeOverride(Size finalSize)
    {
        try
        {
            var _ = DropInfo.ToDragDropInfo().DroppedOnto as ITreeNode;
        }
        catch (OperationCanceledException) { }
        return base.ArrangeOverride(finalSize);
    }
}

public class DropTargetInsertionAdorner : GongSolutions.Wpf.DragDrop
    .DropTargetInsertionAdorner
{
    public DropTargetInsertionAdorner(UIElement adornedElement,
        DropInfo dropInfo) : base(adornedElement, dropInfo)
    { }

    protected override Size ArrangeOverride(Size finalSize)
    {
        try
        {
            // (Level + 1) * 19 means a node at Level 0 indents 19 and a node at Level 2 indents
            // 57.
            if (DropInfo.ToDragDropInfo().DroppedOnto is ITreeNode treeNode)
            {
                // Indent the insertion adorner line to the level of the parent
                // node.
                Margin = new Thickness((treeNode.Level + 1) * 19, 0, 0, 0);
            }
        }
        catch (OperationCanceledException) { }
        return base.ArrangeOverride(finalSize);
    }
}
