/*
 * Matches notebooks that require an attachment when their Name holds one of a set of database ids.
 * The in-memory path and the query path each add a notebook condition before deferring to the base
 * id list filter.
 */
using OblaRo.Models;

namespace OblaRo.Data
{
	/// <summary>
	/// Represents a filter that matches attached notebooks.
	/// </summary>
    public class NotebookAttachmentDatabaseIdInFilter : AttachmentDatabaseIdInFilter<Notebook>
    {
        /// <summary>
        /// The ids can be given either as DatabaseId values or as strings, and both are compared
        /// against Notebook.Name.
        /// </summary>
        public NotebookAttachmentDatabaseIdInFilter(params DatabaseId[] matchValues)
            : base(nameof(Notebook.Name), matchValues)
        {
        }

        public NotebookAttachmentDatabaseIdInFilter(params string[] matchValues)
            : base(nameof(Notebook.Name), matchValues)
        {
        }

        public override IRecordFilter Clone()
        {
            // The clone receives a copy of the current Values array, so it does not share the list
            // with this filter.
            return new NotebookAttachmentDatabaseIdInFilter(Values.ToArray());
        }

        public override bool TryGetRecordValue(IRecord record, out string recordValue)
        {
            // This check is the reverse of the one in the name filters, which reject attachment
            // notebooks. This keeps a notebook from being matched by both kinds of filter at once.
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
