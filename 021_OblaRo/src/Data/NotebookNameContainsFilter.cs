using OblaRo.Models;

namespace OblaRo.Data
{
	/// <summary>
	/// Represents a filter by record name.
	/// </summary>
	public class NotebookNameContainsFilter : NameContainsFilter<Notebook>
	{
		public NotebookNameContainsFilter(string value)
			: base(value, false)
		{
		}

		public override IRecordFilter Clone()
		{
			return new NotebookNameContainsFilter(Value);
		}

		/// <summary>
		/// Notebooks that require an attachment never match by name; the attachment id filters
		/// select those. Native notebooks, whose Flags equal IsNative, are left out as the query
		/// leaves them out; the native file name filters select those.
		/// </summary>
		public override bool TryGetRecordValue(IRecord record, out string recordValue)
		{
			if(record is not Notebook notebook || notebook.IsAttachmentRequired || notebook.Flags == NotebookFlags.IsNative)
			{
				recordValue = string.Empty;
				return false;
			}

			return base.TryGetRecordValue(record, out recordValue);
		}

		public override string ToDataExpression(IDataExpressionProvider exp)
		{
			string namePredicate = base.ToDataExpression(exp);

			// Besides rows flagged IsAttachmentRequired, the query also leaves out rows whose
			// Flags equal IsNative.
			return $"Flags<>{(long)NotebookFlags.IsMedia} AND Flags<>{(long)NotebookFlags.IsNative} AND {namePredicate}";
		}
	}
}
