using OblaRo.Drawing.Animation;
using OblaRo.Drawing.Shapes;

namespace OblaRo.Drawing;

/// <summary>
/// Represents a root for drawing operations.
/// </summary>
/// <remarks>
/// A <see cref="Canvas"/> is a unique, root-level class for a <see cref="Drawing"/>.
/// It is the container for all drawings, and the only drawing that can be the root
/// of any drawing tree.
///
/// </remarks>
public class Canvas : DrawingContainer, ICanvas
{	
	/// <summary>
	/// The constructor subscribes to resolution changes, then creates the child list, which starts
	/// out holding a MediaContainer, and then fits the shape.
	/// </summary>
	public Canvas(ICanvasContext canvasContext)
		: base(canvasContext)
	{
		// The subscription handle is kept in a field for the lifetime of the canvas.
		_canvasContextResolutionChangedSubscription = canvasContext.WeakSubscribe<ICanvasContext, ValueChangeEventArgs<SizeI>>("ResolutionChanged", HandleCanvasResolutionChanged);

		// force child list creation so these hook into the MediaContainer
		var childrenInternal = Children;

		// ResetShape is sealed, so this call from the constructor always runs the Canvas version,
		// never an override in a derived class.
		ResetShape();
	}


	/// <summary>
	/// Each audiovisual drawing in the clone is replaced by a copy that has its own deep-cloned
	/// media. That copy is loaded before it enters the tree.
	/// </summary>
	public virtual async Task<ReferenceHoldingList<Canvas>> CloneWithReference(CancellationToken token = default)
	{
		var result = new ReferenceHoldingList<Canvas>();

		var mediaList = Children.DescendantMedia;

		var sharedMedia = new List<IReferenceCounterAsync>();
        try
		{
            // reference media that's in the tree.
            // this is so asynced missing brushes' media isn't changed to pending/unloaded state while it's running/loading
            token.ThrowIfCancellationRequested();
            foreach (var item in mediaList)
			{
				await item.AddReference(token);
				// Media is recorded only after AddReference completes, so the finally block
				// releases exactly the references that were taken, even after cancellation or
				// failure.
				sharedMedia.Add(item);
			}

			// Timeline and state are not copied for the canvas itself. They are copied below for
			// each replaced audiovisual drawing.
			var cloned = (Canvas)Clone(assignNewId: false, doNotIncludeChildren: false, doNotIncludeMedia: false, deepCopy: true);
			result.Add(cloned);

			// references to any AudiovisualDrawings should not be copied to clones or captured by the clone
			// because clone will invoke a component load for each AV media, while this canvas may still have
			// AVs checked out in playback, causing a conflict.

			var clonedChildrenAvDrawings = cloned.Children.DescendantMediaDrawings;
			for (int i = 0; i < clonedChildrenAvDrawings.Count; i++)
			{
				// not all descendants are media brushes, so
				// enumerate through everything and ignore non-media brushes.
				var cloneAv = clonedChildrenAvDrawings[i] as AudiovisualDrawing;
				if (cloneAv is null)
					continue;

				var media = cloneAv.GetFill() as MediaBrush;
				if (media is null)
					continue;

				// not all brushes' media are AV
				if (media.Media is not IAudiovisualMedia mediaAV)
					continue;

				// clone the av
				var clonedMediaAV = mediaAV.Clone(deepCopy: true);
				await clonedMediaAV.AddReference(token);
				sharedMedia.Add(clonedMediaAV);

				// clone and replace the existing drawing's brushes' media
				var newClonedAv = (AudiovisualDrawing)cloneAv.Clone(assignNewId: false, doNotIncludeChildren: false, doNotIncludeMedia: true, deepCopy: false);
				// prevent changes to newClonedAv before all brushes and av's are computed
				using (newClonedAv.BeginNotifySynchronizationScope())
				{
					var clonedMediaBrush = media.Clone(clonedMediaAV);
					if (!(clonedMediaBrush.Media?.IsLoaded ?? false))
					{
						Log.Warning("Cloned brush media isn't loaded!");
					}
					newClonedAv.SetFill(clonedMediaBrush);

					// clear cloned from original before loading the clone, prevents
					// the cloned HRH from being unloaded when the original HRH references go away
					cloneAv.Style.Fill = null;
					if (!(clonedMediaBrush.Media?.IsLoaded ?? false))
					{
						Log.Warning("Cloned brush media isn't loaded after assigned!");
					}
					await newClonedAv.DoWithReferences(async d =>
					{
						// The parent is read inside the callback, before ReplaceFirst puts the new
						// drawing in the old one's place.
						var parent = cloneAv.Parent!;

						await d.LoadSource(CanvasContext, token);

                        // The swap happens only after LoadSource completes, so the tree gets the
                        // new drawing with its source already loaded. If loading throws, the swap
                        // is skipped.
                        parent.Children.ReplaceFirst(cloneAv, newClonedAv);
                    }, token);
				}
			}
		}
		finally
		{
			// release references taken on any media in the cloning process
			// because the clone process/load of clone might not happen before
			// this function returns (depending on cancellation status and state).
			foreach (var item in sharedMedia)
			{
				await item.RemoveReference();
			}
			sharedMedia.Clear();
		}
		return result;
	}


