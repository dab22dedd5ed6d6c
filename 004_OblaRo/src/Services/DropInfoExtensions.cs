using System.Collections;
using System.Windows;
using GongSolutions.Wpf.DragDrop;
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.ViewModels;
using IDataObject = System.Windows.IDataObject;

namespace OblaRo.Services;

public static class DropInfoExtensions
{
    /// <summary>
    /// Describes a drag over a drop target to the view models. Each call gives a new description
    /// with no operation yet; the drop handlers choose the operation.
    /// </summary>
    public static DragDropInfo ToDragDropInfo(this IDropInfo dropInfo)
    {
        var dragInfo = dropInfo.DragInfo;
        var dragging = GetDragging(dropInfo.Data, out var dragType);

        // The last index is that of the dragged item found furthest down the source collection.
        var lastIndex = dragInfo?.SourceIndex ?? -1;
        if (dragInfo?.SourceCollection is IList source)
        {
            foreach (var item in dragging)
                lastIndex = Math.Max(lastIndex, source.IndexOf(item));
        }

        return new DragDropInfo
        {
            DragType = dragType,
            Dragging = dragging,
            DraggedFromCollection = dragInfo?.SourceCollection ?? ReadOnlyArray.Empty,
            DraggedFromIndex = dragInfo?.SourceIndex ?? -1,
            DraggedFromLastIndex = lastIndex,
            DroppedOnto = dropInfo.TargetItem,
            DroppedAtIndex = dropInfo.InsertIndex,
            DroppedIntoCollection = dropInfo.TargetCollection ?? ReadOnlyArray.Empty,
            DropPosition = ToDropPosition(dropInfo.InsertPosition),
            // Copying is asked for with Ctrl, or with Option on macOS.
            IsCopyModifierActive = dropInfo.KeyStates.HasFlag(OperatingSystem.IsMacOS() ? DragDropKeyStates.AltKey : DragDropKeyStates.ControlKey),
            Point = new((float)dropInfo.DropPosition.X, (float)dropInfo.DropPosition.Y)
        };
    }

    /// <summary>
    /// Files dragged in from outside arrive as a data object and give their paths. Anything else is
    /// the dragged item or list of items, typed by what all of them are.
    /// </summary>
    private static IReadOnlyArray GetDragging(object? data, out DragType dragType)
    {
        if (data is IDataObject dataObject)
        {
            var paths = dataObject.GetDataPresent(DataFormats.FileDrop) ? dataObject.GetData(DataFormats.FileDrop) as string[] : null;
            dragType = paths is null ? DragType.Unknown : DragType.FilesystemPaths;
            return new ReadOnlyArray<string>(paths ?? [], true);
        }

        var items = data switch
        {
            null => [],
            IEnumerable list and not string => list.Cast<object>().ToArray(),
            _ => new[] { data }
        };

        dragType = items.Length == 0 ? DragType.Unknown
            : items.All(i => i is IColorViewModel) ? DragType.Color
            : items.All(i => i is ITreeNode) ? DragType.RecordTreeNodes
            : DragType.Unknown;
        return new ReadOnlyArray<object>(items, true);
    }

    private static DropPosition ToDropPosition(RelativeInsertPosition position)
    {
        var result = DropPosition.None;
        if (position.HasFlag(RelativeInsertPosition.BeforeTargetItem))
            result |= DropPosition.BeforeItem;
        if (position.HasFlag(RelativeInsertPosition.AfterTargetItem))
            result |= DropPosition.AfterItem;
        if (position.HasFlag(RelativeInsertPosition.TargetItemCenter))
            result |= DropPosition.OnItem;
        return result;
    }
}
