using System.Collections.Immutable;
using OblaRo.Spatial;

namespace OblaRo.Graphics.Interaction;


/// <summary>
/// Identifies the source of an interaction event.
/// </summary>
public sealed class InteractionSource;

/// <summary>
/// Represents a host pointer action at a specific position using immutable state.
/// </summary>
public sealed record PointerAction
{
	/// <summary>
	/// Initializes a new instance of the <see cref="PointerAction"/> class.
	/// </summary>
	public PointerAction(
		Point position,
		bool isLeftButtonDown = false,
		bool isMiddleButtonDown = false,
		bool isRightButtonDown = false,
		PointerButton changedButton = PointerButton.None,
		int clickCount = 0,
		Vector scrollDelta = default,
		ImmutableArray<PointerActionModifier> modifiers = default)
	{
		// The click, drag and move properties are derived from these fields. A click needs the
		// changed button still down with ClickCount 1, or 2 for a double-click. A release event,
		// or a count of 3, matches none of them.
		Position = position;
		// PointerButton.None with any button down reads as a drag. With no button down it reads as
		// a move. Single-button drags require the other two buttons up.
		ChangedButton = changedButton;
		ClickCount = clickCount;
		// IsScroll depends only on this vector, so one action can report a scroll together with a
		// drag or a move.
		ScrollDelta = scrollDelta;
		IsLeftButtonDown = isLeftButtonDown;
		IsMiddleButtonDown = isMiddleButtonDown;
		IsRightButtonDown = isRightButtonDown;
		// A default ImmutableArray is replaced with Empty so the Has*Modifier checks can call
		// Contains without failing on an uninitialised array.
		Modifiers = modifiers.IsDefault
			? ImmutableArray<PointerActionModifier>.Empty
			: modifiers;
	}

	/// <summary>
	/// Gets a value indicating whether a left mouse button click action was performed.
	/// </summary>
	public bool IsLeftClick => IsLeftButtonDown && ChangedButton == PointerButton.Left && ClickCount == 1;

	/// <summary>
	/// Gets a value indicating whether a middle mouse button click action was performed.
	/// </summary>
	public bool IsMiddleClick => IsMiddleButtonDown && ChangedButton == PointerButton.Middle && ClickCount == 1;

	/// <summary>
	/// Gets a value indicating whether a right mouse button click action was performed.
	/// </summary>
	public bool IsRightClick => IsRightButtonDown && ChangedButton == PointerButton.Right && ClickCount == 1;

	/// <summary>
	/// Gets a value indicating whether a left mouse button double-click action was performed.
	/// </summary>
	public bool IsLeftDoubleClick => IsLeftButtonDown && ChangedButton == PointerButton.Left && ClickCount == 2;

	/// <summary>
	/// Gets a value indicating whether a middle mouse button double-click action was performed.
	/// </summary>
	public bool IsMiddleDoubleClick => IsMiddleButtonDown && ChangedButton == PointerButton.Middle && ClickCount == 2;

	/// <summary>
	/// Gets a value indicating whether a right mouse button double-click action was performed.
	/// </summary>
	public bool IsRightDoubleClick => IsRightButtonDown && ChangedButton == PointerButton.Right && ClickCount == 2;

	/// <summary>
	/// Gets a value indicating whether a mouse button is down at the time of the action.
	/// </summary>
	public bool IsDrag => IsAnyButtonDown && ChangedButton == PointerButton.None;

	/// <summary>
	/// Gets a value indicating whether the left mouse button drag action was performed.
	/// </summary>
	public bool IsLeftDrag => IsDrag && IsLeftButtonDown && !IsMiddleButtonDown && !IsRightButtonDown;

	/// <summary>
	/// Gets a value indicating whether the middle mouse button drag action was performed.
	/// </summary>
	public bool IsMiddleDrag => IsDrag && !IsLeftButtonDown && IsMiddleButtonDown && !IsRightButtonDown;

	/// <summary>
	/// Gets a value indicating whether the right mouse button drag action was performed.
	/// </summary>
	public bool IsRightDrag => IsDrag && !IsLeftButtonDown && !IsMiddleButtonDown && IsRightButtonDown;

	/// <summary>
	/// Gets a value indicating whether no mouse button is down at the time of the action.
	/// </summary>
	public bool IsMove => !IsAnyButtonDown && ChangedButton == PointerButton.None;

