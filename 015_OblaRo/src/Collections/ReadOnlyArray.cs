/*
 * Read-only array views over items. ReadOnlyArray wraps or copies an array or list,
 * SingleElementReadOnlyArray holds one item, and CompositeReadOnlyArray chains several sources
 * without copying their items. The static ReadOnlyArray class chooses among them. Its Create paths
 * return an existing IReadOnlyArray, or an IHasReadOnly's ReadOnly view, unchanged; otherwise they
 * give the shared Empty for zero items, a single-element view for one, and an array wrapper for
 * more. A useAsStorage flag decides whether a passed array is kept, so later writes to it show
 * through, or cloned first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using OblaRo.Extensions;
using OblaRo.Logging;

namespace OblaRo.Collections;

public class CompositeReadOnlyArray<T> : IReadOnlyArray<T>
{
    public static IReadOnlyArray<T> Empty => ReadOnlyArray<T>.Empty;

    private readonly IReadOnlyArray<T>[] _sources;

    /// <summary>
    /// Only the outer array of sources is cloned, never the sources themselves. Count is summed
    /// once here, and an empty sources array gives 0.
    /// </summary>
    public CompositeReadOnlyArray(IReadOnlyArray<T>[] sources, bool useAsStorage = false)
    {
        if (! useAsStorage)
            sources = (IReadOnlyArray<T>[]) sources.Clone();

        _sources = sources;
        Count = _sources.Select(s => s.Count).DefaultIfEmpty().Sum();
    }

    public IReadOnlyArray<TResult> ToReadOnly<TResult>()
        where TResult : class => this as IReadOnlyArray<TResult> ?? ReadOnlyArray.ToReadOnly<TResult>((IEnumerable) this);

    /// <summary>
    /// Enumerates the sources in order, flattening them into one sequence.
    /// </summary>
    public IEnumerator<T> GetEnumerator() => _sources.SelectMany(s => s).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => _sources.SelectMany(s => s).GetEnumerator();

    public void CopyTo(Array array, int index) => ReadOnlyArray.CopyTo(this, 0, array, index, Count);

    public T FirstOrDefault() => Count > 0 ? this[0] : default;

    public T LastOrDefault() => Count > 0 ? this[Count - 1] : default;


    public int Count { get; }
    public bool IsSynchronized => true;
    public object SyncRoot => _sources.SyncRoot;
    public bool IsReadOnly => true;
    public bool IsEmpty => Count == 0;

    /// <summary>
    /// Walks the sources, subtracting each count until the remaining offset falls inside one of
    /// them. For counts [2, 0, 3] and index 3: 3 &gt;= 2 gives offset 1 at source 1, 1 &gt;= 0
    /// moves on to source 2, and 3 &gt; 1 stops, returning _sources[2][1]. Empty sources are
    /// skipped this way.
    /// </summary>
    public T this[int index]
    {
        get
        {
            if (! index.IsBetween(0, Count - 1))
                throw new IndexOutOfRangeException();

            var s = 0;
            var current = index;
            while (_sources[s].Count <= current)
            {
                current -= _sources[s].Count;
                s++;
            }

            Guard.IsBetween(0, _sources[s].Count - 1, current);
            return _sources[s][current];
        }
    }
}

public class SingleElementReadOnlyArray<T> : IReadOnlyArray<T>
{
    private readonly T _item;

    public SingleElementReadOnlyArray(T item)
    {
        _item = item;
    }

    /// <summary>
    /// A null item or one not of type TResult fails the pattern and reaches the guard; Empty is
    /// returned if the guard returns.
    /// </summary>
    public IReadOnlyArray<TResult> ToReadOnly<TResult>()
        where TResult : class
    {
        if (_item is TResult result)
            return new SingleElementReadOnlyArray<TResult>(result);

        Guard.ThrowUnexpected();
        return ReadOnlyArray<TResult>.Empty;
    }

    /// <summary>
    /// The doubled braces are escapes, giving text like {[item]; 1; diagnostic}.
    /// </summary>
    public override string ToString() => $"{{[{_item}]; 1; {this.ToDiagnostic()}}}";

    public IEnumerator<T> GetEnumerator() => _item.Yield().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => _item.Yield().GetEnumerator();

    public T FirstOrDefault() => _item;

    public T LastOrDefault() => _item;

    public void CopyTo(Array array, int index) => new[] { _item }.CopyTo(array, index);


    public int Count => 1;
    public bool IsSynchronized => true;
    public object SyncRoot => this;
    public bool IsReadOnly => true;
    public bool IsEmpty => false;

    public T this[int index]
    {
        get
        {
            if (index != 0)
                throw new IndexOutOfRangeException();

            return _item;
        }
    }
}

public class ReadOnlyArray<T> : IReadOnlyArray<T>, ICollection
{
    /// <summary>
    /// Wraps the shared empty array directly, since there is nothing to protect by cloning it.
    /// </summary>
    public static IReadOnlyArray<T> Empty { get; } = new ReadOnlyArray<T>(System.Array.Empty<T>(), true);

    private readonly IReadOnlyList<T> _source;

    /// <summary>
    /// Shares the given read-only source and its SyncRoot without copying.
    /// </summary>
    public ReadOnlyArray(IReadOnlyArray<T> source)
    {
        _source = source;
        SyncRoot = source.SyncRoot;
    }

    /// <summary>
    /// Priority 1 makes a T[] argument bind here instead of to the IReadOnlyList or ICollection
    /// constructors, which an array also matches.
    /// </summary>
    [System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    public ReadOnlyArray(T[] source, bool useAsStorage = false)
    {
        if (! useAsStorage)
            source = (T[]) source.Clone();

        _source = source;
        SyncRoot = source.SyncRoot;
    }

    /// <summary>
    /// When copying, an array is cloned and any other list is materialized with ToArray. When
    /// stored as is, SyncRoot comes from ICollection if the list implements it, otherwise from the
    /// list itself.
    /// </summary>
    public ReadOnlyArray(IReadOnlyList<T> source, bool useAsStorage)
    {
        if (! useAsStorage)
        {
            var array = (source as T[])?.Clone() as T[] ?? source.ToArray();
            _source = array;
            SyncRoot = array.SyncRoot;
        }
        else
        {
            _source = source;
            SyncRoot = (source as ICollection)?.SyncRoot ?? source;
        }
    }

    /// <summary>
    /// Always copies, so later changes to the collection do not show through.
    /// </summary>
    public ReadOnlyArray(ICollection<T> source)
    {
        var array = (source as T[])?.Clone() as T[] ?? source.ToArray();
        _source = array;
        SyncRoot = array.SyncRoot;
    }

    /// <summary>
    /// First tries this view, then the underlying storage. List&lt;TResult&gt; and TResult[] are
    /// wrapped without copying; because TResult is a class, array covariance lets a derived-type
    /// array match the TResult[] case.
    /// </summary>
    public IReadOnlyArray<TResult> ToReadOnly<TResult>()
        where TResult : class
    {
        if (this is IReadOnlyArray<TResult> result)
            return result;

        switch (_source)
        {
            case IReadOnlyArray<TResult> ro:
                return ro;

            case List<TResult> l:
                return new ReadOnlyArray<TResult>(l, true);

            case TResult[] a:
                return new ReadOnlyArray<TResult>(a, true);

            default:
                Guard.ThrowUnexpected();
                return ReadOnlyArray<TResult>.Empty;
        }
    }

    public override string ToString()
    {
        // Shows at most three items. For five items the text is {[a, b, c...]; 5; diagnostic}.
        var items = string.Join(", ", this.Take(3));
        if (Count > 3)
            items += "...";
        return $"{{[{items}]; {Count}; {this.ToDiagnostic()}}}";
    }

    public IEnumerator<T> GetEnumerator() => _source.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable) _source).GetEnumerator();

    public void CopyTo(Array array, int index) => ReadOnlyArray.CopyTo(this, 0, array, index, Count);

    public T FirstOrDefault() => Count > 0 ? this[0] : default;

    public T LastOrDefault() => Count > 0 ? this[Count - 1] : default;

    public int Count => _source.Count;
    public bool IsSynchronized => true;
    public object SyncRoot { get; }
    public bool IsReadOnly => true;
    public bool IsEmpty => Count == 0;

    public T this[int index] => _source[index];
}

public static class ReadOnlyArray
{
    public static IReadOnlyArray Empty => ReadOnlyArray<object>.Empty;

    /// <summary>
    /// The two-element array is built here and referenced by no one else, so it is stored without a
    /// clone.
    /// </summary>
    public static IReadOnlyArray<T> Create<T>(IReadOnlyArray<T> source1, IReadOnlyArray<T> source2)
    {
        return new CompositeReadOnlyArray<T>(new[] { source1, source2 }, true);
    }

    /// <summary>
    /// The params array may belong to the caller, so the composite clones it.
    /// </summary>
    public static IReadOnlyArray<T> Create<T>(params IReadOnlyArray<T>[] sources)
    {
        return new CompositeReadOnlyArray<T>(sources, false);
    }

    public static IReadOnlyArray<T> Create<T>(IReadOnlyArray<T> source)
    {
        return source;
    }

    /// <summary>
    /// Goes through the private overload with useAsStorage false, so an array of two or more items
    /// is cloned.
    /// </summary>
    public static IReadOnlyArray<T> Create<T>(params T[] source)
    {
        return Create<T>(source, source.Length);
    }

    public static IReadOnlyArray<T> Create<T>(IEnumerable source)
    {
        var ro = source as IReadOnlyArray<T> ?? (source as IHasReadOnly<T>)?.ReadOnly;
        if (ro is { })
            return ro;

        // The flag is passed inverted: a caller's array is cloned, while an array produced here by
        // ToArray is kept without a second copy.
        var useAsStorage = source is T[];
        var array = useAsStorage ? (T[]) source : source.ToArray<T>();
        return Create<T>(array, array.Length, ! useAsStorage);
    }

    public static IReadOnlyArray<T> Create<T>(IEnumerable<T> source)
    {
        var ro = source as IReadOnlyArray<T> ?? (source as IHasReadOnly<T>)?.ReadOnly;
        if (ro is { })
            return ro;

        var useAsStorage = source is T[];
        var array = useAsStorage ? (T[]) source : source.ToArray();
        return Create<T>(array, array.Length, ! useAsStorage);
    }

    /// <summary>
    /// Checked in order: an existing read-only view, then count 0 gives Empty, count 1 gives a
    /// single-element view, an array is wrapped according to useAsStorage, and anything else is
    /// materialized with ToArray&lt;T&gt;(count) and kept.
    /// </summary>
    private static IReadOnlyArray<T> Create<T>(IEnumerable source, int count, bool useAsStorage = false)
    {
        var ro = source as IReadOnlyArray<T> ?? (source as IHasReadOnly<T>)?.ReadOnly;
        if (ro is { })
            return ro;

        if (count == 0)
            return ReadOnlyArray<T>.Empty;

        if (count == 1)
            return new SingleElementReadOnlyArray<T>(source.Cast<T>().Single());

        if (source is T[] a)
            return new ReadOnlyArray<T>(a, useAsStorage);

        a = source.ToArray<T>(count);
        return new ReadOnlyArray<T>(a, true);
    }

    /// <summary>
    /// With nothing to add, the original itself is returned. An empty original gives
    /// Create(append), which clones the append array. When at least one appended source is
    /// non-empty, empty ones are still kept, and the composite indexer skips them.
    /// </summary>
    public static IReadOnlyArray<T> Concat<T>(
        this IReadOnlyArray<T> original,
        params IReadOnlyArray<T>[] append)
    {
        if (append.Length == 0 || append.All(a => a.Count == 0))
            return original;

        if (original.Count == 0)
            return Create(append);

        if (append.Length == 1)
            return Create(original, append[0]);

        var sources = new IReadOnlyArray<T>[append.Length + 1];
        sources[0] = original;
        append.CopyTo(sources, 1);
        return new CompositeReadOnlyArray<T>(sources, true);
    }

    /// <summary>
    /// Binds to the T[] overload, which wraps the params array without copying, so an array passed
    /// directly stays shared with the result.
    /// </summary>
    public static IReadOnlyArray<T> Append<T>(this IReadOnlyArray<T> original, params T[] append)
        => original.Concat(append.AsReadOnlyArray());

    public static IReadOnlyArray<T> Prepend<T>(this IReadOnlyArray<T> original, params T[] prepend)
        => prepend.AsReadOnlyArray().Concat(original);

    /// <summary>
    /// Linear scan that returns the index of the first match, or -1.
    /// </summary>
    public static int IndexOf<T>(
        this IReadOnlyArray<T> ro,
        T item,
        IEqualityComparer<T> comparer = null)
    {
        var s = 0;
        comparer ??= EqualityComparer<T>.Default;

        foreach (T i in ro)
        {
            if (comparer.Equals(i, item))
                return s;

            s++;
        }

        return - 1;
    }

    /// <summary>
    /// LINQ Reverse yields from the end while s counts down from Count - 1. For [a, b, a],
    /// searching for a returns 2.
    /// </summary>
    public static int LastIndexOf<T>(
        this IReadOnlyArray<T> ro,
        T item,
        IEqualityComparer<T> comparer = null)
    {
        var s = ro.Count - 1;

        comparer ??= EqualityComparer<T>.Default;

        foreach (T i in ro.Reverse())
        {
            if (comparer.Equals(i, item))
                return s;

            s--;
        }

        return - 1;
    }

    public static void CopyTo<T>(this IReadOnlyArray<T> ro, Array array, int index)
        => CopyTo(ro, 0, array, index, ro.Count);

    /// <summary>
    /// The guards require sourceIndex in 0..Count-count and destinationIndex in 0..Length-count;
    /// for Count 5 and count 3, sourceIndex may be 0 to 2. A T[] destination is filled through the
    /// indexer. Any other Array type goes through an intermediate T[] and Array.Copy, which handles
    /// element conversion.
    /// </summary>
    public static void CopyTo<T>(
        this IReadOnlyArray<T> ro,
        int sourceIndex,
        Array array,
        int destinationIndex,
        int count)
    {
        Guard.IsBetween(0, ro.Count - count, sourceIndex);
        Guard.IsBetween(0, array.Length - count, destinationIndex);
        Guard.IsCountBetween(destinationIndex + count, int.MaxValue, array);
        Guard.IsCountBetween(sourceIndex + count, int.MaxValue, ro);

        if (array is T[] a)
        {
            for (int s = sourceIndex, d = destinationIndex; s < sourceIndex + count; s++, d++)
            {
                a[d] = ro[s];
            }
        }
        else
        {
            System.Array.Copy(ro.ToArray(), sourceIndex, array, destinationIndex, count);
        }
    }


    public static IReadOnlyArray<T> ToReadOnly<T>(this IReadOnlyArray<T> source)
        => Create(source);

    /// <summary>
    /// Passes useAsStorage true, so an array source is wrapped rather than cloned.
    /// </summary>
    public static IReadOnlyArray<T> ToReadOnly<T>(this IReadOnlyArray source)
        => Create<T>(source, source.Count, true);

    [System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    public static IReadOnlyArray<T> ToReadOnly<T>(this T[] source)
        => Create(source);

    public static IReadOnlyArray<T> ToReadOnly<T>(this IEnumerable source)
        => Create<T>(source);

    public static IReadOnlyArray<T> ToReadOnly<T>(this IEnumerable<T> source)
        => Create(source);

    [System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    public static IReadOnlyArray<T> AsReadOnlyArray<T>(this T[] source)
        => new ReadOnlyArray<T>(source, true);

    public static IReadOnlyArray<T> AsReadOnlyArray<T>(this List<T> source)
        => new ReadOnlyArray<T>(source, true);

    /// <summary>
    /// Takes the items as arguments and builds <see cref="IReadOnlyArray{T}"/> collection
    /// expressions; the items are copied.
    /// </summary>
    public static IReadOnlyArray<T> AsReadOnlyArray<T>(params ReadOnlySpan<T> items)
        => items.IsEmpty ? ReadOnlyArray<T>.Empty : new ReadOnlyArray<T>(items.ToArray(), true);

    /// <summary>
    /// Arrays and lists are wrapped as above; other sequences are copied.
    /// </summary>
    public static IReadOnlyArray<T> AsReadOnlyArray<T>(this IEnumerable<T> source)
        => source is T[] a ? a.AsReadOnlyArray() : source is List<T> l ? l.AsReadOnlyArray() : source.ToReadOnly();

    public static IReadOnlyArray<T> AsReadOnlyArrayOf<T>(this T item)
        => new SingleElementReadOnlyArray<T>(item);

    /// <summary>
    /// A null item gives the shared Empty, so callers get an empty view rather than one holding
    /// null.
    /// </summary>
    public static IReadOnlyArray<T> AsReadOnlyArrayOfWhereNotNull<T>(this T item)
            where T : class =>
        item is { }
            ? new SingleElementReadOnlyArray<T>(item)
            : ReadOnlyArray<T>.Empty;

    /// <summary>
    /// Membership is decided by the comparer returning 0, not by equality.
    /// </summary>
    public static bool Contains<T>(this IReadOnlyArray<T> items, T item, IComparer<T> comparer)
        => items.Any(i => comparer.Compare(item, i) == 0);

    public static IReadOnlyArray<TResult> SelectToReadOnly<T, TResult>(
        this IReadOnlyCollection<T> items,
        Func<T, TResult> selector)
        => new ReadOnlyArray<TResult>(items.Select(selector).ToArray<TResult>(items.Count), true);

    public static IReadOnlyArray<TResult> SelectToReadOnlyWhereNotNull<T, TResult>(
        this IReadOnlyCollection<T> items,
        Func<T, TResult> selector)
            where TResult : class =>
        new ReadOnlyArray<TResult>(items.Select(selector).WhereNotNull().ToArray<TResult>(items.Count), true);

    /// <summary>
    /// Returns a mutable List, unlike the read-only overloads next to it.
    /// </summary>
    public static List<TResult> SelectToListWhereNotNull<T, TResult>(
        this IReadOnlyCollection<T> items,
        Func<T, TResult> selector)
            where TResult : class =>
        items.Select(selector).WhereNotNull().ToList();

    /// <summary>
    /// Always allocates a fresh array of Count items, so callers may modify it freely.
    /// </summary>
    public static T[] ToArray<T>(this IReadOnlyArray<T> a)
    {
        var array = new T[a.Count];
        a.CopyTo(array, 0);
        return array;
    }

    /// <summary>
    /// The cloned array is new, so it is wrapped without a further copy.
    /// </summary>
    public static IReadOnlyArray<T> SelectClonesToReadOnly<T>(this IEnumerable<T> items, bool deepCopy = false)
        where T : ICanClone =>
        items.SelectClonesToArray(deepCopy).AsReadOnlyArray();

    public static IReadOnlyArray<TResult> ToReadOnlyWhereOfType<TResult>(this IHasReadOnly items)
        => items.ReadOnly.ToReadOnlyWhereOfType<TResult>();

    /// <summary>
    /// If ToReadOnlyList returns the input itself, that collection goes through ToReadOnly, which
    /// copies it unless it is already an IReadOnlyArray. Any other result is wrapped directly.
    /// </summary>
    public static IReadOnlyArray<TResult> ToReadOnlyWhereOfType<TResult>(this IEnumerable items)
    {
        var array = items.ToReadOnlyList<TResult>(true, null);

        return ReferenceEquals(array, items)
            ? array.ToReadOnly()
            : new ReadOnlyArray<TResult>(array, true);
    }

    public static IReadOnlyArray<TResult> ToReadOnlyWhereOfType<TResult>(this IReadOnlyArray items)
    {
        var array = items.ToReadOnlyList<TResult>(true, null);

        return ReferenceEquals(array, items)
            ? array.ToReadOnly()
            : new ReadOnlyArray<TResult>(array, true);
    }
}
