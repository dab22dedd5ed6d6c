using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels.Preferences;

namespace OblaRo.Views.Preferences;

/// <summary>
/// A preferences page: an outline of panes and their sections beside one scroller holding every pane.
/// </summary>
/// <remarks>
/// <para>
/// The view is split along the same line as its view model. <see cref="IPreferencesViewModel"/>
/// owns the navigation *state* — which node is selected and whether it is a pane or a section. This
/// view owns the page *layout* and the sectioned scroll that gives that state its feel: panes
/// flow through one scroller, and a landmark list maps the scroll position back to that state as
/// the page moves and scrolls to a landmark as it is chosen. The landmarks know the two kinds apart,
/// which is how sections nest under a pane instead of flattening in as siblings.
/// </para>
/// </remarks>
[ServiceRegistration(CreationPolicy.Transient)]
public partial class PreferencesView : PreferencesViewBase
{
    /// <summary>
    /// Every navigable node on the page, top to bottom: each pane and each section, in order.
    /// <c>null</c> until built and when the page is unloaded, so a consumer that must have it
    /// takes it through <see cref="Landmarks"/>.
    /// </summary>
    private List<Landmark>? _landmarks;

    /// <summary>Gap kept below the pinned title bar when a section is scrolled to.</summary>
    private const double SectionScrollPadding = 8;

    /// <summary>Margin kept around a search result when it is brought into view.</summary>
    private const double NavigationScrollPadding = 10;

    /// <summary>
    /// Offset this view last scrolled to itself, or <c>null</c> when no view-driven scroll is in
    /// flight. A scroll that matches it is our own <see cref="ScrollToLandmark"/> arriving and
    /// selects nothing; any other change passes through <see cref="TrackSelection"/>.
    /// </summary>
    private double? _programmaticScrollTarget;

    /// <summary>True while scrolling itself changes the tree selection, so the tree handler does not jump back.</summary>
    private bool _selectingFromScroll;

    /// <summary>Slack kept past the pinned title when a result is revealed beneath it.</summary>
    private const double PinnedTitleRevealPadding = 6;

    /// <summary>
    /// Pane owning the pinned strip, or <c>null</c> when no pane title has reached the top edge.
    /// Clicking the strip selects and scrolls to that pane.
    /// </summary>
    private PreferencesPane? _pinnedPane;

    /// <summary>Distance over which the pinned strip's edge fades as its title settles.</summary>
    private const double PinnedEdgeFadeDistance = 12;

    /// <summary>View-model subscription, dropped when the page unloads.</summary>
    private INotifyPropertyChanged? _subscription;

    /// <summary>Searchable elements on the page by key, with the section holding each; collected on first search.</summary>
    private IReadOnlyDictionary<string, (FrameworkElement Element, GroupBox? Section)>? _searchMap;

    /// <summary>Match indicators laid down for the current search, keyed by element.</summary>
    private readonly Dictionary<FrameworkElement, PreferencesSearchMatchAdorner> _matchAdorners = new();

    /// <summary>Sections currently carrying the has-matches marker.</summary>
    private readonly List<GroupBox> _markedSections = new();

    public PreferencesView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Builds the landmarks, hooks the sizing handler on the panes panel and subscribes to the view
    /// model; <see cref="OnUnloaded"/> undoes each.
    /// </summary>
    public override void OnLoaded()
    {
        base.OnLoaded();

        PanesPanel.SizeChanged += HandlePanesPanelSizeChanged;
        _landmarks = BuildLandmarks();

        UnhookViewModel();
        if (ViewModel is INotifyPropertyChanged subscription)
        {
            _subscription = subscription;
            _subscription.PropertyChanged += HandleViewModelPropertyChanged;
        }

        UpdateBottomSpacer();
        UpdatePinnedTitle();
    }

    /// <summary>
    /// Releases the sizing handler on the panes panel, the view-model subscription and the match
    /// indicators, and drops the landmarks.
    /// </summary>
    public override void OnUnloaded()
    {
        base.OnUnloaded();

        PanesPanel.SizeChanged -= HandlePanesPanelSizeChanged;
        UnhookViewModel();
        // Landmarks are dropped with the page and must be rebuilt before any selection or scroll
        // can find them.
        _landmarks = null;
    }

