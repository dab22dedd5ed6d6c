/*
 * Root of the folder tree: it shows folders only, its children come from FilesystemRoot, and each
 * child is set to auto-expand. ExpandPath locates the node for a path, or creates the missing
 * ancestor nodes one level at a time from the root downward, and then expands every ancestor.
 * After adding children, FindOrCreateNode polls for the final node up to six times, 100 ms apart.
 * FindNode matches nodes by item equivalence, not by reference.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.ViewModels;

[ServiceRegistration( CreationPolicy.PerDependency, typeof( IFilesystemRootViewModel ) )]
public class FilesystemRootViewModel: FilesystemItemViewModel, IFilesystemRootViewModel
{
	#region construction
	public FilesystemRootViewModel( IFileBrowserContext treeContext, IMediaContext mediaContext, ITreeItemContext treeItemContext )
		: base( treeContext, mediaContext, treeItemContext )
	{
		ShowFiles = false;
		ShowFolders = true;

		AutoLoadRoot = true;
	}
	#endregion

	#region tree building
	public async Task<IFilesystemItemViewModel?> ExpandPath( string path )
	{
		var node = await FindOrCreateNode( path );

		if( node is null )
			return null;

		await Task.Delay( 100 );

		ExpandToNode( node );

		await Task.Delay( 100 );

		return node;
	}

	protected override Task<IReadOnlyArray<IFilesystemItem>> GetChildItems( IExecutionStatus status )
		=> Task.FromResult( FilesystemRoot.AsReadOnlyArrayOf() );
	#endregion

	#region initialization
	public override void InitializeChild( FilesystemItemViewModel child, IFilesystemItem item )
	{
		base.InitializeChild( child, item );

		child.AutoExpand = true;
	}
	#endregion

	#region private
	private async Task<FilesystemItemViewModel?> FindOrCreateNode( string path )
	{
		var node = FindNode( path );

		if( node is not null )
			return node;

		try
		{
			using var x = TreeContext.LoadOp.CreateToken();
			return await x.Run( async s =>
			{
				// An unloaded root is reloaded first so the top-level nodes exist before they are
				// searched.
				if( ChildCount == 0 )
					await Reload( s );

				IFilesystemItem? item = TreeContext.CreateFilesystemItem( path );

				List<IFilesystemItem> items = [];

				// Walks up from the path's item with FindParent, stopping at the root or at a null
				// parent, then reverses. For root/a/b the walk gives [b, a], which becomes [a, b].
				for( var i = item; !i?.IsEquivalent( FilesystemRoot ) == true; i = i.FindParent() )
					items.Add( i );

				items.Reverse();

				var parent = FilesystemRoot;
				node = this;

				foreach( var i in items )
				{
					// At each level the node whose item matches the current parent gets the next
					// item as a child, and the parent then moves one level down.
					node = node.FindChildren<FilesystemItemViewModel>( d => d.Item?.IsEquivalent( parent ) == true ).FirstOrDefault();

					if( node is null )
					{
						Log.Info( "Unable to find parent node in browser tree." );
						return null;
					}

					await node.AddItemChild( i, s );

					parent = i;
				}

				// The do-while runs with tries values 5, 4, 3, 2, 1 and 0, so the node is looked
				// up at most six times.
				int tries = 5;

				do
				{
					await Task.Delay( 100 );

					node = FindNode( parent );

					if( node is not null )
						break;
				}
				while( --tries >= 0 );

				if( node is null )
					Log.Info( "Unable to expand the file browser tree." );

				return node;
			} );
		}
		catch( OperationCanceledException )
		{
		}

		return null;
	}

	private void ExpandToNode( FilesystemItemViewModel node )
	{
		// Ancestors are expanded from the topmost down, then the node itself.
		foreach( var n in node.FindAncestors<FilesystemItemViewModel>().Reverse().ToArray() )
			n.IsExpanded = true;

		node.IsExpanded = true;
	}

	private FilesystemItemViewModel? FindNode( string path, FilesystemItemViewModel? searchRoot = null )
		=> FindNode( TreeContext.CreateFilesystemItem( path ), searchRoot );

	private FilesystemItemViewModel? FindNode( IFilesystemItem? item, FilesystemItemViewModel? searchRoot = null )
	{
		if( item is null )
			return null;

		searchRoot ??= this;

		return searchRoot.FindRelations<FilesystemItemViewModel>( n => item.IsEquivalent( n.Item ) ).FirstOrDefault();
	}
	#endregion
}
