/*
 * Marks the selected case records as admitted, skipping script, scene and link records and
 * notebooks that have children. Any selected L1 media also brings in its children, which are
 * loaded in a read-only session. The list is then deduplicated, stamped and saved in one
 * read-write session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Messaging;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.Commands
{
	[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(IMarkMediaAsAdmittedCommand) })]
	public class MarkMediaAsAdmittedCommand : RecordCommandBase<IRecordCommandParameter>, IMarkMediaAsAdmittedCommand
	{
		public MarkMediaAsAdmittedCommand(ICommandContext commandContext) : base(commandContext)
		{
			DisplayName = "Mark as Admitted";
			IsLongRunning = true;
		}

		protected override async Task<CommandResult> ExecuteOverride(IRecordCommandParameter parameter, ICaseContext caseContext, IExecutionStatus status)
		{
			var records = GetRecords<ICaseRecord>(parameter, true, true);
			var recordsToAdmit = new List<IAdmittableRecord>();
			foreach (var r in records)
			{
				// A notebook with children is skipped, but a childless notebook is still added if
				// it is admittable.
				if (r is Notebook nb && nb.HasChildren)
					continue;

				if (r is IScriptRecord || r is ISceneRecord || r is Link)
					continue;

				if (r is IAdmittableRecord ar)
					recordsToAdmit.Add(ar);
			}

			using (var repo = await caseContext.Repository.OpenRead())
			{
				// Children of L1 media are added even if they are of a type the selection filter
				// above would skip, because that filter only applies to the selected records.
				var l1s = recordsToAdmit.OfType<IL1Media>().ToReadOnly();
				if (l1s.Count > 0)
				{
					await repo.LoadChildren(l1s, status.CancellationToken);
					var l1Children = l1s.SelectMany(p => p.Children.ReadOnly).ToReadOnly<IAdmittableRecord>();
					recordsToAdmit.AddRange(l1Children);
				}
			}

			recordsToAdmit.DedupeByEquivalence();

			// An existing AdmittedOn value is never overwritten.
			foreach (var r in recordsToAdmit)
				if (r.AdmittedOn == null)
					r.AdmittedOn = DateTime.UtcNow;

			using (var repo = await caseContext.Repository.OpenReadWrite())
			{
				await repo.Update(recordsToAdmit.AsReadOnlyArray());
				await repo.CommitChanges();
			}

			Globals.HasAdmittedExhibits = true;

			return CommandResult.Completed;
		}
	}
}
