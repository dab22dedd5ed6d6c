namespace OblaRo.Reporting
{
	/// <summary>
	/// Represents settings for constructing a report column from designations.
	/// </summary>
	public class DesignationsColumn : DesignationsColumnBase
	{
		// Public constructors

		public DesignationsColumn()
			: base(ObjectionReportColumnType.Designations)
		{
		}

		/// <summary>
		/// Returns a new column with default settings and copies nothing from this one.
		/// </summary>
		public override ObjectionReportColumn CloneEmpty()
		{
			return new DesignationsColumn();
		}
	}
}
