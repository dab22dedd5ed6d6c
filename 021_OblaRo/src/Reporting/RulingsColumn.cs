namespace OblaRo.Reporting
{
	/// <summary>
	/// Represents settings for constructing a report column from court rulings
	/// as defined in a counter lines report rulings file.
	/// </summary>
	public class RulingsColumn : ObjectionsColumnBase
	{
		// Public properties

		public int RulingOnColumnIndex
		{
			// A new column starts at -1 until a column index is assigned.
			get => _rulingOn;
			set => Notifier.SetProperty(ref _rulingOn, value);
		}

		/// <summary>
		/// Both sides have the same default text, but PlaintiffFormat and DefendantFormat can still
		/// be edited separately.
		/// </summary>
		public static string DefaultFormatPlaintiff =>
			$"Re: [<{ObjectionReportFieldType.RulingOnPgLnRange}>]{Str.Nl}" +
			$"<{ObjectionReportFieldType.Ruling}>";

		public static string DefaultFormatDefendant =>
			$"Re: [<{ObjectionReportFieldType.RulingOnPgLnRange}>]{Str.Nl}" +
			$"<{ObjectionReportFieldType.Ruling}>";

		public RulingsColumn()
			: base(ObjectionReportColumnType.Rulings)
		{
			PlaintiffFormat = DefaultFormatPlaintiff;
			DefendantFormat = DefaultFormatDefendant;
		}

		public override ObjectionReportColumn CloneEmpty()
		{
			return new RulingsColumn();
		}

		public override void CopyTo(ObjectionReportColumn destination, bool deepCopy = false)
		{
			base.CopyTo(destination, deepCopy);

			if (destination is RulingsColumn column)
			{
				// The index is copied as a plain number, not mapped to the destination's column
				// list.
				column.RulingOnColumnIndex = RulingOnColumnIndex;
			}
		}

		// Private data members

		private int _rulingOn = -1;
	}
}
