/*
 * Restricts highlighter records to a set of group ids: queries match the "GroupId" field through
 * the integer-in base filter, and in-memory checks read each highlighter's group as an int.
 */
using System.Linq;
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Data
{
    public class HighlighterGroupInFilter : IntegerInRecordFilter
    {
        public HighlighterGroupInFilter(params HighlighterGroup[] groups) : this(groups.Cast<int>().ToArray())
        {
        }

        public HighlighterGroupInFilter(params int[] groupIds) : base("GroupId", groupIds.Cast<int>().ToArray())
        {
        }

        public override IRecordFilter Clone() => new HighlighterGroupInFilter(this.Values.ToArray());

        public override bool TryGetRecordValue(IRecord record, out int recordValue)
        {
            // Records that are not highlighters yield no value and a false result, so this filter
            // cannot read a group from them.
            if (record is not Highlighter h) {
                recordValue = 0;
                return false;
            }
            recordValue = (int)h.Group;
            return true;
        }

        public override bool IsValidForSource(IRecordSource source) => source.IsSourceForType<Highlighter>();
    }
}
