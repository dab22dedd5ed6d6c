/*
 * Turns a list of item view models into a new list of their items, leaving out view models whose
 * item is null.
 */
using System.Collections.Generic;

namespace OblaRo.ViewModels;

public static class ItemViewModelExtensions
{
    public static List<TItem> ToItems<TItem>(this IReadOnlyList<IItemViewModel<TItem>> viewModels) where TItem : class
    {
        return OblaRo.Collections.ReadOnlyArray.SelectToListWhereNotNull<IItemViewModel<TItem>, TItem>(viewModels, i => i.Item);
    }
}
