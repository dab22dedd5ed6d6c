/*
 * Builds export jobs for the open case and then runs them. CreateExports picks a private builder
 * by ExportFormat, and in some branches by the output filename and settings. Each builder turns
 * records into IExport objects and gets each output path from ConfirmOutputFilePath, which may
 * prompt the user. Export then runs the jobs one after another, splitting progress evenly and
 * collecting failures on the status. Two things are kept per instance across calls: the
 * confirmed-path list and the remembered overwrite choice. ImageWriter is set only while Export
 * runs.
 */
using Autofac;
using OblaRo.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Transcripts;
using OblaRo.Extensions;
using IPresentationComposer = OblaRo.Presentation.Composition.IPresentationComposer;
#pragma warning disable CA1031 // Do not catch general exception types

#pragma warning disable CA1062 // Validate arguments of public methods
#nullable enable
namespace OblaRo.IO.Export
{
	/// <summary>
	/// Registered under IExportContext with a per-dependency creation policy. The confirmed paths
	/// and conflict choice below belong to the instance, so they carry across every path
	/// confirmation made through it.
	/// </summary>
	[ServiceRegistration (CreationPolicy.PerDependency, new[] { typeof (IExportContext) })]
	public class ExportContext : CaseScopedContext, IExportContext
	{
		// Called at most once per Export run, and only when that run contains image exports. The
		// writer it makes is disposed when the run ends.
		private readonly Func<IImageWriter> _imageWriterFactory;
		// Never called here; it is passed on uncalled to PowerPointImageExport.
		private readonly Func<IPowerPointImageDeckWriter> _deckWriterFactory;
		private readonly Lazy<IPresentationComposer> _composer;
		private readonly Lazy<IVideoExportPipeline> _videoExportPipeline;
		// Paths already handed out while "apply to all" was offered. They go to the file manager
		// as disallowed paths, so later files in the same batch cannot reuse them.
		private readonly IndexedList<string> _confirmedOutputFilePaths = new IndexedList<string>();
		// Unknown means no choice is remembered yet. It changes only after a prompt that offered
		// "apply to all" returns something other than Unknown.
		private PathConflictHandling _outputFilePathConflictHandling = PathConflictHandling.Unknown;
		// Convenience overload that supplies a fresh default ExportSettings and forwards
		// everything else unchanged.
		public ExportContext (
			ICaseContext caseContext,
			INavigationService navigationService,
			IFileManager fileManager,
			IMediaContext mediaContext,
			Func<IImageWriter> imageWriter,
			Func<IPowerPointImageDeckWriter> deckWriter,
			IMdbWriter mdbWriter,
			ITranscriptToolkit transcriptToolkit,
			IOblaRoContext oblaRoContext,
			Lazy<IPresentationComposer> composer,
			Lazy<IVideoExportPipeline> videoExportPipeline)
			: this(new ExportSettings(), caseContext, navigationService, fileManager, mediaContext, imageWriter, deckWriter, mdbWriter, transcriptToolkit, oblaRoContext, composer, videoExportPipeline)
		{
		}
		// Main constructor; it only stores its dependencies and resolves nothing.
		public ExportContext (
			ExportSettings settings,
			ICaseContext caseContext,
			INavigationService navigationService,
			IFileManager fileManager,
			IMediaContext mediaContext,
			Func<IImageWriter> imageWriter,
			Func<IPowerPointImageDeckWriter> deckWriter,
			IMdbWriter mdbWriter,
			ITranscriptToolkit transcriptToolkit,
			IOblaRoContext oblaRoContext,
			Lazy<IPresentationComposer> composer,
			Lazy<IVideoExportPipeline> videoExportPipeline)
			: base(caseContext, oblaRoContext)
		{
			// Both are resolved only when a video export runs.
			_composer = composer;
			_videoExportPipeline = videoExportPipeline;
			_imageWriterFactory = imageWriter;
			_deckWriterFactory = deckWriter;
			MdbWriter = mdbWriter;
			Settings = settings;
			FileManager = fileManager;
			NavigationService = navigationService;
			MediaContext = mediaContext;
			TranscriptToolkit = transcriptToolkit;
			// The output folder is fixed here to the case's exports folder. A rooted filename
			// passed to ConfirmOutputFilePath bypasses it.
			OutputFolderPath = CaseContext.CasePaths.ExportsFolder;
		}
		public IReadOnlyArray<Highlighter> Highlighters => TranscriptToolkit.Highlighters;
		// Resolves the final path for one output file through the file manager, which applies
		// overwrite confirmation and the remembered conflict choice. A rooted name is split first:
		// "C:\out\a.txt" becomes folder "C:\out" and name "a.txt". A relative name goes under
		// OutputFolderPath.
		public async Task<string> ConfirmOutputFilePath (string filename, bool showApplyToAll)
		{
			// Instance state and settings are read into locals before the await, so the call works
			// on one consistent snapshot.
			var disallowedPaths = _confirmedOutputFilePaths.ReadOnly;
			var conflictHandling = _outputFilePathConflictHandling;
			var confirmBeforeOverwrite = Settings.ConfirmBeforeOverwrite;
			var folder = OutputFolderPath;
			if (Path.IsPathRooted (filename))
			{
				folder = Path.GetDirectoryName (filename);
				filename = Path.GetFileName (filename);
			}
			var confirmationResult = await FileManager.ConfirmOutputFilePath (
				folder,
				filename,
				showApplyToAll,
				confirmBeforeOverwrite,
				conflictHandling,
				disallowedPaths
			);
			var filePath = confirmationResult.Path;
			// The answer is remembered only when "apply to all" was offered. A single-file prompt
			// leaves both the conflict choice and the disallowed list untouched.
			if (showApplyToAll && confirmationResult.ConflictHandling != PathConflictHandling.Unknown)
			{
				_outputFilePathConflictHandling = confirmationResult.ConflictHandling;
				// The contains check keeps a path from being added to the confirmed list twice.
				if (!disallowedPaths.Contains (filePath))
					_confirmedOutputFilePaths.Add (filePath);
			}
			return filePath;
		}
		// Finds media IDs (barcodes) shared by more than one item in the scripts' scenes, then
		// renumbers the duplicates. It returns false only when the user declines the prompt about
		// annotation conflicts. Conflicts between designations are renumbered without asking.
		public async Task<bool> ConfirmUniqueBarcodes (IReadOnlyList<IScriptRecord> records)
		{
			var conflictsByBarcode = new List<KeyValuePair<string, IReadOnlyList<IL3Media>>> ();
			var treatmentConflictsByBarcode = new Dictionary<string, IReadOnlyList<IL3Media>> ();
			// Scene children must be loaded before Children can be read below.
			await Repository.Read (async r => await r.LoadChildren (records));
			var scenes = records
				.SelectMany (r => r.Children.Cast<ISceneRecord>())
				.ToReadOnly();
			// Designations are deduplicated by equivalence, so one designation used by two scenes
			// counts once and does not conflict with itself.
			var designations = scenes
				.Select (s => s.Attachment as Designation)
				.WhereNotNull()
				.DistinctByEquivalence()
				.ToReadOnly();
			// Loading the designations' children makes the annotations attached inside each
			// designation readable.
			await Repository.Read (async r => await r.LoadChildren (designations));
			if (Settings.IncludeAnnotationsInScenes)
			{
				// Takes annotations attached directly to scenes, excluding designations, and
				// expands each into its shared annotations.
				var sceneAnnotations = scenes.Select (s => s.Attachment).OfType<IAnnotationRecord> ()
					.Where (a => !(a is Designation))
					.SelectMany (s => s.SharedAnnotations.ReadOnly);
				var designationAnnotations = designations.SelectMany (d => d.Children.SelectMany (c => (c.Attachment as IAnnotationRecord)?.SharedAnnotations.ReadOnly ?? ReadOnlyArray<IAnnotationRecord>.Empty));
				var treatmentAnnotations = sceneAnnotations.Concat (designationAnnotations);
				var allAnnotations = treatmentAnnotations.DistinctByEquivalence().ToReadOnly();
				// Groups by barcode using BarcodeComparer; only groups with two or more members
				// are conflicts.
				var annotations = allAnnotations.GroupBy (t => t.Barcode, BarcodeComparer.Default).Where (g => g.Count() > 1);
				foreach (var a in annotations)
				{
					conflictsByBarcode.Add (new KeyValuePair<string, IReadOnlyList<IL3Media>> (a.Key, a.ToReadOnly()));
					// These conflicts are also tracked apart from the others, because only they
					// trigger the confirmation prompt.
					treatmentConflictsByBarcode.Add (a.Key, a.ToReadOnly());
				}
			}
			{
				// Designation barcode conflicts are collected whatever the annotation setting is.
				var annotations = designations.GroupBy (t => t.Barcode, BarcodeComparer.Default).Where (g => g.Count() > 1);
				foreach (var a in annotations)
					conflictsByBarcode.Add (new KeyValuePair<string, IReadOnlyList<IL3Media>> (a.Key, a.ToReadOnly()));
			}
			if (conflictsByBarcode.Count == 0)
				return true;
			if (treatmentConflictsByBarcode.Count > 0)
			{
				var treatmentConflictbarcodes = treatmentConflictsByBarcode.Keys.Distinct (BarcodeComparer.Default).ToReadOnly();
				var msg = MessageBox.WarningWithCancel (
					$"The following media IDs are assigned to multiple items to be exported. To avoid conflicts, all items must be assigned unique media IDs.{Str.Nl2}{treatmentConflictbarcodes.Join (Str.Nl, 10)}{Str.Nl2}Do you want continue, and automatically assign unique media IDs to the affected items?",
					"Media ID Conflict",
					"Continue"
				);
				// Any answer other than Yes aborts and leaves every record unchanged.
				if (await NavigationService.ShowMessageDialog (msg) != DialogResult.Yes)
					return false;
			}
			// One read-write repository holds all the renumbering, and its changes are committed
			// once after every save.
			using var repo = await Repository.OpenReadWrite();
			var reassigned = 0;
			foreach (var conflictedRecords in conflictsByBarcode)
			{
				// In each group the first record keeps its barcode. The others get IDs above the
				// highest BarcodeId among the first record's parent's children. Example: siblings
				// with IDs 3, 5 and 7 and a group of three means the second record gets 8 and the
				// third gets 9.
				var parent = conflictedRecords.Value[0].Parent;
				await parent.LoadChildren (repo);
				// DefaultIfEmpty(0) makes numbering start at 1 when the parent has no child media.
				var barcodeId = parent.Children.OfType<IChildMediaRecord> ().Select (r => r.BarcodeId).DefaultIfEmpty (0).Max();
				foreach (var record in conflictedRecords.Value.Skip (1))
				{
					record.BarcodeId = ++barcodeId;
					await repo.Save (record);
					reassigned++;
				}
			}
			await repo.CommitChanges();
			return true;
		}
		// Switch cases with when-guards are tried in order, and the first match wins.
		// isSingleOutputFile really means "no filename was passed". isFilePathProvided is true
		// only for a name the file manager treats as a text path. Example:
		// DesignationScriptsAsText with "x.txt" builds one combined file. With no name and
		// OutputSingleFile off, it builds one file per record. With a non-text name, no case
		// matches and the result is empty.
		public async Task<IReadOnlyArray<IExport>> CreateExports (ExportFormat format, IReadOnlyArray<IRecord> records, string? outputFilename = null)
		{
			bool isSingleOutputFile = outputFilename == null;
			bool isFilePathProvided = FileManager.IsTextPath (outputFilename);
			switch (format)
			{
				case ExportFormat.Activity:
				case ExportFormat.ActivityAsCsv:
					return await GetActivityExports (records.ToReadOnlyWhereOfType<CaseActivity>(), outputFilename);
				case ExportFormat.Transcripts:
				case ExportFormat.TranscriptsAsText:
				case ExportFormat.TranscriptsAsSanction:
					return await GetTranscriptExports (records.ToReadOnlyWhereOfType<Deposition>(), format);
				case ExportFormat.ExhibitList:
				case ExportFormat.ExhibitListAsText:
					// e.g. 2021-02-08-1415
					var nowString = DateTime.Now.ToString ("yyyy-MM-dd-HHmm");
					// The exhibit list always gets a timestamped name and is confirmed without
					// "apply to all".
					return new ExhibitListTextExport (await ConfirmOutputFilePath ($"Exhibit List-{nowString}.txt", false), records.ToReadOnlyWhereOfType<Notebook>(), this).AsReadOnlyArrayOf();
				case ExportFormat.Images:
				case ExportFormat.ImagesAsPng:
					return await GetImageExports (records.ToReadOnlyWhereOfType<IMediaRecord>());
				case ExportFormat.ImagesAsPptx:
					return await GetPowerPointImageExport (records.ToReadOnlyWhereOfType<IMediaRecord>());
				case ExportFormat.Treatments:
				case ExportFormat.TreatmentsAsPackage:
					// Treatment formats produce no exports.
					return ReadOnlyArray<IExport>.Empty;
				case ExportFormat.Notebooks:
				case ExportFormat.NotebooksAsText:
				case ExportFormat.NotebooksAsXml:
				case ExportFormat.NotebooksAsPackage:
					return await GetNotebookExports (format, records.ToReadOnlyWhereOfType<Notebook>(), outputFilename);
				case ExportFormat.AudiovisualsAndDocumentsAsRawFile:
					return await GetMediaSourceExports (format, records.ToReadOnlyWhereOfType<ICaseRecord>());
				case ExportFormat.DesignationScenesAsClosedCaptions:
					// Only scenes whose attachment is a Designation are kept.
					return await GetClosedCaptionExports (records.Where (s => s is ISceneRecord { Attachment: Designation }).OfType<ISceneRecord>().ToReadOnly());
				case ExportFormat.DesignationScripts when isFilePathProvided:
				case ExportFormat.MediaScripts when isFilePathProvided:
				case ExportFormat.DesignationScriptsAsText when (isSingleOutputFile && Settings.OutputSingleFile) || isFilePathProvided:
				case ExportFormat.MediaScriptsAsText when (isSingleOutputFile && Settings.OutputSingleFile) || isFilePathProvided:
					return await GetScenesTextExports (records.ToReadOnlyWhereOfType<ICaseRecord>(), true, outputFilename);
				case ExportFormat.MediaScriptsAsText when isSingleOutputFile:
				case ExportFormat.DesignationScriptsAsText when isSingleOutputFile:
					return await GetScenesTextExports (records.ToReadOnlyWhereOfType<ICaseRecord>(), false, outputFilename);
				// XML script exports need unique barcodes first, and a declined prompt cancels the
				// whole request with OperationCanceledException. Only script records are used;
				// each gets its own file, with "apply to all" offered when more than one record
				// was passed.
				case ExportFormat.DesignationScriptsAsXml when isSingleOutputFile:
				case ExportFormat.MediaScriptsAsXml when isSingleOutputFile:
				case ExportFormat.TimelineScriptsAsXml when isSingleOutputFile:
					var scenesToXmlExport = new List<IExport> (records.Count);
					var scriptsForXmlExport = records.OfType<IScriptRecord> ().ToReadOnly();
					if (!await ConfirmUniqueBarcodes (scriptsForXmlExport))
						throw new OperationCanceledException();
					foreach (var r in scriptsForXmlExport)
					{
						string filename = GetOutputFilename (r, ".xml");
						string filePath = await ConfirmOutputFilePath (filename, records.Count > 1);
						var export = new ScenesXmlExport (r.AsReadOnlyArrayOf (), filePath, this);
						scenesToXmlExport.Add (export);
					}
					return scenesToXmlExport.AsReadOnlyArray();
				case ExportFormat.DesignationScriptsAsClosedCaptions:
				case ExportFormat.MediaScriptsAsClosedCaptions:
					return await GetClosedCaptionExports (records.ToReadOnlyWhereOfType<IScriptRecord>());
				// Text maps go to one combined file when no name is given and OutputSingleFile is
				// on, or when a text-map filename is given. Otherwise, with no name, there is one
				// file per record.
				case ExportFormat.DesignationScriptsAsTextMap when isSingleOutputFile && Settings.OutputSingleFile:
				case ExportFormat.DesignationScriptsAsTextMap when FileManager.IsTextMapPath (outputFilename):
				case ExportFormat.MediaScriptsAsTextMap when isSingleOutputFile && Settings.OutputSingleFile:
				case ExportFormat.MediaScriptsAsTextMap when FileManager.IsTextMapPath (outputFilename):
					return await GetScenesTextMapExports (records.ToReadOnlyWhereOfType<ICaseRecord>(), true, outputFilename);
				case ExportFormat.DesignationScriptsAsTextMap when isSingleOutputFile:
				case ExportFormat.MediaScriptsAsTextMap when isSingleOutputFile:
					return await GetScenesTextMapExports (records.ToReadOnlyWhereOfType<ICaseRecord>(), false, outputFilename);
				case ExportFormat.DesignationScriptsAsEdl:
				case ExportFormat.MediaScriptsAsEdl:
					return ReadOnlyArray<IExport>.Empty; // unhandled
				case ExportFormat.DesignationScriptsAsVideo:
				case ExportFormat.MediaScriptsAsVideo:
				case ExportFormat.TimelineScriptsAsVideo:
				case ExportFormat.DesignationScenesAsVideo:
				case ExportFormat.ClipsAsVideo:
					// Here the output filename is treated as the folder the videos go to.
					return await GetVideoExports (format, records, outputFilename);
				default:
					break;
			}
			return ReadOnlyArray<IExport>.Empty;
		}
		// Runs the exports one at a time. ImageWriter must be null on entry, so two runs cannot
		// overlap on one instance. Each export gets an equal share of progress: with four exports
		// each gets 0.25, and after the second finishes PercentComplete is 0.5. With no exports,
		// 1f / 0 gives infinity instead of throwing, and the loop body never runs.
		public async Task Export (IReadOnlyArray<IExport> exports, IExecutionStatus status)
		{
			Guard.IsNull (ImageWriter);
			IImageWriter? iw = null;
			if (exports.OfType<IImageExport>().Any())
			{
				iw = _imageWriterFactory();
				ImageWriter = iw;
			}
			try
			{
				// The case exports folder is created even when the outputs are rooted elsewhere.
				FileManager.EnsureFolder (CaseContext.CasePaths.ExportsFolder);
				Guard.IsNotNull (exports);
				var currentIndex = -1;
				var progress = 0f;
				var progressEach = 1f / exports.Count;
				var exportIndex = 0;

				var outputFolder = OutputFolderPath;
				if (outputFolder != null)
					status.Results.Add (new WorkPathResult (outputFolder));

				while (TryGetNextExport (ref currentIndex, exports, out var export))
				{
					// Cancellation is checked before each export starts, not only inside it.
					status.ThrowIfCancellationRequested();
					try
					{
						status.Message = export.DisplayName;
						status.PercentComplete = progress;
						// ToRange gives the running export its own slice of the overall progress.
						await export.Export (status.ToRange (progressEach));
					}
					catch (OperationCanceledException)
					{
						status.Message = "Export cancelled.";
						// Cancellation is rethrown, so the remaining exports are skipped. All
						// other failures below are recorded and the loop goes on.
						throw;
					}
					catch (AggregateException ex)
					{
						// An AggregateException is unwrapped so each inner failure shows up
						// separately.
						status.Exceptions.AddRange (ex.InnerExceptions.ToReadOnly());
					}
					catch (ExportException ex)
					{
						status.Exceptions.Add (ex);
					}
					catch (Exception ex)
					{
						// Unexpected exceptions are wrapped so the report names the export that
						// failed.
						status.Exceptions.Add (new ExportException (ex.Message + $" (while exporting {export.DisplayName})", ex));
					}
					finally
					{
						// Runs even after a failure, so progress still advances past that export.
						exportIndex++;
						progress = progressEach * exportIndex;
						status.PercentComplete = progress;
					}
				}
				if (status.HasErrors)
				{
					var exceptionList = string.Join (Environment.NewLine, status.Exceptions.Select (x => (x as ExportException)?.Summary ?? x.Message));
					status.Message = "Export completed with errors.";
					// Errors are marked as handled after being summarized and logged here.
					status.AreExceptionsHandled = true;
					Log.Error ("Export completed with errors.", OblaRo.Logging.LogAspect.FileIO, exceptionList);
				}
				else
					status.Message = "Export complete.";
			}
			finally
			{
				// The writer is cleared before disposal so nothing can see it once disposed. This
				// happens on success, failure or cancellation alike.
				Guard.IsTrue (ImageWriter == iw, "isEqual");
				ImageWriter = null;
				if (iw != null)
					await iw.DisposeAsync();
			}
		}
		// Advances the caller's index by one under SyncLock and returns the export there, or false
		// past the end. Example: with three sources, index -1 yields sources[0] and becomes 0; at
		// index 2, next is 3, which exceeds 2, so it returns false.
		public bool TryGetNextExport (ref int currentIndex, IReadOnlyArray<IExport> sources, out IExport source)
		{
			source = null!;
			using (TimedLocker.Lock (SyncLock))
			{
				var next = currentIndex + 1;
				if (sources.Count == 0 || next > (sources.Count - 1))
					return false;
				source = sources[next];
				currentIndex = next;
			}
			return true;
		}
		// An explicit text or XML filename takes priority, then single-file output when at least
		// one notebook exists, then one file per notebook. Combinations that match no case, such
		// as Notebooks without a text or XML filename, or single-file output with no notebooks,
		// return an empty array. Packages use the ".ocp" extension.
		private async Task<IReadOnlyArray<IExport>> GetNotebookExports (ExportFormat format, IReadOnlyArray<ICaseRecord> records, string? filename)
		{
			var singleFile = Settings.OutputSingleFile;
			// The first notebook names the combined file; the guard on the cases below ensures it
			// exists.
			var singleNotebook = records.OfType<Notebook>().FirstOrDefault();
			switch (format)
			{
				case ExportFormat.Notebooks when FileManager.IsTextPath (filename):
				case ExportFormat.NotebooksAsText when FileManager.IsTextPath (filename):
					var notebooksToText = records.ToReadOnlyWhereOfType<Notebook>();
					string textFilePath = await ConfirmOutputFilePath (filename, records.Count > 1);
					return new NotebooksTextExport (notebooksToText, textFilePath, this).AsReadOnlyArrayOf();
				case ExportFormat.Notebooks when FileManager.IsXmlPath (filename):
				case ExportFormat.NotebooksAsXml when FileManager.IsXmlPath (filename):
					var notebooksToXml = records.ToReadOnlyWhereOfType<Notebook>();
					var xmlFilePath = await ConfirmOutputFilePath (filename, records.Count > 1);
					return new NotebooksXmlExport (notebooksToXml, xmlFilePath, this).AsReadOnlyArrayOf();
				case ExportFormat.NotebooksAsText when singleFile && singleNotebook != null:
				{
					{
						var notebooksToSingleText = records.ToReadOnlyWhereOfType<Notebook>();
						string filePath = await ConfirmOutputFilePath (singleNotebook.Name + ".txt", false);
						return new NotebooksTextExport (notebooksToSingleText, filePath, this).AsReadOnlyArrayOf();
					}
				}
				case ExportFormat.NotebooksAsXml when singleFile && singleNotebook != null:
				{
					var notebooksToSingleXml = records.ToReadOnlyWhereOfType<Notebook>();
					var filePath = await ConfirmOutputFilePath (singleNotebook.Name + ".xml", false);
					return new NotebooksXmlExport (notebooksToSingleXml, filePath, this).AsReadOnlyArrayOf();
				}
				case ExportFormat.NotebooksAsText when !singleFile:
				{
					var notebooksToTextExport = new List<IExport> (records.Count);
					foreach (var r in records.OfType<Notebook>())
					{
						var filePath = await ConfirmOutputFilePath (r.Name + ".txt", records.Count > 1);
						var rExport = new NotebooksTextExport (r.AsReadOnlyArrayOf(), filePath, this);
						notebooksToTextExport.Add (rExport);
					}
					return notebooksToTextExport.AsReadOnlyArray();
				}
				case ExportFormat.NotebooksAsXml when !singleFile:
				{
					var notebooksToXmlExport = new List<IExport> (records.Count);
					foreach (var r in records.OfType<Notebook>())
					{
						var filePath = await ConfirmOutputFilePath (r.Name + ".xml", records.Count > 1);
						var rExport = new NotebooksXmlExport (r.AsReadOnlyArrayOf(), filePath, this);
						notebooksToXmlExport.Add (rExport);
					}
					return notebooksToXmlExport.AsReadOnlyArray();
				}
				case ExportFormat.NotebooksAsPackage when singleFile && singleNotebook != null:
				{
					var notebooksToSinglePackage = records.ToReadOnlyWhereOfType<Notebook>();
					var filePath = await ConfirmOutputFilePath (singleNotebook.Name + ".ocp", false);
					return new PackageExport (notebooksToSinglePackage, filePath, this).AsReadOnlyArrayOf();
				}
				case ExportFormat.NotebooksAsPackage when !singleFile:
				{
					var notebooksToPackageExport = new List<IExport> (records.Count);
					foreach (var r in records.OfType<Notebook>())
					{
						var filePath = await ConfirmOutputFilePath (r.Name + ".ocp", records.Count > 1);
						var rExport = new PackageExport (r.AsReadOnlyArrayOf<ICaseRecord>(), filePath, this);
						notebooksToPackageExport.Add (rExport);
					}
					return notebooksToPackageExport.AsReadOnlyArray();
				}
			}
			return ReadOnlyArray<IExport>.Empty;
		}
		// Same building as text exports, but with a ".csv" extension and text-map writers.
		private Task<IReadOnlyArray<IExport>> GetScenesTextMapExports (IReadOnlyArray<ICaseRecord> records, bool singleFileOutput, string? filename)
		{
			return GetScenesExports(
				records, singleFileOutput, filename, ".csv",
				(r, p, c) => new ScenesTextMapExport (r, p, c),
				(r, p, c) => new ScenesTextMapExport (r, p, c)
			);
		}
		private Task<IReadOnlyArray<IExport>> GetScenesTextExports (IReadOnlyArray<ICaseRecord> records, bool singleFileOutput, string? filename)
		{
			return GetScenesExports(
				records, singleFileOutput, filename, ".txt",
				(r, p, c) => new ScenesTextExport (r, p, c),
				(r, p, c) => new ScenesTextExport (r, p, c)
			);
		}
		// In single-file mode two exports share one path: one for the scripts and one for the
		// loose scenes. Without a filename, the path is named after the first scene's parent, or
		// failing that the first script. Otherwise each script gets its own file, and loose scenes
		// are grouped by parent, one file per parent named after it.
		private async Task<IReadOnlyArray<IExport>> GetScenesExports (
			IReadOnlyArray<ICaseRecord> records,
			bool singleFileOutput,
			string? filename,
			string extension,
			Func<IReadOnlyArray<IScriptRecord>, string, IExportContext, IExport> exportScriptsFactory,
			Func<IReadOnlyArray<ISceneRecord>, string, IExportContext, IExport> exportScenesFactory)
		{
			if (records.Count == 0)
				return ReadOnlyArray<IExport>.Empty;
			// Records that are neither scenes nor scripts are ignored.
			var scenes = records.ToReadOnlyWhereOfType<ISceneRecord> ();
			var scripts = records.ToReadOnlyWhereOfType<IScriptRecord>();
			if (singleFileOutput)
			{
				if (filename == null)
				{
					var record = scenes.FirstOrDefault()?.Parent ?? scripts.FirstOrDefault();
					if (record == null)
						return ReadOnlyArray<IExport>.Empty;
					filename = GetOutputFilename (record, extension);
				}
				string filePath = await ConfirmOutputFilePath (filename, false);
				return ReadOnlyArray.AsReadOnlyArray<IExport> (new[] {
					exportScriptsFactory (scripts, filePath, this),
					exportScenesFactory (scenes, filePath, this)
				});
			}
			var toExport = new List<IExport> (records.Count);
			foreach (var r in records.OfType<IScriptRecord>())
			{
				string scriptFilename = GetOutputFilename (r, extension);
				string filePath = await ConfirmOutputFilePath (scriptFilename, records.Count > 1);
				IExport export = exportScriptsFactory (r.AsReadOnlyArrayOf(), filePath, this);
				toExport.Add (export);
			}
			var scenesByScript = records.OfType<ISceneRecord>().GroupBy (r => r.Parent);
			foreach (var g in scenesByScript)
			{
				var sceneFilename = GetOutputFilename (g.Key, extension);
				string filePath = await ConfirmOutputFilePath (sceneFilename, records.Count > 1);
				IExport export = exportScenesFactory (g.ToReadOnly(), filePath, this);
				toExport.Add (export);
			}
			return toExport.AsReadOnlyArray();
		}
		private async Task<IReadOnlyArray<IExport>> GetClosedCaptionExports (IReadOnlyArray<ICaseRecord> records)
		{
			if (records.Count == 0)
				return ReadOnlyArray<IExport>.Empty;
			var exports = new List<IExport> (records.Count);
			var scripts = records.ToReadOnlyWhereOfType<IScriptRecord>();
			var scenes = records.ToReadOnlyWhereOfType<ISceneRecord>();
			IReadOnlyArray<IMediaRecord> mediaToExport;
			// Unless split by record, all loose scenes go in one file and each script gets its own file.
			// Otherwise each script is expanded into its scenes, and every scene gets its own
			// file.
			if (Settings.VideoSeparationMethod != VideoSeparationMethod.ByRecord)
			{
				// All loose scenes go into one export. It is null, and dropped, when there are
				// none.
				var scriptExport = await CreateClosedCaptionExport (scenes, records.Count > 1);
				if (scriptExport != null)
					exports.Add (scriptExport);
				foreach (var record in scripts)
				{
					var export = await CreateClosedCaptionExport (record.AsReadOnlyArrayOf(), records.Count > 1);
					if (export != null)
						exports.Add (export);
				}
				return exports.AsReadOnlyArray();
			}
			else
			{
				// Script children are loaded so each script can be expanded into its own scenes.
				await Repository.Read (r => r.LoadChildren (scripts));
				var subScenes = ReadOnlyArray.ToReadOnly<ISceneRecord> (scripts.SelectMany (s => s.Children.ReadOnly));
				mediaToExport = ReadOnlyArray.Create<IMediaRecord> (scenes, subScenes);
			}
			foreach (var record in mediaToExport)
			{
				var export = await CreateClosedCaptionExport (record.AsReadOnlyArrayOf(), records.Count > 1);
				if (export != null)
					exports.Add (export);
			}
			return exports.AsReadOnlyArray();
		}
		/// <summary>
		/// Each script becomes its own video; the scenes, or the clips, given become one video named
		/// after the first and last of them. The output filename, when given, is the folder the
		/// videos go to.
		/// </summary>
		private async Task<IReadOnlyArray<IExport>> GetVideoExports (ExportFormat format, IReadOnlyArray<IRecord> records, string? outputFolder)
		{
			// The encoder comes from application settings, and its selected profile sets the file
			// extension.
			var encoder = AppSettings.Audiovisuals.Encoder;
			var extension = encoder.SelectedProfile.FileExtension;
			var exports = new List<IExport> (records.Count);
			if (format == ExportFormat.ClipsAsVideo || format == ExportFormat.DesignationScenesAsVideo)
			{
				var media = format == ExportFormat.ClipsAsVideo
					? records.OfType<IClipRecord> ().ToReadOnly<IMediaRecord> ()
					: records.OfType<ISceneRecord> ().ToReadOnly<IMediaRecord> ();
				if (media.Count == 0)
					return ReadOnlyArray<IExport>.Empty;
				// A single item is named after itself; several are named after the first and last.
				var filename = media.Count == 1 ? GetOutputFilename (media[0], extension) : GetOutputFilename (media[0], media[media.Count - 1], extension);
				// With no folder, Path.Combine with an empty string leaves the filename unchanged,
				// so it resolves under OutputFolderPath.
				var filePath = await ConfirmOutputFilePath (Path.Combine (outputFolder ?? string.Empty, filename), false);
				if (format == ExportFormat.ClipsAsVideo)
					exports.Add (new ClipsVideoExport (media.OfType<IClipRecord> ().ToReadOnly(), filePath, encoder.Clone (true), this, MediaContext));
				else
					exports.Add (new ScenesVideoExport (media.OfType<ISceneRecord> ().ToReadOnly(), filePath, encoder.Clone (true), this, MediaContext));
				return exports.AsReadOnlyArray();
			}
			var scripts = records.OfType<IScriptRecord> ().ToReadOnly();
			foreach (var script in scripts)
			{
				var filePath = await ConfirmOutputFilePath (Path.Combine (outputFolder ?? string.Empty, GetOutputFilename (script, extension)), scripts.Count > 1);
				// Reading Composer and VideoExportPipeline resolves their lazy values, so this is
				// the point where those services are created.
				exports.Add (new PlaylistVideoExport (script, filePath, encoder.SelectedProfile, this, Composer, VideoExportPipeline));
			}
			return exports.AsReadOnlyArray();
		}
		// Equivalent records are exported once. A record whose media file cannot be found is
		// skipped without a message. The output keeps the source file's extension.
		private async Task<IReadOnlyArray<IExport>> GetMediaSourceExports (ExportFormat format, IReadOnlyArray<ICaseRecord> records)
		{
			if (records.Count == 0)
				return ReadOnlyArray<IExport>.Empty;
			var exports = new List<IExport> (records.Count);
			foreach (var record in records.OfType<IMediaRecordWithFile>().DistinctByEquivalence())
			{
				if (record.TryFindExistingMediaPath (out string sourcePath))
				{
					var extension = Path.GetExtension (sourcePath);
					var filename = Settings.MediaSourceFilenameFormat.GetFilename (record, extension);
					var filepath = await ConfirmOutputFilePath (filename, records.Count > 1);
					var mediaExport = new MediaSourceFileExport (record, filepath, this, MediaContext);
					exports.Add (mediaExport);
				}
			}
			return exports.AsReadOnlyArray();
		}
		private async Task<IReadOnlyArray<IExport>> GetActivityExports (IReadOnlyArray<CaseActivity> records, string? outputFilename)
		{
			if (records.Count == 0) {
				return ReadOnlyArray<IExport>.Empty;
			}
			// Without a name, a timestamped CSV name is used, as in the example below.
			if (string.IsNullOrWhiteSpace (outputFilename)) {
				// e.g. OblaRo-CaseActivity-2021-02-08-1415.csv
				outputFilename = $"OblaRo-CaseActivity-{DateTime.Now:yyyy-MM-dd-HHmm}.csv";
			}
			var filePath = await ConfirmOutputFilePath (outputFilename, false);
			return new CaseActivityCsvExport (records, filePath, this).AsReadOnlyArrayOf();
		}
		// Sanction exports write one ".mdb" per deposition; other formats write one ".txt" each.
		// No prefix is ever applied here.
		private async Task<IReadOnlyArray<IExport>> GetTranscriptExports (IReadOnlyArray<Deposition> records, ExportFormat ef)
		{
			if (records.Count == 0)
				return ReadOnlyArray<IExport>.Empty;
			var extension = string.Empty;
			var isSanctionExport = ef == ExportFormat.TranscriptsAsSanction;
			if (isSanctionExport)
				extension = ".mdb";
			else
				extension = ".txt";
			var transcriptExports = new List<IExport> (records.Count);

			string? prefix = null;

			foreach (var r in records)
			{
				var filename = GetOutputFilename (r, extension, prefix);
				var filePath = await ConfirmOutputFilePath (filename, records.Count > 1);
				if (isSanctionExport)
				{
					var rExport = new TranscriptsSanctionExport (r, filePath, this);
					transcriptExports.Add (rExport);
				}
				else
				{
					var rExport = new TranscriptsTextExport (r.AsReadOnlyArrayOf(), filePath, this);
					transcriptExports.Add (rExport);
				}
			}
			return transcriptExports.AsReadOnlyArray();
		}
		private async Task<IReadOnlyArray<IExport>> GetImageExports (IReadOnlyArray<IMediaRecord> records)
		{
			if (records.Count == 0)
				return ReadOnlyArray<IExport>.Empty;
			// The fast path needs every record to be a page of a PDF, the default aspect and no
			// enabled labels. All paths are confirmed first, then one ParallelizedImageExport
			// handles them together.
			var pdfsOnly = records.All (p => (p as Page)?.Parent?.IsPdf ?? false);
			var defaultAspect = Settings.ImageWriterSettings.Aspect.IsEmpty;
			var anyLabelsEnabled = Settings.ImageWriterSettings.Labels.Any (l => l.IsEnabled);
			if (pdfsOnly && defaultAspect && !anyLabelsEnabled)
			{
				var extension = ".png";
				var paths_ = new List<string>();
				var imageExports_ = new List<IExport>(records.Count);
				string? prefix_ = null;
				// Zero-padding width is the digit count of the record count. Example: 12 records
				// gives "D2", so the prefixes run from "01. " to "12. ".
				var prefixFormat_ = "D" + records.Count.ToString().Length;
				foreach (var r in records)
				{
					if (Settings.PrefixFilenameWithOrder)
						prefix_ = string.Format ("{0:" + prefixFormat_ + "}. ", paths_.Count + 1);
					string fname = GetOutputFilename (r, extension, prefix_);
					fname = await ConfirmOutputFilePath (fname, records.Count > 1);
					paths_.Add (fname);
				}
				var parallelize_ = new ParallelizedImageExport (records.ToArray(), paths_.ToArray(), this, MediaContext);
				imageExports_.Add (parallelize_);
				return imageExports_.AsReadOnlyArray();
			}
			{
				// Otherwise each record becomes its own ImageExport, with the same naming and
				// prefixing.
				var extension = ".png";
				var imageExports = new List<IExport>(records.Count);
				string? prefix = null;
				var prefixFormat = "D" + records.Count.ToString().Length;
				foreach (var r in records)
				{
					if (Settings.PrefixFilenameWithOrder)
						prefix = string.Format ("{0:" + prefixFormat + "}. ", imageExports.Count + 1);
					string fname = GetOutputFilename (r, extension, prefix);
					fname = await ConfirmOutputFilePath (fname, records.Count > 1);
					var rExport = new ImageExport (r, fname, this, MediaContext);
					imageExports.Add (rExport);
				}
				return imageExports.AsReadOnlyArray();
			}
		}
		private async Task<IReadOnlyArray<IExport>> GetPowerPointImageExport (IReadOnlyArray<IMediaRecord> records)
		{
			if (records.Count == 0)
				return ReadOnlyArray<IExport>.Empty;
			// unlike image exports, multiple images become one deck, so filename does not need to be distinct per source page
			string rawFilename = CaseContext.CaseName + " - Images.pptx";
			// If sanitizing yields null, a fixed "Images.pptx" name is used.
			string sanitized = PathHelper.SanitizeFilename (rawFilename) ?? "Images.pptx";
			string filePath = await ConfirmOutputFilePath (sanitized, false);
			return ((IExport) new PowerPointImageExport (records, filePath, this, MediaContext, _deckWriterFactory)).AsReadOnlyArrayOf();
		}
		// The path is confirmed before the record types are checked, so a prompt can appear even
		// when null is then returned. A script must be passed alone. Scenes use the writer for the
		// configured format, and an unsupported format throws ExportException.
		public async Task<IExport?> CreateClosedCaptionExport (IReadOnlyArray<IMediaRecord> records, bool isExportingOtherRecords)
		{
			if (records.Count == 0)
				return null;
			var first = records[0];
			var extension = Settings.ClosedCaptionFormat.GetExtension();
			string filename = GetOutputFilename (first, extension);
			string filePath = await ConfirmOutputFilePath (filename, isExportingOtherRecords);
			if (first is IScriptRecord script)
			{
				Guard.IsCountBetween<IMediaRecord> (1, 1, records);
				return ClosedCaptionExport<IScriptRecord>.ForScript (Settings.ClosedCaptionFormat, script, filePath, this);
			}
			var scenes = records.ToReadOnlyWhereOfType<ISceneRecord>();
			if (scenes.Count == 0)
				return null;
			return Settings.ClosedCaptionFormat switch {
				ClosedCaptionFormat.SAMI => new ScenesClosedCaptionSamiExport (scenes, filePath, this),
				ClosedCaptionFormat.SRT => new ScenesClosedCaptionSrtExport (scenes, filePath, this),
				ClosedCaptionFormat.WebVTT => new ScenesClosedCaptionVttExport (scenes, filePath, this),
				_ => throw new ExportException ("Unsupported closed caption format: " + Settings.ClosedCaptionFormat),
			};
		}
		// Every generated name goes through the settings' filename format, optionally with a
		// prefix.
		public string GetOutputFilename (IMediaRecord record, string extension, string? prefix = null)
		{
			return Settings.FilenameFormat.GetFilename (record, extension, prefix);
		}
		public string GetOutputFilename (IMediaRecord beginRecord, IMediaRecord endRecord, string extension, string? prefix = null)
		{
			return Settings.FilenameFormat.GetFilename (beginRecord, endRecord, extension, prefix);
		}
		protected ITranscriptToolkit TranscriptToolkit { get; }
		public string? OutputFolderPath { get; }
		// Non-null only while Export runs with at least one image export.
		public IImageWriter? ImageWriter { get; private set; }
		public IMdbWriter MdbWriter { get; }
		public IAppSettings AppSettings => OblaRoContext.AppSettings;
		public ExportSettings Settings { get; }
		public IFileManager FileManager { get; }
		public INavigationService NavigationService { get; }
		public IMediaContext MediaContext { get; }
		public IRepository Repository => CaseContext.Repository;
		public ICasePaths CasePaths => CaseContext.CasePaths;
		public IMediaProvider MediaProvider => MediaContext.MediaProvider;
		// The first access resolves the lazy dependency, and later accesses reuse it.
		public IPresentationComposer Composer => _composer.Value;
		public IVideoExportPipeline VideoExportPipeline => _videoExportPipeline.Value;
	}
}
#nullable restore
#pragma warning restore CA1062 // Validate arguments of public methods
#pragma warning restore CA1031 // Do not catch general exception types
