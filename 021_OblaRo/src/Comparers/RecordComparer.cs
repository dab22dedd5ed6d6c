using System;
using System.Collections.Generic;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo.Comparers;

/// <summary>
/// Provides methods for comparing and sorting instances of Record.
/// </summary>
public static class RecordComparison
{
  /// <summary>
  /// Gets a comparison delegate for the given <see cref="MediaSortField"/>.
  /// </summary>
  /// <param name="sortField">The <see cref="MediaSortField"/> to use for comparison.</param>
  /// <param name="descending">Indicates whether the comparison should be in descending order.</param>
  /// <returns>A comparison delegate for comparing instances of Record.</returns>
  public static Comparison<IRecord> GetComparison(MediaSortField sortField, bool descending = false)
  {
    // Only these five fields are mapped; any other value, including an undefined enum value,
    // throws ArgumentException.
    return sortField switch
    {
      MediaSortField.Barcode => descending ? CompareBarcodeDescending : CompareBarcodeAscending,
      MediaSortField.Name => descending ? CompareNameDescending : CompareNameAscending,
      MediaSortField.Modified => descending ? CompareModifiedOnDescending : CompareModifiedOnAscending,
      MediaSortField.DisplayOrder => descending ? CompareDisplayOrderDescending : CompareDisplayOrderAscending,
      MediaSortField.AdmittedDate => descending ? CompareAdmittedOnDescending : CompareAdmittedOnAscending,
      _ => throw new ArgumentException($"Media sort field not supported: {sortField}")
    };
  }

  /// <summary>
  /// Gets a comparer for instances of Record based on the given sort field.
  /// </summary>
  /// <param name="sortField">The <see cref="MediaSortField"/> to use for comparison.</param>
  /// <param name="descending">Indicates whether the comparison should be in descending order.</param>
  /// <returns>An <see cref="IComparer{IRecord}"/> instance for comparing instances of Record.</returns>
  public static IComparer<IRecord> GetComparer(MediaSortField sortField, bool descending = false)
  {
    // The comparer wraps the same delegate as GetComparison, so both give the same order for the
    // same arguments.
    var comparison = GetComparison(sortField, descending);

    return new DelegatedComparer<IRecord>(comparison);
  }

  /// <summary>
  /// Compares two instances of Record by their barcode in descending order.
  /// </summary>
  /// <param name="x">The first Record to compare.</param>
  /// <param name="y">The second Record to compare.</param>
  /// <returns>A signed integer indicating the relative values of x and y.</returns>
  public static int CompareBarcodeDescending(IRecord x, IRecord y)
  {
    // Descending swaps the arguments rather than negating the result. This reverses the
    // primary-key tie-break too, and moves blank barcodes to the front instead of the end.
    return CascadeCompare(y, x, CompareBarcodeInternal, ComparePrimaryKey);
  }

  /// <summary>
  /// Compares two instances of Record by their barcode in ascending order.
  /// </summary>
  /// <param name="x">The first Record to compare.</param>
  /// <param name="y">The second Record to compare.</param>
  /// <returns>A signed integer indicating the relative values of x and y.</returns>
  public static int CompareBarcodeAscending(IRecord x, IRecord y)
  {
    return CascadeCompare(x, y, CompareBarcodeInternal, ComparePrimaryKey);
  }

  /// <summary>
  /// Compares two instances of Record by their created on date in descending order.
  /// </summary>
  /// <param name="x">The first Record to compare.</param>
  /// <param name="y">The second Record to compare.</param>
  /// <returns>A signed integer indicating the relative values of x and y.</returns>
  public static int CompareCreatedOnDescending(IRecord x, IRecord y)
  {
    return CascadeCompare(y, x, CompareCreatedOnInternal, ComparePrimaryKey);
  }

  /// <summary>
  /// Compares two instances of Record by their created on date in ascending order.
  /// </summary>
  /// <param name="x">The first Record to compare.</param>
  /// <param name="y">The second Record to compare.</param>
  /// <returns>A signed integer indicating the relative values of x and y.</returns>
  public static int CompareCreatedOnAscending(IRecord x, IRecord y)
  {
    return CascadeCompare(x, y, CompareCreatedOnInternal, ComparePrimaryKey);
  }

  /// <summary>
  /// Compares two instances of Record by their display order in descending order.
  /// </summary>
  /// <param name="x">The first Record to compare.</param>
  /// <param name="y">The second Record to compare.</param>
  /// <returns>A signed integer indicating the relative values of x and y.</returns>
  public static int CompareDisplayOrderDescending(IRecord x, IRecord y)
  {
    return CascadeCompare(y, x, CompareDisplayOrderInternal, ComparePrimaryKey);
  }

