using Humanizer;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.Commands
{
	/// <summary>
	/// Isolates the logic behind the <see cref="IRemoveBatesNumbersCommand"/> type.
	/// </summary>
	/// <seealso cref="OblaRo.Commands.RecordCommandBase{OblaRo.Commands.IRecordCommandParameter}" />
	/// <seealso cref="OblaRo.Commands.IRemoveBatesNumbersCommand" />
	[ServiceRegistration(CreationPolicy.Singleton, typeof(IRemoveBatesNumbersCommand))]
	public class RemoveBatesNumbersCommand : RecordCommandBase<IRecordCommandParameter>, IRemoveBatesNumbersCommand
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="RemoveBatesNumbersCommand"/> class.
		/// </summary>
		/// <param name="batesService">The Bates numbering service.</param>
		/// <param name="commandContext">The command context.</param>
		public RemoveBatesNumbersCommand(IBatesNumberingService batesService, ICommandContext commandContext) : base(commandContext)
		{
			BatesService = batesService;
			DisplayName = "Remove Bates Numbers";
			SearchHints = "unstamp, get rid of stamps, clear page numbering";
		}

		/// <summary>
		/// Executes the logic encapsulated by the <see cref="Command" />. Implementers
		/// are not required to handle cancellation. If a service pauses or cancels execution,
		/// the provided <paramref name="status" /> instance will be <see langword="null" />.
		/// </summary>
		/// <param name="parameter">The parameter.</param>
		/// <param name="caseContext">The case context.</param>
		/// <param name="status">The status.</param>
		/// <returns>
		/// A task.
		/// </returns>
		protected override async Task<CommandResult> ExecuteOverride(IRecordCommandParameter parameter, ICaseContext caseContext, IExecutionStatus status)
		{
			// Attachments and single-parent expansion are applied here, so the counts and media
			// below come from this expanded set.
			var records = GetRecords<ICaseRecord>(parameter, getAttachmentsIfPossible: true);

			var recordsToBates = new List<ICaseRecord>();
			var allL2 = new List<IL2Media>();
			// The read context stays open only while children load and is disposed before the
			// Bates service runs.
			using (var repo = await caseContext.Repository.OpenRead())
			{
				foreach (var record in records)
				{
					// Notebooks count only when they have children, L2 media are taken as they
					// are, and L1 media are replaced by their children. Any other record type is
					// ignored.
					switch (record)
					{
						case Notebook notebook when notebook.HasChildren:
							recordsToBates.Add(notebook);
							break;
						case IL2Media l2:
							recordsToBates.Add(record);
							break;
						case IL1Media l1:
							var l1Records = GetRecords<IL1Media>(l1, getAttachmentsIfPossible: true);
							foreach (var item in l1Records)
							{
								// Children must be loaded before reading Children, or the list is
								// empty.
								await item.LoadChildren(repo);
								recordsToBates.AddRange(item.Children.ReadOnly.OfType<ICaseRecord>());
							}

							break;
					}
				}

				// This second pass flattens notebooks recursively into L2 media. Anything that is
				// neither L2 media nor a notebook is dropped.
				foreach (var record in recordsToBates)
				{
					switch (record)
					{
						case IL2Media l2:
							allL2.Add(l2);
							break;
						case Notebook notebook:
							await FindL2Media(notebook, repo, allL2);
							break;
					}
				}
			}

			var selItems = allL2.ToReadOnlyWhereOfType<IL2Media>();
			await BatesService.Clear(selItems, status);

			// The count is of the selected records, not of the pages cleared.
			CommandContext.Messenger.Notify($"Updated {"item".ToQuantity(records.Count)}.", null);
			return CommandResult.Completed;
		}

		/// <summary>
		/// Gets the bates service.
		/// </summary>
		/// <value>
		/// The bates service.
		/// </value>
		private IBatesNumberingService BatesService { get; }

		/// <summary>
		/// Finds the l2 media.
		/// </summary>
		/// <param name="n">The item.</param>
		/// <param name="repo">The repo.</param>
		/// <param name="media">The media.</param>
		private async Task FindL2Media(Notebook n, IRepositoryReadContext repo, List<IL2Media> media)
		{
			// Notebooks without children are skipped, so nothing is loaded for them.
			if (n.HasChildren)
			{
				await n.LoadChildren(repo);

				foreach (var child in n.Children)
				{
					// Each child is resolved through GetAttachmentOrSelf before the type switch.
					var rootNotebook = child.GetAttachmentOrSelf();
					switch (rootNotebook)
					{
						case IL2Media l2:
							media.Add(l2);
							break;
						case IL1Media l1:
							await l1.LoadChildren(repo);
							media.AddRange(l1.Children.OfType<IL2Media>());
							break;
						case Notebook sub:
							// Nested notebooks are walked depth first with the same read context.
							await FindL2Media(sub, repo, media);
							break;
					}
				}
			}
		}
	}
}
