#region using

using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using OblaRo.Commands;

#endregion

namespace OblaRo.Converters
{
	/// <summary>
	/// </summary>
	[ValueConversion(typeof(Commands.ICommand), typeof(string))]
	public class CommandToTextConverter : IValueConverter
	{
		/// <summary>
		///     Returns a value indicating whether or not the
		///     <see cref="OblaRo.Commands.ICommand.DisplayName" /> should be returned in
		///     <see cref="Convert(object, Type, object, CultureInfo)" />.
		/// </summary>
		public bool IncludeCommandName { get; set; } = true;

		/// <summary>
		///     Returns a value indicating whether or not the
		///     <see cref="OblaRo.Commands.ICommand.Hotkey" /> should be returned in
		///     <see cref="Convert(object, Type, object, CultureInfo)" />.
		/// </summary>
		public bool IncludeGestureText { get; set; }

		#region IValueConverter Members

		/// <summary>
		/// </summary>
		/// <param name="value"></param>
		/// <param name="targetType"></param>
		/// <param name="parameter"></param>
		/// <param name="culture"></param>
		/// <returns>A string containing the command name and, if enabled, the gesture text</returns>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (!(value is ICommand c))
				return null;
			string text = string.Empty;

			if (IncludeCommandName)
				text = parameter as string ?? c.DisplayName;

			// The hotkey is added only when it has text and names are either off or non-blank. So
			// a blank name shows nothing, while names off give just (Ctrl+S).
			if (IncludeGestureText && (!IncludeCommandName || !string.IsNullOrWhiteSpace(text)) &&
				!string.IsNullOrWhiteSpace(c.Hotkey?.DisplayName))
			{
				if (!string.IsNullOrWhiteSpace(text))
					text += " ";
				text = $"{text}({c.Hotkey.DisplayName})";
			}

			return text;
		}

		/// <summary>
		/// </summary>
		/// <param name="value"></param>
		/// <param name="targetType"></param>
		/// <param name="parameter"></param>
		/// <param name="culture"></param>
		/// <returns></returns>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// UnsetValue tells the binding that nothing is written back to the source.
			return DependencyProperty.UnsetValue;
		}

		#endregion
	}
}
