/*
 * Abstract base for designation-based report columns. It holds the highlighter ids and passes them
 * on when settings are copied.
 */
using OblaRo.Collections;

namespace OblaRo.Reporting
{
	/// <summary>
	/// Represents settings for constructing a report column with designations.
	/// </summary>
	public abstract class DesignationsColumnBase : ObjectionReportColumn
	{
		// Public properties

		public IReadOnlyArray<int> HighlighterIds { get; set; } = ReadOnlyArray<int>.Empty;

		protected DesignationsColumnBase(ObjectionReportColumnType type)
			: base(type)
		{
			HighlighterIds = ReadOnlyArray<int>.Empty;
		}

		public override void CopyTo(ObjectionReportColumn destination, bool deepCopy = false)
		{
			base.CopyTo(destination, deepCopy);

			if (destination is DesignationsColumnBase column)
			{
				// The same array reference is assigned whatever deepCopy is.
				column.HighlighterIds = HighlighterIds;
			}
		}
	}
}
