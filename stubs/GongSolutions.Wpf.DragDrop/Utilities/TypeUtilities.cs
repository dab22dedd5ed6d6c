// Stand-in for gong-wpf-dragdrop (not served here): list helpers.
using System.Collections;

namespace GongSolutions.Wpf.DragDrop.Utilities;

public static class TypeUtilities
{
	/// <summary>Copies the items into a List of the most derived type they all share.</summary>
	public static IEnumerable CreateDynamicallyTypedList(IEnumerable source)
	{
		var items = source.Cast<object>().ToList();
		var type = CommonType(items.Where(i => i is not null).Select(i => i.GetType()).Distinct().ToList());
		var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(type))!;
		foreach (var item in items)
			list.Add(item);
		return list;
	}

	private static Type CommonType(IReadOnlyList<Type> types)
	{
		if (types.Count == 0)
			return typeof(object);

		for (var candidate = types[0]; candidate is not null; candidate = candidate.BaseType)
		{
			if (types.All(candidate.IsAssignableFrom))
				return candidate;
		}

		return typeof(object);
	}
}
