/*
 * A value key that pairs a record's DatabaseId with its MediaId. Equality needs both parts to
 * match, but ordering and the relational operators compare only DatabaseId. Two keys that differ
 * only in MediaId therefore compare as 0 while being unequal. TryParse fails if either part fails
 * to parse, and on failure leaves the default key.
 */
using System;

namespace OblaRo.Models;

public readonly struct MediaDatabaseKey : IComparable<MediaDatabaseKey>, IEquatable<MediaDatabaseKey>
{
    /// <summary>
    /// The record must also implement IRecord, because the cast throws otherwise.
    /// </summary>
    public MediaDatabaseKey(IMediaRecord record) : this(((IRecord) record).DatabaseId, record.MediaId)
    {
    }

    public MediaDatabaseKey(DatabaseId databaseId, MediaId mediaId)
    {
        DatabaseId = databaseId;
        MediaId = mediaId;
    }

    public static bool TryParse(Type l1Type, string databaseId, string mediaId, out MediaDatabaseKey value)
    {
        if (!Models.DatabaseId.TryParse(l1Type, databaseId, out var outDatabaseId))
        {
            value = default;

            return false;
        }

        if (!Models.MediaId.TryParse(mediaId, out var outMediaId))
        {
            value = default;

            return false;
        }

        value = new(outDatabaseId, outMediaId);

        return true;
    }

    /// <summary>
    /// A key counts as empty only when both parts are empty.
    /// </summary>
    public bool IsEmpty => DatabaseId.IsEmpty && MediaId.IsEmpty;

    /// <summary>
    /// Empty keys report 0; any other key reports its DatabaseId primary key.
    /// </summary>
    public int AutoId => IsEmpty ? 0 : DatabaseId.PrimaryKey;

    public DatabaseId DatabaseId { get; }

    public MediaId MediaId { get; }

    public int CompareTo(MediaDatabaseKey other)
    {
        return DatabaseId.CompareTo(other.DatabaseId);
    }

    public bool Equals(MediaDatabaseKey other)
    {
        return DatabaseId.Equals(other.DatabaseId) && MediaId.Equals(other.MediaId);
    }

    public override bool Equals(object obj)
    {
        return obj is MediaDatabaseKey key && Equals(key);
    }

    public override int GetHashCode()
    {
        // Equal keys have equal parts, so their combined hashes match.
        return DatabaseId.GetHashCode() | MediaId.GetHashCode();
    }

    public static bool operator ==(MediaDatabaseKey left, MediaDatabaseKey right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(MediaDatabaseKey left, MediaDatabaseKey right)
    {
        return !left.Equals(right);
    }

    /// <summary>
    /// These operators follow CompareTo, so only DatabaseId decides the order.
    /// </summary>
    public static bool operator <(MediaDatabaseKey left, MediaDatabaseKey right)
    {
        return left.CompareTo(right) < 0;
    }

    public static bool operator <=(MediaDatabaseKey left, MediaDatabaseKey right)
    {
        return left.CompareTo(right) <= 0;
    }

    public static bool operator >(MediaDatabaseKey left, MediaDatabaseKey right)
    {
        return left.CompareTo(right) > 0;
    }

    public static bool operator >=(MediaDatabaseKey left, MediaDatabaseKey right)
    {
        return left.CompareTo(right) >= 0;
    }
}
