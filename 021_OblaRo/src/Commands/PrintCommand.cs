/*
 * Prints the selected pages, or the selected notebooks if no page-type media is selected. A print
 * dialog is built from those records and the user confirms it. Its session is then either saved
 * job by job to PDF files the user chooses, or sent to the print service. Both paths report
 * progress through the command's execution status.
 */
using Humanizer;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Printing;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels.Printing;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.Commands
{
	[ServiceRegistration(CreationPolicy.Singleton, typeof(IPrintCommand))]
	public class PrintCommand : RecordCommandBase, IPrintCommand
	{
		/// <summary>
		/// The PDF printer is lazy, so it is only created the first time a job is saved to PDF.
		/// </summary>
		public PrintCommand(Func<IReadOnlyArray<ICaseRecord>, ICaseContext, IPrintDialogViewModel> printModelFactory, IPrintService printService, Lazy<IPdfPrinter> pdfPrinter, ICommandContext commandContext)
			: base(commandContext)
		{
			DisplayName = "Print";
			SearchHints = "hard copy, paper, printer";

			_printModelFactory = printModelFactory;
			_printService = printService;
			_pdfPrinter = pdfPrinter;

			IsLongRunning = true;
			HasResults = true;
		}

		private readonly Func<IReadOnlyArray<ICaseRecord>, ICaseContext, IPrintDialogViewModel> _printModelFactory;
		private readonly IPrintService _printService;
		private readonly Lazy<IPdfPrinter> _pdfPrinter;

		/// <summary>
		/// This replaces the base count check, so the command is enabled whenever GetRecordsToPrint
		/// returns anything.
		/// </summary>
		protected override bool CanExecuteOverride(IRecordCommandParameter param, ICaseContext caseContext)
		{
			return GetRecordsToPrint(param).Any();
		}

		protected override async Task<CommandResult> ExecuteOverride(IRecordCommandParameter param, ICaseContext caseContext, IExecutionStatus status)
		{
			var records = GetRecordsToPrint(param);
			if (!records.Any())
				return CommandResult.Cancelled;

			// Prepare the job.
			var dialog = _printModelFactory(records, caseContext);
			if (await dialog.ShowDialog() != DialogResult.Yes)
				return CommandResult.Cancelled;

			// A Yes result without a session is treated as unexpected, and the command cancels.
			var session = dialog.Session;
			if (session == null)
			{
				Guard.ThrowUnexpected(nameof(ExecuteOverride));
				return CommandResult.Cancelled;
			}

			if (dialog.IsSavingToPdf)
			{
				// With Humanizer, ToQuantity gives "1 page" for one record and "3 pages" for
				// three.
				Log.Info($"Saving {"page".ToQuantity(records.Count)} to PDF.", LogAspect.Printing);

				// Starting at -1 makes the first increment 0, so jobIndex matches the job's
				// position in session.Jobs.
				var jobIndex = -1;
				foreach (var job in session.Jobs)
				{
					jobIndex++;

					// Prompt for a save destination for this job.
					string suggestedPath = null;
					// Example: a job named "Week 3" suggests a sanitized "Week 3.pdf" on the
					// desktop, and an unnamed job gets no suggestion.
					if (!string.IsNullOrWhiteSpace(job.Name))
					{
						var suggestedFilename = PathHelper.SanitizeFilename(job.Name + ".pdf");
						suggestedPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), suggestedFilename);
					}

					var fileResult = await CommandContext.NavigationService.ShowSaveFileDialog(new FileFilter("PDF file", ".pdf"), suggestedPath, "Save to PDF");
					// Declining the dialog for any job stops the remaining jobs, but files already
					// written for earlier jobs remain.
					if (!fileResult.Result || fileResult.Paths.Count != 1)
						return CommandResult.Cancelled;

					var outputFilePath = fileResult.Paths[0];
					await _pdfPrinter.Value.Print(session, jobIndex, outputFilePath, status);
				}
			}
			else
			{
				Log.Info($"Sending {"page".ToQuantity(records.Count)} to {session.Printer.Name}.", LogAspect.Printing);

				await _printService.Print(session, status);
			}

			return CommandResult.Completed;
		}

		/// <summary>
		/// Media of the listed types take priority. If none match, the selected Notebooks are
		/// returned, and an empty result disables the command.
		/// </summary>
		private IReadOnlyArray<ICaseRecord> GetRecordsToPrint(IRecordCommandParameter param)
		{
			var media = GetRecords<IMediaRecord>(param, false);
			var allowedTypes = new[]
			{
				MediaType.NotebookPage,
				MediaType.NotebookSlide,
				MediaType.NotebookSlideColumn,
				MediaType.ReportPageNotebook,
				MediaType.ReportSlideNotebook,
				MediaType.ReportColumnNotebook,
				MediaType.Video,
				MediaType.VideoReplay,
				MediaType.Image,
				MediaType.ImageColumn,
				MediaType.SceneDocumentPage,
				MediaType.SceneDocumentComment,
			};
			var pages = media.Where(m => m.MediaType.EqualsAny(allowedTypes)).ToReadOnly();
			if (pages.Any())
				return pages;

			return GetRecords<Notebook>(param, false);
		}
	}
}
