/*
 * Holds navigation hints addressed first by list index, then by hint index. Each update returns a
 * new NavigationHints with the changed arrays swapped in, and hands back the same instance when an
 * index is rejected.
 */
using System.Collections.Immutable;
using System.Linq;

namespace OblaRo.Graphics.Composition;

public sealed record NavigationHints(ImmutableArray<NavigationHintList> Lists)
{
    public static NavigationHints Empty { get; } = new(
        ImmutableArray<NavigationHintList>.Empty);

    /// <summary>
    /// True when there are no lists or when every list has no items, so two empty lists still count
    /// as empty.
    /// </summary>
    public bool IsEmpty => Lists.All(l => l.IsEmpty);

    public NavigationHintList? GetList(int listIndex)
    {
        if (listIndex < 0 || listIndex >= Lists.Length)
        {
            return null;
        }

        return Lists[listIndex];
    }

    public NavigationHints SetParked(int listIndex, int hintIndex, ParkedContent? parked)
    {
        var list = GetList(listIndex);
        var item = list?.GetHint(hintIndex);
        // Covers a list index or hint index that is out of range; nothing changes.
        if (item is null)
        {
            return this;
        }

        var newItems = Lists[listIndex].Items.SetItem(hintIndex, item with { Parked = parked });
        return new NavigationHints(Lists.SetItem(listIndex, new NavigationHintList(newItems)));
    }

    public NavigationHints SetList(int listIndex, NavigationHintList list)
    {
        // A negative index is ignored; an index too large pads the array instead.
        if (listIndex < 0)
        {
            return this;
        }

        var result = Lists;
        // Example: with one list and listIndex 3, three empty lists are added to reach length 4,
        // then index 3 is replaced.
        while (result.Length <= listIndex)
        {
            result = result.Add(NavigationHintList.Empty);
        }

        return new NavigationHints(result.SetItem(listIndex, list));
    }
}

public sealed record NavigationHintList(ImmutableArray<NavigationHint> Items)
{
    public static NavigationHintList Empty { get; } = new(
        ImmutableArray<NavigationHint>.Empty);

    public bool IsEmpty => Items.IsEmpty;

    public NavigationHint? GetHint(int hintIndex)
    {
        if (hintIndex < 0 || hintIndex >= Items.Length)
        {
            return null;
        }

        return Items[hintIndex];
    }
}
