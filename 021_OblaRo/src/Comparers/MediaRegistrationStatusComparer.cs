/*
 * Orders media registrations by a priority rank, highest first, and breaks ties by comparing L1
 * media ids with BarcodeComparer. The untyped Compare also accepts a boxed status, the static
 * Compare takes registrations directly, and CreateSnapshotComparison returns a delegate that
 * caches each registration's keys. All three rank through the same GetPriority overloads.
 */
using System;
using System.Collections.Generic;

using OblaRo.Models;

namespace OblaRo.Comparers;

public class MediaRegistrationStatusComparer : System.Collections.IComparer
{
    public int Compare(
        object x,
        object y)
    {
        var lvX = x as MediaRegistration;
        var lvY = y as MediaRegistration;

        // Accepts either a registration or a boxed status; a registration is ranked as in the
        // typed overload, including selection.
        var statusX = x as MediaRegistrationStatus? ?? lvX?.Status;
        var statusY = y as MediaRegistrationStatus? ?? lvY?.Status;

        // A registration is ranked with its selection, so an unselected one gets 7 whatever its
        // status; a bare status is ranked by the status alone.
        var xPriority = lvX != null ? GetPriority(lvX) : GetPriority(statusX);
        var yPriority = lvY != null ? GetPriority(lvY) : GetPriority(statusY);

        // Higher priority sorts first: a fatal error (10) against an Ok registration (8) returns
        // -1, placing the error earlier.
        if (xPriority == yPriority)
        {
            return BarcodeComparer.Default.Compare(lvX?.L1Media.Id, lvY?.L1Media.Id);
        }
        else if (xPriority < yPriority)
        {
            return 1;
        }
        else
        {
            return -1;
        }
    }

    public static int Compare(MediaRegistration x, MediaRegistration y)
    {
        var xPriority = GetPriority(x);
        var yPriority = GetPriority(y);

        if (xPriority == yPriority)
        {
            return BarcodeComparer.Default.Compare(x?.L1Media.Id, y?.L1Media.Id);
        }
        else if (xPriority < yPriority)
        {
            return 1;
        }
        else
        {
            return -1;
        }
    }

    /// <summary>
    ///     Creates a comparison that captures each item's priority and L1 barcode the first time the item is
    ///     compared and reuses them for later comparisons.
    /// </summary>
    public static Comparison<MediaRegistration> CreateSnapshotComparison()
    {
        // Keyed by reference and filled on first sight, so a status or selection change made
        // during a sort cannot make later comparisons disagree with earlier ones.
        var keys = new Dictionary<MediaRegistration, (int Priority, string BarcodeKey)>(ReferenceEqualityComparer.Instance);

        return (x, y) =>
        {
            var (xPri, xBarcode) = GetSortKeys(x, keys);
            var (yPri, yBarcode) = GetSortKeys(y, keys);

            if (xPri == yPri)
            {
                return BarcodeComparer.Default.Compare(xBarcode, yBarcode);
            }
            else if (xPri < yPri)
            {
                return 1;
            }
            else
            {
                return -1;
            }
        };

        static (int Priority, string BarcodeKey) GetSortKeys(
            MediaRegistration item,
            Dictionary<MediaRegistration, (int Priority, string BarcodeKey)> cache)
        {
            // Null items are not cached, since a Dictionary key cannot be null; they rank 1 with a
            // null barcode.
            if (item is null)
            {
                return (GetPriority(item), null);
            }

            if (!cache.TryGetValue(item, out var keys))
            {
                keys = (GetPriority(item), item.L1Media.Id);
                cache.Add(item, keys);
            }

            return keys;
        }
    }

    private static int GetPriority(MediaRegistration x)
    {
        // A null registration yields false here and falls through to rank 1.
        if (!x?.IsSelected ?? false)
        {
            return 7;
        }
        else
        {
            return GetPriority(x?.Status);
        }
    }

    private static int GetPriority(MediaRegistrationStatus? status)
    {
        // Checked in this order, so a status with both fatal and warning bits ranks 10, and one
        // with none of these bits, or no status, ranks 1.
        if (status != null)
        {
            if ((status.Value & MediaRegistrationStatus.FatalErrorMask) != 0)
            {
                return 10;
            }
            else if ((status.Value & MediaRegistrationStatus.WarningMask) != 0)
            {
                return 9;
            }
            else if ((status.Value & MediaRegistrationStatus.Ok) != 0)
            {
                return 8;
            }
            else
            {
                return 1;
            }
        }
        return 1;
    }
}
