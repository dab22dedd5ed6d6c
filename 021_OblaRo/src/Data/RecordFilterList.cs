/*
 * Combines several filters with And or Or and is itself a filter, so lists can be nested inside
 * other lists. Matching, source checks and expression building all pass down to the member
 * filters.
 */
using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo.Data
{
    public class RecordFilterList : List<IRecordFilter>, IRecordFilterList
    {
        public RecordFilterList()
        {
        }

        /// <summary>
        /// Without a method, the filters are combined with And.
        /// </summary>
        public RecordFilterList(params IRecordFilter[] filters) : this(RecordFilterCombineMethod.And, filters)
        {
        }
        public RecordFilterList(RecordFilterCombineMethod method, params IRecordFilter[] filters)
        {
            Method = method;
            AddRange(filters);
        }

        public IRecordFilter Clone()
        {
            // The new list holds the same filter instances, not clones of them.
            return new RecordFilterList(Method, ToArray());
        }

        public bool IsMatch(IRecord record)
        {
            // An empty And list matches every record and an empty Or list matches none. Any other
            // Method value throws.
            switch (Method)
            {
                case RecordFilterCombineMethod.And:
                    return this.All(f => f.IsMatch(record));
                case RecordFilterCombineMethod.Or:
                    return this.Any(f => f.IsMatch(record));
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public RecordFilterCombineMethod Method { get; }

        public string ToDataExpression(IDataExpressionProvider exp)
        {
            // Filters that report ExcludesAllRecords are left out of the expression. The separator
            // is built from Method's name, so each member sits in its own parentheses, as in (A)
            // And (B).
            IEnumerable<string> expressions = this.Where(f => !f.ExcludesAllRecords).Select(f => f.ToDataExpression(exp));
            string joined = expressions.Join($") {Method} (", int.MaxValue);
            return $"({joined})";
        }

        public virtual bool IsValidForSource(IRecordSource source) => this.All(f => f.IsValidForSource(source));

        public bool ExcludesAllRecords
        {
            get
            {
                // Follows IsMatch. An And list excludes everything once any member does, and an Or
                // list only when every member does. As a result, an empty Or list excludes
                // everything while an empty And list does not.
                switch (Method)
                {
                    case RecordFilterCombineMethod.And:
                        if (Count > 0 && this.Any(f => f.ExcludesAllRecords)) return true;
                        break;
                    case RecordFilterCombineMethod.Or:
                        if (this.All(f => f.ExcludesAllRecords)) return true;
                        break;
                }
                return false;
            }
        }
    }
}
