/*
 * Identifies records by a key type plus an integer primary key, and carries such keys in event
 * arguments. RecordKey maps any record or type onto the first matching entry of a fixed type
 * table, so keys from related concrete classes compare as the same kind. Empty keys, whose Type is
 * null, are equal to each other, hash alike and sort after every non-empty key.
 * RecordKeysEventArgs can merge two pending notifications into one by concatenating their keys.
 */
using OblaRo.Collections;
using OblaRo.Extensions;

namespace OblaRo.Models;

public readonly struct RecordKeyRange
{
	public RecordKeyRange(IReadOnlyArray<Int32> primaryKeys, Type type)
	{
		Type = type;
		PrimaryKeys = primaryKeys;
	}

	public Type Type { get; }

	public IReadOnlyArray<Int32> PrimaryKeys { get; }
}

public class RecordKeyEventArgs : ValueEventArgs<RecordKey>
{
	public RecordKeyEventArgs(RecordKey key)
		: base(key) { }
}

public class RecordKeysEventArgs : ValuesEventArgs<RecordKey>, ICanCoalesceValue<RecordKeysEventArgs>
{
	public RecordKeysEventArgs(RecordKey key)
		: this(ReadOnlyArray.AsReadOnlyArrayOf(key)) { }

	public RecordKeysEventArgs(IReadOnlyArray<RecordKey> keys)
		: base(keys) { }

	public Boolean TryCoalesce(RecordKeysEventArgs value, out RecordKeysEventArgs coalesced)
	{
		// Coalescing always succeeds, keeping this instance's keys first and then those of the
		// later args.
		coalesced = new RecordKeysEventArgs(ReadOnlyArray.Concat(this.Values, value.Values));
		return true;
	}
}

public readonly struct RecordKey : IComparable<RecordKey>, IEquatable<RecordKey>
{
	/// <summary>
	/// Order matters: the first entry assignable from a record's type becomes the key type, so a
	/// class matching two entries takes the earlier one.
	/// </summary>
	private static readonly Type[] RecordTypes = [
		typeof(IL1Media),
		typeof(IL2Media),
		typeof(IL3Media),
		typeof(IL4Media),
		typeof(Notebook),
		typeof(Highlighter),
		typeof(Transcript),
		typeof(Limit),
		typeof(CaseProperties),
		typeof(User)
	];

	/// <summary>
	/// Never assigned, so it is the default struct with a null Type and primary key 0.
	/// </summary>
	public static RecordKey Empty { get; }

	public readonly Type Type;
	public readonly Int32 PrimaryKey;

	public Boolean IsEmpty { get => Type == null; }

	private RecordKey(Type recordType, Int32 primaryKey)
	{
		Guard.IsNotNull(recordType);
		Type = recordType;
		PrimaryKey = primaryKey;
	}

	public Int32 CompareTo(RecordKey other)
	{
		return Compare(this, other);
	}

	public Boolean Equals(RecordKey other)
	{
		return Equals(this, other);
	}

	public override Int32 GetHashCode()
	{
		// A fixed hash for every empty key matches Equals, which ignores PrimaryKey when both keys
		// are empty.
		if (IsEmpty)
			return 1;
		return HashCode.Combine(Type, PrimaryKey);
	}

	public override Boolean Equals(Object? obj)
	{
		if (obj is RecordKey key)
			return Equals(key);
		return false;
	}

	public RecordKey SetPrimaryKey(Int32 primaryKey)
	{
		return new RecordKey(Type, primaryKey);
	}

	public static Boolean Equals(RecordKey x, RecordKey y)
	{
		// Both empty counts as equal whatever PrimaryKey holds; otherwise type and key must both
		// match.
		return (x.IsEmpty && y.IsEmpty)
			|| x.Type == y.Type && x.PrimaryKey == y.PrimaryKey;
	}

	public static Int32 Compare(RecordKey x, RecordKey y)
	{
		// Empty keys sort last. Different types order by type name, so Highlighter#9 sorts before
		// Notebook#1; within one type the primary key decides.
		if (x.IsEmpty && y.IsEmpty) return 0;
		if (y.IsEmpty) return -1;
		if (x.IsEmpty) return 1;
		if (x.Type != y.Type) return String.Compare(x.Type.Name, y.Type.Name);
		if (x.PrimaryKey != y.PrimaryKey) return x.PrimaryKey > y.PrimaryKey ? 1 : -1;
		return 0;
	}

	public static RecordKey Create(IRecord record)
	{
		if (record == null) return RecordKey.Empty;
		// The key stores the matched table type, not the record's concrete type.
		if (!TryGetTypeForKey(record, out Type type))
			return RecordKey.Empty;
		return new RecordKey(type, record.PrimaryKey);
	}

	public static RecordKey Create(Type recordType, Int32 id)
	{
		if (!TryGetTypeForKey(recordType, out Type type))
			return RecordKey.Empty;
		return new RecordKey(type, id);
	}

	public static IReadOnlyArray<RecordKey> CreateEach<TRecord>(IReadOnlyArray<Int32> ids) where TRecord : IRecord
	{
		if (ids == null || ids.Count == 0)
			return ReadOnlyArray<RecordKey>.Empty;
		// The generic type is resolved once and reused for every id.
		if (!TryGetTypeForKey(typeof(TRecord), out Type type))
			return ReadOnlyArray<RecordKey>.Empty;
		return ReadOnlyArray.SelectToReadOnly(ids,
			i => new RecordKey(type, i)
		);
	}

	public static IReadOnlyArray<RecordKey> CreateEach(Type recordType, RangeI ids)
	{
		if (ids.Length == 0 || !TryGetTypeForKey(recordType, out Type type))
			return ReadOnlyArray<RecordKey>.Empty;
		// The range covers Begin up to Begin + Length - 1, so Begin 5 and Length 3 give keys 5, 6
		// and 7.
		return Enumerable.Range(ids.Begin, ids.Length)
			.SelectToArray(i => Create(type, i))
			.AsReadOnlyArray();
	}

	public static Boolean TryGetTypeForKey(IRecord record, out Type type)
	{
		return TryGetTypeForKey(record?.GetType(), out type);
	}

	private static Boolean TryGetTypeForKey(Type recordType, out Type type)
	{
		type = null;
		// A null type, or one matching no table entry, leaves type null and returns false, which
		// callers turn into Empty.
		if (recordType == null)
			return false;
		type = RecordTypes.FirstOrDefault(t => t.IsAssignableFrom(recordType));
		return type != null;
	}

	public override String ToString()
	{
		if (IsEmpty)
			return nameof(Empty);
		return $"{Type.Name}#{PrimaryKey}";
	}

	public static Boolean operator >(RecordKey x, RecordKey y) => Compare(x, y) == 1;
	public static Boolean operator <(RecordKey x, RecordKey y) => Compare(x, y) == -1;
	public static Boolean operator >=(RecordKey x, RecordKey y) => Compare(x, y) != -1;
	public static Boolean operator <=(RecordKey x, RecordKey y) => Compare(x, y) != 1;
	public static Boolean operator ==(RecordKey x, RecordKey y) => x.Equals(y);
	public static Boolean operator !=(RecordKey x, RecordKey y) => !x.Equals(y);
}
