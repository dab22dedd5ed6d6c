using OblaRo.IO;

namespace OblaRo.Reporting
{
	/// <summary>
	/// Represents settings for constructing a report column from designations
	/// and counters as defined in a counter lines report file.
	/// </summary>
	public class CountersColumn : DesignationsColumnBase
	{
		// Public properties

		public DesignationPosition Position
		{
			get => _position;
			set => Notifier.SetProperty(ref _position, value);
		}

		public string Format
		{
			get => _format;
			set => Notifier.SetProperty(ref _format, value);
		}

		public string FilePath
		{
			get => _filePath;
			set => Notifier.SetProperty(ref _filePath, value);
		}

		/// <summary>
		/// Each &lt;...&gt; placeholder is the name of an ObjectionReportFieldType member, and
		/// Str.Nl splits the default into two lines: the range line first, then the counter text.
		/// </summary>
		public static string DefaultFormat =>
			$"In Response To <{ObjectionReportFieldType.CounterToPgLnRange}>{Str.Nl}" +
			$"<{ObjectionReportFieldType.Counter}>";

		public CountersColumn()
			: base(ObjectionReportColumnType.Counters)
		{
			Format = DefaultFormat;
		}

		/// <summary>
		/// The base settings are copied first. Counter settings are copied only when the
		/// destination is also a CountersColumn; other column types ignore them.
		/// </summary>
		public override void CopyTo(ObjectionReportColumn destination, bool deepCopy = false)
		{
			base.CopyTo(destination, deepCopy);

			if (destination is CountersColumn column)
			{
				column.FilePath = FilePath;
				column.Format = Format;
				column.Position = Position;
			}
		}

		public override ObjectionReportColumn CloneEmpty()
		{
			return new CountersColumn();
		}

		// Private data members

		private string _format;
		private string _filePath;
		private DesignationPosition _position;
	}
}
