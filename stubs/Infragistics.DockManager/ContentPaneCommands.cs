// Stand-in for Infragistics' WPF dock manager (not served here): the commands a content pane runs
// through ContentPane.ExecuteCommand or as a command target. The stand-in carries out Close,
// CloseAllButThis, ToggleDockedState, ChangeToDockable and ChangeToFloatingOnly; the others (tab
// group moves, document and unpinned states) are declared for callers and cannot execute here.
using System.Windows.Input;

namespace Infragistics.Windows.DockManager;

public static class ContentPaneCommands
{
	public static RoutedUICommand ChangeToDockable { get; } = Create(nameof(ChangeToDockable), "Dockable");
	public static RoutedUICommand ChangeToDocument { get; } = Create(nameof(ChangeToDocument), "Tabbed Document");
	public static RoutedUICommand ChangeToFloatingOnly { get; } = Create(nameof(ChangeToFloatingOnly), "Floating");
	public static RoutedUICommand Close { get; } = Create(nameof(Close), "Close");
	public static RoutedUICommand CloseAllButThis { get; } = Create(nameof(CloseAllButThis), "Close All But This");
	public static RoutedUICommand FlyIn { get; } = Create(nameof(FlyIn), "Fly In");
	public static RoutedUICommand Flyout { get; } = Create(nameof(Flyout), "Fly Out");
	public static RoutedUICommand MoveToNewHorizontalGroup { get; } = Create(nameof(MoveToNewHorizontalGroup), "New Horizontal Tab Group");
	public static RoutedUICommand MoveToNewVerticalGroup { get; } = Create(nameof(MoveToNewVerticalGroup), "New Vertical Tab Group");
	public static RoutedUICommand MoveToNextGroup { get; } = Create(nameof(MoveToNextGroup), "Move to Next Tab Group");
	public static RoutedUICommand MoveToPreviousGroup { get; } = Create(nameof(MoveToPreviousGroup), "Move to Previous Tab Group");
	public static RoutedUICommand ToggleDockedState { get; } = Create(nameof(ToggleDockedState), "Dock");
	public static RoutedUICommand TogglePinnedState { get; } = Create(nameof(TogglePinnedState), "Auto Hide");

	internal static RoutedUICommand[] All { get; } =
	[
		ChangeToDockable, ChangeToDocument, ChangeToFloatingOnly, Close, CloseAllButThis, FlyIn, Flyout,
		MoveToNewHorizontalGroup, MoveToNewVerticalGroup, MoveToNextGroup, MoveToPreviousGroup,
		ToggleDockedState, TogglePinnedState
	];

	private static RoutedUICommand Create(string name, string text) => new(text, name, typeof(ContentPaneCommands));
}
