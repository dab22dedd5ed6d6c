/*
 * Record for one parsed objection, response or ruling line. Matches tests it against a deposition
 * id and a page-line range.
 */
using OblaRo.Models;
using System;

namespace OblaRo.Reporting
{
	public class Remark
	{
		public string DepositionId { get; set; } = string.Empty;

		public PageLineRange Range { get; set; }

		public string Text { get; set; } = string.Empty;

		public Party Side { get; set; }

		public int UsageCount { get; set; }

		public int SourceLineNumber { get; set; }

		public bool Matches(string depositionId, PageLineRange range, bool exact)
		{
			if (!string.Equals(depositionId, DepositionId, StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}

			// The id comparison ignores case. With exact, the range must be equal; otherwise any
			// overlap counts.
			if (exact ? Range != range : !Range.Overlaps(range))
			{
				return false;
			}

			return true;
		}
	}
}
