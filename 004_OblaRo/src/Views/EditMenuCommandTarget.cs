using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace OblaRo.Views;

/// <summary>
/// Decides what a Cut/Copy/Paste menu item should dispatch to. Kept free of any view
/// model so the resolution rules can be exercised without standing up the App.
/// </summary>
public static class EditMenuCommandTarget
{
	/// <summary>
	/// The focused element when it can take focus, otherwise the element that was last
	/// hot-key focused — the fallback that lets Edit commands still drive a text box after
	/// the menu click has taken focus away from it.
	/// </summary>
	public static IInputElement Resolve(DependencyObject lastKeyboardFocus, DependencyObject hotkeyFocusedView)
	{
		return (lastKeyboardFocus as IInputElement) ?? (hotkeyFocusedView as IInputElement);
	}

	/// <summary>
	/// Whether a newly-focused element should replace the remembered
	/// one. Anything under the menu strip — the strip itself, or the submenu it opens —
	/// is rejected so clicking it can't forget the text box that was being edited.
	/// </summary>
	public static bool IsTrackable(DependencyObject newFocus)
	{
		// A window taking focus is not an editable target, so the remembered element is kept.
		if (newFocus == null || newFocus is Window) return false;

		// The walk stops only at a root with no parent, so a focus change anywhere inside the menu
		// or its submenu is caught.
		for (var current = newFocus; current != null; current = GetParent(current))
			if (current is MenuBase) return false;

		return true;
	}

	/// <summary>Whether the element is an editable text box able to take Cut/Paste/Undo.</summary>
	public static bool IsTextEditor(IInputElement target)
	{
		return target is TextBoxBase textBox && textBox.IsEnabled && !textBox.IsReadOnly && textBox.IsUndoEnabled;
	}

	/// <summary>
	/// Drops the submenu's CommandTargets once it has closed and the Edit command has had
	/// time to route, so a File menu opened later re-resolves against the current focus
	/// instead of replaying a target captured while Edit was highlighted.
	/// </summary>
	public static void ClearAfterClick(MenuItem submenu, IReadOnlyList<MenuItem> items)
	{
		// ApplicationIdle runs after the clicked command has routed, so the targets are not
		// cleared before the command uses them.
		submenu.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new System.Action(() =>
		{
			// A submenu that has reopened in the meantime keeps its targets.
			if (submenu.IsSubmenuOpen) return;

			foreach (var item in items)
				item.CommandTarget = null;
		}));
	}

	/// <summary>The element's parent in the logical or visual tree, else its templated parent.</summary>
	private static DependencyObject GetParent(DependencyObject d)
	{
		// Logical parent first, then visual parent, then templated parent, so an element inside a
		// popup or template can still be walked back to the MenuBase that owns it.
		return (d as FrameworkElement)?.Parent
			?? (d as FrameworkContentElement)?.Parent
			?? (d is Visual or Visual3D ? VisualTreeHelper.GetParent(d) : null)
			?? (d as FrameworkElement)?.TemplatedParent;
	}
}
