/*
 * Child lists whose items point back to their owner: ChildList sets Parent to the owner on added
 * items and clears it on removed ones. DescendantList also keeps Descendants, a flat view of the
 * children followed by what lies under each child. It is rebuilt after each change and whenever a
 * hooked child reports its own collection changed, and a rebuild that alters the sequence raises
 * DescendantCollectionChanged with the difference, then a property change.
 */
namespace OblaRo.Collections;

public class DescendantList<TOwner, TChild, TDescendant> : ChildList<TOwner, TChild>
	where TOwner : class, IParent
	where TChild : class, TDescendant
	where TDescendant : class, IChild
{
	private IReadOnlyArray<TDescendant> _descendants = ReadOnlyArray<TDescendant>.Empty;

	public DescendantList( TOwner owner ) : base( owner )
	{
	}

	public DescendantList( TOwner owner, Func<IndexedList<TChild>, ListIndex<TChild>> indexFactory ) : base( owner, indexFactory )
	{
	}
	
	protected DescendantList()
	{
	}
	
	protected DescendantList( Func<IndexedList<TChild>, ListIndex<TChild>> indexFactory ) : base( indexFactory )
	{
	}
	
	protected virtual void RebuildDescendants( IReadOnlyArray<TChild> children )
	{
		// Slot 0 holds the children themselves and slot n what lies under the n-th child; with two
		// children where only the first has three descendants, the view holds 2 + 3 + 0 = 5 items.
		var items = new IReadOnlyArray<TDescendant>[children.Count + 1];
		items[0] = children;
		var index = 0;

		foreach( var child in children )
		{
			index += 1;

			if( !child.HasChildren )
			{
				items[index] = ReadOnlyArray<TDescendant>.Empty;
				continue;
			}
			// IAncestor is tried before IParent because its Descendants reach every level below
			// the child, while Children covers only one level.
			if( child is IAncestor<TDescendant> ancestor )
			{
				items[index] = ancestor.Descendants;
				continue;
			}
			if( child is IParent<TDescendant> parent )
			{
				items[index] = parent.Children;
				continue;
			}
		}

		Descendants = new CompositeReadOnlyArray<TDescendant>( items );
	}

	protected virtual void OnBeginChangingOverride( ICollectionBuilder<TChild> items )
	{
	}

	protected virtual void OnEndChangingOverride( ICollectionChanges<TChild> changes )
	{
	}

	protected virtual void OnCollectionChangedOverride( ICollectionChanges<TChild> changes )
	{
	}


	protected sealed override void OnBeginChanging( ICollectionBuilder<TChild> items )
	{
		OnBeginChangingOverride( items );
	}

	protected sealed override void OnEndChanging( ICollectionChanges<TChild> changes )
	{
		// Paired with RemoveSuspension in OnCollectionChanged; parent links, event wiring and the
		// Descendants rebuild all run while it is held.
		Notifier.AddSuspension();
		
		base.OnEndChanging( changes );

		// Each added child's change event is hooked so a change anywhere below it rebuilds this
		// view; removed children are unhooked below so they stop triggering rebuilds.
		foreach( var item in changes.Added )
		{
			if( item is IAncestor ancestor )
				ancestor.DescendantCollectionChanged += HandleItemDescendantsChanged;
			else if( item is IParent parent )
				parent.ChildCollectionChanged += HandleItemDescendantsChanged;
		}

		foreach( var item in changes.Removed )
		{
			if( item is IAncestor ancestor )
				ancestor.DescendantCollectionChanged -= HandleItemDescendantsChanged;
			else if( item is IParent parent )
				parent.ChildCollectionChanged -= HandleItemDescendantsChanged;
		}

		RebuildDescendants( ReadOnly );
		OnEndChangingOverride( changes );
	}

	protected sealed override void OnCollectionChanged( ICollectionChanges<TChild> changes )
	{
		Notifier.RemoveSuspension();
		OnCollectionChangedOverride( changes );
		base.OnCollectionChanged( changes );
	}

	public event EventHandler<CollectionChangeEventArgs<TDescendant>>? DescendantCollectionChanged;
	
	public IReadOnlyArray<TDescendant> Descendants
	{
		get
		{
			return _descendants;
		}
		private set
		{
			var oldArray = _descendants;

			// An equal sequence in the same order raises nothing, so rebuilds set off by child
			// events that change nothing stay quiet.
			if( value.SequenceEqual( oldArray ) )
				return;
			// If Notifier declines the set, no change events follow.
			if( !Notifier.SetProperty( ref _descendants, value, out var setArray, suppressPropertyChanged: false ) )
				return;

			var changes = CollectionChanges.CreateFromDifference( value, oldArray );
			
			OnDescendantCollectionChanged( changes );
			Notifier.RaiseEvent( DescendantCollectionChanged, CollectionChangeEventArgs.Create( changes ) );
			OnPropertyChanged( nameof( Descendants ) );
		}
	}

	protected virtual void OnDescendantCollectionChanged( ICollectionChanges<TDescendant> changes )
	{
	}

	/// <summary>
	/// The whole view is rebuilt from the current children instead of patching only the part that
	/// changed.
	/// </summary>
	void HandleItemDescendantsChanged( object? sender, CollectionChangeEventArgs e )
	{
		RebuildDescendants( ReadOnly );
	}
}

/// <summary>
/// For trees whose nodes both own and are children of the same type.
/// </summary>
public class ChildList<TItem> : ChildList<TItem, TItem>
	where TItem : class, IParent, IChild
{
	public ChildList( TItem owner ) : base( owner )
	{
	}
	
	public ChildList( TItem owner, Func<IndexedList<TItem>, ListIndex<TItem>> indexFactory ) : base( owner, indexFactory )
	{
	}
	
	protected ChildList()
	{
	}
	
	protected ChildList( Func<IndexedList<TItem>, ListIndex<TItem>> indexFactory ) : base( indexFactory )
	{
	}
}

public class ChildList<TOwner, TChild> : ObservableList<TChild>, IHasOwner<TOwner>
	where TOwner : class, IParent
	where TChild : class, IChild
{
	public ChildList( TOwner owner )
	{
		Owner = owner;
	}

	/// <summary>
	/// Chains to the index-factory constructor, then sets Owner; the protected constructors leave
	/// Owner null.
	/// </summary>
	public ChildList( TOwner owner, Func<IndexedList<TChild>, ListIndex<TChild>> indexFactory ) : this( indexFactory )
	{
		Owner = owner;
	}
	
	protected ChildList()
	{
	}
	
	protected ChildList( Func<IndexedList<TChild>, ListIndex<TChild>> indexFactory ) : base( indexFactory )
	{
	}

	protected override void OnEndChanging( ICollectionChanges<TChild> items )
	{
		base.OnEndChanging( items );

		// Removed items are released only if still parented here, so an item already moved to
		// another owner keeps it; items not implementing IChild<TOwner> are left untouched.
		foreach( var item in items.Removed.OfType<IChild<TOwner>>() )
		{
			if( ReferenceEquals( item.Parent, Owner ) )
				item.Parent = null;
		}

		foreach( var item in items.Added.OfType<IChild<TOwner>>() )
		{
			item.Parent = Owner;
		}
	}

	object? IHasOwner.Owner => Owner;
	
	public TOwner Owner { get; }
}