    /// <summary>
    /// The page's navigable nodes; empty until they are built. Panes and sections interleave in
    /// document order — a section follows its pane's title and precedes the next pane — so
    /// selection and scroll share one vertical index space.
    /// </summary>
    private IReadOnlyList<Landmark> Landmarks => _landmarks ?? [];

    /// <summary>
    /// Maps every available pane and its sections to their laid-out elements, in document order.
    /// Each section's element is found within its own pane's view.
    /// </summary>
    private List<Landmark> BuildLandmarks()
    {
        var landmarks = new List<Landmark>();

        // Without a view model the page has no landmarks.
        if (ViewModel is not { } viewModel)
            return landmarks;

        foreach (var pane in viewModel.Panes)
        {
            // Unavailable panes, and panes without a view, get no landmark, so neither the outline
            // selection nor the scroll can reach them.
            if (!pane.IsAvailable)
                continue;

            var view = PaneView(pane);

            if (view is null)
            {
                Log.Warning($"Settings pane '{pane.Key}' has no view on the page");

                continue;
            }

            // Another element on the panel carrying the pane's key is its header; without one the
            // pane's view stands in.
            var header = PanesPanel.Children.OfType<FrameworkElement>()
                .FirstOrDefault(child => !ReferenceEquals(child, view) && PreferencesSearch.GetPaneKey(child) == pane.Key);

            landmarks.Add(new Landmark(pane, header ?? view));

            foreach (var section in pane.Sections)
            {
                var element = PreferencesSearch.FindSection(view, section.Key);

                if (element is null)
                {
                    Log.Warning($"Settings section '{section.Key}' not found in pane '{pane.DisplayName}'");

                    continue;
                }

                // Sections also give screen readers their title and a heading to walk by.
                landmarks.Add(new Landmark(section, element));
                ExposeSectionToAutomation(element, section);
            }
        }

        return landmarks;
    }

    /// <summary>The page's view of a pane, found by its pane key.</summary>
    /// <returns><c>null</c> when no child carries the pane's key.</returns>
    private FrameworkElement? PaneView(PreferencesPane pane)
        => PanesPanel.Children.OfType<UserControl>()
            .FirstOrDefault(child => PreferencesSearch.GetPaneKey(child) == pane.Key);

