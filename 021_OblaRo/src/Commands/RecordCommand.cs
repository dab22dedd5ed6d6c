/*
 * Provides the shared base for commands that act on the current record selection. The selection is
 * passed in a parameter that carries inclusive-looking bounds on how many records are allowed. The
 * base enables a command when the selected count falls within those bounds. The extension supplies
 * the default bounds when the parameter is null.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using System.Linq;

namespace OblaRo.Commands
{
	public class RecordCommandParameter : IRecordCommandParameter
	{
		public IReadOnlyArray<IRecord> Records { get; set; }
		/// <summary>
		/// The defaults require at least one record and set no practical upper limit.
		/// </summary>
		public int MinCount { get; set; } = 1;
		public int MaxCount { get; set; } = int.MaxValue;
	}

	public abstract class RecordCommandBase : RecordCommandBase<IRecordCommandParameter>
	{
		public RecordCommandBase(ICommandContext commandContext)
			: base(commandContext)
		{
		}
	}

	public abstract class RecordCommandBase<TParameter> : CaseScopedCommand<TParameter> where TParameter : class, IRecordCommandParameter
	{
		public RecordCommandBase(ICommandContext commandContext)
			: base(commandContext)
		{
			// CanExecute depends on the selection, so the command is flagged for re-evaluation
			// whenever the record selection changes.
			InvalidatesWhen.RecordSelectionChanged = true;
		}

		protected override bool CanExecuteOverride(TParameter parameter, ICaseContext caseContext)
		{
			var records = GetRecords(parameter, true);

			// A null parameter fails this pattern and falls back to requiring any record;
			// otherwise the selected count is checked against the parameter's bounds.
			if (parameter is IRecordCommandParameter p)
			{
				p.GetMinMaxCounts(out var min, out var max);
				return records.Count.IsBetween(min, max);
			}

			return records.Any();
		}
	}

	public static class RecordCommandParameterExtensions
	{
		public static void GetMinMaxCounts(this IRecordCommandParameter p, out int min, out int max)
		{
			// A null parameter yields the defaults of 1 and int.MaxValue, matching
			// RecordCommandParameter's initial values.
			min = p?.MinCount ?? 1;
			max = p?.MaxCount ?? int.MaxValue;
		}
	}
}
