/*
 * Runs a video export of case records. The records in the parameter are narrowed to those the
 * clips-as-video format accepts and shown in the export dialog, where the user may change both the
 * records and the output folder. An export context is then built for this run, and the first
 * record decides the format. A dialog refusal or a cancellation returns Cancelled, while any other
 * failure is logged and returned as handled. Once an output folder has been chosen, the finally
 * block opens it even if the export then fails.
 */
using Humanizer;
using OblaRo.Collections;
using OblaRo.Logging;
using OblaRo.Services;
using OblaRo.IO;
using OblaRo.IO.Export;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.ViewModels.IO;

namespace OblaRo.Commands;

/// <summary>
/// Exports the selected scripts, notebooks or clips as video, after the video export dialog.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IVideoExportCommand))]
public class VideoExportCommand : RecordCommandBase<IRecordCommandParameter>, IVideoExportCommand
{
	/// <summary>
	/// Builds a fresh dialog view model for the case on every execution.
	/// </summary>
	private readonly Func<ICaseContext, IVideoExportViewModel> _exportModelFactory;
	/// <summary>
	/// Builds a new export context on each run, from the settings and the case.
	/// </summary>
	private readonly Func<ExportSettings, ICaseContext, IExportContext> _exportContextFactory;

	public VideoExportCommand(
		Func<ICaseContext, IVideoExportViewModel> exportModelFactory,
		Func<ExportSettings, ICaseContext, IExportContext> exportContextFactory,
		ICommandContext commandContext)
		: base(commandContext)
	{
		DisplayName = "Export Video";
		_exportModelFactory = exportModelFactory;
		_exportContextFactory = exportContextFactory;
		IsLongRunning = true;
		HasResults = true;
	}

	/// <summary>
	/// The command is enabled only while at least one record passes the compatibility filter.
	/// </summary>
	protected override bool CanExecuteOverride(IRecordCommandParameter param, ICaseContext caseContext)
		=> GetRecordsToExport(param).Count > 0;

	protected override async Task<CommandResult> ExecuteOverride(IRecordCommandParameter param, ICaseContext caseContext, IExecutionStatus status)
	{
		var records = GetRecordsToExport(param);
		var openFolderPath = string.Empty;
		try
		{
			var vm = _exportModelFactory(caseContext);
			vm.Records = records;
			// Any result other than Yes, such as No or closing the dialog, counts as a cancel.
			if (await vm.ShowDialog() != DialogResult.Yes)
			{
				CommandContext.Messenger.Notify("Export cancelled.");
				return CommandResult.Cancelled;
			}
			// The dialog's list replaces the filtered list, and it drives both the format and the
			// exports.
			records = vm.Records;

			// The export works from a clone of the app's export settings rather than the live
			// settings object.
			var exportContext = _exportContextFactory(CommandContext.AppSettings.Export.Clone(true), caseContext);
			var format = GetFormat(records);
			if (format.TryGetCaption(records, out var caption))
				status.Title = caption;

			var exports = await exportContext.CreateExports(format, records.ToReadOnly<IRecord>(), vm.OutputFolderPath);
			// The path is set before Export runs, so the folder still opens when Export throws.
			// When no export has a path, the case's exports folder is used instead.
			if (CommandContext.AppSettings.Export.OpenOutputFolder)
				openFolderPath = exports.OfType<IHasPath>().FirstOrDefault()?.Path ?? caseContext.CasePaths.ExportsFolder;

			await exportContext.Export(exports, status);
			// ToQuantity matches the noun to the count: 1 export gives "1 video" and 3 give "3
			// videos".
			CommandContext.Messenger.Notify("Exported " + "videos".ToQuantity(exports.Count) + ".");
		}
		catch (OperationCanceledException)
		{
			// Unlike a refusal in the dialog, a cancellation here sends no notification.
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
			// Runs after the returns as well, so the folder also opens after a cancellation or a
			// handled error.
			if (!string.IsNullOrEmpty(openFolderPath))
				await CommandContext.CommandManager.Commands.OpenInFilesystem.Execute(openFolderPath);
		}
		return CommandResult.Completed;
	}

	/// <summary>
	/// The first record's kind picks the format: a designation, media or timeline script, or clips.
	/// </summary>
	private static ExportFormat GetFormat(IReadOnlyArray<ICaseRecord> records)
		=> records.FirstOrDefault() switch
		{
			DesignationScript => ExportFormat.DesignationScriptsAsVideo,
			MediaScript => ExportFormat.MediaScriptsAsVideo,
			TimelineScript => ExportFormat.TimelineScriptsAsVideo,
			_ => ExportFormat.ClipsAsVideo,
		};

	/// <summary>
	/// Every record kind goes through the clips format's compatibility check, script records
	/// included.
	/// </summary>
	private IReadOnlyArray<ICaseRecord> GetRecordsToExport(IRecordCommandParameter param)
		=> GetRecords<ICaseRecord>(param, true, true)
			.Where(r => ExportFormat.ClipsAsVideo.IsCompatible(r))
			.ToReadOnly();
}
