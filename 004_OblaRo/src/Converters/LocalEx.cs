/*
 * Reads bound values as doubles, marking unusable ones as NaN so a converter can test them all at
 * once.
 */
#region using

using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;

#endregion

namespace OblaRo.Converters
{
	internal static class LocalEx
	{
		[NotNull]
		public static double ExtractDouble([CanBeNull] this object value)
		{
			double result = value as double? ?? double.NaN;
			// Infinities also become NaN.
			return double.IsInfinity(result) ? double.NaN : result;
		}

		public static bool AnyNan([NotNull] this IEnumerable<double> values)
		{
			return values.Any(double.IsNaN);
		}
	}
}
