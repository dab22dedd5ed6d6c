/*
 * Matches notebooks by their ParentId, compared as an integer against a single parent id.
 */
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Data
{
	/// <summary>
	/// Represents a filter by record parent key.
	/// </summary>
	public class NotebookParentKeyFilter : IntegerRecordFilter
	{
		public NotebookParentKeyFilter(int parentId)
			: base(nameof(Notebook.ParentId), parentId)
		{
		}

		public override IRecordFilter Clone()
		{
			return new NotebookParentKeyFilter(Value);
		}

		public override bool TryGetRecordValue(IRecord record, out int recordValue)
		{
			if(record is not Notebook notebook)
			{
				// Non-notebooks report false, so they never match, even when the target parent id
				// is 0.
				recordValue = 0;
				return false;
			}

			recordValue = notebook.ParentId;
			return true;
		}

		public override bool IsValidForSource(IRecordSource source)
		{
			// Only sources that produce Notebook records accept this filter.
			return source.IsSourceForType<Notebook>();
		}
	}
}
