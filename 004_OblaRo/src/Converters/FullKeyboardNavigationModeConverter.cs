/*
 * Supplies two shared, ready-made converters that turn a bound flag into a keyboard navigation
 * mode, differing only in the fallback fixed at construction.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using KeyboardNavigationMode=System.Windows.Input.KeyboardNavigationMode;

namespace OblaRo.Converters
{
    /// <summary>
/// Gives <see cref="KeyboardNavigationMode.Continue"/> when full keyboard navigation is
/// on, and otherwise the mode the converter was created with.
/// </summary>
    [ValueConversion(typeof(bool), typeof(KeyboardNavigationMode))]
    public sealed class FullKeyboardNavigationModeConverter: IValueConverter
    {
        public static FullKeyboardNavigationModeConverter OrContained { get; }
            = new(KeyboardNavigationMode.Contained);

        public static FullKeyboardNavigationModeConverter OrCycle { get; }
            = new(KeyboardNavigationMode.Cycle);

        /// <summary>
        /// Set once per instance; the private constructor limits the fallbacks to the two shared
        /// instances.
        /// </summary>
        private readonly KeyboardNavigationMode _otherwise;

        private FullKeyboardNavigationModeConverter(KeyboardNavigationMode otherwise)
        {
            _otherwise = otherwise;
        }

        /// <summary>
        /// Only a boxed true gives Continue; false, null or any non-bool value gives the fallback,
        /// e.g. OrCycle turns false into Cycle.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is true ? KeyboardNavigationMode.Continue : _otherwise;
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
