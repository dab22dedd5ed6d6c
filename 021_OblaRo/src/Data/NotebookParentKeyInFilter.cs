using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Data
{
	/// <summary>
	/// Represents a filter on record parent keys by a list of parent ids.
	/// </summary>
	public class NotebookParentKeyInFilter : IntegerInRecordFilter
	{
		public NotebookParentKeyInFilter(params int[] parentIds)
			: base(nameof(Notebook.ParentId), parentIds)
		{
		}

		/// <summary>
		/// ToArray copies the ids, so the clone does not share the original's list.
		/// </summary>
		public override IRecordFilter Clone()
		{
			return new NotebookParentKeyInFilter(Values.ToArray());
		}

		/// <summary>
		/// Only Notebook records give a parent id. Any other record yields false with value 0.
		/// </summary>
		public override bool TryGetRecordValue(IRecord record, out int recordValue)
		{
			if(record is not Notebook notebook)
			{
				recordValue = 0;
				return false;
			}

			recordValue = notebook.ParentId;
			return true;
		}

		/// <summary>
		/// Usable only with sources that serve Notebook records.
		/// </summary>
		public override bool IsValidForSource(IRecordSource source)
		{
			return source.IsSourceForType<Notebook>();
		}
	}
}
