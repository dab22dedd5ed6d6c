/*
 * Imports files into the case in the requested format, optionally under one selected parent
 * record. When the parameter carries no paths, an open-file dialog supplies them. Names and Bates
 * numbers then go through a dialog that may change the format, the paths and the parent. The
 * imports run through a context built from a deep copy of the import settings. Errors that are not
 * cancellations are collected from the status and shown in a file status dialog. Unexpected
 * exceptions are logged and returned as a handled result.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Humanizer;
using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.IO.Import;
using OblaRo.Logging;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels.Diagnostics;
using OblaRo.ViewModels.IO;

namespace OblaRo.Commands
{
	/// <summary>
	/// Sets the base parameter's MinCount to 0 and MaxCount to 1, so the import takes no selected
	/// record or one; a single record that is an IParentRecord becomes the import parent.
	/// </summary>
	public class ImportCommandParameter : RecordCommandParameter, IImportCommandParameter
	{
		public ImportCommandParameter()
		{
			MinCount = 0;
			MaxCount = 1;
		}
		public ImportFormat Format { get; set; }

		public IReadOnlyArray<string> Paths { get; set; }
	}

	[ServiceRegistration(CreationPolicy.Singleton, typeof(IImportCommand))]
	public class ImportCommand : RecordCommandBase<IImportCommandParameter>, IImportCommand
	{
		private readonly Func<ImportSettings, ICaseContext, IImportContext> _importContextFactory;
		private readonly Func<IImportMediaNameBatesViewModel> _importModel;
		private readonly Func<IFileStatusViewModel> _errorModel;

		public ImportCommand(
			Func<IImportMediaNameBatesViewModel> importModel,
			Func<IFileStatusViewModel> errorModel,
			Func<ImportSettings, ICaseContext, IImportContext> importContextFactory,
			ICommandContext commandContext)
			: base(commandContext)
		{
			_importModel = importModel;
			_importContextFactory = importContextFactory;
			_errorModel = errorModel;

			DisplayName = "Import";
			IsLongRunning = true;
		}

		/// <summary>
		/// Always enabled, whatever the selection; an unknown format is rejected when the command
		/// runs instead.
		/// </summary>
		protected override bool CanExecuteOverride(IImportCommandParameter parameter, ICaseContext caseContext)
		{
			return true;
		}

		protected override async Task<CommandResult> ExecuteOverride(IImportCommandParameter param, ICaseContext caseContext, IExecutionStatus status)
		{
			var format = param?.Format ?? default;
			// An unknown format returns Cancelled before any dialog or notification.
			if (format == ImportFormat.Unknown) return CommandResult.Cancelled;

			try
			{
				var records = GetRecords<IRecord>(param, getAttachmentsIfPossible: true);
				// A parent is used only when exactly one record is selected and it implements
				// IParentRecord; otherwise parent is null and the import has no parent.
				IParentRecord parent = records.Count == 1 ? records[0] as IParentRecord : null;

				var paths = param.Paths;
				if (paths.IsNullOrEmpty())
				{
					var filter = CommandContext.FileManager.GetFileFilter(param.Format);
					var caption = GetImportCaption(param);

					// When the parameter itself carries no records, any parent found above is
					// dropped before the file dialog opens.
					if (param?.Records == null || param?.Records.Count == 0) parent = null;
					var fileDialogResult = await NavigationService.ShowOpenFileDialog(filter, folderPath: null, title: caption, allowMultiple: true);
					if (fileDialogResult.Result == false)
					{
						Messenger.Notify("Import cancelled.");
						return CommandResult.Cancelled;
					}

					paths = fileDialogResult.Paths.ToReadOnly();
				}

				// The user can confirm the file dialog without choosing a file; that case is
				// reported separately and ends as Cancelled.
				if (paths.Count == 0)
				{
					Messenger.Notify("No import file was selected.");
					return CommandResult.Cancelled;
				}

				// Names and Bates numbers need a dialog, which may change the format, the paths and
				// the parent.
				if (IsDialogNeeded(format))
				{
					var importModel = _importModel();
					importModel.Format = format;
					importModel.Paths = paths;
					importModel.ImportParent = parent;

					DialogResult? dialogResult = await importModel.ShowDialog();
					if (dialogResult != DialogResult.Yes)
					{
						Messenger.Notify("Import cancelled.");
						return CommandResult.Cancelled;
					}

					format = importModel.Format;
					paths = importModel.Paths;
					parent = importModel.ImportParent;
				}

				// Imports run against a deep copy of the settings, so changes made during the
				// import do not reach it.
				var importSettings = AppSettings.Import.Clone(deepCopy: true);
				var importContext = _importContextFactory(importSettings, caseContext);
				var imports = importContext.CreateImports(format, paths, parent);

				Messenger.Notify("Importing...");
				await importContext.Import(imports, status);

				if (status.HasErrors)
				{
					var errorModel = _errorModel();
					var errors = new List<IFileStatus>();

					foreach (var ex in status.Exceptions)
					{
						// Cancellations, direct or wrapped as an inner exception, are left out of
						// the error list.
						if (ex is OperationCanceledException || ex.InnerException is OperationCanceledException) continue;

						// Exceptions that already implement IFileStatus are listed as they are;
						// any other exception is wrapped in an ImportMessage that keeps only its
						// message text.
						var fileStatus = ex as IFileStatus;
						if (fileStatus != null)
							errors.Add(fileStatus);
						else
							errors.Add(new ImportMessage() { Message = ex.Message });
					}

					if (errors.Count > 0)
					{
						errorModel.Items = errors.AsReadOnlyArray();
						errorModel.Status = $"The import completed with {"error".ToQuantity(errorModel.Items.Count)}.";
						errorModel.DisplayName = "Import";
						await errorModel.ShowDialog();
					}

					// Exceptions are marked handled even when every one was a cancellation and no
					// dialog was shown; "Import complete." is still sent after errors.
					status.AreExceptionsHandled = true;
				}

				Messenger.Notify("Import complete.");
			}
			catch (OperationCanceledException)
			{
				return CommandResult.Cancelled;
			}
			catch (Exception ex)
			{
				status.Message = "Import completed with errors.";
				status.AreExceptionsHandled = true;

				Log.Error("Import completed with errors.", LogAspect.Import, ex.ToString());
				return CommandResult.FromHandledException(ex);
			}

			return CommandResult.Completed;
		}

		/// <summary>
		/// Only the name and Bates-number formats need the dialog that may rewrite format, paths
		/// and parent before the import.
		/// </summary>
		protected bool IsDialogNeeded(ImportFormat format)
		{
			// Notebooks need none: CreateImports picks text, XML or package by the file.
			if (format == ImportFormat.MediaNames || format == ImportFormat.MediaBatesNumbers) return true;
			return false;
		}

		protected string GetImportCaption(IImportCommandParameter param)
		{
			// Masking with Mask_Type drops any bits outside the type part, so the caption depends
			// on the import type alone; a null parameter falls back to the enum default.
			return ((param?.Format & ImportFormat.Mask_Type) ?? default) switch
			{
				ImportFormat.DesignationScripts => "Import Designations",
				ImportFormat.MediaScripts => "Import Media Scripts",
                ImportFormat.MediaNames => "Import Names",
				ImportFormat.MediaBatesNumbers => "Import Bates Numbers",
				ImportFormat.Notebooks => "Import Notebooks",
				_ => "Import"
			};
		}
	}
}
