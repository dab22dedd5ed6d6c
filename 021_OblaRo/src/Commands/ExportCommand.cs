/*
 * Runs the general export: it picks the selected records that fit the requested format, lets the
 * export dialog confirm or change the records and format, and then builds and runs the exports
 * through a context made from a deep copy of the export settings. CanExecuteOverride and
 * ExecuteOverride both use GetCompatibleRecords, so the command is enabled exactly when execution
 * would start with a usable record set. The output folder to open is chosen before the export
 * runs, and it is opened in the finally block, so a failed export still opens it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Humanizer;
using OblaRo.Collections;
using OblaRo.IO.Export;
using OblaRo.Logging;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels.IO;

namespace OblaRo.Commands
{
	[ServiceRegistration(CreationPolicy.Singleton, typeof(IExportCommand))]
	public class ExportCommand : RecordCommandBase<IExportCommandParameter>, IExportCommand
	{
		/// <summary>
		/// Makes an export context from a settings snapshot and the case; each run calls it again
		/// with a new clone.
		/// </summary>
		private readonly Func<ExportSettings, ICaseContext, IExportContext> _exportContextFactory;
        private readonly Func<ICaseContext, IExportViewModel> _exportModel;

		public ExportCommand(Func<ICaseContext, IExportViewModel> exportModel, Func<ExportSettings, ICaseContext, IExportContext> exportContextFactory, ICommandContext commandContext)
			: base(commandContext)
		{
			DisplayName = "Export";
			_exportModel = exportModel;
			_exportContextFactory = exportContextFactory;

			InvalidatesWhen.RecordSelectionChanged = true;
			IsLongRunning = true;
			HasResults = true;
		}

		/// <summary>
		/// Because &amp;&amp; binds tighter than ||, this is true for an exhibit-list format on a
		/// non-null parameter, or whenever any compatible record exists.
		/// </summary>
		protected override bool CanExecuteOverride(IExportCommandParameter param, ICaseContext caseContext)
		{
			var records = GetCompatibleRecords(param);
			return param != null && param.Format.IsExhibitList() || records.Count > 0;
		}

		protected override async Task<CommandResult> ExecuteOverride(IExportCommandParameter param, ICaseContext caseContext, IExecutionStatus status)
		{
			var records = GetCompatibleRecords(param);
			var format = param?.Format ?? default;

			var openFolderPath = string.Empty;

			try
			{
                // The dialog starts with the compatible records and the requested format, and the
                // user may change both, so both are read back after it closes.
                var exportModel = _exportModel(caseContext);
				exportModel.Records = records;
				exportModel.Format = format;

				var result = await exportModel.ShowDialog();
				if (result != DialogResult.Yes)
				{
					Messenger.Notify("Export cancelled.");
					return CommandResult.Cancelled;
				}

				records = exportModel.Records;
				format = exportModel.Format;

				if (format.TryGetCaption(records, out var caption)) status.Title = caption;

				// The deep clone means that settings changed while the export runs do not affect
				// the export already in progress.
				var exportSettings = AppSettings.Export.Clone(deepCopy: true);
				var exportContext = _exportContextFactory(exportSettings, caseContext);
				var exports = await exportContext.CreateExports(format, records);
				// A context that produces no exports is reported as a cancellation, not as a
				// completed export with zero items.
				if (exports.Count == 0)
				{
					Messenger.Notify("Export cancelled.");
					return CommandResult.Cancelled;
				}

				if (AppSettings.Export.OpenOutputFolder)
				{
					// The first export that has a path decides which folder opens; if none has a
					// path, the case's exports folder is used.
					var firstExport = exports.OfType<IHasPath>().FirstOrDefault();
					openFolderPath = firstExport?.Path ?? caseContext.CasePaths.ExportsFolder;
				}

				await exportContext.Export(exports, status);

				if (format.IsExhibitList())
				{
					Messenger.Notify("Export complete.");
				}
				else
				{
					// The count comes from the records, not the exports, so one record that yields
					// several files still reads "Exported 1 item."
					var itemLabel = "items".ToQuantity(records.Count);
					Messenger.Notify($"Exported {itemLabel}.");
				}

				return CommandResult.Completed;
			}
			catch (OperationCanceledException)
			{
				return CommandResult.Cancelled;
			}
			catch (Exception ex)
			{
				// Any other failure is logged and returned as a handled exception, so the caller
				// gets a result and no exception is thrown.
				status.Message = "Export completed with errors.";
				status.AreExceptionsHandled = true;

				Log.Error("Export completed with errors.", LogAspect.Export, ex.ToString());
				return CommandResult.FromHandledException(ex);
			}
			finally
			{
				if (!string.IsNullOrEmpty(openFolderPath)) await CommandContext.CommandManager.Commands.OpenInFilesystem.Execute(openFolderPath);
			}
		}

		/// <summary>
		/// Returns records only when they all share one runtime type that the format accepts. An
		/// exhibit-list format is the exception and takes the attachment-inclusive selection as it
		/// is. Otherwise it returns an empty array.
		/// </summary>
		private IReadOnlyArray<ICaseRecord> GetCompatibleRecords(IExportCommandParameter param)
		{
			var format = param?.Format ?? default;

			// Check for same records of the compatible type first
			var records = GetRecords<ICaseRecord>(param, getAttachmentsIfPossible: true);
			// Counts the distinct runtime types. An empty selection gives 0, so records[0] is not
			// read, and a mix of two types gives 2, so the selection fails this check.
			var recordCount = records.SelectDistinctToArray(r => r.GetType()).Length;
			if (recordCount == 1 && format.IsCompatible(records[0])) return records;

			// Parent records are usually OK
			if (format.IsExhibitList()) return records;

			// Check for selected derivatives since parent selections take precedence when determining compatibility
			records = GetRecords<ICaseRecord>(param, getAttachmentsIfPossible: false);
			// Repeats the same-type check on the records as selected, without substituting
			// attachments.
			recordCount = records.SelectDistinctToArray(r => r.GetType()).Length;
			if (recordCount == 1 && format.IsCompatible(records[0])) return records;

			return ReadOnlyArray<ICaseRecord>.Empty;
		}
	}
}
