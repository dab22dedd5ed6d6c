/*
 * Turns an enum value into readable text through Humanizer, building one compiled delegate per
 * enum type and caching it, so the generic Humanize call needs no reflection on later conversions.
 */
#region using

using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows.Data;
using Humanizer;

#endregion

namespace OblaRo.Converters
{
	/// <summary>
	/// </summary>
	public class EnumHumanizer : IValueConverter
	{
		/// <summary>
		/// Picks the Humanize overload with two parameters, the one taking a letter casing; Single
		/// throws during static setup unless exactly one matches.
		/// </summary>
		private static readonly MethodInfo _humanize = typeof(EnumHumanizeExtensions).GetMethods(BindingFlags.Public | BindingFlags.Static)
			.Single(m => m.Name == nameof(EnumHumanizeExtensions.Humanize) && m.GetParameters().Length == 2);

		private static readonly ConcurrentDictionary<Type, Func<Enum, LetterCasing, string>> _humanizers = new();

		#region IValueConverter Members

		/// <inheritdoc />
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (!(value is Enum enumValue))
				return value;
			// A parameter that is not a boxed LetterCasing, such as a plain string from XAML,
			// falls back to title case.
			LetterCasing letterCasing = parameter as LetterCasing? ?? LetterCasing.Title;
			return Humanize(enumValue, letterCasing);
		}

		/// <inheritdoc />
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}

		#endregion

		public static string Humanize(Enum value, LetterCasing casing)
		{
			// GetOrAdd may run the builder more than once under contention, but only one delegate
			// is kept per type.
			return _humanizers.GetOrAdd(value.GetType(), BuildHumanizer)(value, casing);
		}

		private static Func<Enum, LetterCasing, string> BuildHumanizer(Type enumType)
		{
			ParameterExpression valueArg = Expression.Parameter(typeof(Enum), "value");
			ParameterExpression casingArg = Expression.Parameter(typeof(LetterCasing), "casing");
			Expression callHumanize = Expression.Call(
				_humanize.MakeGenericMethod(enumType),
				Expression.Convert(valueArg, enumType),
				casingArg);
			return Expression.Lambda<Func<Enum, LetterCasing, string>>(callHumanize, valueArg, casingArg).Compile();
		}
	}
}
