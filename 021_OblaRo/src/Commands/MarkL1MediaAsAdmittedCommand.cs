/*
 * Marks as admitted the record that FindL1Media returns for each selected media record, and that
 * record's children. Records are gathered first, their children are loaded through a read-only
 * repository session, and the combined list is deduplicated. Only then are admission times set,
 * and a single read-write session updates and commits every record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Messaging;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.Commands
{
	[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(IMarkL1MediaAsAdmittedCommand) })]
	public class MarkL1MediaAsAdmittedCommand : RecordCommandBase<IRecordCommandParameter>, IMarkL1MediaAsAdmittedCommand
	{
		public MarkL1MediaAsAdmittedCommand(ICommandContext commandContext) : base(commandContext)
		{
			DisplayName = "Mark Full Document as Admitted";
			DisplayNameMultiLine = "Mark Full Document" + Str.Nl + "as Admitted";
			IsLongRunning = true;
		}

		protected override async Task<CommandResult> ExecuteOverride(IRecordCommandParameter parameter, ICaseContext caseContext, IExecutionStatus status)
		{
			var recordsToAdmit = new List<IAdmittableRecord>();
			var records = GetRecords<IMediaRecord>(parameter, true, true);
			foreach (var media in records)
			{
				// Media whose FindL1Media result is null or not an IAdmittableRecord is skipped,
				// so the list can end up empty.
				var l1 = media.FindL1Media() as IAdmittableRecord;
				if (l1 != null)
					recordsToAdmit.Add(l1);
			}
			
			using (var repo = await caseContext.Repository.OpenRead())
			{
				var l1s = recordsToAdmit.OfType<IL1Media>().ToReadOnly();
				if (l1s.Count > 0)
				{
					// Children are loaded inside the read session so the SelectMany below sees
					// them; only the IL1Media entries in the list get children added.
					await repo.LoadChildren(l1s, status.CancellationToken);
					var l1Children = l1s.SelectMany(p => p.Children.ReadOnly).ToReadOnly<IAdmittableRecord>();
					recordsToAdmit.AddRange(l1Children);
				}
			}

			// Several selected media can lead to the same L1 record, and children may repeat, so
			// the list is deduplicated before the update.
			recordsToAdmit.DedupeByEquivalence();

			// Only records without an AdmittedOn value are stamped, so an earlier admission time
			// is kept.
			foreach (var r in recordsToAdmit)
				if (r.AdmittedOn == null)
					r.AdmittedOn = DateTime.UtcNow;

			using (var repo = await caseContext.Repository.OpenReadWrite())
			{
				await repo.Update(recordsToAdmit.AsReadOnlyArray());
				await repo.CommitChanges();
			}

			// This is set after the commit on every run that reaches this line, even one with an
			// empty list.
			Globals.HasAdmittedExhibits = true;

			return CommandResult.Completed;
		}
	}
}