  /// <summary>
  /// Compares two instances of Record by their display order in ascending order.
  /// </summary>
  /// <param name="x">The first Record to compare.</param>
  /// <param name="y">The second Record to compare.</param>
  /// <returns>A signed integer indicating the relative values of x and y.</returns>
  public static int CompareDisplayOrderAscending(IRecord x, IRecord y)
  {
    return CascadeCompare(x, y, CompareDisplayOrderInternal, ComparePrimaryKey);
  }

  /// <summary>
  /// Compares two instances of Record by their modified on date in descending order.
  /// </summary>
  /// <param name="x">The first Record to compare.</param>
  /// <param name="y">The second Record to compare.</param>
  /// <returns>A signed integer indicating the relative values of x and y.</returns>
  public static int CompareModifiedOnDescending(IRecord x, IRecord y)
  {
    return CascadeCompare(y, x, CompareModifiedOnInternal, ComparePrimaryKey);
  }

  /// <summary>
  /// Compares two instances of Record by their modified on date in ascending order.
  /// </summary>
  /// <param name="x">The first Record to compare.</param>
  /// <param name="y">The second Record to compare.</param>
  /// <returns>A signed integer indicating the relative values of x and y.</returns>
  public static int CompareModifiedOnAscending(IRecord x, IRecord y)
  {
    return CascadeCompare(x, y, CompareModifiedOnInternal, ComparePrimaryKey);
  }

  /// <summary>
  /// Compares two instances of Record by their admitted on date in descending order.
  /// </summary>
  /// <param name="x">The first Record to compare.</param>
  /// <param name="y">The second Record to compare.</param>
  /// <returns>A signed integer indicating the relative values of x and y.</returns>
  public static int CompareAdmittedOnDescending(IRecord x, IRecord y)
  {
    return CascadeCompare(y, x, CompareAdmittedOnInternal, ComparePrimaryKey);
  }

  /// <summary>
  /// Compares two instances of Record by their admitted on date in ascending order.
  /// </summary>
  /// <param name="x">The first Record to compare.</param>
  /// <param name="y">The second Record to compare.</param>
  /// <returns>A signed integer indicating the relative values of x and y.</returns>
  public static int CompareAdmittedOnAscending(IRecord x, IRecord y)
  {
    return CascadeCompare(x, y, CompareAdmittedOnInternal, ComparePrimaryKey);
  }

  /// <summary>
  /// Compares two instances of Record by their name in descending order.
  /// </summary>
  /// <param name="x">The first Record to compare.</param>
  /// <param name="y">The second Record to compare.</param>
  /// <returns>A signed integer indicating the relative values of x and y.</returns>
  public static int CompareNameDescending(IRecord x, IRecord y)
  {
    return CascadeCompare(y, x, CompareNameInternal, ComparePrimaryKey);
  }

  /// <summary>
  /// Compares two instances of Record by their name in ascending order.
  /// </summary>
  /// <param name="x">The first Record to compare.</param>
  /// <param name="y">The second Record to compare.</param>
  /// <returns>A signed integer indicating the relative values of x and y.</returns>
  public static int CompareNameAscending(IRecord x, IRecord y)
  {
    return CascadeCompare(x, y, CompareNameInternal, ComparePrimaryKey);
  }

  /// <summary>
  /// Compares two instances of Record by their primary key.
  /// </summary>
  /// <param name="x">The first Record to compare.</param>
  /// <param name="y">The second Record to compare.</param>
  /// <returns>A signed integer indicating the relative values of x and y.</returns>
  public static int ComparePrimaryKey(IRecord? x, IRecord? y)
  {
    // A record with no key sorts after keyed records when ascending. This is the final tie-break
    // in every cascade, so two different keyed records compare as 0 only when their keys are
    // equal.
    return CompareInternal(x?.PrimaryKey, y?.PrimaryKey, Comparer<int?>.Default);
  }

  private static int CompareBarcodeInternal(IRecord? x, IRecord? y)
  {
    // A record that is not an IMediaRecord has no barcode and is ranked with the blank barcodes.
    var xBarcode = (x as IMediaRecord)?.Barcode;
    var yBarcode = (y as IMediaRecord)?.Barcode;

    return CompareStringInternal(xBarcode, yBarcode, BarcodeComparer.Default);
  }

  private static int CompareNameInternal(IRecord? x, IRecord? y)
  {
    // A record that is not an ICaseRecord has no name and sorts with the blank names.
    var xName = (x as ICaseRecord)?.Name;
    var yName = (y as ICaseRecord)?.Name;

    return CompareStringInternal(xName, yName, BarcodeComparer.Default);
  }

