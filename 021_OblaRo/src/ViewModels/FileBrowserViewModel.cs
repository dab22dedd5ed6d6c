/*
 * Drives a two-pane file browser: a folder tree under TreeRoot and a file list, FileNodes, showing
 * the contents of the last selected folder. Selecting a folder calls UpdateActivePath, which loads
 * a shallow clone of that folder's item in a cancelable operation and fills FileNodes only if that
 * run was not cancelled. Reload rebuilds the tree, keeps which items were expanded, and exposes
 * its progress through _reloadTcs, which SelectFolderPath awaits before looking up a path.
 * BeginLoad counts overlapping loads under SyncLock, so IsLoading stays true until the last one
 * ends. List selection drives CanAddSelectedPaths, and AddSelectedPaths repeats that check before
 * running RegisterMedia.
 */
using System.Linq;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.Utils;

namespace OblaRo.ViewModels;

[ServiceRegistration( CreationPolicy.Singleton, typeof( IFileBrowserViewModel ) )]
public class FileBrowserViewModel: TreeViewModelBase<IFilesystemRootViewModel, IFilesystemItem, IFilesystemItemViewModel, IFilesystemItem>, IFileBrowserViewModel
{
	#region construction
	public FileBrowserViewModel( IFileBrowserContext treeContext ): base( treeContext )
	{
		DisplayName = "Files";

		// FileNodes starts bound to the tree root, and UpdateActivePath replaces it with a list
		// for the selected node.
		FileNodes = new( TreeRoot );
		SelectedFileNodes = [];
		SelectedFileNodes.ItemsChanged += HandleSelectedFileItemsChanged;
		IsFolderTreeVisible = true;
		
		this.SetViewSynchronizationEnabled( FileNodes, true );
		this.SetViewSynchronizationEnabled( SelectedFileNodes, true );
	}
	#endregion

	#region event handling
	public void HandleFileListMouseDoubleClick()
	{
		try
		{
			// Only the first selected entry counts, and only when it is a folder, so
			// double-clicking a file does nothing here.
			if( SelectedFileNodes.ReadOnly.FirstOrDefault()?.Item is { IsFolder: true } folderItem )
				SelectFolderPath( folderItem.Path ).HandleFaulted();
		}
		catch( Exception x )
		{
			Log.Handle( x );
		}
	}

	public void AddSelectedPaths()
	{
		// Entries whose item has no path are dropped, and if none are left nothing happens.
		var selectedPaths = SelectedFileNodes.ReadOnly.Select( i => ( i.Item as IHasPath )?.Path ).WhereNotNull().ToReadOnly();

		if( selectedPaths.Count == 0 )
			return;

		// Without an open case nothing is registered, and the held context is released by the
		// using block below.
		if( !ViewModelContext.Case.TryHold( out var caseContext ) )
			return;

		using( caseContext )
		{
			bool hasMedia = caseContext.MediaRegistrar.HasValidMediaRegistrationPath( selectedPaths );
			bool hasTranscripts = PathHelper.HasValidTranscriptImportSource( selectedPaths );

			// Registration needs either a valid media path or a valid transcript source, the same
			// rule HandleSelectedFileItemsChanged uses for CanAddSelectedPaths.
			if( !hasMedia && !hasTranscripts )
				return;

			RegisterMediaParameter parameter = new( selectedPaths );
			Commands.RegisterMedia.Execute( parameter ).HandleFaulted();
		}
	}

	public void HandleRefreshClick()
	{
		try
		{
			// Cached children of each top-level node's item are cleared before the tree is
			// rebuilt.
			foreach( var node in TreeItems )
				node.Item?.ClearChildren();

			Reload().HandleFaulted();
		}
		catch( Exception x )
		{
			Log.Handle( x );
		}
	}

	public void HandlePathUpClick()
	{
		try
		{
			// The last selected descendant is taken as the current folder, and its parent is
			// selected only when it is a filesystem node.
			if( TreeItems.SelectedDescendants.LastOrDefault()?.Parent is IFilesystemItemViewModel folderNode )
				SelectFolder( folderNode );
		}
		catch( Exception x )
		{
			Log.Handle( x );
		}
	}
	#endregion

	#region tree building
	public bool IsLoading
	{
		get;
		private set => Notifier.SetProperty( ref field, value );
	}

	public bool IsLoadingDelayed
	{
		get;
		private set => Notifier.SetProperty( ref field, value );
	}

