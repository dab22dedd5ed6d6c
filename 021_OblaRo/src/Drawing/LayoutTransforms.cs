/*
 * Tracks a drawing's layout size and its transforms to parent, canvas and resolution space, and
 * raises Changing and Changed events when they move. Update is the only writer of LayoutSize and
 * ToParent, and it only marks the derived transforms stale. ToCanvas and ToResolution are computed
 * lazily on read: ToCanvas combines ToParent with the parent's ToCanvas, and ToResolution adds the
 * canvas's ToParent on top. Each result is cached with the inputs it was built from, and a dirty
 * flag or an input mismatch triggers a recompute under SyncLock.
 */
using System.Diagnostics.CodeAnalysis;
using OblaRo.Spatial;

namespace OblaRo.Drawing;

public class LayoutTransforms : ObservableObject, ILayoutTransforms
{
	public event EventHandler? TransformToParentChanging;
	public event EventHandler? TransformToParentChanged;
	public event EventHandler? TransformToParentChangedRx;

	public event EventHandler? TransformToCanvasChanging;
	public event EventHandler? TransformToCanvasChanged;

	public event EventHandler? TransformToResolutionChanging;
	public event EventHandler? TransformToResolutionChanged;

	public LayoutTransforms(CanvasDrawing drawing)
	{
		Drawing = drawing;
	}

	/// <summary>
	/// Computes the composite transform from a specified canvas position to the display surface
	/// </summary>
	/// <param name="toScreen">Supplies an additional transform that is applied last.</param>
	/// <param name="includeResolutionTransform">When true uses the canvas' transformation to its parent, otherwise identity is assumed.</param>
	public IScaleTranslateMatrix ToScreen(ICanTransformToScreen? toScreen, bool includeResolutionTransform = false)
	{
		// The canvas's ToParent acts as the resolution step; without a canvas, or when not
		// requested, identity is used.
		var resolutionTransform = includeResolutionTransform
			? Drawing?.Canvas?.Transforms.ToParent ?? ScaleTranslateMatrix.Identity
			: ScaleTranslateMatrix.Identity;

		var result = ToCanvas.Apply(resolutionTransform).Apply(toScreen?.TransformToScreen ?? ScaleTranslateMatrix.Identity);

		Validate(result);

		return result;
	}

	public LayoutTransformChanges Update(Size layoutSize, IScaleTranslateMatrix transformToParent)
	{
		var didLayoutSizeChange = !LayoutSize.IsEquivalent(layoutSize);
		var didParentChange = !ToParent.IsEquivalent(transformToParent);
		// A parent change always implies a canvas change, which implies a resolution change, so
		// moving ToParent alone reports three changes; reading the Has properties can also set the
		// dirty flags.
		var didCanvasChange = didParentChange || HasParentToCanvasChanged;
		var didResolutionChange = didCanvasChange || HasCanvasToRootChanged;

		if (didLayoutSizeChange || didParentChange || didCanvasChange || didResolutionChange)
			using (TimedLocker.Lock(SyncLock, true))
			{
				if (didLayoutSizeChange)
					LayoutSize = layoutSize;

				if (didParentChange)
					ToParent = transformToParent;

				if (didCanvasChange)
					_hasToCanvasChanged = true;

				if (didResolutionChange)
					_hasToResolutionChanged = true;
			}

		// All Changing events are raised inside one notify scope before any Changed event; a
		// change of layout size alone raises nothing and shows only in the result.
		if (didParentChange || didCanvasChange || didResolutionChange)
		{
			using (BeginNotifySynchronizationScope())
			{
				if (didParentChange)
					Notifier.RaiseEvent(TransformToParentChanging);

				if (didCanvasChange)
					Notifier.RaiseEvent(TransformToCanvasChanging);

				if (didResolutionChange)
					Notifier.RaiseEvent(TransformToResolutionChanging);
			}

			if (didParentChange)
			{
				Notifier.RaiseEvent(TransformToParentChanged);
				TransformToParentChangedRx?.Invoke(this, EventArgs.Empty);
			}

			if (didCanvasChange)
				Notifier.RaiseEvent(TransformToCanvasChanged);

			if (didResolutionChange)
				Notifier.RaiseEvent(TransformToResolutionChanged);
		}

		return new LayoutTransformChanges(didLayoutSizeChange, didParentChange, didCanvasChange, didResolutionChange);
	}

