using System;
using System.IO;
using System.Threading.Tasks;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Properties;
using OblaRo.Services;
using OblaRo.ViewModels;

namespace OblaRo.Commands
{
	/// <summary>
	/// Given a parameter, the command skips the dialog and uses its name and parent path.
	/// </summary>
	public sealed record NewCaseCommandParameter(string CaseName, string ParentPath);

	[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(INewCaseCommand) })]
	public class NewCaseCommand : Command<NewCaseCommandParameter>, INewCaseCommand
	{
		private readonly Func<INewCaseViewModel> _newCaseModelFactory;

		// Six attempts with 250 ms between them mean at most 5 × 250 = 1.25 s of waiting before a
		// removal gives up.
		internal const int RemovalAttempts = 6;


		public NewCaseCommand(Func<INewCaseViewModel> newCaseModelFactory, IDataContext dataContext, ICommandContext commandContext) : base(commandContext)
		{
			DisplayName = Resources.Case_NewCase;
			DataContext = dataContext;
			_newCaseModelFactory = newCaseModelFactory;
		}

		protected IDataContext DataContext { get; }


		protected override async Task<CommandResult> ExecuteOverride(NewCaseCommandParameter param, IExecutionStatus status)
		{
			var caseName = param?.CaseName;
			var parentPath = param?.ParentPath;

			const string dbFormat = ".sqlite";

			// Without a parameter the user picks the name and location; any answer other than Yes
			// cancels before anything is written.
			if (param == null)
			{
				var vm = _newCaseModelFactory();
				var result = await vm.ShowDialog();
				if (result != DialogResult.Yes)
					return CommandResult.Cancelled;

				parentPath = vm.Path;
				caseName = vm.CaseName;
			}
			// The folder name comes from the sanitized name, while the raw name is used only in
			// the log.
			var sanitizedCaseName = PathHelper.SanitizeFilename(caseName, '_', false);
			var caseFolder = Path.Combine(parentPath, sanitizedCaseName);

			var dbPath = Resources.Database_FilenameWithoutExtension;
			Guard.IsNotNull(dbPath, nameof(dbPath), LogLevel.Error);
			Log.Info($"Creating new case: {caseName} ({dbFormat}) at {parentPath}...", LogAspect.FileSystem);

			var fs = CommandContext.FileManager;
			var sourcePath = fs.PreparePath(fs.Paths.CaseTemplateFile);
			var caseFile = fs.PreparePath(Path.Combine(caseFolder, Path.ChangeExtension(dbPath, dbFormat)));

			// An installation without the case template gets one made from the schema; an existing
			// file is kept and checked below.
			CaseDatabaseSchema.EnsureCaseTemplate(sourcePath);

			// Validate everything up front, before anything is written, so a bad template or a
			// clashed path can never leave a half-built case in the way of a retried create.
			var invalidId = SqliteFile.CheckHeader(sourcePath);
			if (invalidId != null)
				throw CaseCreationException.TemplateInvalid(sourcePath, invalidId);

			if (File.Exists(caseFile))
				throw CaseCreationException.AlreadyExists(caseFolder);

			var caseFolderPath = fs.PreparePath(caseFolder);
			// Read before EnsureFolder so that cleanup deletes the folder only if this create made
			// it. Anything already in an existing folder is left alone.
			var caseFolderCreated = !Directory.Exists(caseFolderPath);
			fs.EnsureFolder(caseFolder);

			ICaseDatabase db = null;
			var caseFileCopied = false;
			try
			{
				// Leftover sidecars at the new path are removed so they cannot be read together
				// with the fresh copy.
				foreach (var removed in SqliteFile.DeleteSidecars(caseFile))
					Log.Warning("Removed a stale database sidecar from the new case folder: " + removed, LogAspect.FileSystem);

				File.Copy(sourcePath, caseFile);
				// Set straight after the copy so cleanup knows the file at this path belongs to
				// this create.
				caseFileCopied = true;
				// File.Copy keeps the template's attributes, such as read-only, so they are
				// cleared here.
				File.SetAttributes(caseFile, FileAttributes.Normal);

				Directory.CreateDirectory(Path.Combine(caseFolderPath, Constants.DefaultAudiovisualsFolder));
				Directory.CreateDirectory(Path.Combine(caseFolderPath, Constants.DefaultDocumentsFolder));
				Directory.CreateDirectory(Path.Combine(caseFolderPath, Constants.DefaultExportsFolder));
				Directory.CreateDirectory(Path.Combine(caseFolderPath, Constants.DefaultReportsFolder));
				Directory.CreateDirectory(Path.Combine(caseFolderPath, Constants.DefaultSynchedVideosFolder));
				Directory.CreateDirectory(Path.Combine(caseFolderPath, Constants.DefaultTranscriptsFolder));
				Directory.CreateDirectory(Path.Combine(caseFolderPath, Constants.DefaultTreatmentsFolder));
				Directory.CreateDirectory(Path.Combine(caseFolderPath, Constants.DefaultNativeFolder));
				if (Globals.HasFeature_Models)
					Directory.CreateDirectory(Path.Combine(caseFolderPath, Constants.DefaultModelsFolder));

				// The copy's own header is checked first, and only when that passes is the copy
				// compared with the template.
				invalidId = SqliteFile.CheckHeader(caseFile) ?? SqliteFile.CheckCopy(sourcePath, caseFile);
				if (invalidId != null)
					throw CaseCreationException.CopyInvalid(caseFile, invalidId);

				// A header-valid copy that cannot even be opened must fail the create, not become the new case.
				var settings = CommandContext.AppSettings.Database.Clone(true);
				db = DataContext.GetCaseDatabase(caseFile, settings);
				var health = db.CheckCanOpen();
				if (!health.IsOk)
				{
					var reason = health.Errors.Count > 0 ? string.Join(" ", health.Errors) : "the database could not be opened";
					throw CaseCreationException.CopyInvalid(caseFile, reason);
				}

				db.Initialize(DataContext);
			}
			catch (Exception ex)
			{
				// Releases the file handles and removes what this create wrote, so the same name can
				// be tried again instead of colliding with a partly-made folder.
				Log.Warning(
					"The new case could not be created; removing what was written to " + caseFolder + ".",
					LogAspect.FileSystem,
					ex.Message);
				// After cleanup the original exception is rethrown, so the caller still sees why
				// the create failed.
				await RemoveUnfinishedCase(db, caseFolderPath, caseFile, caseFolderCreated, caseFileCopied);
				throw;
			}

			Log.Info("Case created.", LogAspect.FileSystem);
			// The case is opened only after every step has succeeded.
			await CommandContext.CommandManager.Commands.OpenCase.Execute(caseFolder);
			return CommandResult.Completed;
		}

		internal static readonly TimeSpan RemovalRetryDelay = TimeSpan.FromMilliseconds(250);

		private static async Task RemoveUnfinishedCase(ICaseDatabase db, string caseFolder, string databasePath, bool removeFolder, bool removeDatabase)
		{
			try
			{
				// Releases the file handles before the remove.
				db?.ReleaseFileHandles();

				// A database here that this create never copied was made by someone else, so
				// nothing is deleted.
				if (!removeDatabase && File.Exists(databasePath))
				{
					Log.Warning(
						"A case database appeared at " + databasePath + " while the new case was being created; nothing was removed.",
						LogAspect.FileSystem);
					return;
				}

				// A handle can outlast the pool release - an antivirus or indexer scan on the new
				// file - and an ignored first failure would leave the path taken for a retried create.
				await RetryRemoval(() =>
				{
					// A folder made by this create is deleted whole. Otherwise only the database
					// and its sidecars are removed.
					if (removeFolder)
					{
						if (Directory.Exists(caseFolder))
							Directory.Delete(caseFolder, true);
						return;
					}

					if (!removeDatabase)
						return;

					if (File.Exists(databasePath))
					{
						File.SetAttributes(databasePath, FileAttributes.Normal);
						File.Delete(databasePath);
					}
					SqliteFile.DeleteSidecars(databasePath);
				});
			}
			catch (Exception ex)
			{
				Log.Warning(
					"The unfinished case at " + caseFolder + " could not be removed.",
					LogAspect.FileSystem,
					ex.Message);
			}
		}

		// Only IOException and UnauthorizedAccessException are retried. The sixth failure, or any
		// other exception, propagates at once.
		private static async Task RetryRemoval(Action remove)
		{
			for (var attempt = 1; ; attempt++)
			{
				try
				{
					remove();
					return;
				}
				catch (Exception ex) when (attempt < RemovalAttempts && (ex is IOException || ex is UnauthorizedAccessException))
				{
					await Task.Delay(RemovalRetryDelay).ConfigureAwait(false);
				}
			}
		}
	}
}
