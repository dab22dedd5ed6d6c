/*
 * Defines the parameter for adding a record, and a command that opens an edit dialog for one
 * selected record, attaches it to an optional parent and saves it. For an L1 media record from a
 * media source, its ID is set before the dialog to the first available ID, searched from the
 * parameter's default or "1". If the dialog returns Yes, the record joins the parent's children,
 * and both are saved in one read-write context and committed. The command then asks for the record
 * to be shown in the media bar and notifies the user.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels;


namespace OblaRo.Commands
{
	/// <summary>
	/// Command parameter with optional parent record into which to add new record and other specifications.
	/// </summary>
	public class AddNewRecordCommandParameter : RecordCommandParameter, IAddNewRecordCommandParameter
	{
		/// <summary>
		/// A minimum and maximum count of one make the parameter take exactly one record.
		/// </summary>
		public AddNewRecordCommandParameter()
		{
			MaxCount = 1;
			MinCount = 1;
		}

		/// <inheritdoc />
		public IParentRecord? ParentRecord { get; set; }

		/// <inheritdoc />
		public int InsertPosition { get; set; }

		/// <inheritdoc />
		public string? DefaultName { get; set; }

		/// <inheritdoc />
		public string? DefaultId { get; set; }
	}

	/// <summary>
	/// Command to add new record to the case from existing records.
	/// </summary>
	[ServiceRegistration(CreationPolicy.Singleton, typeof(IAddNewRecordCommand))]
	public class AddNewRecordCommand : RecordCommandBase<IAddNewRecordCommandParameter>, IAddNewRecordCommand
	{
		/// <summary>
		/// Builds a new edit view model for the given case context on each execution.
		/// </summary>
		private readonly Func<ICaseContext, IEditRecordViewModel> _editModelFactory;
		public AddNewRecordCommand(
			Func<ICaseContext, IEditRecordViewModel> editModelFactory,
			ICommandContext commandContext)
			: base(commandContext)
		{
			DisplayName = "Add Record";
			_editModelFactory = editModelFactory;
		}

		protected override async Task<CommandResult> ExecuteOverride(
			IAddNewRecordCommandParameter parameter,
			ICaseContext caseContext,
			IExecutionStatus status)
		{
			// Command must be single selection.
			if (parameter == null || parameter.Records?.Count != 1)
				return CommandResult.Cancelled;

			// Get the selected record.
			IRecord record = parameter.Records[0];
			// Records that are not case records cancel the command without changes.
			if (record is not ICaseRecord caseRecord)
				return CommandResult.Cancelled;

			IRecordSource source = caseContext.Repository.GetSource(caseRecord);
			if (caseRecord is IL1Media l1 && source is IMediaRecordSource)
			{
				string? defaultId = parameter?.DefaultId;
				// An empty or whitespace default falls back to "1" as the start of the ID search.
				if (string.IsNullOrWhiteSpace(defaultId))
					defaultId = "1";
				// get the first available ID asynchronously
				string id = await caseContext.Repository.Read(r => BarcodeHelper.GetFirstAvailableId(defaultId, r));
				// The ID is assigned before the dialog opens, so the edit view starts with it.
				l1.Id = id;
			}
			IEditRecordViewModel editModel = _editModelFactory(caseContext);
			editModel.Record = caseRecord;
			// Any result other than Yes cancels; nothing is saved and no parent is changed.
			if (await editModel.ShowDialog() != DialogResult.Yes)
				return CommandResult.Cancelled;

			IParentRecord? parent = parameter?.ParentRecord;
			// A caller passing a parent must pass a record that implements IChildRecord, because
			// the cast throws otherwise.
			parent?.Children.Add((IChildRecord)caseRecord);

			// save the new record to the case db immediately
			using (IRepositoryReadWriteContext repo = await caseContext.Repository.OpenReadWrite())
			{
				await repo.Save(caseRecord);
				// The parent is saved too so its new child list persists in the same commit as the
				// record.
				if (parent != null)
					await repo.Save(parent);
				await repo.CommitChanges();
			}

			ShowInMediaBarMessage msg = new ShowInMediaBarMessage(caseRecord, null, false, true, false, false, false);
			// The send is not awaited, so the command completes without waiting for the media bar.
			CommandContext.Messenger.SendAsync(msg).HandleFaulted();

			CommandContext.Messenger.Notify("Added \"" + Record.GetLabel(caseRecord) + "\".");

			return CommandResult.Completed;
		}
	}
}