	private IScaleTranslateMatrix GetTransformToResolution(out bool didUpdate, bool doNotRaise)
	{
		var result = ScaleTranslateMatrix.Identity;
		// Stale when this drawing's path to the canvas or the canvas's own ToParent differs from
		// the inputs the cache was built from.
		var didChange = HasParentToCanvasChanged || HasCanvasToRootChanged;
		var hasCanvasChanged = false;

		didUpdate = didChange;

		if (!didChange)
		{
			didUpdate = false;
			return _lastToResolution;
		}

		// Rechecked under the lock because another caller may have recomputed the cache between
		// the first check and acquiring it.
		using (TimedLocker.Lock(SyncLock, true))
		{
			didChange = HasParentToCanvasChanged || HasCanvasToRootChanged;
			didUpdate = didChange;

			if (!didChange)
				return _lastToResolution;

			// A canvas's resolution transform is just its ToParent; other drawings compute
			// ToCanvas without raising, and its events are raised below together with the
			// resolution events.
			if (Drawing is Canvas)
				result = new ScaleTranslateMatrix(CanvasToRoot);
			else
				result = GetTransformToCanvas(out hasCanvasChanged, doNotRaise: true).Apply(CanvasToRoot);

			// Reading CanvasToRoot marks ToCanvas stale too, although ToCanvas was just worked out.
			_lastCanvasToRoot = new ScaleTranslateMatrix(CanvasToRoot);
			_hasToResolutionChanged = false;
			_hasToCanvasChanged = false;

			// Returning the cached instance when nothing effectively changed keeps the reference
			// stable and skips the events.
			if (result.IsEquivalent(_lastToResolution))
				return _lastToResolution;

			_lastToResolution = result;
		}

		if (didUpdate && !doNotRaise)
		{
			using (BeginNotifySynchronizationScope())
			{
				if (hasCanvasChanged)
					Notifier.RaiseEvent(TransformToCanvasChanging, synchronous: true);

				Notifier.RaiseEvent(TransformToResolutionChanging, synchronous: true);
			}

			if (hasCanvasChanged)
				Notifier.RaiseEvent(TransformToCanvasChanged);

			Notifier.RaiseEvent(TransformToResolutionChanged);
		}

		Validate(result);
		return result;
	}

	private IScaleTranslateMatrix GetTransformToCanvas(out bool didUpdate, bool doNotRaise)
	{
		var result = ScaleTranslateMatrix.Identity;
		var didChange = HasParentToCanvasChanged;

		didUpdate = didChange;

		if (!didChange)
		{
			didUpdate = false;
			return _lastToCanvas;
		}

		using (TimedLocker.Lock(SyncLock, true))
		{
			didChange = HasParentToCanvasChanged;
			didUpdate = didChange;

			if (!didChange)
				return _lastToCanvas;

			// For a canvas the transform to its own space is identity; for other drawings ToParent
			// is followed by the parent's mapping to canvas.
			result = Drawing is Canvas
				? ScaleTranslateMatrix.Identity
				: ToParent.Apply(ParentToCanvas);

			_lastParentToCanvas = new ScaleTranslateMatrix(ParentToCanvas);
			_hasToCanvasChanged = false;

			if (result.IsEquivalent(_lastToCanvas))
				return _lastToCanvas;

			_lastToCanvas = result;
		}

		if (didUpdate && !doNotRaise)
		{
			using (BeginNotifySynchronizationScope())
				Notifier.RaiseEvent(TransformToCanvasChanging);

			Notifier.RaiseEvent(TransformToCanvasChanged);
		}

		Validate(result);
		return result;
	}

