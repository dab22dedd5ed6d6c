/*
 * Matches ordinary notebooks, those not requiring an attachment, whose name begins with a given
 * value.
 */
using OblaRo.Models;

namespace OblaRo.Data
{
	/// <summary>
	/// Represents a filter by record name.
	/// </summary>
	public class NotebookNameBeginsWithFilter : NameBeginsWithFilter<Notebook>
	{
		public NotebookNameBeginsWithFilter(string value)
			: base(value)
		{
		}

		public override IRecordFilter Clone()
		{
			return new NotebookNameBeginsWithFilter(Value);
		}

		public override bool TryGetRecordValue(IRecord record, out string recordValue)
		{
			// Notebooks that require an attachment are rejected here, since their Name holds an
			// attachment id rather than a title.
			if(record is not Notebook notebook || notebook.IsAttachmentRequired)
			{
				recordValue = string.Empty;
				return false;
			}

			return base.TryGetRecordValue(record, out recordValue);
		}

		public override string ToDataExpression(IDataExpressionProvider exp)
		{
			string namePredicate = base.ToDataExpression(exp);
			// The query drops rows whose Flags equal IsMedia exactly, in place of the in-memory
			// IsAttachmentRequired check.
			return $"Flags<>{(long)NotebookFlags.IsMedia} AND {namePredicate}";
		}
	}
}
