/*
 * Matches notebooks that require an attachment by the beginning of a database id kept in their
 * Name field. The in-memory test goes through TryGetRecordValue, and the query form goes through
 * ToDataExpression.
 */
using OblaRo.Models;

namespace OblaRo.Data
{
    /// <summary>
	/// Represents a filter that matches attached notebooks.
	/// </summary>
    public class NotebookAttachmentDatabaseIdBeginsWithFilter : AttachmentDatabaseIdBeginsWithFilter<Notebook>
    {
        /// <summary>
        /// The base filter compares against Notebook.Name, the field where these notebooks hold the
        /// attachment id.
        /// </summary>
        public NotebookAttachmentDatabaseIdBeginsWithFilter(string value)
            : base(nameof(Notebook.Name), value)
        {
        }

        public override IRecordFilter Clone()
        {
            return new NotebookAttachmentDatabaseIdBeginsWithFilter(Value);
        }

        public override bool TryGetRecordValue(IRecord record, out string recordValue)
        {
            // Only notebooks with IsAttachmentRequired reach the base comparison. Every other
            // record gets an empty value and fails the match. The query instead tests the Flags
            // column.
            if(record is not Notebook notebook || !notebook.IsAttachmentRequired)
            {
                recordValue = string.Empty;
                return false;
			}

            return base.TryGetRecordValue(record, out recordValue);
        }

        /// <inheritdoc/>
        public override string ToDataExpression(IDataExpressionProvider exp)
        {
            string predicate = base.ToDataExpression(exp);
            // Narrows the base predicate to rows whose Flags equal IsMedia exactly.
            return $"Flags={(long)NotebookFlags.IsMedia} AND {predicate}";
        }
    }
}
