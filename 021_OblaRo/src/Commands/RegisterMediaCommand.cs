/*
 * Registers media from the chosen paths into a case, optionally builds a notebook tree that
 * mirrors the source folders, and then passes any transcript sources to the import command.
 * ExecuteOverride creates and prepares registration candidates, shows them in a review dialog, and
 * registers the ones confirmed there. When CreateNotebooks is set, AddToNotebook builds one
 * notebook per registered media and per other "native" file, copying native files into the case
 * Native folder. It then inserts the tree one generation at a time in a single read-write
 * repository session. An unreadable-media failure is logged, shown to the user and returned at the
 * end, while other failures end the command at once.
 */
using OblaRo.ViewModels.MediaRegistration;
using OblaRo.IO;
using OblaRo.IO.Import;

namespace OblaRo.Commands;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IRegisterMediaCommand))]
public class RegisterMediaCommand :
	CaseScopedCommand<IRegisterMediaParameter>,
	IRegisterMediaCommand
{
	//
	// Constructor
	//

	public RegisterMediaCommand(
		Func<ICaseContext, IMediaRegistrationViewModel> mediaRegistrationModelFactory,
		Lazy<IDataContext> dataContext,
		ICommandContext commandContext) :
		base(commandContext)
	{
		DisplayName = "Add Media";
		
		_mediaRegistrationModelFactory = mediaRegistrationModelFactory;
		_dataContext = dataContext;
		
		IsLongRunning = true;
	}

	//
	// Base Class Overrides
	//

	protected override bool CanExecuteOverride(IRegisterMediaParameter param, ICaseContext caseContext)
	{
		// A null parameter or null Paths yields false rather than throwing; at least one path is
		// required.
		return param?.Paths?.Any() == true;
	}

	protected override async Task<CommandResult> ExecuteOverride(IRegisterMediaParameter param, ICaseContext caseContext, IExecutionStatus status)
	{
		var paths = param?.Paths ?? ReadOnlyArray<string>.Empty;

		// Repeats the CanExecuteOverride test so the rest of the method can use param and paths
		// without null checks.
		if (param is null || paths.Count == 0)
		{
			return CommandResult.Cancelled;
		}

		var registrations = ReadOnlyArray<MediaRegistration>.Empty;
		// Found up front because these sources are kept out of notebook roots and are handed to
		// the import command at the end.
		var importSources = PathHelper.FindTranscriptImportSources(paths);
		Exception? error = null;

		//
		// Attach Media
		//

		try
		{
			// When notebooks will be created, registration takes a 0.5 share of progress and the
			// notebook phase takes the other 0.5.
			var registrationStatus = status.ToRange(param.CreateNotebooks ? 0.5f : 1);

			var allRegistrations = caseContext.MediaRegistrar.CreateRegistrations(
				paths,
				null,
				registrationStatus.CancellationToken);

			// Orders candidates by media Id using BarcodeComparer, so the dialog lists them in
			// that order and notebooks are built in that order.
			registrations = allRegistrations
				.OrderBy(f => f.L1Media.Id, BarcodeComparer.Default)
				.ToReadOnly();

			// Each candidate gets its pages or segments, as CreateDocumentCommand prepares its document.
			foreach (var registration in registrations)
				caseContext.MediaRegistrar.PrepareRegistration(registration, registrationStatus.ToRange(0.5f / registrations.Count));

			// With no candidates the dialog is skipped, and notebook creation continues with an
			// empty registration list.
			if (registrations.Any())
			{
				var model = _mediaRegistrationModelFactory(caseContext);

				model.RegistrationCandidates.SetItems(registrations, registrationStatus.CancellationToken);

				var result = await model.ShowDialog();

				// Any answer other than Yes cancels the whole command, so no notebooks are built
				// and no transcripts are imported.
				if (result != DialogResult.Yes)
				{
					return CommandResult.Cancelled;
				}

				CommandContext.Messenger.Notify(Properties.Resources.Notification_AddingMedia);

				// Only the dialog model's Registrations are registered and later placed in
				// notebooks, not the full candidate list.
				registrations = model.Registrations;
				await caseContext.MediaRegistrar.RegisterMedia(registrations, registrationStatus);
				
				CommandContext.Messenger.Notify(Properties.Resources.Notification_FinishedAddingMedia);

				model = null;
			}

			registrationStatus.SetPercentComplete(1);
			registrationStatus = null;
		}
		catch (OperationCanceledException)
		{
			// Cancellation during registration returns Cancelled without logging.
			return CommandResult.Cancelled;
		}
		catch (Exception ex)
		{
			// Kept so the command can continue with notebooks and imports and still report this
			// failure at the end.
			error = ex;

			// Unreadable media counts as a partial success: the exception is marked handled,
			// logged as a warning, and the user is warned. Any other exception is logged as an
			// error and ends the command before notebooks or imports.
			if (UnreadableMedia.TryDescribe(ex, out string subject))
			{
				status.AreExceptionsHandled = true;

				Log.Warning(
					"Media was added with files that could not be read.",
					LogAspect.MediaRegistration,
					ex.ToString());

				await CommandContext.NavigationService.ShowWarningDialog(
					subject + Str.Nl2 + UnreadableMediaWasAdded,
					"Media File Error", false);
			}
			else
			{
				Log.Error(
					Properties.Resources.MediaRegistration_Error,
					LogAspect.MediaRegistration,
					ex.ToString());

				return CommandResult.FromHandledException(ex);
			}
		}	

		//
		// Create Notebook
		//

		if (param.CreateNotebooks)
		{
			try
			{
				var notbookStatus = status.ToRange(0.5f);
				notbookStatus.Message = "Adding to notebooks...";

				// Transcript sources are removed so they never serve as roots for relative paths
				// in FindRootSourcePath.
				var rootSourcePaths = paths.Except(importSources).ToReadOnly();

				// Add/ update the notebook with the attached media
				await AddToNotebook(
					rootSourcePaths,
					registrations,
					param.AddToDestinationNotebook,
					param.AddToDestinationAtIndex,
					caseContext,
					notbookStatus);
			}
			catch (Exception ex)
			{
				Log.Error(
					"An error occurred while adding the media to the notebook.",
					LogAspect.MediaRegistration,
					ex.ToString());

				// A notebook failure skips the transcript import, and this exception is returned
				// in place of any stored media error.
				return CommandResult.FromHandledException(ex);
			}
		}

		//
		// Import Transcripts
		//

		if (importSources.Any())
		{
			var importParam = new ImportCommandParameter()
			{
				Format = ImportFormat.Transcripts,
				Paths = importSources
			};

			// The import result is not inspected, so the command's result depends only on the
			// stored error.
			await CommandContext.CommandManager.Commands.Import.Execute(importParam);
		}

		// Return success or any pending media error
		return error is not null ? CommandResult.FromHandledException(error) : CommandResult.Completed;
	}

	//
	// Public
	//

	internal const string UnreadableMediaWasAdded = "The media was still added to the case. However, any unreadable files may not play until they are replaced.";
	
	//
	// Private
	//

	private async Task<IReadOnlyArray<Notebook>> AddToNotebook(
		IReadOnlyArray<string> sourcePaths,
		IReadOnlyArray<MediaRegistration> registrations,
		Notebook? parent,
		int index,
		ICaseContext caseContext,
		IExecutionStatus status)
	{
		status.ThrowIfCancellationRequested();

		// Nothing to add returns before the repository is opened.
		if (sourcePaths.Count == 0 && registrations.Count == 0)
		{
			return ReadOnlyArray<Notebook>.Empty;
		}

		// Holds only top-level notebooks; deeper ones hang off their parents' Children.
		var all = new List<Notebook>();

		// Initial notebooks for the case's attached media
		BuildNotebooksForMedia(
			registrations,
			sourcePaths,
			parent is not null,
			all,
			status.ToRange(0.4f));

		// Initial notebooks for non-ingested native media
		await BuildNotebooksForNative(
			sourcePaths,
			parent is not null,
			all,
			caseContext,
			status.ToRange(0.4f));

		// Notebook structure complete, commit all changes
		var ro = all.AsReadOnlyArray();

		using var repo = await caseContext.Repository.OpenReadWrite();

		// Insert the root notebooks first (so that media GUIDs are already assigned)
		if (parent is not null)
		{
			// With a parent, the top-level notebooks go under it at index; without one, they
			// become root notebooks at index.
			await repo.InsertChildren(parent, index, ro);
		}
		else
		{
			await repo.InsertRootNotebooks(index, ro);
		}

		status.PercentComplete = 0.8f;

		// Now insert the children one generation at a time (to properly link any new media GUIDs)
		var generation = ro;
		var parents = generation;

		// Each pass takes the current generation's notebooks that have children, renumbers those
		// children and inserts them as the next generation. Example: roots [Batch1, m1] with
		// Batch1 holding a, and a holding x. Pass 1 inserts [a], pass 2 inserts [x], and pass 3
		// finds no parents, inserts an empty list and stops.
		do
		{
			parents = generation.Where(n => n.HasChildren).ToReadOnly();
			
			foreach (var p in parents)
			{
				p.Children.ReassignDisplayOrder();
			}

			generation = parents.SelectMany(n => n.Children).ToReadOnly();
			await repo.Insert(generation);
		}
		while (parents.Count > 0);

		status.PercentComplete = 0.9f;
		await repo.CommitChanges();
		status.PercentComplete = 1;

		return ro;
	}

	private void BuildNotebooksForMedia(
		IReadOnlyArray<MediaRegistration> registrations,
		IReadOnlyArray<string> sourcePaths,
		bool hasNotebookParent,
		List<Notebook> all,
		IExecutionStatus status)
	{
		// Per-registration progress share; with zero registrations the loop body never runs.
		var each = 1f / registrations.Count;

		foreach (var registration in registrations.WhereNotNull())
		{
			FindRootSourcePath(
				registration.SourcePath,
				sourcePaths,
				hasNotebookParent,
				out var basePath,
				out string relativePath);

			// For media that are not file-shared, the last path segment is dropped so the notebook
			// lands in its containing folder. For example, "Batch1\Disc2\clip.wav" becomes
			// "Batch1\Disc2"; a path with no directory part is left as is.
			if (!registration.L1Media.IsFileShared)
			{
				var directory = System.IO.Path.GetDirectoryName(relativePath);

				if (!string.IsNullOrEmpty(directory))
				{
					relativePath = directory;
				}
			}

			var nativeParent = FindOrAddNotebookForFolder(
				basePath,
				relativePath,
				all);

			// A null nativeParent means the notebook sits at top level in all.
			var notebook = new Notebook(DataContext)
			{
				Attachment = registration.L1Media
			};

			((ICollection<Notebook>?)nativeParent?.Children ?? all).Add(notebook);
			status.PercentComplete += each;
		}
	}

	private async Task BuildNotebooksForNative(
		IReadOnlyArray<string> sourcePaths,
		bool hasNotebookParent,
		List<Notebook> all,
		ICaseContext caseContext,
		IExecutionStatus status)
	{
		// Registrable media, transcript sources, dot-named, extensionless and hidden entries are
		// excluded, leaving the files to copy.
		var nativePaths = GetNativePaths(sourcePaths, caseContext.MediaRegistrar);
		var each = 1f / nativePaths.Count;

		foreach (string path in nativePaths)
		{
			FindRootSourcePath(
				path,
				sourcePaths,
				hasNotebookParent,
				out var basePath,
				out var relativePath);

			var nativeParent = FindOrAddNotebookForFolder(
				basePath,
				relativePath,
				all);

			var nativeCaseFolderPath = caseContext.CasePaths.GetAbsoluteFolderPath(CaseFolder.Native);
			var destinationPath = System.IO.Path.Combine(nativeCaseFolderPath, relativePath);

			// A file already inside the case Native folder is not copied; its path relative to
			// that folder becomes the notebook name.
			if (CommandContext.FileManager.TryGetRelativePath(nativeCaseFolderPath, path, out string relativeToNativeCaseFolder))
			{
				// The path is under <path>\Native\<case>\Native\ (e.g. re-importing from another case)
				// In this case, we should not copy the file, but continue to use the existing path
				relativePath = relativeToNativeCaseFolder;
			}
			else
			{
				// Copy the file to the case Native folder
				destinationPath = CommandContext.FileManager
					.GetFirstAvailableFilePath(destinationPath);

				CommandContext.FileManager.EnsureFolder(System.IO.Path.GetDirectoryName(destinationPath));
				await CommandContext.FileManager.CopyFile(path, destinationPath);
				CommandContext.FileManager.TryGetRelativePath(nativeCaseFolderPath, destinationPath, out relativePath);
			}
			
			// Native notebooks carry a name and the IsNative flag but no Attachment.
			var notebook = new Notebook(DataContext)
			{
				Name = relativePath,
				IsNative = true
			};

			((ICollection<Notebook>?)nativeParent?.Children ?? all).Add(notebook);
			status.PercentComplete += each;
		}
	}

	/// <summary>
	/// The first root, in list order, that contains path decides the result. basePath is the root's
	/// parent, so the root's own name becomes the first folder level. For example, root
	/// "D:\In\Batch1" and path "D:\In\Batch1\a\x.wav" give base "D:\In" and relative
	/// "Batch1\a\x.wav".
	/// </summary>
	private string FindRootSourcePath(
		string path,
		IReadOnlyArray<string> rootSourcePaths,
		bool hasNotebookParent,
		out string basePath,
		out string relativePath)
	{
		basePath = string.Empty;
		relativePath = string.Empty;

		foreach (string rootSourcePath in rootSourcePaths)
		{
			if (CommandContext.FileManager.TryGetRelativePath(rootSourcePath, path, out var rel))
			{
				var isFile = CommandContext.FileManager.IsFile(rootSourcePath);

				basePath = System.IO.Path.GetDirectoryName(rootSourcePath);

				// For a file root without a parent notebook, base moves up one more level so the
				// file sits under a notebook named after its folder.
				if (isFile && !hasNotebookParent)
				{
					basePath = System.IO.Path.GetDirectoryName(basePath);
				}

				CommandContext.FileManager.TryGetRelativePath(basePath, path, out relativePath);
				return rootSourcePath;
			}
		}

		// A path under none of the roots is treated as unexpected.
		Guard.ThrowUnexpected();
		return string.Empty;
	}

	/// <summary>
	/// Finds or creates a container notebook for each folder segment and returns the deepest one,
	/// matching names exactly. For example, "Batch1\a\x.wav" naming a file is cut to "Batch1\a",
	/// which yields Batch1 and then a inside it.
	/// </summary>
	private Notebook? FindOrAddNotebookForFolder(string basePath, string relativePath, List<Notebook> all)
	{
		var fullPath = System.IO.Path.Combine(basePath, relativePath);
		
		if (CommandContext.FileManager.IsFile(fullPath))
		{
			fullPath = System.IO.Path.GetDirectoryName(fullPath);
			relativePath = System.IO.Path.GetDirectoryName(relativePath);
		}

		// A file directly at base leaves an empty relative path, and null then means top level.
		if (relativePath == string.Empty)
		{
			return null;
		}

		var folders = relativePath.Split(
			System.IO.Path.DirectorySeparatorChar,
			StringSplitOptions.RemoveEmptyEntries);

		var scan = folders.Length;
		ICollection<Notebook> parent = all;

		for (int i = 0; i < scan; i++)
		{
			var currentFolder = folders[i];

			var notebook = parent.FirstOrDefault(c => c.IsContainer && c.Name == currentFolder);

			if (notebook is null)
			{
				notebook = new Notebook(DataContext)
				{
					Name = currentFolder
				};

				parent.Add(notebook);
			}

			if (i == scan - 1)
			{
				return notebook;
			}

			parent = notebook.Children;
		}

		// Reached only when splitting leaves no segments, for example a path made only of
		// separators.
		return null;
	}

	private IReadOnlyArray<string> GetNativePaths(IReadOnlyArray<string> paths, IMediaRegistrar registrar)
	{
		var nativePaths = new List<string>();

		foreach (string path in paths)
		{
			AddNativePaths(path, nativePaths, registrar);
		}

		return nativePaths.AsReadOnlyArray();
	}

	private void AddNativePaths(string path, List<string> nativePaths, IMediaRegistrar registrar)
	{
		try
		{
			// A transcript source is skipped whole, and so is its folder contents.
			if (PathHelper.IsValidTranscriptImportSource(path))
			{
				return;
			}

			if (CommandContext.FileManager.IsFile(path))
			{
				bool add = !registrar.IsValidRegistrationFilePath(path);

				// Always skip hidden or extensionless files
				if (add && Path.GetFileName(path).StartsWith("."))
				{
					add = false;
				}

				if (add && string.IsNullOrWhiteSpace(Path.GetExtension(path)))
				{
					add = false;
				}

				var attributes = new DirectoryInfo(path).Attributes;
				var hidden = attributes.HasFlag(FileAttributes.Hidden);

				if (add && !hidden)
				{
					nativePaths.Add(path);
				}
			}
			else if (CommandContext.FileManager.IsFolder(path))
			{
				// Skip hidden folders
				var attributes = new DirectoryInfo(path).Attributes;
				var hidden = attributes.HasFlag(FileAttributes.Hidden);

				if (!Path.GetFileName(path).StartsWith(".") && !hidden)
				{
					foreach (string entry in System.IO.Directory.EnumerateFileSystemEntries(path))
					{
						AddNativePaths(entry, nativePaths, registrar);
					}
				}
			}
		}
		catch (Exception ex)
		{
			Log.Warning(ex.Message, LogAspect.MediaRegistration, ex.ToString());
		}
	}
	
	/// <summary>
	/// Resolved on first use, which is the first notebook created.
	/// </summary>
	private IDataContext DataContext => _dataContext.Value;
	
	private readonly Func<ICaseContext, IMediaRegistrationViewModel> _mediaRegistrationModelFactory;
	private readonly Lazy<IDataContext> _dataContext;
}