  private static int CompareCreatedOnInternal(IRecord? x, IRecord? y)
  {
    var xCreated = (x as ICaseRecord)?.CreatedOn;
    var yCreated = (y as ICaseRecord)?.CreatedOn;

    // Comparer<DateTime?>.Default ranks null below any date. Records without a date therefore come
    // first when ascending, the opposite of blank barcodes and names.
    return Comparer<DateTime?>.Default.Compare(xCreated, yCreated);
  }

  private static int CompareDisplayOrderInternal(IRecord? x, IRecord? y)
  {
    // Records that are not IChildRecord have no display order and go after ordered ones when
    // ascending.
    var xDisplayOrder = (x as IChildRecord)?.DisplayOrder;
    var yDisplayOrder = (y as IChildRecord)?.DisplayOrder;

    return CompareInternal(xDisplayOrder, yDisplayOrder, Comparer<int?>.Default);
  }

  private static int CompareModifiedOnInternal(IRecord? x, IRecord? y)
  {
    // An unmodified record falls back to its creation time, so it sorts as if last modified when
    // it was created.
    var xModified = (x as ICaseRecord)?.ModifiedOn ?? (x as ICaseRecord)?.CreatedOn;
    var yModified = (y as ICaseRecord)?.ModifiedOn ?? (y as ICaseRecord)?.CreatedOn;

    return Comparer<DateTime?>.Default.Compare(xModified, yModified);
  }

  /// <summary>
  /// A media record that has never been admitted has no date, so it sorts before admitted ones when
  /// ascending.
  /// </summary>
  private static int CompareAdmittedOnInternal(IRecord? x, IRecord? y)
  {
    var xAdmitted = (x as IMediaRecord)?.AdmittedOn;
    var yAdmitted = (y as IMediaRecord)?.AdmittedOn;

    return Comparer<DateTime?>.Default.Compare(xAdmitted, yAdmitted);
  }

  /// <summary>
  /// Null ranks after any value, so ascending puts missing values last. Two nulls tie, which leaves
  /// the decision to the next comparer in the cascade.
  /// </summary>
  private static int CompareInternal<T>(T? x, T? y, IComparer<T> comparer)
  {
    if (x is null)
      return y is null ? 0 : 1;

    if (y is null)
      return -1;

    return comparer.Compare(x, y);
  }

  private static int CompareStringInternal(string? x, string? y, IComparer<string> comparer)
  {
    // Whitespace-only strings count as blank, the same as null. For example, "  " and null tie,
    // and both sort after "A001" when ascending.
    var xIsNullOrEmpty = string.IsNullOrWhiteSpace(x);
    var yIsNullOrEmpty = string.IsNullOrWhiteSpace(y);

    if (xIsNullOrEmpty)
      return yIsNullOrEmpty ? 0 : 1;
    else if (yIsNullOrEmpty)
      return -1;

    return comparer.Compare(x, y);
  }

  /// <summary>
  /// The comparers run in order and the first non-zero result wins. For example, two records with
  /// barcode "A1" and keys 3 and 7 tie on barcode, then the key comparison returns a negative
  /// value.
  /// </summary>
  private static int CascadeCompare(IRecord x, IRecord y, params Comparison<IRecord>[] comparers)
  {
    foreach (var comparer in comparers)
      if (comparer(x, y) is var result and not 0)
        return result;

    return 0;
  }
}

/// <summary>
/// This typed wrapper delegates to the base class, so typed collections use the same RecordKey
/// equality.
/// </summary>
public class RecordEqualityComparer<TRecord> : RecordEqualityComparer, IEqualityComparer<TRecord> where TRecord : class, IRecord
{
  /// <summary>
  /// `new` hides the base Default, so this property returns the typed instance.
  /// </summary>
  public static new RecordEqualityComparer<TRecord> Default { get; } = new();

  public bool Equals(TRecord? x, TRecord? y)
  {
    return base.Equals(x, y);
  }

  public int GetHashCode(TRecord obj)
  {
    return base.GetHashCode(obj);
  }
}

public class RecordEqualityComparer : IEqualityComparer<IRecord>
{
  public static RecordEqualityComparer Default { get; } = new();

  public bool Equals(IRecord? x, IRecord? y)
  {
    var xRecordKey = x?.RecordKey;
    var yRecordKey = y?.RecordKey;

    // Records are equal when both keys are equal or both are missing. A null record counts as
    // missing, so null equals a record with no RecordKey. One present key and one missing key are
    // never equal.
    return xRecordKey.HasValue != yRecordKey.HasValue ? false : !xRecordKey.HasValue || xRecordKey.GetValueOrDefault() == yRecordKey.GetValueOrDefault();
  }

  public int GetHashCode(IRecord? obj) => obj?.GetHashCode() ?? 0;
}
