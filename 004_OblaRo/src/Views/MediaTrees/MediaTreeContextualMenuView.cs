/*
 * Code-behind for the media tree's context menu, which turns each menu click into a call on its
 * view model. On every opening it rebuilds the extension entries of the Reports and Export menus
 * from the view model's extension lists. Each added element is tagged with a private marker so
 * that the next opening removes exactly those elements. Clicking an extension entry closes the
 * menu and runs the RunPluginReport command with that extension. Other handlers call the concrete
 * menu model, or its Target, through Model and pass the returned task to HandleFaulted.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

using OblaRo.Commands;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.Views.MediaTrees;

/// <summary>
/// Interaction logic for the media tree's contextual menu view.
/// </summary>
[ServiceRegistration(CreationPolicy.Isolated)]
public partial class MediaTreeContextualMenuView : ContextualMenuViewBase<IMediaTreeContextualMenuViewModel>
{
    #region Private Static Fields

    /// <summary>
    /// Compared by reference, so only elements created in FillExtensionItems match it and items
    /// from markup are never removed.
    /// </summary>
    private static readonly object ExtensionItemTag = new();

    #endregion

    #region Initializers

    /// <summary>
    /// Initializes a new instance of the <see cref="MediaTreeContextualMenuView"/> class.
    /// </summary>
    public MediaTreeContextualMenuView()
    {
        InitializeComponent();
        // Subscribed once, so the extension entries are refreshed on every opening.
        Opened += HandleOpened;
    }

    #endregion

    #region Non-Public Methods

    private void HandleOpened(object sender, RoutedEventArgs e)
    {
        // Add or remove extension menu items based on the view model state.
        IMediaTreeContextualMenuViewModel? viewModel = ViewModel;
        // A null view model counts as lacking the feature, which clears any earlier extension
        // entries from both menus.
        bool hasExtensionsFeature = viewModel?.HasExtensionsFeature == true;

        FillExtensionItems(ReportsMenuItem, hasExtensionsFeature ? viewModel!.ReportExtensions : []);
        FillExtensionItems(ExportMenuItem, hasExtensionsFeature ? viewModel!.ExportExtensions : []);
    }

    private void FillExtensionItems(MenuItem menu, IReadOnlyList<PluginReportMenuItem> extensions)
    {
        // Walks backwards so that RemoveAt does not shift the indexes still to be visited.
        for (int i = menu.Items.Count - 1; i >= 0; i--)
        {
            if (menu.Items[i] is FrameworkElement item && item.Tag == ExtensionItemTag)
            {
                menu.Items.RemoveAt(i);
            }
        }

        // With no extensions the menu keeps only its markup items, without a separator or heading.
        if (extensions.Count == 0)
        {
            return;
        }

        menu.Items.Add(new Separator { Tag = ExtensionItemTag });
        // A dimmed heading that cannot be clicked, placed above the extension entries.
        menu.Items.Add(new MenuItem
        {
            Header = "AVAILABLE EXTENSIONS:",
            IsHitTestVisible = false,
            Margin = new Thickness(0, 0, 0, -2),
            FontSize = 11,
            FontWeight = FontWeights.DemiBold,
            Opacity = 0.55,
            Tag = ExtensionItemTag
        });

        foreach (PluginReportMenuItem extension in extensions)
        {
            // A single underscore in a WPF header marks an access key, so underscores are doubled:
            // "My_Report" becomes "My__Report" and displays as My_Report. A blank description
            // gives no tooltip, and DataContext keeps the extension for the click handler.
            MenuItem item = new()
            {
                Header = extension.DisplayName.Replace("_", "__"),
                ToolTip = string.IsNullOrWhiteSpace(extension.Plugin.Manifest.Description) ? null : extension.Plugin.Manifest.Description,
                DataContext = extension,
                Tag = ExtensionItemTag
            };

            // Automation gets the display name without the doubled underscores.
            AutomationProperties.SetName(item, extension.DisplayName);
            item.Click += HandleExtensionMenuItemClick;
            menu.Items.Add(item);
        }
    }

    private void HandleExtensionMenuItemClick(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem handler && handler.DataContext is PluginReportMenuItem extension && ViewModel is IMediaTreeContextualMenuViewModel viewModel)
        {
            // The click is marked handled and the menu is closed before the command runs.
            e.Handled = true;
            IsOpen = false;
            viewModel.Commands.RunPluginReport.Execute(extension);
        }
    }

    /// <summary>
    /// Cast to the concrete class, unlike the interface-typed ViewModel. When DataContext is not
    /// that class, every handler below that uses Model does nothing.
    /// </summary>
    private MediaTreeContextualMenuViewModel? Model => DataContext as MediaTreeContextualMenuViewModel;

    /// <summary>The items under Insert after are tagged "After"; those under Insert before are not.</summary>
    private static bool IsAfter(object sender) => sender is FrameworkElement { Tag: "After" };

    private void HandleEditSelectedClipClick(object sender, RoutedEventArgs e) => Model?.EditSelectedClip().HandleFaulted(LogAspect.View);

    private void HandleEditSelectedDesignationClick(object sender, RoutedEventArgs e) => Model?.EditSelectedDesignation().HandleFaulted(LogAspect.View);

    private void HandleAddPagesClick(object sender, RoutedEventArgs e) => Model?.AddPagesToSelected().HandleFaulted(LogAspect.View);

    private void HandleAddSegmentsClick(object sender, RoutedEventArgs e) => Model?.AddSegmentsToSelected().HandleFaulted(LogAspect.View);

    private void HandleAddNotebookClick(object sender, RoutedEventArgs e) => Model?.AddNotebookToSelected().HandleFaulted(LogAspect.View);

    private void HandleAddDesignationScriptClick(object sender, RoutedEventArgs e) => Model?.AddDesignationScriptToSelected().HandleFaulted(LogAspect.View);

    private void HandleAddMediaScriptClick(object sender, RoutedEventArgs e) => Model?.AddMediaScriptToSelected().HandleFaulted(LogAspect.View);

    private void HandleAddTimelineScriptClick(object sender, RoutedEventArgs e) => Model?.AddTimelineScriptToSelected().HandleFaulted(LogAspect.View);

    private void HandleAddDesignationsClick(object sender, RoutedEventArgs e) => Model?.AddDesignationsToSelected().HandleFaulted(LogAspect.View);

    private void HandleAddClipsClick(object sender, RoutedEventArgs e) => Model?.AddClipsToSelected().HandleFaulted(LogAspect.View);

    private void HandleAddMediaIdsClick(object sender, RoutedEventArgs e) => Model?.AddMediaIdsToSelected().HandleFaulted(LogAspect.View);

    /// <summary>
    /// Each insert handler inserts after the selection when the clicked item is tagged After, and
    /// before it otherwise.
    /// </summary>
    private void HandleInsertDesignationsClick(object sender, RoutedEventArgs e) => Model?.InsertDesignationsAtSelected(IsAfter(sender)).HandleFaulted(LogAspect.View);

    private void HandleInsertClipsClick(object sender, RoutedEventArgs e) => Model?.InsertClipsAtSelected(IsAfter(sender)).HandleFaulted(LogAspect.View);

    private void HandleInsertMediaIdsClick(object sender, RoutedEventArgs e) => Model?.InsertMediaIdsAtSelected(IsAfter(sender)).HandleFaulted(LogAspect.View);

    private void HandleInsertNotebookClick(object sender, RoutedEventArgs e) => Model?.InsertNotebookAtSelected(IsAfter(sender)).HandleFaulted(LogAspect.View);

    private void HandleInsertDesignationScriptClick(object sender, RoutedEventArgs e) => Model?.InsertDesignationScriptAtSelected(IsAfter(sender)).HandleFaulted(LogAspect.View);

    private void HandleInsertMediaScriptClick(object sender, RoutedEventArgs e) => Model?.InsertMediaScriptAtSelected(IsAfter(sender)).HandleFaulted(LogAspect.View);

    private void HandleInsertTimelineScriptClick(object sender, RoutedEventArgs e) => Model?.InsertTimelineScriptAtSelected(IsAfter(sender)).HandleFaulted(LogAspect.View);

    /// <summary>
    /// Notebooks are loaded each time the submenu opens.
    /// </summary>
    private void HandleNotebooksSubmenuOpened(object sender, RoutedEventArgs e) => Model?.LoadNotebooks().HandleFaulted(LogAspect.View);

    /// <summary>A click on any notebook of the submenu bubbles here; the clicked item's notebook takes the selection.</summary>
    private void HandleAddToNotebookClick(object sender, RoutedEventArgs e)
    {
        // Matches only a clicked element whose data context is a notebook menu item with a
        // non-null Item. Marking the event handled stops the click from bubbling further.
        if (e.OriginalSource is FrameworkElement { DataContext: NotebookMenuItemViewModel { Item: { } notebook } })
        {
            e.Handled = true;
            Model?.AddSelectedToNotebook(notebook).HandleFaulted(LogAspect.View);
        }
    }

    private void HandleAddToNewNotebookClick(object sender, RoutedEventArgs e) => Model?.AddSelectedToNewNotebook().HandleFaulted(LogAspect.View);

    private void HandleCreateNewDesignationScriptClick(object sender, RoutedEventArgs e) => Model?.CreateNewDesignationScriptFromSelected().HandleFaulted(LogAspect.View);

    private void HandleMergePageToPageClick(object sender, RoutedEventArgs e) => Model?.MergeSelectedPageToPage().HandleFaulted(LogAspect.View);

    private void HandleRemoveDesignationOverlapsClick(object sender, RoutedEventArgs e) => Model?.RemoveDesignationOverlaps().HandleFaulted(LogAspect.View);

    private void HandleRemoveDuplicatesClick(object sender, RoutedEventArgs e) => Model?.RemoveDuplicates().HandleFaulted(LogAspect.View);

    private void HandleSortByNameClick(object sender, RoutedEventArgs e) => Model?.SortChildrenByName().HandleFaulted(LogAspect.View);

    private void HandleSortByDateClick(object sender, RoutedEventArgs e) => Model?.SortChildrenByDate().HandleFaulted(LogAspect.View);

    private void HandleSortByHighlighterClick(object sender, RoutedEventArgs e) => Model?.SortChildrenByHighlighter().HandleFaulted(LogAspect.View);

    /// <summary>
    /// The two scene sorts differ only in their first flag: true for deposition order, false for
    /// page and line order.
    /// </summary>
    private void HandleSortByDepositionClick(object sender, RoutedEventArgs e) => Model?.SortChildDesignationScenes(true, false, true).HandleFaulted(LogAspect.View);

    private void HandleSortByPageLineClick(object sender, RoutedEventArgs e) => Model?.SortChildDesignationScenes(false, false, true).HandleFaulted(LogAspect.View);

    private void HandleSortClipsByTimecodeClick(object sender, RoutedEventArgs e) => Model?.SortClipsByTimecode().HandleFaulted(LogAspect.View);

    private void HandleShowScrollingTextClick(object sender, RoutedEventArgs e) => Model?.ShowScrollingText().HandleFaulted(LogAspect.View);

    private void HandleHideScrollingTextClick(object sender, RoutedEventArgs e) => Model?.HideScrollingText().HandleFaulted(LogAspect.View);

    private void HandleCopyZoomClick(object sender, RoutedEventArgs e) => Model?.CopyZoom().HandleFaulted(LogAspect.View);

    private void HandlePasteZoomClick(object sender, RoutedEventArgs e) => Model?.PasteZoom().HandleFaulted(LogAspect.View);

    /// <summary>
    /// From here on, handlers act on the menu model's Target rather than on the menu model itself.
    /// </summary>
    private void HandleShowViewClick(object sender, RoutedEventArgs e) => Model?.Target.ShowViewForSelectedItem().HandleFaulted(LogAspect.View);

    private void HandleCopySelectedClick(object sender, RoutedEventArgs e) => Model?.Target.CopySelected().HandleFaulted(LogAspect.View);

    private void HandlePasteIntoSelectionClick(object sender, RoutedEventArgs e) => Model?.Target.PasteIntoSelection().HandleFaulted(LogAspect.View);

    private void HandlePasteBeforeSelectionClick(object sender, RoutedEventArgs e) => Model?.Target.PasteBeforeSelection().HandleFaulted(LogAspect.View);

    private void HandlePasteAfterSelectionClick(object sender, RoutedEventArgs e) => Model?.Target.PasteAfterSelection().HandleFaulted(LogAspect.View);

    private void HandleCopyAnnotationsClick(object sender, RoutedEventArgs e) => Model?.Target.CopyAnnotations().HandleFaulted(LogAspect.View);

    private void HandlePasteAnnotationsClick(object sender, RoutedEventArgs e) => Model?.Target.PasteAnnotations().HandleFaulted(LogAspect.View);

    private void HandleCopyClipsClick(object sender, RoutedEventArgs e) => Model?.Target.CopyClips().HandleFaulted(LogAspect.View);

    private void HandlePasteClipsClick(object sender, RoutedEventArgs e) => Model?.Target.PasteClips().HandleFaulted(LogAspect.View);

    #endregion
}
