using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.Commands
{
	/// <summary>
	/// Parameterizes an <see cref="IRenumberIdsCommand"/>.
	/// </summary>
	/// <seealso cref="OblaRo.Commands.RecordCommandParameter" />
	/// <seealso cref="OblaRo.Commands.IRenumberIdsCommandParameter" />
	public class RenumberIdsCommandParameter : RecordCommandParameter, IRenumberIdsCommandParameter
	{
		/// <summary>
		/// Gets or sets the starting identifier.
		/// </summary>
		/// <value>
		/// The starting identifier.
		/// </value>
		public int? StartingId { get; set; } = 1;
	}

	/// <summary>
	/// Isolates the logic behind the <see cref="IRenumberIdsCommand"/> type.
	/// </summary>
	/// <seealso cref="OblaRo.Commands.RecordCommandBase{OblaRo.Commands.IRecordCommandParameter}" />
	/// <seealso cref="OblaRo.Commands.IRenumberIdsCommand" />
	[ServiceRegistration(CreationPolicy.Singleton, typeof(IRenumberIdsCommand))]
	public class RenumberIdsCommand : RecordCommandBase<IRecordCommandParameter>, IRenumberIdsCommand
	{
		private readonly Func<INumericPromptDialogViewModel> _numericPromptModelFactory;

		/// <summary>
		/// Initializes a new instance of the <see cref="RenumberIdsCommand"/> class.
		/// </summary>
		/// <param name="numericPromptModelFactory">The numeric prompt model factory.</param>
		/// <param name="commandContext">The command context.</param>
		public RenumberIdsCommand(Func<INumericPromptDialogViewModel> numericPromptModelFactory, ICommandContext commandContext) : base(commandContext)
		{
			DisplayName = "Renumber IDs";
			_numericPromptModelFactory = numericPromptModelFactory;
			IsLongRunning = true;
		}

		/// <summary>
		/// Determines whether the <see cref="Command" /> can be executed.
		/// </summary>
		/// <param name="param">The param.</param>
		/// <param name="caseContext">The case context.</param>
		/// <returns>
		///   <c>true</c> if this instance can execute the specified parameter; otherwise, <c>false</c>.
		/// </returns>
		protected override bool CanExecuteOverride(IRecordCommandParameter param, ICaseContext caseContext) => GetRecords(param, getAttachmentsIfPossible: true).All(r => r is IParentMediaRecord mr && mr.HasChildren);

		/// <summary>
		/// Executes the logic encapsulated by the <see cref="Command" />. Implementers
		/// are not required to handle cancellation. If a service pauses or cancels execution,
		/// the provided <paramref name="status" /> instance will be <see langword="null" />.
		/// </summary>
		/// <param name="param">The parameter.</param>
		/// <param name="caseContext">The case context.</param>
		/// <param name="status">The status.</param>
		/// <returns>
		/// A task.
		/// </returns>
		protected override async Task<CommandResult> ExecuteOverride(IRecordCommandParameter param, ICaseContext caseContext, IExecutionStatus status)
		{
			try
			{
				// Parents without children are left out, so they take no progress share and keep
				// their IDs.
				var parents = GetRecords<IParentRecord>(param, getAttachmentsIfPossible: true).Where(p => p.HasChildren).ToList();

				status.Message = "Renumbering IDs...";
				// Loading and renumbering each get half the bar. For example, 4 parents give 0.125
				// per step, so loading ends at 0.5.
				var progressIncrement = 1f / parents.Count / 2;

				foreach (var p in parents.Where(p => !p.HasLoadedChildren))
				{
					await p.LoadChildren(caseContext.Repository);
					status.PercentComplete += progressIncrement;
				}

				var updated = new List<IRecord>();

				// Only unloaded parents advance the bar above, so it is set to the halfway point
				// directly.
				status.PercentComplete = progressIncrement * parents.Count;
				// A parameter of another type starts at 1. A null StartingId opens the prompt
				// instead.
				var currentId = (param as IRenumberIdsCommandParameter)?.StartingId ?? 1;
				if (param is IRenumberIdsCommandParameter renumberParam && renumberParam.StartingId == null)
				{
					var vm = _numericPromptModelFactory();
					vm.NumericValue = 1;
					vm.DisplayName = "Renumber IDs";
					vm.Prompt = "Please enter the starting ID for renumbering:";
					// The range stays within int, so the cast below cannot overflow.
					vm.Minimum = 1;
					vm.Maximum = 999999999;

					// Cancelling here writes nothing, although children may already be loaded.
					if (await vm.ShowDialog() != DialogResult.Yes)
						return CommandResult.Cancelled;

					currentId = (int)vm.NumericValue;
				}

				foreach (var p in parents)
				{
					status.PercentComplete += progressIncrement;
					status.Message = $"Renumbering IDs for {(p as IMediaRecord)?.Barcode ?? p.Name}...";

					// Numbering restarts at currentId for every parent. For example, starting at
					// 5, each parent's children get 5, 6, 7 and so on.
					var localId = currentId;
					// Children are numbered by DisplayOrder. Cast throws if a child is not an
					// IChildMediaRecord.
					foreach (var c in p.Children.Cast<IChildMediaRecord>().OrderBy(c => c.DisplayOrder).ToList())
					{
						// Only children whose ID changes are queued, so unchanged records are not
						// written.
						if (c.BarcodeId != localId)
						{
							c.BarcodeId = localId;
							updated.Add(c);
						}

						localId++;
					}
				}

				status.Message = "Saving changes...";

				// All changes go in one write after the loop, so an earlier failure writes
				// nothing.
				await caseContext.Repository.Write(w => w.Update(updated.ToReadOnly()));

				CommandContext.Messenger.Notify("Renumber IDs complete.");
			}
			catch (Exception)
			{
				// The user is told, and the exception is rethrown so the caller still sees the
				// failure.
				CommandContext.Messenger.Notify("Failed to renumber all IDs.");
				throw;
			}

			return CommandResult.Completed;
		}
	}
}
