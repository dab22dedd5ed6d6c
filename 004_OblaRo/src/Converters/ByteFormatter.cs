/*
 * Formats a byte count taken from a number, a Humanizer ByteSize or a file item as short text;
 * Units picks whole kilobytes or an automatic B, KB, MB or GB scale.
 */
#region using

using System;
using System.Globalization;
using System.Windows.Data;
using OblaRo.IO;

#endregion

namespace OblaRo.Converters
{
	/// <summary>
	/// </summary>
	public class ByteFormatter : IValueConverter
	{
		/// <summary>
		/// </summary>
		public ByteUnits Units { get; set; }

		#region IValueConverter Members

		/// <summary>
		/// </summary>
		/// <param name="value"></param>
		/// <param name="targetType"></param>
		/// <param name="parameter"></param>
		/// <param name="culture"></param>
		/// <returns></returns>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			long bytes = 0;

			if (value is float)
			{
				float val = (float)value;
				// The cast drops any fraction, so 1023.9 counts as 1023 bytes.
				bytes = (long)val;
			}
			else if (value is double)
			{
				double val = (double)value;
				bytes = (long)val;
			}
			else if (value is int)
			{
				int val = (int)value;
				bytes = val;
			}
			else if (value is long)
			{
				long val = (long)value;
				bytes = val;
			}
			else if (value is Humanizer.Bytes.ByteSize)
			{
				Humanizer.Bytes.ByteSize val = (Humanizer.Bytes.ByteSize)value;
				bytes = (long)val.Bytes;
			}
			else if (value is IFilesystemItem file && !file.IsFolder)
			{
				bytes = file.ByteLength;
			}
			else
			{
				// Folders and other types give null rather than zero.
				return null;
			}

			if (Units == ByteUnits.Kilobytes)
			{
				// Rounds down but never shows under 1 KB, so 500 bytes and 0 bytes both read as 1
				// KB.
				long kb = Math.Max(bytes / 1024, 1);
				return $"{kb:n0} KB";
			}

			double sampleBytes = bytes;

			if (sampleBytes < 1024)
				return $"{sampleBytes:n0} B";

			sampleBytes = sampleBytes / 1024;
			// Below 20 of a unit one decimal is kept: 15,360 bytes gives 15.0 KB, while 30,720
			// gives 30 KB.
			if (sampleBytes < 20)
				return $"{sampleBytes:n1} KB";

			if (sampleBytes < 1024)
				return $"{sampleBytes:n0} KB";

			sampleBytes = sampleBytes / 1024;
			if (sampleBytes < 20)
				return $"{sampleBytes:n1} MB";

			if (sampleBytes < 1024)
				return $"{sampleBytes:n0} MB";

			sampleBytes = sampleBytes / 1024;
			// Gigabytes keep a decimal only below 10, and there is no larger unit, so terabytes
			// show as thousands of GB.
			if (sampleBytes < 10)
				return $"{sampleBytes:n1} GB";

			return $"{sampleBytes:n0} GB";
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
			throw new NotImplementedException();
		}

		#endregion
	}
}
