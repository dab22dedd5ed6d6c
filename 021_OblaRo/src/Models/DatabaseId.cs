using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Media;
using OblaRo.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OblaRo.Models;

/// <summary>
/// Represents a unique identifier for a record (optionally including its parent records).
/// </summary>
public readonly struct DatabaseId : IComparable<DatabaseId>, IEquatable<DatabaseId>
{
    /// <summary>
    /// The primary ID value.
    /// </summary>
    public int PrimaryKey { get; }

    /// <summary>
    /// The unique identifier for the record including all ancestor primary keys.
    /// </summary>
    private readonly int[] _ancestorKeys; // if this value changes, update the Count property

    /// <summary>
    /// Constructs a new <see cref="DatabaseId"/> from a record instance.
    /// </summary>
    /// <param name="record">The <see cref="IRecord"/> instance from which to create the <see cref="DatabaseId"/>.</param>
    public DatabaseId(IRecord record)
    {
        // A null record gives the empty value rather than throwing.
        if (record == null)
        {
            this = default;
            return;
        }

        // A child with no parent that does not require one falls through and is keyed as a root of
        // its own type.
        if (record is IChildRecord child)
        {
            if (child.Parent != null)
            {
                // Child records use AutoId, not PrimaryKey, as their own key beneath the parent's
                // chain.
                this = new DatabaseId(child.AutoId, child.Parent.DatabaseId);
                return;
            }

            if (child.IsParentRequired)
            {
                Guard.Break();
                throw new ArgumentException("Parent must be set on child record.");
            }
        }

        // The record's own type becomes the root type, so this ID always has a Count of 1.
        this = new DatabaseId(record.GetType(), new int[] { record.PrimaryKey });
    }

    /// <summary>
    /// Constructs a new <see cref="DatabaseId"/> from any number of primary key values.
    /// </summary>
    /// <param name="rootType">The type of the root record.</param>
    /// <param name="ids">
    /// The primary keys of the record plus its ancestors, ordered from the root down to the record.
    /// </param>
    public DatabaseId(Type rootType, params int[] ids)
    {
        // Missing keys or a missing root type give the empty value, the same as default.
        if (ids == null || ids.Length == 0 || rootType == null)
        {
            PrimaryKey = 0;
            RootType = null;
            _ancestorKeys = Array.Empty<int>();
        }
        else
        {
            // A media root must be L1 media; deeper media types are reached through the key chain,
            // not through the root type.
            if (typeof(IMediaRecord).IsAssignableFrom(rootType) && !typeof(IL1Media).IsAssignableFrom(rootType))
            {
                Guard.Throw(new ArgumentException("Root media type must be L1 media"));  
            }

            // The last key is the record itself and the rest are ancestors, e.g. ids {7, 12, 3}
            // give PrimaryKey 3 and ancestors {7, 12}.
            PrimaryKey = ids.Last();
            RootType = rootType;
            _ancestorKeys = ids.Take(ids.Length - 1).ToArray();
        }
    }

    /// <summary>
    /// Constructs a new <see cref="DatabaseId"/> from a single primary key and a parent <see cref="DatabaseId"/>.
    /// </summary>
    /// <param name="primaryKey">The primary key.</param>
    /// <param name="parentDatabaseId">The parent ID.</param>
    public DatabaseId(int primaryKey, DatabaseId parentDatabaseId)
    {
        // Appending to an empty parent gives the empty value and the primaryKey is dropped.
        if (parentDatabaseId.IsEmpty)
        {
            PrimaryKey = 0;
            RootType = null;
            _ancestorKeys = Array.Empty<int>();
        }
        else
        {
            PrimaryKey = primaryKey;
            RootType = parentDatabaseId.RootType;
            // A fresh array is built so the new ID never shares storage with the parent, e.g.
            // parent 7.12 plus key 3 gives ancestors {7, 12} and PrimaryKey 3.
            _ancestorKeys = new int[parentDatabaseId.AncestorPrimaryKeys.Count + 1];
            parentDatabaseId.AncestorPrimaryKeys.CopyTo(_ancestorKeys, 0);
            _ancestorKeys[parentDatabaseId.AncestorPrimaryKeys.Count] = parentDatabaseId.PrimaryKey;
        }
    }

    /// <summary>
    /// Gets whether the current instance has no value.
    /// </summary>
    public bool IsEmpty => PrimaryKey == default(int) || RootType == null;

    /// <summary>
    /// Gets the record type corresponding to the current <see cref="DatabaseId"/>.
    /// </summary>
    public Type? RecordType
    {
        get
        {
            // A PrimaryKey of 0 counts as empty, so a record whose key is 0 cannot be represented.
            if (IsEmpty)
            {
                return null;
            }
            else if (Count == 1)
            {
                return RootType;
            }
            else if (RootType!.Equals(typeof(Notebook)))
            {
                // If the root type is a subroot, there is only one possible child.
                return typeof(Notebook);
            }
            else if (typeof(IMediaRecord).IsAssignableFrom(RootType))
            {
                // If the root type is a media record, walk the media type down the tree.
                var rootType = MediaRecord.GetMediaType(RootType);
                // Each level below the root steps one media level down, e.g. Count 3 applies
                // GetChildMediaType twice to the root's media type.
                for (var i = Count; i > 1; i--)
                {
                    rootType = rootType.GetChildMediaType();
                }

                return MediaRecord.ToType(rootType);
            }
            else
            {
                // Deeper IDs under a root that is neither Notebook nor media have no known record
                // type.
                return null;
            }
        }
    }

    /// <summary>
    /// Gets the <see cref="RecordKey"/> corresponding to the current <see cref="DatabaseId"/>.
    /// </summary>
    public RecordKey RecordKey => !IsEmpty ? RecordKey.Create(RecordType!, PrimaryKey) : RecordKey.Empty;

    /// <summary>
    /// Gets the primary keys of all ancestor records associated with this ID.
    /// </summary>
    public IReadOnlyList<int> AncestorPrimaryKeys => _ancestorKeys ?? Array.Empty<int>();

    /// <summary>
    /// Gets a collection of all ancestors, including their <see cref="DatabaseId"/>s.
    /// </summary>
    public IReadOnlyList<DatabaseId> Ancestors
    {
        get
        {
            // The root type is copied to a local because a lambda inside a struct member cannot
            // capture this.
            var type = RootType;
            var ids = AncestorPrimaryKeys;
            // Prefixes of the ancestor keys, excluding the ID itself, e.g. 7.12.3 yields 7 and
            // 7.12.
            var ancestors = ids
                .Select((_, i) => new DatabaseId(type!, ids.Take(i + 1).ToArray()))
                .ToArray();

            return ancestors;
        }
    }

    /// <summary>
    /// Gets the direct parent associated with this instance, or <see cref="Empty"/> if the current value is the root.
    /// </summary>
    public DatabaseId Parent => !IsRoot && !IsEmpty ? new DatabaseId(RootType!, AncestorPrimaryKeys.ToArray()) : DatabaseId.Empty;

    /// <summary>
    /// Gets the primary key value at the specified <paramref name="index" />.
    /// The last index is equal to <see cref="PrimaryKey" />.
    /// All previous indices are defined by <see cref="AncestorPrimaryKeys" />.
    /// </summary>
    /// <param name="index">The index of the primary key to retrieve.</param>
    /// <returns>The primary key at the specified index.</returns>
    public int this[int index]
    {
        get
        {
            // Index Count - 1 maps to PrimaryKey and lower indices map to ancestors; larger
            // indices throw.
            var potentialAncestors = Count - 1;
            if (potentialAncestors > index)
                return AncestorPrimaryKeys[index];
            if (potentialAncestors == index)
                return PrimaryKey;

            throw new ArgumentOutOfRangeException("index");
        }
    }

    /// <summary>
    /// Gets the number of primary keys associated with this ID (including itself).
    /// </summary>
    public int Count => AncestorPrimaryKeys.Count + 1;

    /// <summary>
    /// Gets the root type associated with this instance.
    /// </summary>
    public Type? RootType { get; }

    /// <summary>
    /// Gets whether the current instance is a root.
    /// </summary>
    public bool IsRoot => !IsEmpty && Count == 1;

    /// <summary>
    /// Returns the value with an additional sub-level value appended to the <see cref="AncestorPrimaryKeys"/> collection.
    /// </summary>
    /// <param name="id">The subroot ID (or video or script situation ID).</param>
    /// <returns>The updated value.</returns>
    public DatabaseId Append(int id)
    {
        // Appending to an empty value returns the empty value.
        return new DatabaseId(id, this);
    }

    /// <summary>
    /// Returns the value with all values greater than <paramref name="count" /> removed.
    /// </summary>
    /// <param name="count">Number of ids to keep.</param>
    public DatabaseId Truncate(int count)
    {
        if (count < 0 || count > Count)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }
        // Keeping every level returns this instance unchanged; keeping none returns Empty.
        if (count == Count)
        {
            return this;
        }
        if (count == 0)
        {
            return DatabaseId.Empty;
        }
        // Rebuilds from the leading keys, e.g. 7.12.3 truncated to 2 gives 7.12.
        var newIds = ToArray().Take(count).ToArray();
        return new DatabaseId(RootType!, newIds);
    }

    /// <summary>
    /// Returns whether this instance and the <paramref name="other"/> instance are siblings.
    /// </summary>
    /// <param name="other">The other <see cref="DatabaseId"/> with which to compare.</param>
    public bool IsSibling(DatabaseId other)
    {
        // Roots have no parent, so they never count as siblings.
        if (IsEmpty || other.IsEmpty || Count != other.Count || Count <= 1)
        {
            return false;
        }
        if (!RootType!.Equals(other.RootType))
        {
            return false;
        }

        // The whole parent chain is compared, so an ID counts as its own sibling.
        return Parent == other.Parent;
    }

    /// <summary>
    /// Returns whether this instance is a child of the <paramref name="parent"/>.
    /// </summary>
    /// <param name="parent">The <see cref="DatabaseId"/> of the parent record of this instance.</param>
    public bool IsChildOf(DatabaseId parent) => parent.IsParentOf( this );

    /// <summary>
    /// Returns whether this instance is the parent of the <paramref name="child"/>.
    /// </summary>
    /// <param name="child">The <see cref="DatabaseId"/> of the child record of this instance.</param>
    public bool IsParentOf(DatabaseId child)
    {
        if (IsEmpty || child.IsEmpty || Count + 1 != child.Count)
        {
            return false;
        }
        if (!RootType!.Equals(child.RootType))
        {
            return false;
        }
        
        // The child's whole parent chain is compared against this ID.
        return this == child.Parent;
    }

    /// <summary>
    /// Returns whether this instance is a descendant of the <paramref name="ancestor"/>.
    /// </summary>
    /// <param name="ancestor">The <see cref="DatabaseId"/> which may contain this instance among its descendants.</param>
    public bool IsDescendantOf(DatabaseId ancestor) => ancestor.IsAncestorOf( this );

    /// <summary>
    /// Returns whether this instance is an ancestor of the <paramref name="descendant"/>.
    /// </summary>
    /// <param name="descendant">The <see cref="DatabaseId"/> of the descendant of this instance.</param>
    public bool IsAncestorOf(DatabaseId descendant)
    {
        // The ancestor must be strictly shallower; an ID is never its own ancestor.
        if (IsEmpty || descendant.IsEmpty || Count >= descendant.Count)
        {
            return false;
        }
        if (!RootType!.Equals(descendant.RootType))
        {
            return false;
        }
        var truncDescendant = new DatabaseId(RootType!, descendant.AncestorPrimaryKeys.Take( Count ).ToArray());
        return this == truncDescendant;
    }

    #region object's equality and comparison implmentation

    public override int GetHashCode()
    {
        // Root type is left out of the hash, which stays consistent with Equals because equal IDs
        // always have equal keys.
        var hashCode = PrimaryKey.GetHashCode();
        var keys = AncestorPrimaryKeys;
        for ( int i = 0; i < keys.Count; i++ )
        {
            // Right shifts use the count modulo 32, so from the ninth ancestor on the shift
            // pattern starts over.
            hashCode ^= keys[ i ].GetHashCode() >> i * 4;
        }
        return hashCode;
    }

    public override bool Equals(object? obj) => obj is DatabaseId ? Equals((DatabaseId)obj) : false;

    public int CompareTo(DatabaseId other)
    {
        // Different root types order by type name; a null type name sorts before any non-null one.
        if (RootType != other.RootType)
        {
            return string.Compare(RootType?.Name, other.RootType?.Name);
        }

        var keys = AncestorPrimaryKeys;
        var otherKeys = other.AncestorPrimaryKeys;
        var count = Math.Min(keys.Count, otherKeys.Count);
        for (var i = 0; i < count; i++)
        {
            var result = keys[i].CompareTo(otherKeys[i]);
            if (result != 0)
            {
                return result;
            }
        }
        // With a shared prefix, the shorter chain sorts first regardless of later keys, e.g. 7.13
        // sorts before 7.12.3.
        if (keys.Count != otherKeys.Count)
        {
            return keys.Count.CompareTo(otherKeys.Count);
        }
        return PrimaryKey.CompareTo(other.PrimaryKey);
    }

    /// <summary>
    /// Equality follows CompareTo, so it is decided by root type name and keys rather than by type
    /// identity.
    /// </summary>
    public bool Equals(DatabaseId other) => CompareTo(other) == 0;

    #endregion

    #region helper methods

    /// <summary>
    /// Returns the <see cref="DatabaseId"/> as an array of all ancestor <see cref="DatabaseId"/>s plus itself.
    /// </summary>
    public int[] ToArray()
    {
        int[] values;
        if (IsEmpty)
        {
            values = Array.Empty<int>();
        }
        else
        {
            // Keys run from the root down to the record, in the order the constructor expects.
            var ancestorKeys = AncestorPrimaryKeys;
            int pos = 0;
            var valueArray = new int[ancestorKeys.Count + 1];
            foreach (var key in ancestorKeys)
            {
                valueArray[pos] = key;
                pos++;
            }
            valueArray[pos] = PrimaryKey;
            values = valueArray;
        }
        return values;
    }

    /// <summary>
    /// Returns a <see langword="string" /> that represents the current <see cref="DatabaseId" />.
    /// </summary>
    public override string ToString() => ToString(".");

    /// <summary>
    /// Returns a <see langword="string" /> that represents the current <see cref="DatabaseId" />.
    /// </summary>
    /// <param name="separator">The separator character.</param>
    public string ToString(string separator) => ToString(separator, false);

    /// <summary>
    /// Returns a <see langword="string" /> that represents the current <see cref="DatabaseId" />.
    /// </summary>
    /// <param name="separator">The separator characters to be used between ids.</param>
    /// <param name="prefixWithRecordType">Whether to include the record type in the prefix.</param>
    public string ToString(string separator, bool prefixWithRecordType)
    {
        var keys = AncestorPrimaryKeys;
        if (IsEmpty)
        {
            return string.Empty;
        }
        // For example, "7.12.3" with the default separator.
        var value = string.Join(separator, keys.Append(PrimaryKey));
        if (prefixWithRecordType)
        {
            // When RecordType is null the name part is blank and the text begins with the
            // separator.
            value = RecordType?.Name + separator + value;
        }
        return value;
    }

    /// <summary>
    /// Parses a previously-serialized <see cref="DatabaseId"/> value.
    /// </summary>
    /// <param name="mediaType">The media type of the ID.</param>
    /// <param name="s">The <see langword="string" /> representation of a <see cref="DatabaseId" /> to parse.</param>
    /// <exception cref="ArgumentNullException"><paramref name="s" /> is <see langword="null" />.</exception>
    /// <exception cref="FormatException">An error is encountered while parsing <paramref name="s" />.</exception>
    public static DatabaseId Parse( MediaType mediaType, string s )
    {
        // Media IDs are always rooted at L1, so the L1 type of the given media type becomes the
        // root type.
        if ( !TryParse( MediaRecord.ToType( mediaType.GetL1MediaType() ), s, out var value ) )
        {
            throw new FormatException( "Failed to parse value." );
        }

        return value;
    }

    /// <summary>
    /// Converts a string into its primary key int array representation.
    /// </summary>
    /// <param name="databaseId">The string to convert.</param>
    /// <param name="value">The converted value.</param>
    /// <returns><see langword="true"/> if the value was successfully converted; otherwise <see langword="false"/>.</returns>
    public static bool TryParseIds(string? databaseId, out int[] value)
    {
        value = Array.Empty<int>();
        if (databaseId == null)
            return false;

        try
        {
            // Signs, spaces and any character other than a digit or '.' are rejected before
            // parsing.
            foreach (var c in databaseId)
            {
                if (c != '.' && !char.IsDigit(c))
                {
                    return false;
                }
            }
            // Empty segments, as in "7..3", make int.Parse throw and end in false; values beyond
            // int range do the same through OverflowException.
            value = databaseId.Split('.').SelectToArray(int.Parse);
            return true;
        }
        catch (ArgumentException)
        {
        }
        catch (FormatException)
        {
        }
        catch (OverflowException)
        {
        }
        return false;
    }

    /// <summary>
    /// Converts a string into a <see cref="DatabaseId"/> instance.
    /// </summary>
    /// <param name="rootType">The root type of the <see cref="DatabaseId"/>.</param>
    /// <param name="databaseId">The string to convert.</param>
    /// <param name="value">The converted value.</param>
    /// <returns><see langword="true"/> if the value was successfully converted; otherwise <see langword="false"/>.</returns>
    public static bool TryParse( Type rootType, string? databaseId, out DatabaseId value )
    {
        value = DatabaseId.Empty;
        if (databaseId == null || rootType == null)
            return false;

        if (!TryParseIds(databaseId, out int[] ids))
            return false;

        // A parsed key of 0 still returns true, but the result is empty.
        value = new DatabaseId(rootType, ids);
        return true;
    }

    public static bool TryParseEach(Type rootType, string[] databaseIds, out DatabaseId[] values)
    {
        values = Array.Empty<DatabaseId>();
        // An empty input array returns false.
        if (rootType == null || databaseIds == null || databaseIds.Length == 0)
        {
            return false;
        }

        try
        {
            var ids = new DatabaseId[databaseIds.Length];
            for (var i = 0; i < databaseIds.Length; ++i)
            {
                // One failing element fails the whole call, and values stays empty.
                if (!TryParse(rootType, databaseIds[i], out var id))
                {
                    return false;
                }
                ids[i] = id;
            }

            values = ids;
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns all <see cref="DatabaseId"/> values that exist between the <paramref name="ancestor"/> and <paramref name="descendant"/> instances.
    /// </summary>
    /// <param name="ancestor">The starting ancestor.</param>
    /// <param name="descendant">The ending ancestor.</param>
    /// <remarks>
    /// This method returns all intermediate IDs between the <paramref name="ancestor"/> and the <paramref name="descendant"/> in the tree.
    /// </remarks>
    public static IReadOnlyArray<DatabaseId> GetIntermediateIds(DatabaseId ancestor, DatabaseId descendant)
    {
        // Equal depth, a root descendant, and direct parent, child or sibling links all have
        // nothing in between.
        if (descendant.IsEmpty || descendant.Count == ancestor.Count || descendant.Count == 1 ||
            descendant.IsSibling(ancestor) || descendant.IsParentOf(ancestor) || descendant.IsChildOf(ancestor))
        {
            return ReadOnlyArray<DatabaseId>.Empty;
        }

        var ids = new List<DatabaseId>();
        // If the descendant is not under the ancestor, the walk begins at the descendant's root.
        var start = descendant.IsDescendantOf(ancestor) ? descendant.Truncate(ancestor.Count + 1) : descendant.Truncate(1);
        for (var id = start; id != descendant; id = descendant.Truncate(id.Count + 1))
        {
            ids.Add(id);
        }
        return ReadOnlyArray.AsReadOnlyArray(ids);
    }

    #endregion

    #region static methods and operators

    /// <summary>
    /// Gets an empty <see cref="DatabaseId"/> value.
    /// </summary>
    public static DatabaseId Empty { get; } = new DatabaseId();

    /// <summary>
    /// Returns whether two <see cref="DatabaseId"/> instances are equal.
    /// </summary>
    public static bool operator ==(DatabaseId x, DatabaseId y) => x.Equals(y);

    /// <summary>
    /// Returns whether two <see cref="DatabaseId"/> instances are not equal.
    /// </summary>
    public static bool operator !=(DatabaseId x, DatabaseId y) => !x.Equals(y);

    /// <summary>
    /// Only checks the syntax; Notebook serves as the non-null root type that TryParse requires.
    /// </summary>
    public static bool IsValid(string? databaseId) => TryParse(typeof(Notebook), databaseId, out _);

    #endregion
}

/// <summary>
/// Represents a unique inclusive range of <see cref="DatabaseId"/> values.
/// </summary>
public readonly struct DatabaseIdRange : IEquatable<DatabaseIdRange>
{
    /// <summary>
    /// Stored as a negated flag so the default value reads as empty, while a range of two empty IDs
    /// is still non-empty.
    /// </summary>
    private readonly bool _isNotEmpty;

    /// <summary>
    /// Constructs a new <see cref="DatabaseIdRange"/> instance using a single value for both the beginning and end.
    /// </summary>
    public DatabaseIdRange(DatabaseId beginAndEnd) : this(beginAndEnd, beginAndEnd)
    {
    }

    /// <summary>
    /// Constructs a new <see cref="DatabaseIdRange"/> instance, or throws
    /// <see cref="ArgumentOutOfRangeException"/> if the <paramref name="begin"/>
    /// comes after the <paramref name="end"/>.
    /// </summary>
    public DatabaseIdRange(DatabaseId begin, DatabaseId end)
    {
        // Order follows DatabaseId.CompareTo, so depth and the type name count as well as key
        // values.
        if (begin.CompareTo(end) > 0)
        {
            Guard.Throw(new ArgumentOutOfRangeException(nameof(end), "End of range must fall on or after the beginning."));
        }

        Begin = begin;
        End = end;
        _isNotEmpty = true;
    }

    /// <summary>
    /// Gets an empty <see cref="DatabaseIdRange"/> value.
    /// </summary>
    public static DatabaseIdRange Empty { get; } = default;

    /// <summary>
    /// Gets whether this instance is empty.
    /// </summary>
    public bool IsEmpty => !_isNotEmpty;

    /// <summary>
    /// Gets whether the beginning and the end of the range
    /// reference a single <see cref="DatabaseId"/> entry.
    /// </summary>
    public bool IsSingleValue => Begin == End;

    /// <summary>
    /// Gets the beginning of the ranges.
    /// </summary>
    public DatabaseId Begin { get; }

    /// <summary>
    /// Gets the end of the ranges.
    /// </summary>
    public DatabaseId End { get; }

    /// <summary>
    /// Returns a <see langword="string" /> that represents the current <see cref="DatabaseIdRange" />.
    /// </summary>
    public override string ToString() => IsEmpty ? "{Empty Range}" : $"{Begin}, {End}";

    #region object's equality and comparison implmentation

    public override int GetHashCode() => HashCode.Combine(Begin, End);

    public override bool Equals(object? obj) => obj is DatabaseIdRange range ? range.Equals(this) : false;

    /// <summary>
    /// The empty flag is not compared, so default equals a range built from two empty IDs.
    /// </summary>
    public bool Equals(DatabaseIdRange other) => Begin == other.Begin && End == other.End;

    /// <summary>
    /// Returns whether or not the <paramref name="value"/> parameter is within the inclusive
    /// <see cref="Begin"/> and <see cref="End"/> range.
    /// </summary>
    /// <param name="value">The value to check.</param>
    public bool Contains(DatabaseId value)
    {
        // Uses DatabaseId ordering, e.g. 7.12 to 7.14 holds 7.13 but not 7.12.5, because deeper
        // chains sort after shallower ones under the same prefix.
        return Begin.CompareTo(value) <= 0 && End.CompareTo(value) >= 0;
    }

    /// <summary>
    /// Returns whether two <see cref="DatabaseIdRange"/> instances are equal.
    /// </summary>
    public static bool operator ==(DatabaseIdRange r1, DatabaseIdRange r2) => r1.Equals(r2);

    /// <summary>
    /// Returns whether two <see cref="DatabaseIdRange"/> instances are not equal.
    /// </summary>
    public static bool operator !=(DatabaseIdRange r1, DatabaseIdRange r2) => !r1.Equals(r2);

    #endregion
}
