/*
 * Turns a bound theme and an optional map of color overrides keyed by theme id into a frozen solid
 * brush for a multi-binding; it returns null unless the target is Brush and the first value is a
 * theme.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Models;

using Color = OblaRo.Drawing.Color;
using Brush = System.Windows.Media.Brush;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace OblaRo.Converters;

  public class ThemeAccentSwatchConverter : IMultiValueConverter
  {
    public object Convert( object[] values, Type targetType, object parameter, CultureInfo culture )
    {
      if( targetType != typeof( Brush ) || values.Length == 0 || values[ 0 ] is not UITheme theme )
      {
        return null;
      }

      Color accent = theme.AccentColor;
      // A second value that is not such a map, or lacks this theme's id, leaves the theme's own
      // accent in place.
      if( values.Length > 1 && values[ 1 ] is IReadOnlyDictionary<string, Color> overrides && overrides.TryGetValue( theme.Id, out Color overrideColor ) )
      {
        accent = overrideColor;
      }

      SolidColorBrush brush = new( accent.ToWpfColor() );
      // A frozen brush cannot be changed afterwards and can be shared across threads.
      brush.Freeze();
      return brush;
    }

    public object[] ConvertBack( object value, Type[] targetTypes, object parameter, CultureInfo culture )
    {
      throw new NotSupportedException();
    }
  }
