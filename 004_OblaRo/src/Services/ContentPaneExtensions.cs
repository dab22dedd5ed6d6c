/*
 * Extension helpers that connect the dock manager's panes to the app's view models and dock
 * positions. GetViewModel returns the view model of a pane's existing view. If the pane has no
 * such view, it reads the pane's SerializationId as a type name, resolves the view model from the
 * app container, builds the matching view through the view registry and puts both into the pane.
 * TryFindFirstPane and HasDockPositionName find panes by a "position_" name prefix. The last two
 * methods convert between DockPosition and the dock manager's PaneLocation, and neither conversion
 * is an exact inverse of the other.
 */
using System.Collections;
using System.Windows;
using Autofac;
using Infragistics.Windows.DockManager;
using OblaRo.Extensions;
using OblaRo.ViewModels;
using OblaRo.Views;
using DockPosition = OblaRo.DockPosition;

namespace OblaRo.Services;

public static class ContentPaneExtensions
{
    /// <summary>
    /// Builds a new attribute with the same identifier, view model type and view type, changing
    /// only Modal and leaving the source attribute as it was.
    /// </summary>
    public static WindowPresentationAttribute CloneWith(
        this WindowPresentationAttribute attribute,
        bool modal)
    {
        return new WindowPresentationAttribute
        {
            Identifier = attribute.Identifier,
            Modal = modal,
            ViewModelType = attribute.ViewModelType,
            ViewType = attribute.ViewType
        };
    }

    /// <summary>
    /// Returns null when the SerializationId is empty or matches no known type.
    /// </summary>
    public static IDockableViewModel? GetViewModel(this ContentPane pane)
    {
        if (pane.Content is IView {ViewModel: IDockableViewModel viewModel})
        {
            return viewModel;
        }
        
        var typeName = pane.SerializationId;
        if (string.IsNullOrEmpty(typeName))
        {
            return null;
        }

        Type? viewModelType = null;
        var parts = typeName.Split('.');
        // For "OblaRo.ViewModels.LayersViewModel" the interface "OblaRo.ViewModels.ILayersViewModel"
        // is tried first. A last segment already starting with 'I' skips this step.
        if (parts.LastOrDefault()?.StartsWith('I') == false)
        {
            var iName = string.Join(".", parts.Take(parts.Length - 1)) + ".I" + parts.Last();
            viewModelType = ViewPresenter.Types
                .FirstOrDefault(i => i.IsInterface && i.FullName?.EndsWith(iName) == true);
        }

        // Runs when the interface lookup was skipped or found nothing: the id itself is matched as
        // a suffix of a full type name, and the first match in list order wins.
        viewModelType ??= ViewPresenter.Types
            .FirstOrDefault(t => t.FullName?.EndsWith(typeName) == true);
        if (viewModelType is null)
        {
            return null;
        }
        
        var container = AppContainer.Current;
        if (container is null)
        {
            // A missing container throws, while an unmatched type name returns null above.
            throw new InvalidOperationException("The app container is not available.");
        }
        
        var registry = container.Resolve<IViewRegistry>();

        var viewType = registry.GetViewType(viewModelType);

        var view = ViewRegistry.CreateView(viewType);

        var resolvedViewModel = (IDockableViewModel) container.Resolve(viewModelType);

        // The view goes into the pane before its DataContext is set, and the method returns that
        // same view model instance.
        pane.Content = view;

        view.DataContext = resolvedViewModel;

        return resolvedViewModel;
    }

    /// <summary>
    /// Finds the first run of adjacent items named with the position prefix. For names Left_a,
    /// Top_b, Top_c, Left_d and "Top", this gives index 1, count 2 and true. Items that are not
    /// FrameworkElements count as non-matching. With no match, count stays 0 and index ends at the
    /// last item, or -1 for an empty list.
    /// </summary>
    public static bool TryFindFirstPane(
        this IList group,
        string dockPositionName,
        out int groupSplitPaneIndex,
        out int groupSplitPaneCount)
    {
        groupSplitPaneIndex = -1;
        groupSplitPaneCount = 0;
        
        foreach (var obj in group)
        {
            // The index stops moving once the run has begun, so it keeps pointing at the run's
            // first item.
            if (groupSplitPaneCount == 0)
            {
                groupSplitPaneIndex++;
            }

            if (obj is FrameworkElement pane && pane.HasDockPositionName(dockPositionName))
            {
                groupSplitPaneCount++;
                continue;
            }
        
            if (groupSplitPaneCount > 0)
            {
                break;
            }
        }
        
        return groupSplitPaneCount > 0;
    }

    public static bool HasDockPositionName(this FrameworkElement? p, string dockPositionName)
    {
        if (p is null)
        {
            return false;
        }

        // The trailing underscore stops "Top" from matching "TopRight_x". A null name yields
        // false.
        return p.Name?.StartsWith($"{dockPositionName}_") == true;
    }

    public static PaneLocation ToPaneLocation(this DockPosition position)
    {
        return position switch
        {
            DockPosition.Top => PaneLocation.DockedTop,
            DockPosition.Bottom => PaneLocation.DockedBottom,
            DockPosition.Right => PaneLocation.DockedRight,
            DockPosition.Left => PaneLocation.DockedLeft,
            DockPosition.Center => PaneLocation.Document,
            DockPosition.Float => PaneLocation.Floating,
            DockPosition.TopRight => PaneLocation.DockedRight,
            DockPosition.BottomRight => PaneLocation.DockedRight,
            _ => PaneLocation.Unknown
        };
    }

    /// <summary>
    /// Unpinned panes are reported as Right and Floating as Center, so Float converted to a
    /// PaneLocation and back comes out as Center.
    /// </summary>
    public static DockPosition GetDockPosition(this SplitPane pane)
    {
        return XamDockManager.GetPaneLocation(pane) switch
        {
            PaneLocation.DockedLeft => DockPosition.Left,
            PaneLocation.DockedTop => DockPosition.Top,
            PaneLocation.DockedBottom => DockPosition.Bottom,
            PaneLocation.DockedRight or PaneLocation.Unpinned => DockPosition.Right,
            PaneLocation.Document or PaneLocation.Floating => DockPosition.Center,
            _ => DockPosition.None
        };
    }
}