	public async Task Reload()
	{
		using var x = BeginLoad();

		TaskCompletionSource? tcs;

		// Any pending reload's completion source is cancelled and replaced under the lock, so
		// SelectFolderPath waiters move on to the newest one. For two quick refreshes, the first
		// source ends cancelled and the second completes.
		using( TimedLocker.Lock( SyncLock ) )
		{
			tcs = _reloadTcs;
			tcs?.TrySetCanceled();
			tcs = new();
			_reloadTcs = tcs;
		}

		try
		{
			var selectedNodes = TreeItems.SelectedDescendants.LastOrDefault().AsReadOnlyArrayOfWhereNotNull();

			// Expansion is remembered by filesystem item rather than by node, because
			// ClearChildren and Refresh replace the nodes and the new ones are matched by item
			// equality.
			var expandedItems = new HashSet<IFilesystemItem>( TreeItems.Descendants.Where( n => n.IsExpanded ).Select( n => n.Item as IFilesystemItem ).WhereNotNull() );
			TreeRoot.ClearChildren();
			await TreeRoot.Refresh();

			foreach( var node in TreeItems.Descendants )
				node.IsExpanded = expandedItems.Contains( node.Item );

			FileNodes?.ClearAll();
			
			tcs.TrySetResult();
		}
		catch( OperationCanceledException )
		{
			// Cancellation completes the source as cancelled and is rethrown to the caller.
			tcs.TrySetCanceled();
			throw;
		}
		catch( Exception ex )
		{
			// Other failures are logged rather than rethrown, and the source is faulted so waiting
			// lookups resume.
			tcs.TrySetException( ex );
			Log.Handle( ex );
		}
	}

	protected async Task<IFilesystemItemViewModel?> SelectFolderPath( string? path, bool expand = false )
	{
		if( path is null )
			return null;

		// Waits for the latest reload so the path is looked up in the rebuilt tree. A reload that
		// was superseded is followed by waiting on the newer one, and a failed one does not block.
		var reloadTask = _reloadTcs?.Task;
		while( reloadTask is not null )
		{
			try
			{
				await reloadTask;
			}
			catch( Exception )
			{
			}

			var latestTask = _reloadTcs?.Task;
			if( latestTask == reloadTask )
				break;

			reloadTask = latestTask;
		}

		// The loading scope starts only after the reload wait, so that wait is not counted as
		// loading.
		using( BeginLoad() )
		{
			var node = await TreeRoot.ExpandPath( path );

			if( node is null )
			{
				Log.Info( $"Unable to locate path: '{path}'" );
				return null;
			}

			SelectFolder( node );

			if( expand )
				node.IsExpanded = true;

			return node;
		}
	}

	protected void SelectFolder( IFilesystemItemViewModel node )
	{
		TreeRoot.SetSelection( ReadOnlyArray.AsReadOnlyArrayOf( node ) );
	}

	protected override void OnSelectionChanged()
	{
		using( BeginNotifySuspensionScope( false ) )
		{
			base.OnSelectionChanged();

			UpdateActivePath().HandleFaulted();
		}
	}

	protected override void OnViewAppeared()
	{
		base.OnViewAppeared();

		UpdateActivePath().HandleFaulted();
	}

	protected async Task UpdateActivePath()
	{
		using var x = BeginLoad();

		IFilesystemItem? item;

		var node = TreeItems.SelectedDescendants.LastOrDefault();

		item = node?.Item;

		if( item is null )
			return;

		// The old selection and file list are dropped before loading, so the previous folder's
		// files are not shown while the new one loads.
		SelectedFileNodes.Clear();
		FileNodes = new( node );
		OnPropertyChanged( nameof(HasFileNodes) );

		try
		{
			// cancelPrior cancels any earlier folder load, and the IsCancellationRequested check
			// keeps a superseded run from writing its results.
			using var token = ViewModelContext.LoadFilesOp.CreateToken( cancelPrior: true );
			await token.Run( async s =>
			{
				s.Message = $"Loading '{item.DisplayName}'...";

				// Contents are loaded into a shallow clone, not into the item held by the tree
				// node.
				item = item.Clone( deepCopy: false );

				await item.LoadContents( includeFolders: true, includeFiles: true, s );

				var items = item.Children;

				if( !token.IsCancellationRequested )
				{
					ActiveFolderNode = node;
					FileNodes.SetItems( items, s );
					OnPropertyChanged( nameof(HasFileNodes) );
				}
			} );
		}
		catch( OperationCanceledException )
		{
		}
	}