    /// <summary>
    /// Names a section's element after its title when it has no automation name yet, and marks the
    /// bold title in a GroupBox header as a second-level heading.
    /// </summary>
    private static void ExposeSectionToAutomation(FrameworkElement groupBox, PreferencesSection section)
    {
        // A name already set on the element is kept.
        if (string.IsNullOrEmpty(AutomationProperties.GetName(groupBox)))
            AutomationProperties.SetName(groupBox, section.Title);

        if (groupBox is not GroupBox { Header: DependencyObject header } ||
            LogicalDescendants(header).OfType<TextBlock>().FirstOrDefault(text => text.FontWeight == FontWeights.Bold) is not { } title)
            return;

        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level2);
    }

    /// <summary>Every logical descendant of a node, depth first.</summary>
    private static IEnumerable<DependencyObject> LogicalDescendants(DependencyObject node)
    {
        // GetChildren can return strings and other non-dependency objects, which are skipped.
        foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>())
        {
            yield return child;

            foreach (var descendant in LogicalDescendants(child))
                yield return descendant;
        }
    }

    /// <summary>The landmark for a pane or section node, or <c>null</c> when there is none.</summary>
    private Landmark? FindLandmark(object node) => Landmarks.FirstOrDefault(landmark => ReferenceEquals(landmark.Node, node));

    /// <summary>
    /// The first focusable element inside a pane's or a section's content.
    /// </summary>
    /// <remarks>
    /// A pane searches its view on the page rather than the landmark's header, which need not
    /// contain the content; when the pane has no view, and for sections, the landmark element is
    /// searched.
    /// </remarks>
    private FrameworkElement? FirstFocusableIn(object node) => FindLandmark(node) is { Element: var element }
        ? (node is PreferencesPane pane ? PaneView(pane) ?? element : element)
            .FindVisualChildren<FrameworkElement>(v =>
                v is not null && v.Focusable && v.IsVisible && v.IsEnabled)
            .FirstOrDefault()
        : null;

    /// <summary>
    /// Vertical offset of an element's top edge in the panes panel's coordinate space.
    /// </summary>
    private double TopOf(FrameworkElement element)
        => element.TranslatePoint(new Point(0, 0), PanesPanel).Y;

    /// <summary>
    /// Scrolls a selected pane to the top of the page, or a selected section up below the pinned
    /// title, within the scrollable range.
    /// </summary>
    private void ScrollToLandmark(object node)
    {
        // A collapsed landmark has no position to scroll to.
        if (FindLandmark(node) is not { Element: var element } landmark || !element.IsVisible)
            return;

        double topOf, inset;

        switch (node)
        {
            // A section clears the pinned title bar; a pane scrolls to its own top.
            case PreferencesSection:
                topOf = TopOf(element);
                // For example, a 30 px bar gives 8 + 30 = 38 px kept above the section.
                inset = SectionScrollPadding + PinnedTitleBar.ActualHeight;
                break;

            default:
                topOf = TopOf(element);
                inset = 0;
                break;
        }

        // A section directly below its pane's title scrolls that title's text to where the
        // pinned strip shows it.
        if (node is PreferencesSection && TitleAbove(landmark) is { } title)
        {
            // The pane title's text is aimed at PinnedTextTop, the spot where the strip draws the
            // same name, so the real title and the pinned copy coincide as the section comes up.
            topOf = TopOf(title) + title.Padding.Top;
            inset = PinnedTextTop;
        }

        var target = PreferencesScrollTracker.OffsetFor(topOf, inset, PanesScroller.ViewportHeight, PanesScroller.ExtentHeight);

        ScrollPageTo(target);
    }

    /// <summary>
    /// The pane title directly above a section: the nearest visible landmark before it, when that
    /// is a pane whose element is a text block; otherwise <c>null</c>.
    /// </summary>
    private TextBlock? TitleAbove(Landmark section)
    {
        Landmark? previous = null;

        foreach (var landmark in Landmarks)
        {
            if (ReferenceEquals(landmark, section))
                break;

            if (landmark.Element.IsVisible)
                previous = landmark;
        }

        // When a pane's view stands in as its header, the element is not a TextBlock, and the
        // section scrolls by its own top instead.
        return previous is { Node: PreferencesPane, Element: TextBlock title } ? title : null;
    }

    /// <summary>
    /// Scrolls the content to an offset, remembering it so the resulting scroll is known as our own.
    /// </summary>
    private void ScrollPageTo(double offset)
    {
        // When the page is already within half a pixel of the offset, no ScrollChanged follows.
        // Storing a target here would leave it waiting, and it would swallow the next unrelated
        // scroll that happens to land near it.
        if (Math.Abs(PanesScroller.VerticalOffset - offset) < 0.5)
            return;

        _programmaticScrollTarget = offset;
        PanesScroller.ScrollToVerticalOffset(offset);
    }

    /// <summary>Keeps the sticky bar in step with the scroller, then selects the page the top of the content is on.</summary>
    private void HandlePanesScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        UpdatePinnedTitle();

        // Horizontal or width changes still move the pinned strip, so it is updated before this
        // check; a tick that changed no vertical offset, viewport or extent cannot have moved the
        // selection.
        if (e.VerticalChange == 0 && e.ViewportHeightChange == 0 && e.ExtentHeightChange == 0)
            return;

        if (_programmaticScrollTarget is { } target)
        {
            // The target is cleared on the first vertical change whether or not it matches. A
            // scroll that was clamped short of the target, or that a user scroll overtook, then
            // reselects from where the page actually is.
            _programmaticScrollTarget = null;

            // Our own scroll arriving: the selection was made when it was asked for.
            if (Math.Abs(PanesScroller.VerticalOffset - target) < 1)
                return;
        }

        // A user scroll or a reflow: reselect from the current position.
        TrackSelection();
    }

    /// <summary>Selects the landmark node the scroll position is currently on.</summary>
    private void TrackSelection()
    {
        if (ViewModel is not { } viewModel || _selectingFromScroll)
            return;

        // Collapsed landmarks are left out, so the index refers to this filtered list, not to
        // Landmarks.
        var landmarks = Landmarks.Where(l => l.Element.IsVisible).ToList();
        var tops = landmarks.Select(l => TopOf(l.Element)).ToList();

        var index = PreferencesScrollTracker.CurrentIndex(tops, PanesScroller.VerticalOffset, PanesScroller.ViewportHeight, PanesScroller.ExtentHeight, PinnedTitleInset);
        // A negative index leaves the current selection as it is.
        if (index < 0)
            return;

        // The view model's selection reaches the tree, whose handler sees this flag and does not
        // scroll back to the node's top while the user is scrolling.
        _selectingFromScroll = true;

        try
        {
            // A section sets only SelectedSection. A pane clears the section before setting the
            // pane, in the same order as the tree handler and the strip click.
            switch (landmarks[index].Node)
            {
                case PreferencesSection section:
                    viewModel.SelectedSection = section;
                    break;
                case PreferencesPane pane:
                    viewModel.SelectedSection = null;
                    viewModel.SelectedPane = pane;
                    break;
            }
        }
        finally
        {
            _selectingFromScroll = false;
        }
    }

    /// <summary>Keeps the bottom spacer and the pinned title in step when the viewport resizes.</summary>
    private void HandlePanesSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateBottomSpacer();
        UpdatePinnedTitle();
    }

    /// <summary>Keeps the bottom spacer and the pinned title in step when the panes' content resizes.</summary>
    private void HandlePanesPanelSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateBottomSpacer();
        UpdatePinnedTitle();
    }

    /// <summary>
    /// Gives the page just enough scrollable room for the last landmark to reach the top edge
    /// when the content after it is shorter than the viewport.
    /// </summary>
    private void UpdateBottomSpacer()
    {
        // With no visible landmark the spacer keeps its current height.
        if (Landmarks.LastOrDefault(landmark => landmark.Element.IsVisible) is not { } last)
            return;

        // The spacer's own height is excluded, so the height it is given does not feed back into
        // the content it is measured against.
        var contentHeight = PanesPanel.ActualHeight - BottomSpacer.ActualHeight;
        var height = PreferencesScrollTracker.SpacerHeight(TopOf(last.Element), contentHeight, PanesScroller.ViewportHeight);

        // Setting Height raises another SizeChanged that reaches this method; the half-pixel
        // tolerance keeps that from reassigning the same height.
        if (Math.Abs(BottomSpacer.Height - height) > 0.5)
            BottomSpacer.Height = height;
    }

    /// <summary>
    /// Forwards mouse-wheel input to the panes scroller, whichever control the pointer is over, so
    /// inner controls that handle the wheel themselves do not keep the page from scrolling.
    /// </summary>
    private void HandlePanesPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled)
            return;

        // A fresh event carries the same delta and source to the scroller, which handles
        // MouseWheel itself.
        var forwarded = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = MouseWheelEvent,
            Source = e.Source,
        };

        PanesScroller.RaiseEvent(forwarded);
        // Handling the preview stops the bubbling MouseWheel, so inner controls never see the
        // wheel and only the forwarded copy scrolls the page.
        e.Handled = true;
    }

    /// <summary>The pinned title host's top-left in the panes scroller's coordinate space.</summary>
    private Point PinnedTitleOrigin => PinnedTitleHost.TranslatePoint(new Point(0, 0), PanesScroller);

    /// <summary>Where the pinned title's text sits in the scroller: the host's top plus the text's top margin.</summary>
    private double PinnedTextTop => PinnedTitleOrigin.Y + PinnedTitleText.Margin.Top;

    /// <summary>
    /// Pixels of pinned title overlaying the viewport, or 0 when the strip is not shown.
    /// </summary>
    private double PinnedTitleInset
    {
        get
        {
            if (PinnedTitleHost.Visibility != Visibility.Visible)
                return 0;

            // The slide can go negative mid hand-off; the inset never does.
            return Math.Max(0, PinnedTitleOrigin.Y + PinnedTitleBar.ActualHeight + PinnedTitleSlide.Y);
        }
    }

    /// <summary>
    /// Keeps the pinned strip in step with the scroll position: shown while a pane title has been
    /// scrolled past its resting position, with that pane's name, and slid against the next pane
    /// title as it comes up.
    /// </summary>
    private void UpdatePinnedTitle()
    {
        var pageOffset = PanesScroller.VerticalOffset;
        var textTop = PinnedTextTop;

        PreferencesPane? pinned = null;
        FrameworkElement? sticky = null;
        double stickyTop = 0;
        var slideDistance = double.PositiveInfinity;

        foreach (var landmark in Landmarks)
        {
            if (landmark.Node is not PreferencesPane candidate || !landmark.Element.IsVisible)
                continue;

            var top = TopOf(landmark.Element) - pageOffset;
            // Padding is included so that a title's text, not its box, is compared with the
            // strip's text line.
            var textRest = top + (landmark.Element is TextBlock title ? title.Padding.Top : 0);

            // Pinning does not stop the loop: each later pinned pane replaces the earlier one. In
            // document order this leaves the lowest pane title that has passed the strip.
            if (PreferencesScrollTracker.IsTitlePinned(textRest, textTop))
            {
                pinned = candidate;
                sticky = landmark.Element;
                stickyTop = textRest;
                continue;
            }

            // The first pane title not yet pinned is the one the strip slides against.
            slideDistance = top;
            break;
        }

        _pinnedPane = pinned;

        if (pinned is null || sticky is null)
        {
            PinnedTitleHost.Visibility = Visibility.Hidden;

            return;
        }

        // Unchanged content is not reassigned on each scroll tick.
        if (!Equals(PinnedTitleText.Content, pinned.DisplayName))
            PinnedTitleText.Content = pinned.DisplayName;

        // The strip runs to the viewport's edge; the text keeps the pinned title's horizontal position.
        PinnedTitleHost.Width = Math.Max(0, PanesScroller.ViewportWidth - PinnedTitleOrigin.X);

        // The title's horizontal position relative to the host becomes the text's left margin, so
        // the pinned name sits above where the title sits on the page.
        var restOffset = sticky.TranslatePoint(new Point(0, 0), PinnedTitleHost).X;
        var margin = PinnedTitleText.Margin;

        // Assigning a margin triggers a new layout, so sub-pixel drift is ignored rather than
        // reassigned on every scroll tick.
        if (Math.Abs(margin.Left - restOffset) > 0.01)
            PinnedTitleText.Margin = new Thickness(restOffset, margin.Top, margin.Right, margin.Bottom);

        PinnedTitleSlide.Y = PreferencesScrollTracker.PinnedTitleShift(slideDistance, PinnedTitleBar.ActualHeight);
        PinnedTitleEdge.Opacity = PreferencesScrollTracker.PinnedEdgeOpacity(stickyTop, textTop, PinnedEdgeFadeDistance);
        PinnedTitleHost.Visibility = Visibility.Visible;
    }

    /// <summary>Selects and scrolls to the pane whose title the strip is showing.</summary>
    private void HandlePinnedTitleClick(object sender, MouseButtonEventArgs e)
    {
        if (_pinnedPane is not { } pane || ViewModel is not { } viewModel)
            return;

        // The click is only handled when a pane is pinned.
        e.Handled = true;
        viewModel.SelectedSection = null;
        viewModel.SelectedPane = pane;
        ScrollToLandmark(pane);
    }

    /// <summary>
    /// Scrolls just enough for the element's top edge to clear the inset a pane title pins beneath
    /// — for selected results, which land mid-pane where the title above them has slid off.
    /// </summary>
    private void RevealFromPinnedTitle(FrameworkElement element)
    {
        if (!element.IsVisible || !PanesPanel.IsAncestorOf(element))
            return;

        var top = element.TranslatePoint(new Point(0, 0), PanesScroller).Y;

        // An element still more than a pixel above the viewport is left where BringIntoView put
        // it.
        if (top < -1)
            return;

        var shift = PreferencesScrollTracker.RevealDistance(top, PinnedTitleInset, PinnedTitleRevealPadding);

        if (shift > 0)
            PanesScroller.ScrollToVerticalOffset(Math.Max(0, PanesScroller.VerticalOffset - shift));
    }

    /// <summary>Drops the subscription and the page's search indicators.</summary>
    private void UnhookViewModel()
    {
        if (_subscription is not null)
        {
            _subscription.PropertyChanged -= HandleViewModelPropertyChanged;
            _subscription = null;
        }

        PreferencesSearchMatchAdorner.RemoveAll(_matchAdorners);
    }

    private void SelectedPreferencePaneChanged(object sender, RoutedPropertyChangedEventArgs<object?> e)
    {
        if (ViewModel is not { } viewModel || _selectingFromScroll)
            return;

        switch (e.NewValue)
        {
            case PreferencesSection section when section != viewModel.SelectedSection:
                viewModel.SelectedSection = section;
                ScrollToLandmark(section);
                break;

            // Choosing the already-selected pane while one of its sections is selected still
            // returns the page to the pane's top.
            case PreferencesPane pane when pane != viewModel.SelectedPane || viewModel.SelectedSection is not null:
                viewModel.SelectedSection = null;
                viewModel.SelectedPane = pane;
                ScrollToLandmark(pane);
                break;
        }
    }

    /// <summary>
    /// A new search lays down its indicators; a pending search target is navigated to.
    /// </summary>
    private void HandleViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(IPreferencesViewModel.SearchMarkedEntries):
            case nameof(IPreferencesViewModel.SearchMarkedSectionKeys):
                ApplySearchIndicators();
                break;

            case nameof(IPreferencesViewModel.PendingNavigationTarget):
                _ = NavigateToPendingSearchTarget();
                break;
        }
    }

    /// <summary>
    /// A chosen search result goes to its entry; a pane or section result is handled like the
    /// same node chosen in the outline.
    /// </summary>
    private void SearchResultSelected(object sender, RoutedPropertyChangedEventArgs<object?> e)
    {
        switch (e.NewValue)
        {
            case PreferencesSearchResultNode { Target: PreferencesSearchEntry entry }:
                _ = NavigateToEntry(entry, focus: false);
                break;

            case PreferencesSearchResultNode { Target: var node }:
                SelectedPreferencePaneChanged(sender, new RoutedPropertyChangedEventArgs<object?>(null, node));
                break;
        }
    }

    /// <summary>Enter on a search result moves focus to its element.</summary>
    private void HandleSearchResultsKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TreeView { SelectedItem: PreferencesSearchResultNode node })
            return;

        e.Handled = true;
        if (node.Target is PreferencesSearchEntry entry)
            _ = NavigateToEntry(entry, focus: true);
        else if (FirstFocusableIn(node.Target) is { } target)
            Keyboard.Focus(target);
    }

    /// <summary>Down moves from the search box into the results; Escape clears the search.</summary>
    private void HandleSearchBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (ViewModel is not { } viewModel)
            return;

        switch (e.Key)
        {
            case Key.Down when viewModel.IsSearching:
                e.Handled = true;
                FocusTree(SearchResultsTree);
                break;

            case Key.Escape when !string.IsNullOrEmpty(viewModel.SearchText):
                e.Handled = true;
                viewModel.SearchText = string.Empty;
                break;
        }
    }

    private PreferencesViewModel? Model => ViewModel as PreferencesViewModel;

    private void HandleClearSearchClick(object sender, RoutedEventArgs e) => Model?.ClearSearch();

    private void HandleImportClick(object sender, RoutedEventArgs e) => Model?.Import().HandleFaulted(LogAspect.View);

    private void HandleExportClick(object sender, RoutedEventArgs e) => Model?.Export().HandleFaulted(LogAspect.View);

    private void HandleResetClick(object sender, RoutedEventArgs e) => ViewModel?.Reset();

    /// <summary>An element focused inside a pane is kept clear of the pinned title.</summary>
    private void HandlePanesGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (e.NewFocus is FrameworkElement element)
            RevealFromPinnedTitle(element);
    }

    /// <summary>Enter on a tree node moves focus into that node's content.</summary>
    private void HandleTreeKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TreeView { SelectedItem: { } node })
            return;

        if (FirstFocusableIn(node) is { } target)
        {
            e.Handled = true;
            Keyboard.Focus(target);
        }
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);

        if (e.Handled || e.Key != Key.F6 || ViewModel is not { } viewModel)
            return;

        var tree = viewModel.IsSearching ? SearchResultsTree : PanesTree;
        var focused = Keyboard.FocusedElement as DependencyObject;

        // 0 is the search box, 1 the active tree, and 2 the content. Focus anywhere else,
        // including inside a pane, counts as content. Shift adds 2 instead of 1, which steps back
        // modulo 3: from the tree (1), F6 goes to content (2) and Shift+F6 goes to the search box
        // (0).
        var index = focused is null ? 0
            : SearchBox.IsAncestorOf(focused) || ReferenceEquals(focused, SearchBox) ? 0
            : tree.IsAncestorOf(focused) || ReferenceEquals(focused, tree) ? 1 : 2;

        var back = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        var target = (index + (back ? 2 : 1)) % 3;

        e.Handled = true;

        switch (target)
        {
            case 0:
                // When the search box is not visible, the tree takes its turn.
                if (SearchBox.IsVisible)
                    Keyboard.Focus(SearchBox);
                else
                    FocusTree(tree);

                break;

            case 1:
                FocusTree(tree);
                break;

            case 2:
                var node = (object?)viewModel.SelectedSection ?? viewModel.SelectedPane;
                // With no focusable content, focus stays where it is, but the key is still
                // handled.
                if (node is not null && FirstFocusableIn(node) is { } content)
                    Keyboard.Focus(content);

                break;
        }
    }

    /// <summary>Focuses the tree's selected item, so keyboard navigation resumes where it left off.</summary>
    private static void FocusTree(TreeView tree)
    {
        // ContainerFromItem only yields top-level containers, so a selected section is found by
        // searching the visuals for the selected item. With nothing selected the first item is
        // used, and the tree itself takes focus when no container exists.
        var item = tree.SelectedItem is { } selected
            ? tree.ItemContainerGenerator.ContainerFromItem(selected) as TreeViewItem
              ?? tree.FindVisualChildren<TreeViewItem>(candidate => candidate.IsSelected).FirstOrDefault()
            : tree.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;

        (item as UIElement ?? tree).Focus();
    }

    /// <summary>Shows match indicators on sections holding a result and elements keyed by the results.</summary>
    private void ApplySearchIndicators()
    {
        if (ViewModel is not { } viewModel)
            return;

        // Keyed elements are collected once and reused for every later search.
        _searchMap ??= PreferencesSearch.CollectKeyedElements(PanesPanel);

        // Markers and indicators from the previous search are cleared before the new ones are laid
        // down.
        foreach (var section in _markedSections)
            PreferencesSearch.SetHasMatches(section, false);
        _markedSections.Clear();

        PreferencesSearchMatchAdorner.RemoveAll(_matchAdorners);

        // Sections first, so a section's own border sits beneath its row-level indicators.
        foreach (var key in viewModel.SearchMarkedSectionKeys)
        {
            if (Landmarks.FirstOrDefault(landmark => landmark.Node is PreferencesSection candidate && candidate.Key == key)?.Element is GroupBox section)
                MarkSection(section);
        }

        foreach (var entry in viewModel.SearchMarkedEntries)
        {
            // Hidden rows get no indicator; their section's marker stands for them.
            if (!_searchMap.TryGetValue(entry.Key, out var frame))
            {
                // A row in a list resolves through its list's key, and takes the list's element
                // when the row itself is not found.
                if (PreferencesSearch.ListKeyOf(entry.Key) is not { } listKey || !_searchMap.TryGetValue(listKey, out var listFrame))
                    continue;

                frame = (PreferencesSearch.FindRow(PanesPanel, entry.Key) ?? listFrame.Element, listFrame.Section);
            }

            if (frame.Section is not null)
                MarkSection(frame.Section);

            // An invisible element gets no indicator, but its section is still marked above.
            if (frame.Element.IsVisible)
                PreferencesSearchMatchAdorner.Add(frame.Element, _matchAdorners);
        }
    }

    /// <summary>Flags a section once no matter how many of its rows match.</summary>
    private void MarkSection(GroupBox section)
    {
        // A section already flagged is already in the list, so a second matching row adds no
        // duplicate.
        if (PreferencesSearch.GetHasMatches(section))
            return;

        PreferencesSearch.SetHasMatches(section, true);
        _markedSections.Add(section);
    }

    /// <summary>
    /// Navigates to the view model's pending search target once layout has caught up.
    /// </summary>
    private async Task NavigateToPendingSearchTarget()
    {
        var viewModel = ViewModel;

        if (viewModel?.PendingNavigationTarget is null)
            return;

        // Yielding at Loaded priority lets pending layout and render work run first. The target is
        // checked beforehand only to avoid yielding for nothing, and it is consumed afterwards
        // because it may have changed during the wait.
        await Dispatcher.InvokeAsync(static () => { }, DispatcherPriority.Loaded);

        if (viewModel.ConsumeNavigationTarget() is not { } entry)
            return;

        await NavigateToEntry(entry, focus: true);
    }

    /// <summary>
    /// Selects a search result's pane or section, brings its element into view clear of the
    /// pinned title, optionally focuses it, and highlights it.
    /// </summary>
    private async Task NavigateToEntry(PreferencesSearchEntry entry, bool focus)
    {
        if (ViewModel is not { } viewModel)
            return;

        // Panes are matched by display name, and sections by key within that pane.
        var pane = viewModel.Panes.FirstOrDefault(p => p.DisplayName == entry.PaneName);
        var section = pane?.Sections.FirstOrDefault(s => s.Key == entry.SectionKey);

        // Select first, as a tree selection would.
        if (section is not null)
            viewModel.SelectedSection = section;
        else if (pane is not null)
        {
            viewModel.SelectedSection = null;
            viewModel.SelectedPane = pane;
        }

        if (PreferencesSearch.Resolve(PanesPanel, entry.Key) is not { } element)
        {
            Log.Warning($"Preferences search key '{entry.Key}' not found in pane '{entry.PaneName}'");
            return;
        }

        // Layout is forced so that visibility and sizes reflect the selection just made before
        // anything is measured.
        PanesPanel.UpdateLayout();

        // A hidden element is stood in for by its nearest visible ancestor.
        if (!element.IsVisible)
            element = LogicalAncestors(element).FirstOrDefault(ancestor => ancestor.IsVisible) ?? element;

        // The rectangle is in the element's own coordinates: a 200×30 element becomes (-10, -10,
        // 220, 50).
        var target = new Rect(element.RenderSize);
        target.Inflate(NavigationScrollPadding, NavigationScrollPadding);

        element.BringIntoView(target);

        // Let layout settle before measuring against the pinned title.
        await Dispatcher.InvokeAsync(static () => { }, DispatcherPriority.Loaded);

        // Focus is only requested for an element that can take it.
        if (focus && element.Focusable)
            Keyboard.Focus(element);

        RevealFromPinnedTitle(element);

        // Indicators are laid down after the scroll has settled.
        ApplySearchIndicators();
        PreferencesSearchHighlightAdorner.Show(element);
    }

    /// <summary>The element's logical ancestors that are framework elements, nearest first.</summary>
    private static IEnumerable<FrameworkElement> LogicalAncestors(FrameworkElement element)
    {
        for (var parent = LogicalTreeHelper.GetParent(element); parent is not null; parent = LogicalTreeHelper.GetParent(parent))
        {
            if (parent is FrameworkElement panel) yield return panel;
        }
    }

    /// <summary>A navigable node on the page paired with the header element it scrolls to and measures.</summary>
    private sealed record Landmark(object Node, FrameworkElement Element);
}
