/*
 * Exports the selected container notebooks and the media of allowed types as raw files.
 * CanExecuteOverride and ExecuteOverride both use GetRecordsToExport, so the command is only
 * enabled when that filter leaves at least one record. A run shows the export dialog and takes its
 * final record list and output folder. It then builds the exports through a context made from a
 * clone of the export settings, runs them with progress reported through status, and may open a
 * folder at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Humanizer;
using OblaRo.IO.Export;
using OblaRo.Logging;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.IO;

namespace OblaRo.Commands
{
	[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(IMediaExportCommand) })]
	public class MediaExportCommand : RecordCommandBase<IRecordCommandParameter>, IMediaExportCommand
	{
		private readonly Func<ICaseContext, ViewModels.IO.IMediaFileExportViewModel> _exportModelFactory;
		private readonly Func<ExportSettings, ICaseContext, IExportContext> _exportContextFactory;

		public MediaExportCommand(
			Func<ICaseContext, ViewModels.IO.IMediaFileExportViewModel> exportModelFactory,
			Func<ExportSettings, ICaseContext, IExportContext> exportContextFactory,
			IMediaProvider mediaProvider,
			ICommandContext commandContext)
			: base(commandContext)
		{
			DisplayName = "Export Media";
			MediaProvider = mediaProvider;
			_exportModelFactory = exportModelFactory;
			_exportContextFactory = exportContextFactory;

			InvalidatesWhen.RecordSelectionChanged = true;
			IsLongRunning = true;
			HasResults = true;
		}

		protected IMediaProvider MediaProvider { get; }

		protected override bool CanExecuteOverride(IRecordCommandParameter param, ICaseContext caseContext)
		{
			// A selection with no container notebooks and no media of an allowed type disables the
			// command.
			return GetRecordsToExport(param).Count > 0;
		}

		protected override async Task<CommandResult> ExecuteOverride(IRecordCommandParameter param, ICaseContext caseContext, IExecutionStatus status)
		{
			var recordsToExport = GetRecordsToExport(param);
			var openFolderPath = string.Empty;

			try
			{
				var vm = _exportModelFactory(caseContext);
				vm.Records = recordsToExport;
				var result = await vm.ShowDialog();
				if (result != DialogResult.Yes)
				{
					CommandContext.Messenger.Notify("Export cancelled.");
					return CommandResult.Cancelled;
				}
				// The dialog can change the selection, so its list replaces the one computed
				// earlier.
				recordsToExport = await vm.GetRecordsToExport();

				// The export context receives a clone of the settings, while OpenOutputFolder
				// below is still read from the live AppSettings.
				var exportSettings = CommandContext.AppSettings.Export.Clone(true);
				var exportContext = _exportContextFactory(exportSettings, caseContext);
				var folder = vm.OutputFolderPath;

				var exportFormat = ExportFormat.AudiovisualsAndDocumentsAsRawFile;
				// The status title is only set when TryGetCaption succeeds; otherwise it is left
				// as it was.
				if (exportFormat.TryGetCaption(recordsToExport, out var statusTitle))
				{
					status.Title = statusTitle;
				}
				var exports = await exportContext.CreateExports(exportFormat, recordsToExport, folder);
				
				if (CommandContext.AppSettings.Export.OpenOutputFolder)
				{
					// The folder to open is the path of the first export that has one, falling
					// back to the case's exports folder. It is chosen before Export runs.
					var export = exports.OfType<IHasPath>().FirstOrDefault();
					openFolderPath = export?.Path ?? caseContext.CasePaths.ExportsFolder;
				}

				await exportContext.Export(exports, status);
				
				CommandContext.Messenger.Notify("Exported " + "media files".ToQuantity(exports.Count) + ".");
			}
			catch (OperationCanceledException)
			{
				return CommandResult.Cancelled;
			}
			catch (Exception ex)
			{
				status.Message = "Export completed with errors.";
				status.AreExceptionsHandled = true;
				Log.Error("Export completed with errors.", LogAspect.DataExchange, ex.ToString());
				return CommandResult.FromHandledException(ex);
			}
			finally
			{
				// Because openFolderPath is set before Export, the folder still opens after a
				// cancelled or failed export. It stays empty when the setting is off or the
				// failure comes earlier, and then nothing is opened.
				if (!string.IsNullOrEmpty(openFolderPath))
					await CommandContext.CommandManager.Commands.OpenInFilesystem.Execute(openFolderPath);
			}

			return CommandResult.Completed;
		}

		private IReadOnlyArray<ICaseRecord> GetRecordsToExport(IRecordCommandParameter param)
		{
			var caseRecords = new List<ICaseRecord>();
			// Only notebooks that are containers are kept, and null entries are dropped.
			var notebooks = GetRecords<Notebook>(param, false, true)
				.Where(n => n != null && n.IsContainer).ToList();
			caseRecords.AddRange(notebooks);

			var mediaRecords = GetRecords<IMediaRecord>(param, true, true);
			// Media of any other type is left out, so a selection made up only of such media
			// yields no records.
			var allowedTypes = new[] {
				MediaType.Document, MediaType.Audio, MediaType.Audiovisual,
				MediaType.Evidonium, MediaType.Page, MediaType.HDImage
			};
			var mediaRecordsFiltered = mediaRecords.Where(m => allowedTypes.Contains(m.MediaType));
			caseRecords.AddRange(mediaRecordsFiltered);

			return caseRecords.ToReadOnly();
		}
	}
}