	/// <summary>
	/// Gets a value indicating whether the scroll wheel was rotated.
	/// </summary>
	public bool IsScroll => !ScrollDelta.IsEquivalentToZeroVector();

	/// <summary>
	/// Gets the position of the action.
	/// </summary>
	public Point Position { get; }

	/// <summary>
	/// Gets a value indicating whether the left mouse button is down at the time of the action.
	/// </summary>
	public bool IsLeftButtonDown { get; }

	/// <summary>
	/// Gets a value indicating whether the middle mouse button is down at the time of the action.
	/// </summary>
	public bool IsMiddleButtonDown { get; }

	/// <summary>
	/// Gets a value indicating whether the right mouse button is down at the time of the action.
	/// </summary>
	public bool IsRightButtonDown { get; }

	/// <summary>
	/// Gets a value indicating whether any of the mouse buttons are down at the time of the action.
	/// </summary>
	public bool IsAnyButtonDown => IsLeftButtonDown || IsMiddleButtonDown || IsRightButtonDown;

	/// <summary>
	/// Gets a value indicating whether a pan modifier is pressed, indicating the drag action should pan the content.
	/// </summary>
	public bool HasPanModifier => Modifiers.Contains(PointerActionModifier.Pan);

	/// <summary>
	/// Gets a value indicating whether a multi-selection modifier is pressed, indicating the drag action should select multiple items.
	/// </summary>
	public bool HasMultiSelectModifier => Modifiers.Contains(PointerActionModifier.MultiSelect);

	/// <summary>
	/// Gets a value indicating whether an angle constraining modifier is pressed, indicating the drag action should respect that angle.
	/// </summary>
	public bool HasAngleContraintModifier => Modifiers.Contains(PointerActionModifier.AngleConstraint);

	/// <summary>
	/// Gets a value indicating whether an alternate drawing mode modifier is pressed, indicating drawing should use that mode.
	/// </summary>
	public bool HasAlternateDrawingModeModifier => Modifiers.Contains(PointerActionModifier.AlternateDrawingMode);

	/// <summary>
	/// Gets a value indicating whether an alternate selection indicator modifier is pressed, indicating holding the indicator.
	/// </summary>
	public bool HasAlternateSelectionIndicatorModifier => Modifiers.Contains(PointerActionModifier.AlternateSelectionIndicator);

	/// <summary>
	/// Gets a value indicating whether a scroll modifier is pressed, indicating the action is a scroll event.
	/// </summary>
	public bool HasScrollModifier => Modifiers.Contains(PointerActionModifier.Scroll);

	/// <summary>
	/// Gets the number of clicks for the action.
	/// </summary>
	public int ClickCount { get; }

	/// <summary>
	/// Gets the changed button for the action.
	/// </summary>
	public PointerButton ChangedButton { get; }

	/// <summary>
	/// Gets the amount scrolled by the mouse wheel.
	/// </summary>
	public Vector ScrollDelta { get; }

	/// <summary>
	/// Gets the modifiers used with the action.
	/// </summary>
	public ImmutableArray<PointerActionModifier> Modifiers { get; } = ImmutableArray<PointerActionModifier>.Empty;

	/// <summary>
	/// Gets or sets the optional source for the action.
	/// </summary>
	public Id<InteractionSource>? Source { get; init; }

	/// <summary>
	/// Initializes a new instance of the <see cref="PointerAction"/> class by copying an existing action and replacing its position.
	/// </summary>
	public PointerAction(Point position, PointerAction action) : this(
		position,
		action.IsLeftButtonDown,
		action.IsMiddleButtonDown,
		action.IsRightButtonDown,
		action.ChangedButton,
		action.ClickCount,
		action.ScrollDelta,
		action.Modifiers)
	{
		// Source is init-only and is not a parameter of the chained constructor, so it is copied
		// here. Without this, the repositioned copy would lose its source.
		Source = action.Source;
	}
}

/// <summary>
/// Represents what the host pointer kind should look like.
/// </summary>
/// <param name="Kind">The kind of pointer.</param>
public sealed record PointerAppearance(PointerKind Kind, Color? Color = null)
{
	/// <summary>
	/// The default appearance when nothing is over the canvas.
	/// </summary>
	public static PointerAppearance Default { get; } = new(PointerKind.Select);

	/// <summary>
	/// No pointer.
	/// </summary>
	public static PointerAppearance None { get; } = new(PointerKind.None);
}