	/// <summary>
	/// Returns a scope whose disposal ends one load. For two overlapping loads, _loadCount goes
	/// 0→1→2 with IsLoading true; disposing one gives 1 and both flags stay; disposing the other
	/// gives 0 and clears both flags.
	/// </summary>
	private DeferredAction BeginLoad()
	{
		using( TimedLocker.Lock( SyncLock ) )
		{
			if( _loadCount == 0 )
				IsLoadingDelayed = false;

			_loadCount++;

			IsLoading = true;
		}

		Task.Run( async () =>
		{
			// IsLoadingDelayed turns on only if some load is still running 500 ms after this load
			// began.
			await Task.Delay( 500 );

			using( TimedLocker.Lock( SyncLock ) )
			{
				if( IsLoading )
					IsLoadingDelayed = true;
			}
		} ).HandleFaulted();

		return new( () =>
		{
			using( TimedLocker.Lock( SyncLock ) )
			{
				_loadCount--;

				if( _loadCount == 0 )
				{
					IsLoadingDelayed = false;
					IsLoading = false;
				}
			}
		} );
	}

	protected override async Task OnCaseOpened( CaseOpenedMessage msg )
	{
		await base.OnCaseOpened( msg );

		// When a case opens, its case folder is selected and expanded in the tree.
		if( ViewModelContext.Case.TryHold( out var caseContext ) )
		{
			using( caseContext )
				await SelectFolderPath( caseContext.CasePaths.CaseFolder, expand: true );
		}
	}
	#endregion

	#region properties
	public bool HasParentNode => ActiveFolderNode?.Parent?.Item is not null;

	public bool HasActiveFolderNode => ActiveFolderNode is not null;

	public bool IsFolderTreeVisible
	{
		// Visibility is derived from width alone. Setting true restores 300 only when the width is
		// below 10, so a wider width chosen earlier is kept.
		get => FolderTreeWidth > 10;
		set
		{
			if( value && FolderTreeWidth < 10 )
				FolderTreeWidth = 300;
			else if( !value )
				FolderTreeWidth = 0;
		}
	}

	public double FolderTreeWidth
	{
		get;
		set
		{
			// NaN widths are ignored, and the last width stays.
			if( double.IsNaN( value ) )
				return;

			// SetProperty reports false when the value is unchanged, so no extra notifications are
			// raised then.
			if( !Notifier.SetProperty( ref field, value ) )
				return;

			OnPropertyChanged( nameof(IsFolderTreeVisible) );
			OnPropertyChanged( nameof(FolderTreeWidth) );
		}
	}

	public new FilesystemItemViewModelList TreeItems => (FilesystemItemViewModelList)base.TreeItems;

	public FilesystemItemViewModelList? FileNodes
	{
		get;
		set => Notifier.SetProperty( ref field, value );
	}

	public ObservableList<IFilesystemItemViewModel> SelectedFileNodes { get; }

	public IFilesystemItemViewModel? ActiveFolderNode
	{
		get;
		set
		{
			if( !Notifier.SetProperty( ref field, value ) )
				return;

			OnPropertyChanged( nameof(HasParentNode) );
			OnPropertyChanged( nameof(HasActiveFolderNode) );
			OnPropertyChanged( nameof(ActiveFolderNode) );
		}
	}

	public bool HasFileNodes => FileNodes?.Count > 0;

	public new IFileBrowserContext ViewModelContext => (IFileBrowserContext)base.ViewModelContext;

	public bool CanAddSelectedPaths
	{
		get;
		set => Notifier.SetProperty( ref field, value );
	}

	public override bool IsInputFocusable => true;

	private void HandleSelectedFileItemsChanged( object? sender, CollectionChangeEventArgs<IFilesystemItemViewModel> e )
	{
		// Recomputed on every selection change, with the same filtering and validity rule as
		// AddSelectedPaths.
		var selectedPaths = SelectedFileNodes.ReadOnly.Select( i => ( i.Item as IHasPath )?.Path ).WhereNotNull().ToReadOnly();

		if( selectedPaths.Count == 0 )
		{
			CanAddSelectedPaths = false;
			return;
		}

		if( !ViewModelContext.Case.TryHold( out var caseContext ) )
		{
			CanAddSelectedPaths = false;
			return;
		}

		using( caseContext )
			CanAddSelectedPaths = caseContext.MediaRegistrar.HasValidMediaRegistrationPath( selectedPaths ) || PathHelper.HasValidTranscriptImportSource( selectedPaths );
	}
	#endregion

	#region fields
	private TaskCompletionSource? _reloadTcs;
	private int _loadCount;
	#endregion
}
