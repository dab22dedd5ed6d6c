/*
 * Matches native notebooks by a file name kept in Name, using one regex for both the in-memory
 * check and the query. The base class matches when the name ends with Value. The subclass matches
 * when Value appears in the last path segment. Both ignore case for the value.
 */
using OblaRo.Collections;
using OblaRo.Models;
using System.Text.RegularExpressions;

namespace OblaRo.Data
{
	/// <summary>
	/// Represents a filter on native notebook name.
	/// </summary>
    public class NotebookNativeFilenameFilter : RecordFilterBase<string>
	{
        public NotebookNativeFilenameFilter(string value)
            : base(nameof(Notebook.Name), value)
		{
		}

        public override IRecordFilter Clone()
        {
            return new NotebookNativeFilenameFilter(Value);
        }

        public override bool TryGetRecordValue(IRecord record, out string recordValue)
        {
            // Only native notebooks take part. A null Name becomes an empty string, so the regex
            // never gets null.
            if(record is Notebook notebook && notebook.IsNative)
            {
                recordValue = notebook.Name ?? string.Empty;
                return true;
            }

            recordValue = string.Empty;
            return false;
        }

        /// <inheritdoc/>
        public override string ToDataExpression(IDataExpressionProvider exp)
        {
            // The same pattern used in memory is handed to the expression provider, then limited
            // to rows whose Flags equal IsNative.
            string predicate = exp.FilterTextMatchesRegex(FieldName, GetRegexPattern());
            return $"Flags={(long)NotebookFlags.IsNative} AND ({predicate})";
        }

        /// <inheritdoc/>
        public override bool IsValueMatch(string recordValue)
        {
            return Regex.IsMatch(recordValue, GetRegexPattern());
        }

        /// <summary>
        /// Gets the regex to match on file name ending with 'Value'.
        /// </summary>
        protected virtual string GetRegexPattern()
        {
            // Value is escaped, so "a.txt" becomes a\.txt and its dot matches only a dot. The name
            // must end with it, so "docs\A.TXT" matches but "a.txt.bak" does not.
            return "^.*((?i)" + Regex.Escape(Value) + ")$";
        }

        public override bool ExcludesAllRecords
        {
            get { return false; }
        }
	}

    /// <summary>
	/// Represents a filter on native notebook name.
	/// </summary>
    public class NotebookNativeFilenameContainsFilter : NotebookNativeFilenameFilter
    {
        public NotebookNativeFilenameContainsFilter(string value)
            : base(value)
        {
        }

        public override IRecordFilter Clone()
        {
            return new NotebookNativeFilenameContainsFilter(Value);
        }

        /// <inheritdoc/>
        protected override string GetRegexPattern()
        {
			// After the value, only characters other than backslash and slash may follow up to the
			// end. So Value "rep" matches "C:\docs\report.pdf" but not "C:\rep\x.pdf".
			return "^.*((?i)" + Regex.Escape(Value) + ")[^\\\\/]*$";
        }
    }
}
