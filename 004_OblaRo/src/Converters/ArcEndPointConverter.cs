/*
 * Maps a size, a level and a min/max range to the point on a circle of that size where an arc for
 * that level ends. An optional fifth value above zero instead sets the level as that fraction of
 * the range.
 */
#region using

using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using OblaRo.Spatial;
using Point = System.Windows.Point;

#endregion

namespace OblaRo.Converters
{
	/// <summary>
	/// </summary>
	public class ArcEndPointConverter : IMultiValueConverter
	{
		/// <summary>
		/// </summary>
		public const string ParameterMidPoint = "MidPoint";

		/// <inheritdoc />
		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			double size = values[0].ExtractDouble();
			double level = values[1].ExtractDouble();
			double min = values[2].ExtractDouble();
			double max = values[3].ExtractDouble();

			if (new[] {size, level, min, max}.AnyNan())
				return Binding.DoNothing;

			if (values.Length == 5)
			{
				double range = values[4].ExtractDouble();
				if (!double.IsNaN(range) && range > 0)
					level = min + (max - min) * range;
			}

			// If max is not above min the arc is a full turn; level 25 in 0..100 gives 0.25, which
			// is 90 degrees.
			double percent = max <= min ? 1 : (level - min) / (max - min);
			if (Equals(parameter, ParameterMidPoint))
				percent /= 2;

			Angle angle = new((float)(360 * percent), AngleUnits.Degrees);

			Point center = new(size / 2, size / 2);
			double radius = size / 2;
			float radians = angle.Radians;
			double dx = Math.Cos(radians) * radius;
			double dy = Math.Sin(radians) * radius;

			// Zero degrees is top centre and angles run clockwise: 90 degrees on size 100 gives
			// (100, 50).
			return new Point(center.X + dy, center.Y - dx);
		}

		/// <inheritdoc />
		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