	private void Validate([AllowNull] IScaleTranslateMatrix matrix)
	{
		// Fails through Guard on a null matrix or a zero scale on either axis, which would make
		// the transform non-invertible.
		Guard.IsNotNull(matrix);

		var scale = matrix.Scale;

		Guard.IsTrue((scale.X != 0.0f) && (scale.Y != 0.0f), "scale is non-zero on both axes");
	}

	private CanvasDrawing Drawing { get; }

	/// <summary>
	/// Transform from the canvas to its root.
	/// </summary>
	private IScaleTranslateMatrix CanvasToRoot
	{
		get
		{
			var result = Drawing is Canvas canvas
				? canvas.Transforms.ToParent
				: Drawing.Canvas?.Transforms.ToParent ?? ScaleTranslateMatrix.Identity;

			// A null result or a mismatch with the cached input marks both derived transforms
			// stale, so the next read of ToCanvas or ToResolution recomputes.
			if (!result?.IsEquivalent(_lastCanvasToRoot) ?? true)
			{
				_hasToCanvasChanged = true;
				_hasToResolutionChanged = true;
			}

			Validate(result);
			return result;
		}
	}

	/// <summary>
	/// Transform from parent's coordinate space to canvas.
	/// </summary>
	private IScaleTranslateMatrix ParentToCanvas
	{
		get
		{
			// The canvas itself and drawings placed directly on it already sit in canvas space, so
			// they need no parent-to-canvas step.
			var result = (Drawing is Canvas) || (Drawing.Parent is Canvas)
				? ScaleTranslateMatrix.Identity
				: Drawing.Parent?.Transforms.ToCanvas ?? ScaleTranslateMatrix.Identity;

			if (!result?.IsEquivalent(_lastParentToCanvas) ?? true)
			{
				_hasToCanvasChanged = true;
				_hasToResolutionChanged = true;
			}

			Validate(result);
			return result;
		}
	}

	private bool HasParentToCanvasChanged => _hasToCanvasChanged || !ParentToCanvas.IsEquivalent(_lastParentToCanvas);

	private bool HasCanvasToRootChanged => _hasToResolutionChanged || !CanvasToRoot.IsEquivalent(_lastCanvasToRoot);

	public IScaleTranslateMatrix ToResolution => GetTransformToResolution(out _, doNotRaise: false);

	public IScaleTranslateMatrix ToCanvas => GetTransformToCanvas(out _, doNotRaise: false);

	public IScaleTranslateMatrix ToParent
	{
		get => _toParent;
		// Null resets to identity instead of being stored.
		private set
		{
			if (_toParent.IsEquivalent(value))
				return;

			if (value is null)
			{
				_toParent = ScaleTranslateMatrix.Identity;
				return;
			}

			Validate(value);
			_toParent = new ScaleTranslateMatrix(value);
		}
	}

	/// <summary>
	/// Inputs and results of the last lazy computation; the dirty checks compare current inputs
	/// against these.
	/// </summary>
	private ScaleTranslateMatrix _lastParentToCanvas = new();
	private ScaleTranslateMatrix _lastCanvasToRoot = new();
	private ScaleTranslateMatrix _lastToCanvas = new();
	private ScaleTranslateMatrix _lastToResolution = new();
	private ScaleTranslateMatrix _toParent = new();

	/// <summary>
	/// Dirty flags set by Update and by the input getters; ToCanvas recomputation clears the first,
	/// ToResolution recomputation clears both.
	/// </summary>
	private bool _hasToCanvasChanged;
	private bool _hasToResolutionChanged;
	private Size _layoutSize;

	public Extent LayoutBounds => new(LayoutSize);

	public Size LayoutSize
	{
		get => _layoutSize;
		private set => _layoutSize = value;
	}
}
