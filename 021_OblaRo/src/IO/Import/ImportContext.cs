/*
 * ImportContext turns a list of file paths into import jobs for a chosen ImportFormat, runs those
 * jobs one after another with progress reporting, and settles the ID conflicts the jobs report
 * back. CreateImports filters the paths by extension or by a file-manager check and hands itself
 * to each job, so jobs reach the repository, settings and services through this object's
 * properties. Import walks the jobs with TryGetNextImport and gives each one an equal slice of the
 * progress bar. Failures are recorded on the status rather than stopping the run. ConfirmId
 * decides per record whether to keep its ID, take the next free one or skip it, and prompts the
 * user when needed. Answers given with "apply to all" are stored in _updateAllExistingScripts and
 * IdConflictHandlingMode, so they last as long as this instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Transcripts;
using OblaRo.ViewModels;
using OblaRo.ViewModels.IO;

namespace OblaRo.IO.Import
{
	[ServiceRegistration(CreationPolicy.PerDependency, typeof(IImportContext))]
	public class ImportContext : CaseScopedContext, IImportContext
	{
		private readonly IMediaContext _mediaContext;
		/// <summary>
		/// Factory for the script ID-conflict dialog; ConfirmId(IScriptRecord) calls it once for
		/// each conflict, so every prompt gets a fresh dialog bound to this case.
		/// </summary>
		private readonly Func<ICaseContext, ViewModels.IO.IImportScriptsViewModel> _importScriptModel;
		private readonly Func<ViewModels.IO.IImportPackageViewModel> _importPackageModelFactory;
		/// <summary>
		/// Stays null until the user picks "update existing" with apply-to-all in the script
		/// dialog. After that it is true and is never cleared, so later scripts skip the conflict
		/// check entirely.
		/// </summary>
		private bool? _updateAllExistingScripts;

		public ImportContext(ImportSettings settings,
		                     ICaseContext caseContext,
		                     Func<ICaseContext, ViewModels.IO.IImportScriptsViewModel> importScriptModel,
		                     Func<ViewModels.IO.IImportPackageViewModel> importPackageModelFactory,
		                     INavigationService navigationService,
		                     IBatesNumberingService batesService,
		                     ITranscriptToolkit transcriptToolkit,
		                     IFileManager fileManager,
		                     IMediaProvider mediaProvider,
		                     IMediaContext mediaContext,
		                     ICommandManager commandManager,
		                     IOblaRoContext oblaRoContext
			) : base(caseContext, oblaRoContext)
		{
			Settings = settings;
			FileManager = fileManager;
			TranscriptToolkit = transcriptToolkit;
			NavigationService = navigationService;
			BatesService = batesService;
			MediaProvider = mediaProvider;
			CommandManager = commandManager;

			_mediaContext = mediaContext;
			_importScriptModel = importScriptModel;
			_importPackageModelFactory = importPackageModelFactory;
		}

		public ViewModels.IO.IImportPackageViewModel CreatePackageImportDialog()
		{
			return _importPackageModelFactory();
		}

		/// <summary>
		/// Reports only the stored settings, not any choices made in conflict prompts during this
		/// run.
		/// </summary>
		public void GetImportMode(out bool updateIfExisting, out bool createBackup)
		{
			createBackup = Settings.CreateBackupWhenUpdating;
			updateIfExisting = Settings.UpdateExistingRecords;
		}

		/// <summary>
		/// Dispatches on the runtime type of the record. Records that are neither depositions nor
		/// scripts keep their ID and are not checked against the repository; only the backup
		/// setting decides their status.
		/// </summary>
		public async Task<IdImportStatus> ConfirmId(IL1Media record)
		{
			switch( record )
			{
				case Deposition deposition:
				{
					return await ConfirmId(deposition);
				}

				case IScriptRecord script:
				{
					return await ConfirmId(script);
				}

				default:
				{
					return Settings.CreateBackupWhenUpdating
						? IdImportStatus.Import_UsingOriginalId_WithBackup
						: IdImportStatus.Import_UsingOriginalId_WithoutBackup;
				}
			}
		}

		private async Task<IdImportStatus> ConfirmId( IScriptRecord script )
		{
			// Once the user has chosen to update all existing scripts, every script is imported
			// under its own ID, even one that does not clash, with a backup taken according to the
			// settings.
			if( _updateAllExistingScripts.GetValueOrDefault() )
			{
				return Settings.CreateBackupWhenUpdating
					? IdImportStatus.Import_UsingOriginalId_WithBackup
					: IdImportStatus.Import_UsingOriginalId_WithoutBackup;
			}

			var originalId = script.Id;
			string availableId;

			// The repository is opened only for the lookup and disposed before any dialog is
			// shown, so nothing stays open while the user decides.
			using( var repo = await Repository.OpenRead( ) )
				availableId = await BarcodeHelper.GetFirstAvailableId( originalId, repo );

			// GetFirstAvailableId hands back the same ID when it is free, so equality means no
			// conflict and no prompt.
			if( originalId == availableId )	// Id is valid
				return IdImportStatus.Import_UsingOriginalId_WithoutBackup;

			var dialog = _importScriptModel( CaseContext );

			if( script is DesignationScript )
				dialog.Format = ImportFormat.DesignationScripts;
			else
				dialog.Format = ImportFormat.MediaScripts;

			dialog.OriginalListID	= originalId;
			dialog.NewListID		= availableId;

			var result = await dialog.ShowDialog( );

			// Any answer other than Yes is treated as a cancellation and the script is skipped.
			if( result != DialogResult.Yes ) // Cancelled
				return IdImportStatus.DoNotImport_UserCancelled;

			// A null ID or name from the dialog leaves that property of the script unchanged.
			if( dialog.CreateNewList ) // User has chosen to rename the script
			{
				var id = dialog.NewListID;
				var name = dialog.NewListName;

				if( id != null )
					script.Id = id;

				if( name != null )
					script.Name = name;

				return IdImportStatus.Import_UsingUpdatedId;
			}

			// From here on the only remaining choice is to update the existing script; the guard
			// enforces that the dialog says so.
			Guard.IsTrue( dialog.UpdateExistingRecords, "updateExisting" );

			// User has chosen to update the existing script
			if( dialog.ApplyToAllExistingIDs )
				_updateAllExistingScripts = true;

			// Here the backup choice comes from the dialog, not from
			// Settings.CreateBackupWhenUpdating as in the other paths.
			return dialog.BackupBeforeUpdating
				? IdImportStatus.Import_UsingOriginalId_WithBackup
				: IdImportStatus.Import_UsingOriginalId_WithoutBackup;
		}

		private async Task<IdImportStatus> ConfirmId
			(Deposition deposition)
		{
			// Any value other than Unspecified, whether set by an earlier apply-to-all answer or
			// by a caller, is applied without prompting.
			var handling = IdConflictHandlingMode;
			var originalId = deposition.Id;
			string availableId;

			using (var repo = await Repository.OpenRead())
				availableId = await BarcodeHelper.GetFirstAvailableId(originalId, repo);

			// A free ID overrides the stored mode, so even a stored "skip" never drops a
			// deposition whose ID does not clash.
			if( originalId == availableId ) // Id is valid
				handling = IdImportStatus.Import_UsingOriginalId_WithoutBackup;

			if( handling != IdImportStatus.Unspecified )
			{
				// A stored "use updated ID" takes the ID just looked up, so each conflicting
				// deposition gets its own next free ID rather than a shared one.
				if( handling == IdImportStatus.Import_UsingUpdatedId )
					deposition.Id = availableId;

				return handling;
			}

			var msg = NavigationService.CreateMessageDialog();

			var promptMsg = $"A transcript with the ID '{originalId}' already exists."
				+ Str.Nl2 + $"Do you want to continue importing the transcript? It will be assigned the next available ID: '{availableId}'.";

			msg.Icon = MessageBoxIcon.Question;
			msg.ButtonOrder = MessageBoxButtonOrder.YesFirst;
			// The apply-to-all box starts unticked on every prompt and is shown so the answer can
			// be reused.
			msg.ApplyToAll = false;
			msg.IsApplyToAllVisible = true;

			msg.Configure(promptMsg, "ID Conflict", "Continue", "Skip");

			if( await msg.ShowDialog() == DialogResult.Yes ) // Continue
			{
				deposition.Id = availableId;
				handling = IdImportStatus.Import_UsingUpdatedId;
			}
			else
				handling = IdImportStatus.DoNotImport_MatchesExisting;

			// Either answer, Continue or Skip, can be stored here, and later conflicts then take
			// the path at the check above without a prompt.
			if( msg.ApplyToAll )
				IdConflictHandlingMode = handling;

			return handling;
		}

		/// <summary>
		/// Aggregate formats call this method again for each concrete sub-format and join the
		/// results. The order of the joined arrays is the order in which Import runs the jobs. Each
		/// sub-format filters the paths on its own, so a path passing two filters yields two jobs.
		/// </summary>
		public IReadOnlyArray<IImport> CreateImports(ImportFormat format, IReadOnlyArray<string> paths, IParentRecord parent)
		{
			IEnumerable<IImport> imports;

			switch( format )
			{
				case ImportFormat.MediaNames:
				case ImportFormat.MediaNamesAsText:
				{
					imports = paths.Where(FileManager.IsTextPath).SelectToArray(p => new NamesTextImport(p, this) );
					return imports.AsReadOnlyArray();
				}

				case ImportFormat.MediaBatesNumbers:
				case ImportFormat.MediaBatesNumbersAsText:
				{
					imports = paths.Where(FileManager.IsTextPath).SelectToArray(p => new BatesNumbersTextImport(p, this) );
					return imports.AsReadOnlyArray();
				}

				case ImportFormat.Treatments:
				case ImportFormat.TreatmentsAsXml:
				{
					imports = paths.Where(FileManager.IsXmlPath).SelectToArray(p => new TreatmentXmlImport(p, this));
					return imports.AsReadOnlyArray();
				}

				case ImportFormat.Notebooks:
				{
					// The same paths and parent go to every sub-format; each one keeps only the
					// paths its filter accepts.
					var imports1 = CreateImports(ImportFormat.NotebooksAsText, paths, parent);
					var imports2 = CreateImports(ImportFormat.NotebooksAsXml, paths, parent);
					var imports3 = CreateImports(ImportFormat.AnyAsPackage, paths, parent);

					return new CompositeReadOnlyArray<IImport>(new[] {imports1, imports2, imports3});
				}

				case ImportFormat.NotebooksAsText:
				{
					imports = paths.Where(FileManager.IsTextPath)
						.SelectToArray(p => new NotebooksTextImport(p, parent as Notebook, this) );

					return imports.AsReadOnlyArray();
				}

				case ImportFormat.NotebooksAsXml:
				{
					imports = paths.Where(FileManager.IsXmlPath)
						.SelectToArray(p => new NotebooksXmlImport(p, parent as Notebook, this) );

					return imports.AsReadOnlyArray();
				}

				case ImportFormat.AnyAsPackage:
				{
					imports = paths.Where(FileManager.IsPackagePath)
						.SelectToArray(p => new PackageImport(p, parent as Notebook, this) );

					return imports.AsReadOnlyArray();
				}

				case ImportFormat.Transcripts:
				{
					var imports1 = CreateImports(ImportFormat.TranscriptsAsWord, paths, parent);
					var imports2 = CreateImports(ImportFormat.TranscriptsAsCms, paths, parent);
					var imports3 = CreateImports(ImportFormat.TranscriptsAsSanction, paths, parent);
					var imports4 = CreateImports(ImportFormat.TranscriptsAsText, paths, parent);
					var imports5 = CreateImports(ImportFormat.TranscriptsAsXml, paths, parent);
					var imports6 = CreateImports(ImportFormat.TranscriptsAsSubRip, paths, parent);

					// Jobs in the combined array run XML first, then text, Sanction, CMS, Word and
					// SubRip.
					return new CompositeReadOnlyArray<IImport>(new[] { imports5, imports4, imports3, imports2, imports1, imports6 });
				}

				case ImportFormat.TranscriptsAsCms:
				{
					imports = paths
						.Where(p => PathHelper.HasExtension(p, ".cms"))
						.SelectToArray(p => new TranscriptsCmsImport(p, this) );

					return imports.AsReadOnlyArray();
				}

				case ImportFormat.TranscriptsAsSanction:
				{
					imports = paths
						.Where(p => PathHelper.HasExtension(p, ".mdb"))
						.SelectToArray(p => new TranscriptsSanctionImport(p, this) );

					return imports.AsReadOnlyArray();
				}

				case ImportFormat.TranscriptsAsSubRip:
				{
					imports = paths
						.Where(p => PathHelper.HasExtension(p, ".srt"))
						.SelectToArray(p => new TranscriptsSubRipImport(p, this) );

					return imports.AsReadOnlyArray();
				}

				case ImportFormat.TranscriptsAsText:
				{
					// The feature flag chooses the implementation for each path. The lambda's
					// explicit IImport return type gives both branches a common type.
					imports = paths.Where(p => PathHelper.HasExtension(p, ".txt"))
						.SelectToArray(IImport (p) => Globals.HasFeature_Transcripts_Rosetta
							? new TranscriptsTextImport(p, this)
							: new TranscriptsTextImportLegacy(p, this)
						);

					return imports.AsReadOnlyArray();
				}

				case ImportFormat.TranscriptsAsXml:
				{
					imports = paths
						.Where(p => PathHelper.HasExtension(p, ".xml"))
						.SelectToArray(p => new TranscriptsXmlImport(p, this) );

					return imports.AsReadOnlyArray();
				}

				case ImportFormat.TranscriptsAsWord:
				{
					imports = paths.Where(p => PathHelper.HasExtension(p, ".docx"))
						.SelectToArray(IImport (p) => Globals.HasFeature_Transcripts_Rosetta
							? new TranscriptsWordImport(p, this)
							: new TranscriptsWordImportLegacy(p, this)
						);

					return imports.AsReadOnlyArray();
				}

				case ImportFormat.ClipsAsText:
				{
					imports = paths.Where(FileManager.IsTextPath).SelectToArray(p => new ClipsTextImport(p, this) );
					return imports.AsReadOnlyArray();
				}

				case ImportFormat.DesignationScripts:
				{
					var imports1 = CreateImports(ImportFormat.DesignationScriptsAsText, paths, parent);
					var imports2 = CreateImports(ImportFormat.DesignationScriptsAsXml, paths, parent);
					var imports3 = CreateImports(ImportFormat.DesignationScriptsTextMap, paths, parent);

					return new CompositeReadOnlyArray<IImport>(new[] {imports1, imports2, imports3});
				}

				case ImportFormat.DesignationScriptsAsText:
				{
					// The target script is the parent itself or, for a scene, its owning script;
					// any other parent gives null. The parent is also passed separately as a
					// Notebook, which is null unless it is one.
					var desScriptsAsTextParent = parent as DesignationScript ?? (parent as DesignationScene)?.Parent;

					imports = paths
						.Where(FileManager.IsTextPath)
						.SelectToArray(p => new ScenesTextImport<DesignationScript, DesignationScene>(p, desScriptsAsTextParent, parent as Notebook, this) );

					return imports.AsReadOnlyArray();
				}

				case ImportFormat.DesignationScriptsTextMap:
				{
					var desScriptsAsTextMapParent = parent as DesignationScript ?? (parent as DesignationScene)?.Parent;

					imports = paths
						.Where(FileManager.IsTextMapPath)
						.SelectToArray(p => new ScenesTextMapImport(p, desScriptsAsTextMapParent, parent as Notebook, this) );

					return imports.AsReadOnlyArray();
				}

				case ImportFormat.DesignationScriptsAsXml:
				{
					var desScriptsAsXmlParent = parent as DesignationScript ?? (parent as DesignationScene)?.Parent;

					imports = paths
						.Where(FileManager.IsXmlPath)
						.SelectToArray(p => new ScenesXmlImport<DesignationScript, DesignationScene>(p, desScriptsAsXmlParent, parent as Notebook, this) );

					return imports.AsReadOnlyArray();
				}

				case ImportFormat.MediaScripts:
				{
					var imports1 = CreateImports(ImportFormat.MediaScriptsAsText, paths, parent);
					var imports2 = CreateImports(ImportFormat.MediaScriptsAsXml, paths, parent);

					return new CompositeReadOnlyArray<IImport>(new[] {imports1, imports2});
				}

				case ImportFormat.MediaScriptsAsText:
				{
					var mediaScriptsAsTextParent = parent as MediaScript ?? (parent as MediaScene)?.Parent;

					imports = paths.Where(FileManager.IsTextPath)
						.SelectToArray(p => new ScenesTextImport<MediaScript, MediaScene>(p, mediaScriptsAsTextParent, parent as Notebook, this) );

					return imports.AsReadOnlyArray();
				}

				case ImportFormat.MediaScriptsAsXml:
				{
					var mediaScriptsAsXmlParent = parent as MediaScript ?? (parent as MediaScene)?.Parent;

					imports = paths.Where(FileManager.IsXmlPath)
						.SelectToArray(p => new ScenesXmlImport<MediaScript, MediaScene>(p, mediaScriptsAsXmlParent, parent as Notebook, this) );

					return imports.AsReadOnlyArray();
				}

				// Timeline scripts are read from XML only.
				case ImportFormat.TimelineScripts:
				// The generic form and its XML form share one case, so both accept only XML paths.
				case ImportFormat.TimelineScriptsAsXml:
				{
					var timelineScriptsAsXmlParent = parent as TimelineScript ?? (parent as TimelineScene)?.Parent;

					imports = paths.Where(FileManager.IsXmlPath)
						.SelectToArray(p => new ScenesXmlImport<TimelineScript, TimelineScene>(p, timelineScriptsAsXmlParent, parent as Notebook, this) );

					return imports.AsReadOnlyArray();
				}

				// Unknown and unlisted formats yield an empty array rather than an error.
				case ImportFormat.Unknown:
				default:
				{
					return ReadOnlyArray<IImport>.Empty;
				}
			}
		}

		public async Task Import(IReadOnlyArray<IImport> imports, IExecutionStatus status)
		{
			Guard.IsNotNull(imports);

			var currentIndex = -1;
			var percentComplete = 0f;
			// With zero imports this division gives infinity, but the loop body never runs, so the
			// value is never used.
			var progressEach = 1f / imports.Count;
			var importIndex = 0;

			while( TryGetNextImport(ref currentIndex, imports, out var import) )
			{
				// A cancellation found here propagates out of Import and ends the run; one raised
				// inside an import is caught below.
				status.ThrowIfCancellationRequested();

				try
				{
					status.Message = "Importing '" + import.DisplayName + "'...";
					status.PercentComplete = percentComplete;

					// Each job reports into its own slice of the bar; with four jobs each gets
					// 0.25, starting at the current percentComplete.
					await import.Import(status.ToRange(progressEach));
				}
				catch(OperationCanceledException)
				{
				}
				catch(Exception e)
				{
					// Any other failure is recorded against this job and the loop moves on to the
					// next one.
					status.Exceptions.AddImportExceptions(e, import);
				}
				finally
				{
					importIndex++;
					// Progress is recomputed from the count of finished jobs rather than summed,
					// and failed or cancelled jobs still count. For example, 3 of 4 done gives
					// 0.75.
					percentComplete = progressEach * importIndex;
					status.PercentComplete = percentComplete;
				}
			}

			// The final message depends on whether any errors were recorded on the status during
			// the run.
			if( status.HasErrors ) status.Message = "Import completed with errors.";
			else status.Message = "Import complete.";
		}

		/// <summary>
		/// Advances the caller's index under SyncLock and returns the next job. The index changes
		/// only when a job is returned, so after the last job every call returns false with a null
		/// source.
		/// </summary>
		protected bool TryGetNextImport(ref int currentIndex, IReadOnlyArray<IImport> sources, out IImport source)
		{
			source = null;

			using( TimedLocker.Lock(SyncLock, false) )
			{
				var index = currentIndex + 1;

				if( sources.Count == 0 || index > sources.Count - 1 )
					return false;

				source = sources[index];
				currentIndex = index;
			}

			return true;
		}

		/// <summary>
		/// Set by the deposition prompt when apply-to-all is ticked, and settable from outside.
		/// Unspecified is the value that makes ConfirmId(Deposition) prompt.
		/// </summary>
		public IdImportStatus IdConflictHandlingMode
			{ get; set; }

		public ImportedMediaRemapping FoundMediaRemapping
			{ get; set; }

		public ImportedMediaAssociation FoundCaseMediaAssociation
			{ get; set; }

		public ImportSettings Settings { get; }

		public ITranscriptToolkit TranscriptToolkit { get; }

		public INavigationService NavigationService { get; }

		public IBatesNumberingService BatesService { get; }

		public IFileManager FileManager { get; }

		public IMediaProvider MediaProvider { get; }

		public IMediaContext MediaContext => _mediaContext;

		/// <summary>
		/// Read from the case context on every access rather than cached, as are the other
		/// pass-through properties below.
		/// </summary>
		public IRepository Repository => CaseContext.Repository;

		public ICasePaths CasePaths => CaseContext.CasePaths;

		public IAppSettings AppSettings => OblaRoContext.AppSettings;

		public IMediaRegistrar MediaRegistrar => CaseContext.MediaRegistrar;

		public ICommandManager CommandManager { get; }

		public IAudiovisualProbe AudiovisualProbe => _mediaContext.AudiovisualProbe;
	}
}