    /// <summary>
    /// A new Rectangle is used only when there is no Shape. If the shape can't fit the context
    /// size, Shape is left unchanged and false is returned.
    /// </summary>
    public sealed override bool ResetShape()
	{
		Shape shape = Shape ?? new Rectangle();

		if (!shape.FitWithinBounds(new Extent(CanvasContext.Size)))
		{
			return false;
		}
		Shape = shape;
		return true;
	}

	public override CanvasDrawing CloneEmpty()
	{
		return new Canvas(CanvasContext);
	}

	protected override DrawingChildList CreateChildList()
	{
		return new CanvasChildList(this);
	}

	protected override Layout CreateDefaultLayout() => new RootLayout(CanvasContext);

	/// <summary>
	/// The canvas is always the root, so being given a parent is an error.
	/// </summary>
	protected override void BindParent(CanvasDrawing parent)
	{
		Guard.ThrowUnexpected();
	}

	protected override void UnbindParent(CanvasDrawing parent)
	{
		Guard.ThrowUnexpected();
	}

	public event EventHandler ActivePaneChanged;

	public virtual MediaContainer MediaContainer => ((CanvasChildList)Children).MediaContainer;

	public MediaPane? ActivePane => MediaContainer?.ActivePane;

	/// <summary>
	/// The canvas is its own canvas, so there is nothing to bind.
	/// </summary>
	protected override void BindCanvas(Canvas canvas)
	{
	}

	protected override void UnbindCanvas(Canvas canvas)
	{
	}

	/// <summary>
	/// Transforms are refreshed when the first reference is taken, so the canvas starts from the
	/// current resolution.
	/// </summary>
	protected override void OnFirstReferenceAdded(CancellationToken token)
	{
		base.OnFirstReferenceAdded(token);
		OnPresentationResolutionChanged();
	}

	protected override void OnLastReferenceRemoved()
	{
		base.OnLastReferenceRemoved();
		// Children are cleared once no references remain.
		Clear();
	}

	protected void RaiseActivePaneChanged() => Notifier.RaiseEvent(ActivePaneChanged);

	private void OnPresentationResolutionChanged()
	{
		UpdateTransforms();
	}

	private void HandleCanvasResolutionChanged(object sender, ValueChangeEventArgs<SizeI> e)
	{
		OnPresentationResolutionChanged();
	}
	public static Canvas Create(IReadOnlyArray<MediaPane> panes, ICanvasContext canvasContext)
	{
		Canvas canvas = new Canvas(canvasContext);
		canvas.MediaContainer.Panes.ResetPanes(panes);
		return canvas;
	}

	public ITimeline Timeline => Children.Timeline;

	protected readonly IDisposable _canvasContextResolutionChangedSubscription;

	public new ICanvasContext CanvasContext => base.CanvasContext;

	class CanvasChildList : DrawingChildList
	{
		public CanvasChildList(Canvas owner)
			: base(owner)
		{
			Add(new MediaContainer(Owner.CanvasContext));
		}

		/// <summary>
		/// After any change the list holds a MediaContainer. The first one among the new items is
		/// adopted, or a new one is made if there is none, and the old container is removed.
		/// </summary>
		protected override void OnBeginChangingOverride(ICollectionBuilder<CanvasDrawing> items)
		{
			base.OnBeginChangingOverride(items);

			MediaContainer? mediaContainer = items.OfType<MediaContainer>().FirstOrDefault();
			
			var oldMediaContainer = MediaContainer;
			if(mediaContainer != oldMediaContainer || oldMediaContainer == null) {
				if (mediaContainer == null) {
					mediaContainer = new MediaContainer(Owner.CanvasContext);
				}

				MediaContainer = mediaContainer;
				Owner.RaiseActivePaneChanged();

				if(oldMediaContainer != null)
					items.Remove(oldMediaContainer);

				items.Add(mediaContainer);
			}
		}

		private void HandleActivePaneChanged(object sender, EventArgs e)
		{
			Owner.RaiseActivePaneChanged();
		}

		MediaContainer _mediaContainer;

		public MediaContainer MediaContainer
		{
			get => _mediaContainer;
			private set
			{
				var oldMediaContainer = _mediaContainer;
				// If SetProperty reports no change, the handlers are left as they are.
				if (!Notifier.SetProperty(ref _mediaContainer, value))
					return;

				// The handler moves from the old container to the new one, so only the current
				// container's ActivePaneChanged reaches the canvas.
				if (oldMediaContainer != null)
				{
					oldMediaContainer.ActivePaneChanged -= HandleActivePaneChanged;
				}

				if (value != null)
				{
					value.ActivePaneChanged += HandleActivePaneChanged;
				}

				Owner.RaiseActivePaneChanged();
				OnPropertyChanged();
			}
		}

		public new Canvas Owner => (Canvas)base.Owner;
	}
}
