/*
 * Matches notebooks whose Flags value equals a single flag, or differs from it when HasFlag is
 * false. It does this in memory through IsMatch and in queries through a Flags comparison.
 */
using OblaRo.Models;

namespace OblaRo.Data
{
	/// <summary>
	/// Represents a filter by Notebook flag.
	/// </summary>
	public class NotebookFlagFilter : IRecordFilter
	{
		public NotebookFlagFilter(NotebookFlags flag, bool hasFlag = true)
		{
			HasFlag = hasFlag;
			Flag = flag;
		}

		public virtual IRecordFilter Clone()
		{
			return new NotebookFlagFilter(Flag, HasFlag);
		}

		public bool IsMatch(IRecord record)
		{
			// Non-notebook records never match, even when HasFlag is false.
			return TryGetRecordValue(record, out bool recordHasFlag) && recordHasFlag == HasFlag;
		}

		public virtual bool IsValidForSource(IRecordSource source)
		{
			return source is not null && source.IsSourceForType<Notebook>();
		}

		public bool TryGetRecordValue(IRecord record, out bool recordValue)
		{
			if(record is Notebook notebookRecord)
			{
				// This is whole-value equality, not a bit test, so a notebook with any other bits
				// set besides Flag counts as not having it. The query mirrors this with = and <>.
				recordValue = notebookRecord.Flags == Flag;
				return true;
			}

			recordValue = false;
			return false;
		}

		public string ToDataExpression(IDataExpressionProvider exp)
		{
			return $"Flags{(HasFlag ? "=" : "<>")}{(int)Flag}";
		}

		/// <summary>
		/// The filter never rules out every record in advance, so sources always run it.
		/// </summary>
		public bool ExcludesAllRecords
		{
			get { return false; }
		}

		public bool HasFlag
		{
			get;
			set;
		}

		public NotebookFlags Flag
		{
			get;
			set;
		}
	}
}
