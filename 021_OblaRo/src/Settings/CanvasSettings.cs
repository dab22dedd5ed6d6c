/*
 * Holds the canvas, media, hit-testing, undo and transition settings, and raises change
 * notifications for them. Almost every property setter goes through Notifier.SetProperty, and some
 * first clamp or normalize the incoming value. SetDefaults fills every property and resets the
 * owned ToolSettings and ModelViewer objects. CopyTo and IsEquivalent work on a fixed subset of
 * the properties. The deepCopy flag decides whether the color array and two styles are cloned or
 * shared by reference.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Spatial;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OblaRo.Settings;

/// <summary>
/// Concrete settings type; it closes the generic base over itself so CopyTo and CloneEmpty work
/// with CanvasSettings directly.
/// </summary>
public class CanvasSettings : CanvasSettingsBase<CanvasSettings>
{
	/// <summary>
	/// SetDefaults is virtual and called from the constructor; the sealed override here means no
	/// further subclass can change what runs before its own constructor body.
	/// </summary>
	public CanvasSettings() => SetDefaults();

	/// <summary>
	/// The new instance has already run SetDefaults in its constructor, so the "empty" clone holds
	/// default values, not blank fields.
	/// </summary>
	public override CanvasSettings CloneEmpty() => new();

	public sealed override void SetDefaults()
	{
		base.SetDefaults();
	}
}
/// <summary>
/// T is the deriving type itself, so CopyTo receives the concrete type and can assign its
/// properties without casts.
/// </summary>
public abstract class CanvasSettingsBase<T> : SettingsBase<T>, ICanvasSettings, System.ComponentModel.INotifyPropertyChanged where T : CanvasSettingsBase<T>
{
	/// <summary>
	/// Shared default for both MediaHeight and CanvasHeight in SetDefaults.
	/// </summary>
	const float kDefaultMediaHeight = 792f;
	private Style _hoverIndicatorStyle;
	private Style _selectionIndicatorStyle;
	private int _vertexEditingThreshold;
	private bool _useDoubleClickToEraseAnnotations;
	private bool _isToolRequiredToDoubleClickToErase;
	private bool _isPaneContentLockedOnSave;
	private int _captureVerticalResolution;
	private Aspect _aspect;
	private float _splitScreenGap;
	private float _scrollingPageGap;
	private float _nudgeDegrees;
	private float _renderQuality;
	private TimeSpan _mediaTimeout;
	private TimeSpan _mediaPrefetchDelay;
	private int _mediaPrefetchCacheCount;
	private bool _showDebugOverlays;
	private float _hitTolerance;
	private float _mediaHeight;
	private float _canvasHeight;
	private int _minResolution;
	private int _maxResolution;
	private int _mediaMaxPixelCount;
	private Tolerance _resolutionChangeThreshold;
	private bool _isPerDisplayDpiScalingEnabled;
	private int _roundedShapeSegments;
	private Size _minZoomSize;
	private int _undoLimit;
	private Style _activePaneBackgroundStyle;
	/// <summary>
	/// Backing field of SuppressPdfAnnotations.
	/// </summary>
	private string _suppressStickersWithName;
	private bool _isHotkeyRequiredForScrolling;

	private float _framesPerSecond;


	private bool _useSceneTransitions;
	private bool _useMediaTransitions;
	private PresentationTransitionKind _presentationTransitionKind;
	private TimeSpan _transitionDuration;
	private bool _useFirstSceneTransition;
	private bool _useOnAirTransitions;

	/// <summary>
	/// Raised only from the UndoLimit setter, and only when Notifier.SetProperty returns true.
	/// </summary>
	public event EventHandler UndoLimitChanged;


	/// <summary>
	/// Calls the base copy first, then assigns the listed properties through the destination's
	/// setters, so their clamping and notifications run again. Media, resolution, aspect and
	/// indicator-style properties other than the two below are not assigned in this override.
	/// </summary>
	public override void CopyTo(T destination, bool deepCopy = false)
	{
		base.CopyTo(destination, deepCopy);
		destination.SplitScreenGap = SplitScreenGap;
		destination.ScrollingPageGap = ScrollingPageGap;
		destination.NudgeDegrees = NudgeDegrees;
		destination.UseDoubleClickToEraseAnnotations = UseDoubleClickToEraseAnnotations;
		destination.IsToolRequiredToDoubleClickToErase = IsToolRequiredToDoubleClickToErase;
		// With deepCopy the destination gets its own array from ToArray; otherwise both objects
		// share the same array. A null source stays null either way.
		destination.ColorPresets = deepCopy ? ColorPresets?.ToArray() : ColorPresets;
		destination.IsPaneContentLockedOnSave = IsPaneContentLockedOnSave;
		destination.SelectionIndicatorStyle = deepCopy ? SelectionIndicatorStyle?.Clone(true) : SelectionIndicatorStyle;
		destination.CaptureVerticalResolution = CaptureVerticalResolution;
		destination.IsHotkeyRequiredForScrolling = IsHotkeyRequiredForScrolling;
		destination.ActivePaneBackgroundStyle = deepCopy ? ActivePaneBackgroundStyle?.Clone(true) : ActivePaneBackgroundStyle;
		destination.FramesPerSecond = FramesPerSecond;



		destination.UseSceneTransitions = UseSceneTransitions;
		destination.UseMediaTransitions = UseMediaTransitions;
		destination.PresentationTransitionKind = PresentationTransitionKind;
		destination.TransitionDuration = TransitionDuration;
		destination.UseFirstSceneTransition = UseFirstSceneTransition;
		destination.UseOnAirTransitions = UseOnAirTransitions;

		// ModelViewer is get-only, so its values are copied into the destination's existing
		// instance instead of replacing it.
		ModelViewer.CopyTo(destination.ModelViewer, deepCopy);
	}


	/// <summary>
	/// Returns false as soon as any compared property differs; it checks only the properties listed
	/// here. Gap and nudge floats use the IsEquivalent extension, while FramesPerSecond and
	/// TransitionDuration are compared exactly.
	/// </summary>
	public override bool IsEquivalent(object other, Tolerance tolerance)
	{
		if (other is not CanvasSettingsBase<T> that)
			return false;

		if (that.IsPaneContentLockedOnSave != IsPaneContentLockedOnSave)
			return false;
		if (!that.SplitScreenGap.IsEquivalent(SplitScreenGap))
			return false;
		if (!that.ScrollingPageGap.IsEquivalent(ScrollingPageGap))
			return false;
		if (!that.NudgeDegrees.IsEquivalent(NudgeDegrees))
			return false;
		if (that.UseDoubleClickToEraseAnnotations != UseDoubleClickToEraseAnnotations)
			return false;
		// Equal when both are the same reference, including both null. Otherwise both must be
		// non-null with the same colors in the same order; one null and one non-null counts as
		// different.
		if (!ReferenceEquals(that.ColorPresets, ColorPresets) && (that.ColorPresets == null || ColorPresets == null || !that.ColorPresets.SequenceEqual(ColorPresets)))
			return false;
		if (that.UseDoubleClickToEraseAnnotations != UseDoubleClickToEraseAnnotations)
			return false;
		if (that.IsToolRequiredToDoubleClickToErase != IsToolRequiredToDoubleClickToErase)
			return false;
		if (that.CaptureVerticalResolution != CaptureVerticalResolution)
			return false;
		if (that.IsHotkeyRequiredForScrolling != IsHotkeyRequiredForScrolling)
			return false;
		if (that.FramesPerSecond != FramesPerSecond)
			return false;



		if (that.UseSceneTransitions != UseSceneTransitions)
			return false;
		if (that.UseMediaTransitions != UseMediaTransitions)
			return false;
		if (that.PresentationTransitionKind != PresentationTransitionKind)
			return false;
		if (that.TransitionDuration != TransitionDuration)
			return false;
		if (that.UseFirstSceneTransition != UseFirstSceneTransition)
			return false;
		if (that.UseOnAirTransitions != UseOnAirTransitions)
			return false;

		return true;
	}

	/// <summary>
	/// Assigns through the property setters, so clamps and change notifications apply to each
	/// default.
	/// </summary>
	public override void SetDefaults()
	{
		SplitScreenGap = Constants.PresentationSplitScreenGapDefault;
		ScrollingPageGap = Constants.PresentationScrollingPageGapDefault;
		NudgeDegrees = 0.25f;
		Aspect = Constants.CanvasAspectDefault;
		MediaPrefetchDelay = Constants.MediaPrefetchDelayDefault;
		MediaPrefetchCacheCount = 5;
		MediaTimeout = TimeSpan.FromSeconds(60d);
		RenderQuality = Constants.PresentationRenderQualityDefault;
		MediaHeight = kDefaultMediaHeight;
		MediaMaxPixelCount = Constants.MediaMaxPixelCountDefault;
		CanvasHeight = kDefaultMediaHeight;
		HitTolerance = Constants.HitToleranceDefault;
		MinVerticalResolution = Constants.CanvasMinVerticalResolutionDefault;
		MaxVerticalResolution = Constants.CanvasMaxVerticalResolutionDefault;
		ResolutionChangeThreshold = Constants.ResolutionChangeThresholdDefault;
		RoundedShapeSegments = Constants.RoundedShapeSegmentsDefault;
		MinZoomSize = new Size(20);
		UndoLimit = Constants.UndoLimitDefault;
		UseDoubleClickToEraseAnnotations = true;
		IsToolRequiredToDoubleClickToErase = false;
		VertexEditingThreshold = Constants.VertexEditingThresholdDefault;
		IsPerDisplayDpiScalingEnabled = true;
		VertexEditingThreshold = Constants.VertexEditingThresholdDefault;
		UseDoubleClickToEraseAnnotations = false;
		IsToolRequiredToDoubleClickToErase = false;
		IsPaneContentLockedOnSave = false;
		IsHotkeyRequiredForScrolling = true;
		FramesPerSecond = Constants.FramesPerSecondDefault;


		UseSceneTransitions = true;
		UseMediaTransitions = false;
		PresentationTransitionKind = PresentationTransitionKind.CrossFade;
		TransitionDuration = Constants.TransitionDurationDefault;
		UseFirstSceneTransition = true;
		UseOnAirTransitions = true;

		// Builds an array from the static palette for this instance, rather than assigning the
		// palette itself.
		ColorPresets = DefaultColorPresets.ToArray();
		ModelViewer.SetDefaults();
		ToolSettings.SetDefaults();

		HoverIndicatorStyle = new StrokedStyle()
		{
			Stroke = new OblaRo.Drawing.Stroke()
			{
				Brush = new OblaRo.Drawing.SolidColorBrush("#7F59429A"),
				Thickness = 3f,
				JointStyle = OblaRo.Drawing.StrokeJointStyle.Rounded
			}
		};

		SelectionIndicatorStyle = new StrokedStyle()
		{
			Stroke = new OblaRo.Drawing.Stroke()
			{
				Brush = new OblaRo.Drawing.SolidColorBrush("#FF59429A"),
				Thickness = 2f,
				JointStyle = OblaRo.Drawing.StrokeJointStyle.Rounded
			}
		};

		// SelectionIndicatorExtentStyle has no setter, so the default style is built here and
		// copied into the existing object; anything holding that object sees the new values.
		new StrokedStyle()
		{
			Stroke = new OblaRo.Drawing.Stroke()
			{
				Brush = new OblaRo.Drawing.SolidColorBrush("#3F59429A"),
				Thickness = 2f,
				JointStyle = OblaRo.Drawing.StrokeJointStyle.Angled
			}
		}.CopyTo(SelectionIndicatorExtentStyle, true);

		// Setting this also changes what ActivePaneIndicatorColor returns.
		ActivePaneBackgroundStyle = new StrokedStyle()
		{
			Stroke = new OblaRo.Drawing.Stroke()
			{
				Brush = new OblaRo.Drawing.SolidColorBrush("#3a3a3a"),
				Thickness = 2f,
				JointStyle = OblaRo.Drawing.StrokeJointStyle.Angled
			}
		};
	}

	public Aspect Aspect
	{
		get => _aspect;
		set => Notifier.SetProperty(ref _aspect, value);
	}
	public Style ActivePaneBackgroundStyle
	{
		get => _activePaneBackgroundStyle;
		// Both notifications fire only when SetProperty returns true; ActivePaneIndicatorColor is
		// notified because its value is derived from this style.
		set
		{
			Style oldValue = default;
			if (!Notifier.SetProperty(ref _activePaneBackgroundStyle, value, ref oldValue, true))
				return;
			OnPropertyChanged(nameof(ActivePaneIndicatorColor));
			OnPropertyChanged(nameof(ActivePaneBackgroundStyle));
		}
	}

	/// <summary>
	/// Derived from ActivePaneBackgroundStyle; it stores no color of its own.
	/// </summary>
	public Color ActivePaneIndicatorColor
	{
		// Uses the brush's PredominantColor only when the style is a StrokedStyle whose stroke
		// brush is a SolidColorBrush. If any step is missing or PredominantColor is null, it
		// returns the fixed fallback color.
		get => (ActivePaneBackgroundStyle as StrokedStyle)?.Stroke?.Brush is OblaRo.Drawing.SolidColorBrush brush ? brush.PredominantColor ?? new Color("66808080") : new Color("66808080");
		set
		{
			// Setting the color already shown does nothing, so no new style object is built.
			if (ActivePaneIndicatorColor == value)
				return;

			// Replaces the whole style with a 2-thickness angled stroke in the new color. The
			// ActivePaneBackgroundStyle setter then raises its own notifications.
			ActivePaneBackgroundStyle = new StrokedStyle()
			{
				Stroke = new OblaRo.Drawing.Stroke()
				{
					Brush = new OblaRo.Drawing.SolidColorBrush(value),
					Thickness = 2f,
					JointStyle = OblaRo.Drawing.StrokeJointStyle.Angled
				}
			};
			OnPropertyChanged(nameof(ActivePaneIndicatorColor));
		}
	}
	public float SplitScreenGap
	{
		get => _splitScreenGap;
		set
		{
			// Keeps the stored gap within 0 to 100 before it is compared and stored.
			value = value.Constrain(0.0f, 100.0f);
			Notifier.SetProperty(ref _splitScreenGap, value);
		}
	}
	public float ScrollingPageGap
	{
		get => _scrollingPageGap;
		set
		{
			value = value.Constrain(0.0f, 100.0f);
			Notifier.SetProperty(ref _scrollingPageGap, value);
		}
	}
	public float NudgeDegrees
	{
		get => _nudgeDegrees;
		set
		{
			// Wraps the angle by whole turns: 370 becomes 10 and -30 becomes 330. Because the test
			// is strictly greater than 360, 360 itself is kept, so stored values lie between 0 and
			// 360 inclusive.
			while (value > 360f)
				value -= 360f;
			while (value < 0.0f)
				value += 360f;
			Notifier.SetProperty(ref _nudgeDegrees, value);
		}
	}

	public bool ShowDebugOverlays
	{
		get => _showDebugOverlays;
		set => Notifier.SetProperty(ref _showDebugOverlays, value);
	}

	/// <summary>
	/// Constant false; no field or setting feeds it.
	/// </summary>
	public bool IsRenderCacheEnabled => false;

	public float RenderQuality
	{
		get => _renderQuality;
		// The stored quality always lies between 0.1 and 10.
		set => Notifier.SetProperty(ref _renderQuality, value.Constrain(0.1f, 10f));
	}

	public int MediaPrefetchCacheCount
	{
		get => _mediaPrefetchCacheCount;
		set => Notifier.SetProperty(ref _mediaPrefetchCacheCount, value);
	}
	public TimeSpan MediaTimeout
	{
		get => _mediaTimeout;
		set => Notifier.SetProperty(ref _mediaTimeout, value);
	}

	public TimeSpan MediaPrefetchDelay
	{
		get => _mediaPrefetchDelay;
		set => Notifier.SetProperty(ref _mediaPrefetchDelay, value);
	}

	public float MediaHeight
	{
		get => _mediaHeight;
		set => Notifier.SetProperty(ref _mediaHeight, value);
	}
	public float CanvasHeight
	{
		get => _canvasHeight;
		set => Notifier.SetProperty(ref _canvasHeight, value);
	}
	public float HitTolerance
	{
		get => _hitTolerance;
		set => Notifier.SetProperty(ref _hitTolerance, value);
	}
	public int UndoLimit
	{
		get => _undoLimit;
		// Subscribers hear about the new limit only after the field has actually been updated by
		// SetProperty.
		set { if (Notifier.SetProperty(ref _undoLimit, value)) Notifier.RaiseEvent(UndoLimitChanged); }
	}

	public string SuppressPdfAnnotations
	{
		get => _suppressStickersWithName;
		set => Notifier.SetProperty(ref _suppressStickersWithName, value);
	}

	public Style HoverIndicatorStyle
	{
		get => _hoverIndicatorStyle;
		set => Notifier.SetProperty(ref _hoverIndicatorStyle, value);
	}
	public Style SelectionIndicatorStyle
	{
		get => _selectionIndicatorStyle;
		set => Notifier.SetProperty(ref _selectionIndicatorStyle, value);
	}

	/// <summary>
	/// Created once with the object and never replaced; SetDefaults overwrites its contents in
	/// place.
	/// </summary>
	public StrokedStyle SelectionIndicatorExtentStyle { get; } = new StrokedStyle();

	public int VertexEditingThreshold
	{
		get => _vertexEditingThreshold;
		set => Notifier.SetProperty(ref _vertexEditingThreshold, value);
	}
	public bool UseDoubleClickToEraseAnnotations
	{
		get => _useDoubleClickToEraseAnnotations;
		set => Notifier.SetProperty(ref _useDoubleClickToEraseAnnotations, value);
	}
	public bool IsToolRequiredToDoubleClickToErase
	{
		get => _isToolRequiredToDoubleClickToErase;
		set => Notifier.SetProperty(ref _isToolRequiredToDoubleClickToErase, value);
	}
	public int CaptureVerticalResolution
	{
		get => _captureVerticalResolution;
		set => Notifier.SetProperty(ref _captureVerticalResolution, value);
	}
	public bool IsPaneContentLockedOnSave
	{
		get => _isPaneContentLockedOnSave;
		set => Notifier.SetProperty(ref _isPaneContentLockedOnSave, value);
	}

	public int MinVerticalResolution
	{
		get => _minResolution;
		set => Notifier.SetProperty(ref _minResolution, value);
	}
	public int MaxVerticalResolution
	{
		get => _maxResolution;
		set => Notifier.SetProperty(ref _maxResolution, value);
	}
	public int MediaMaxPixelCount
	{
		get => _mediaMaxPixelCount;
		set => Notifier.SetProperty(ref _mediaMaxPixelCount, value);
	}

	public Tolerance ResolutionChangeThreshold
	{
		get => _resolutionChangeThreshold;
		set => Notifier.SetProperty(ref _resolutionChangeThreshold, value);
	}

	public bool IsPerDisplayDpiScalingEnabled
	{
		get => _isPerDisplayDpiScalingEnabled;
		set => Notifier.SetProperty(ref _isPerDisplayDpiScalingEnabled, value);
	}

	public int RoundedShapeSegments
	{
		get => _roundedShapeSegments;
		set => Notifier.SetProperty(ref _roundedShapeSegments, value);
	}
	public Size MinZoomSize
	{
		get => _minZoomSize;
		set => Notifier.SetProperty(ref _minZoomSize, value);
	}

	public bool IsHotkeyRequiredForScrolling
	{
		get => _isHotkeyRequiredForScrolling;
		set => Notifier.SetProperty(ref _isHotkeyRequiredForScrolling, value);
	}

	public bool UseMediaTransitions
	{
		get => _useMediaTransitions;
		set => Notifier.SetProperty(ref _useMediaTransitions, value);
	}

	public bool UseSceneTransitions
	{
		get => _useSceneTransitions;
		set => Notifier.SetProperty(ref _useSceneTransitions, value);
	}

	public PresentationTransitionKind PresentationTransitionKind
	{
		get => _presentationTransitionKind;
		set => Notifier.SetProperty(ref _presentationTransitionKind, value);
	}

	public TimeSpan TransitionDuration
	{
		get => _transitionDuration;
		// Clamps to the TransitionDuration minimum and maximum constants, then rounds to whole
		// milliseconds. For example, 250.6 ms becomes 251 ms, and 250.5 ms becomes 250 ms because
		// Math.Round rounds halves to even.
		set => Notifier.SetProperty(ref _transitionDuration, TimeSpan.FromMilliseconds(Math.Round(value.Constrain(Constants.TransitionDurationMinimum, Constants.TransitionDurationMaximum).TotalMilliseconds)));
	}

	public bool UseFirstSceneTransition
	{
		get => _useFirstSceneTransition;
		set => Notifier.SetProperty(ref _useFirstSceneTransition, value);
	}

	public bool UseOnAirTransitions
	{
		get => _useOnAirTransitions;
		set => Notifier.SetProperty(ref _useOnAirTransitions, value);
	}


	public float FramesPerSecond { get => _framesPerSecond; set => Notifier.SetProperty(ref _framesPerSecond, value); }
	/// <summary>
	/// Plain auto-property: unlike the other settings it raises no change notification when
	/// replaced.
	/// </summary>
	public OblaRo.Drawing.Color[] ColorPresets { get; set; } = [];
	/// <summary>
	/// Get-only; SetDefaults resets it in place, so references to it stay valid.
	/// </summary>
	public CanvasToolSettings ToolSettings { get; } = new CanvasToolSettings();

	/// <summary>
	/// Get-only; reset in SetDefaults and filled by CopyTo in place.
	/// </summary>
	public ModelViewerSettings ModelViewer { get; } = new ModelViewerSettings();

	/// <summary>
	/// Shared by all instances behind a read-only wrapper; SetDefaults gives each instance its own
	/// array built from it.
	/// </summary>
	public static IReadOnlyArray<Color> DefaultColorPresets { get; } = ReadOnlyArray.AsReadOnlyArray(new Color[]
	{
		Colors.Black,
		Colors.BrightYellow,
		Colors.White,
		Colors.Red,
		new Color(255, 0, 128, 0),
		new Color(255, 0, 0, 255),
		new Color(255, 242, 108, 79),
		new Color(255, 59, 184, 120),
		new Color(255, 85, 116, 185),
		Colors.Black
	});
}
