/*
 * Exports the images of the selected media records, or of the selected notebooks when no suitable
 * media is selected. The export goes either to image files or to a PowerPoint file. The image
 * export dialog picks the final records and the output folder. The format comes from the cloned
 * export settings, and the exports are created in that folder and run with progress reported
 * through the status. The output folder is chosen before the export runs and is opened in the
 * finally block whether the export succeeds, is cancelled or fails.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Humanizer;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.IO.Export;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels.IO;

namespace OblaRo.Commands
{
	[ServiceRegistration(CreationPolicy.Singleton, typeof(IImageExportCommand))]
	public class ImageExportCommand : RecordCommandBase<IRecordCommandParameter>, IImageExportCommand
	{
		private readonly Func<ICaseContext, IImageExportViewModel> _exportModelFactory;
		private readonly Func<ExportSettings, ICaseContext, IExportContext> _exportContextFactory;

		/// <summary>
		/// The constructor stores this media provider, but nothing else in this class reads it.
		/// </summary>
		protected IMediaProvider MediaProvider { get; }

		public ImageExportCommand(Func<ICaseContext, IImageExportViewModel> exportModelFactory, Func<ExportSettings, ICaseContext, IExportContext> exportContextFactory, IMediaProvider mediaProvider, ICommandContext commandContext)
			: base(commandContext)
		{
			DisplayName = "Export Images";
			MediaProvider = mediaProvider;
			_exportModelFactory = exportModelFactory;
			_exportContextFactory = exportContextFactory;

			InvalidatesWhen.RecordSelectionChanged = true;
			IsLongRunning = true;
			HasResults = true;
		}

		/// <summary>
		/// The command is enabled whenever GetRecordsToExport finds at least one media record of an
		/// allowed type or one notebook.
		/// </summary>
		protected override bool CanExecuteOverride(IRecordCommandParameter param, ICaseContext caseContext)
		{
			var records = GetRecordsToExport(param);
			return records.Count > 0;
		}

		protected override async Task<CommandResult> ExecuteOverride(IRecordCommandParameter param, ICaseContext caseContext, IExecutionStatus status)
		{
			var records = GetRecordsToExport(param);

			var openFolderPath = string.Empty;

			try
			{
				var vm = _exportModelFactory(caseContext);
				vm.Records = records;

				var result = await vm.ShowDialog();
				if (result != DialogResult.Yes)
				{
					Messenger.Notify("Export cancelled.");
					return CommandResult.Cancelled;
				}

				// The dialog turns the initial selection into the records to export, so the list
				// can differ from the one that enabled the command.
				records = await vm.GetRecordsToExport();

				var exportSettings = AppSettings.Export.Clone(deepCopy: true);
				var exportContext = _exportContextFactory(exportSettings, caseContext);

				var outputFolderPath = vm.OutputFolderPath;
				// A Pptx file type in the settings snapshot produces a single presentation; any
				// other file type exports images to files.
				var format = exportSettings.ImageExportFileType == FileType.Pptx ? ExportFormat.ImagesAsPptx : ExportFormat.Images;

				if (format.TryGetCaption(records, out var caption)) status.Title = caption;

				// An empty exports list is not treated as a cancellation here, unlike the general
				// export command, so the run can report "Exported 0 images."
				var exports = await exportContext.CreateExports(format, records, outputFolderPath);

				if (AppSettings.Export.OpenOutputFolder)
				{
					var firstExport = exports.OfType<IHasPath>().FirstOrDefault();
					openFolderPath = firstExport?.Path ?? caseContext.CasePaths.ExportsFolder;
				}

				await exportContext.Export(exports, status);

				if (format == ExportFormat.ImagesAsPptx)
				{
					// For PowerPoint the count is one slide per record, while the image message
					// counts the exports that were created.
					var slideLabel = "slide".ToQuantity(records.Count);
					Messenger.Notify($"Exported {slideLabel} to PowerPoint.");
				}
				else
				{
					var itemLabel = "images".ToQuantity(exports.Count);
					Messenger.Notify($"Exported {itemLabel}.");
				}
			}
			catch (OperationCanceledException)
			{
				return CommandResult.Cancelled;
			}
			catch (Exception ex)
			{
				status.Message = "Export completed with errors.";
				status.AreExceptionsHandled = true;

				Log.Error("Export completed with errors.", LogAspect.Export, ex.ToString());
				return CommandResult.FromHandledException(ex);
			}
			finally
			{
				if (!string.IsNullOrEmpty(openFolderPath)) await CommandContext.CommandManager.Commands.OpenInFilesystem.Execute(openFolderPath);
			}

			return CommandResult.Completed;
		}

		/// <summary>
		/// Selected media records are kept only if their type is one of seven types: image, MDC
		/// image, page, document, document MDC image, song or HTML. For example, a selection of one
		/// image and one video keeps just the image.
		/// </summary>
		private IReadOnlyArray<ICaseRecord> GetRecordsToExport(IRecordCommandParameter param)
		{
			var selectedRecords = GetRecords<IMediaRecord>(param, getAttachmentsIfPossible: false);

			var allowableMediaTypes = new[] { MediaType.Image, MediaType.MdcImage, MediaType.Page, MediaType.Document, MediaType.DocMdcImage, MediaType.Song, MediaType.Html };
			var mediaRecords = selectedRecords.Where(m => m.MediaType.EqualsAny(allowableMediaTypes)).ToReadOnly();
			if (mediaRecords.Any()) return mediaRecords;

			// When no allowed media is selected, the selected notebooks are returned instead,
			// which may be an empty array.
			return GetRecords<Notebook>(param, getAttachmentsIfPossible: false);
		}
	}
}
