/*
 * Sorts filesystem items by SortClass first, where a null item has no class and orders before any
 * value. Ties are broken by name through IdComparer, so names are compared by their first barcode
 * level rather than as plain text.
 */
using System.Collections.Generic;

using OblaRo.IO;

namespace OblaRo.Comparers;

public class FilesystemItemComparer : IComparer<IFilesystemItem>, System.Collections.IComparer
{
    public static FilesystemItemComparer Default { get; } = new FilesystemItemComparer();

    public int Compare(object x, object y)
    {
        return Compare(x as IFilesystemItem, y as IFilesystemItem);
    }

    public int Compare(IFilesystemItem x, IFilesystemItem y)
    {
        var xClass = x?.SortClass;
        var yClass = y?.SortClass;

        if (xClass != yClass)
        {
            return Comparer<int?>.Default.Compare(xClass, yClass);
        }

        var xName = x?.DisplayName;
        var yName = y?.DisplayName;

        // A folder whose path is three characters with a colon second, such as C:\, is named by
        // its path instead.
        if (x?.IsFolder == true && x?.Path?.Length == 3 && x?.Path[1] == ':')
        {
            xName = x?.Path;
        }

        if (y?.IsFolder == true && y?.Path?.Length == 3 && y?.Path[1] == ':')
        {
            yName = y?.Path;
        }

        return IdComparer.Default.Compare(xName, yName);
    }
}
