namespace OblaRo.Reporting
{
	/// <summary>
	/// Represents settings for constructing a report column from responses
	/// to objections as defined in a counter lines report responses file.
	/// </summary>
	public class ResponsesColumn : ObjectionsColumnBase
	{
		// Public properties

		public int RespondingToColumnIndex
		{
			// A new column starts at -1 until a column index is assigned.
			get => _respondingTo;
			set => Notifier.SetProperty(ref _respondingTo, value);
		}

		/// <summary>
		/// The two defaults differ only in the Pltf or Def prefix before the response text.
		/// </summary>
		public static string DefaultFormatPlaintiff =>
			$"Re: [<{ObjectionReportFieldType.ResponseToPgLnRange}>]{Str.Nl}" +
			$"Pltf Resp <{ObjectionReportFieldType.Response}>";

		public static string DefaultFormatDefendant =>
			$"Re: [<{ObjectionReportFieldType.ResponseToPgLnRange}>]{Str.Nl}" +
			$"Def Resp <{ObjectionReportFieldType.Response}>";

		public ResponsesColumn()
			: base(ObjectionReportColumnType.Responses)
		{
			PlaintiffFormat = DefaultFormatPlaintiff;
			DefendantFormat = DefaultFormatDefendant;
		}

		public override ObjectionReportColumn CloneEmpty()
		{
			return new ResponsesColumn();
		}

		public override void CopyTo(ObjectionReportColumn destination, bool deepCopy = false)
		{
			base.CopyTo(destination, deepCopy);

			if (destination is ResponsesColumn column)
			{
				// The index is copied as a plain number, not mapped to the destination's column
				// list.
				column.RespondingToColumnIndex = RespondingToColumnIndex;
			}
		}

		// Private data members

		private int _respondingTo = -1;
	}
}
