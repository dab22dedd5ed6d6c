#nullable enable

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using OblaRo.Collections;
using OblaRo.ViewModels;
using OblaRo.Views;
using Infragistics.Windows.DockManager;
using Infragistics.Windows.DockManager.Events;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Controls;
using Window = System.Windows.Window;
using System.Windows.Input;
using Autofac.Core;
using System.Security;
using System.Windows.Media;
using OblaRo.Views.Presentation;

namespace OblaRo.Services;

using Application = System.Windows.Application;

public class ViewPresenter : IViewPresenter
{
    /// <summary>
    /// Modal is kept so FindOwner can fall back to the most recent modal window.
    /// </summary>
    private sealed record ShownWindow(Window Window, bool Modal);

    /// <summary>
    /// Stores the collections in the order in which they WERE shown for stack-like navigation
    /// </summary>
    protected Dictionary<ContentControl, Stack<FrameworkElement>> FrameworkElementsDictionary { get; }
        = [];

    public ViewPresenter(ContentControl? root, IViewRegistry views)
    {
        _views = views;

        // A null root leaves the presenter without a default content host until windows are shown.
        if (root != null)
        {
            if (root is Window mainWindow)
            {
                mainWindow.Closed += HandleWindowClosed;
            }

            FrameworkElementsDictionary.Add(root, []);
        }
    }

    /// <summary>
    /// Displays the specified viewmodel.
    /// </summary>
    /// <param name="viewModel">The instance of a ViewModel.</param>
    public Task Show(IViewModel viewModel)
    {
        return OnUiThread(() => Show(viewModel, viewModel.GetType()));
    }

    public Task Close(IViewModel viewModel)
    {
        return OnUiThread(() => CloseView(viewModel));
    }

    private readonly IViewRegistry _views;
    private readonly WindowInputBlocks<Window> _inputBlocks = new ();
    private readonly List<ShownWindow> _shownWindows = new ();
    
    /// <summary>
    /// Resolves a dispatcher for the active hosting surface, preferring the WPF application
    /// dispatcher and falling back to the caller thread when no UI dispatcher exists.
    /// </summary>
    private static async Task OnUiThread(Func<Task<bool>> action)
    {
        // Without an application, Dispatcher.CurrentDispatcher belongs to the calling thread, so
        // CheckAccess succeeds and the action runs directly.
        var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

        if (dispatcher.CheckAccess())
        {
            await action();
        }
        else
        {
            // InvokeAsync yields an operation wrapping the Task<bool> from action; the first await
            // gets that task and the second awaits it, so the caller resumes only after the action
            // finishes and sees its exceptions.
            await await dispatcher.InvokeAsync(action);
        }
    }

    /// <summary>
    /// Displays the specified viewmodel.
    /// <para>If the presentation attribute is not supported, this method throws a <see cref="NotSupportedException"/>.</para>
    /// </summary>
    /// <param name="viewModel">The instance of a ViewModel.</param>
    /// <param name="viewModelType">The model type.</param>
    protected virtual Task<bool> Show(IViewModel viewModel, Type viewModelType)
    {
        var viewType = _views.GetViewType(viewModelType);

        // obtain the presentation attribute
        var presentationAttribute = GetPresentationAttribute(viewModelType, viewType);

        // obtain view instance
        var element = GetView(viewType, viewModel);

        // present the view by the specific attribute type
        return presentationAttribute switch
        {
            DockablePresentationAttribute attr => ShowDockableView(element, attr, viewModel),
            WindowPresentationAttribute attr => ShowWindow(element, attr, viewModel),
            ContentPresentationAttribute attr => ShowContentView(element, attr, viewModel),
            _ => throw new NotSupportedException("The presentation attribute " + presentationAttribute.GetType().Name + " is not supported.")
        };
    }

    /// <summary>
    /// Gets the presentation attribute for the specified viewmodel & view type pair.
    /// </summary>
    protected virtual PresentationAttribute GetPresentationAttribute(Type viewModelType, Type viewType)
    {
        // The first PresentationAttribute on the view type, including inherited ones, wins;
        // otherwise a default is derived.
        var presentationAttribute = viewType.GetCustomAttributes(typeof(PresentationAttribute), true).FirstOrDefault() as PresentationAttribute
            ?? CreatePresentationAttribute(viewModelType, viewType);

        // assign lookup type information
        presentationAttribute.ViewType ??= viewType;
        presentationAttribute.ViewModelType = viewModelType;

        return presentationAttribute;
    }

    /// <summary>
    /// When no presentation attribute is specified, determine a default one based on the viewmodel & view type pair.
    /// </summary>
    protected virtual PresentationAttribute CreatePresentationAttribute(Type viewModelType, Type viewType)
    {
        // when no presentation is specified, determine the default one:
        if (IsSubclassOfGeneric(viewType, typeof(DockableViewBase<>)))
        {
            return new DockablePresentationAttribute();
        }
        else if (viewType.IsSubclassOf(typeof(Window)))
        {
            return new WindowPresentationAttribute();
        }
        else
        {
            return new ContentPresentationAttribute();
        }
    }

    private static bool IsSubclassOfGeneric(Type type, Type genericDefinition)
    {
        // The walk starts at the base type, so the type itself is not compared, and interfaces are
        // never considered.
        for (var baseType = type.BaseType; baseType != null; baseType = baseType.BaseType)
        {
            if (baseType.IsGenericType && baseType.GetGenericTypeDefinition() == genericDefinition)
            {
                return true;
            }
        }

        return false;
    }

    protected virtual async Task<bool> CloseView(IViewModel toClose)
    {
        // Dockable panes are checked first, then tracked windows, then the top of each content
        // stack. When nothing matches, the result is false.
        if (toClose is IDockableViewModel dockableViewModel &&
            FrameworkElementsDictionary.Any(i => (i.Key as ContentPane)?.Content is IView view && view.ViewModel == toClose))
        {
            return await CloseDockableView(dockableViewModel);
        }

        if (FrameworkElementsDictionary.Any(i => (i.Key as IView)?.ViewModel == toClose) && await CloseWindow(toClose))
        {
            return true;
        }

        // Only the top view of a stack matches, so views further down cannot be closed directly.
        if (FrameworkElementsDictionary.Any(i => i.Value.Any() && (i.Value.Peek() as IView)?.ViewModel == toClose) && await CloseContentView(toClose))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Close an OblaRo WPF window by searching for its view within our view collection.
    /// </summary>
    /// <param name="toClose">The viewmodel whose window is closed.</param>
    protected virtual Task<bool> CloseWindow(IViewModel toClose)
    {
        var keyValuePair = FrameworkElementsDictionary.FirstOrDefault(i => (i.Key as IView)?.ViewModel == toClose);

        if (keyValuePair.Key is Window window)
        {
            FrameworkElementsDictionary.Remove(window);
            window.Close();
            return Task.FromResult(true);
        }
        return Task.FromResult(false);
    }

    /// <summary>
    /// Close an OblaRo content view
    /// </summary>
    protected virtual Task<bool> CloseContentView(IViewModel toClose)
    {
        // Callers must first confirm a matching stack exists; the default pair has a null stack.
        var (key, stack) = FrameworkElementsDictionary.FirstOrDefault(i => i.Value.Any() && (i.Value.Peek() as IView)?.ViewModel == toClose);
        var content = key;

        if (stack.Any())
        {
            stack.Pop();
        }

        // Popping reveals the previous view. An emptied window host is closed. An emptied
        // non-window host keeps its current content and the method reports false.
        if (stack.Any())
        {
            content.Content = stack.Peek();
            return Task.FromResult(true);
        }
        else if (content is Window window)
        {
            FrameworkElementsDictionary.Remove(window);
            window.Close();
            return Task.FromResult(true);
        }

        return Task.FromResult(false);
    }

    private void HandleWindowClosed(object? sender, EventArgs e)
    {
        if (sender is Window window)
        {
            // The handler is detached so a window shown again is not tracked twice.
            window.Closed -= HandleWindowClosed;
            FrameworkElementsDictionary.Remove(window);
        }
    }

    /// <summary>
    /// Show the specified FrameworkElement as Dockable ContentPane, using the specified Attribute.
    /// </summary>
    /// <param name="element">The element.</param>
    /// <param name="attribute">The attribute.</param>
    /// <param name="viewModel">The optional viewmodel.</param>
    protected Task<bool> ShowDockableView(FrameworkElement element, DockablePresentationAttribute attribute, IViewModel? viewModel)
    {
        // get ContentPane, if it exists
        var pane = GetContentPane(element, viewModel);
        Guard.IsNotNull(pane, nameof(pane));

        // when not yet hosted in a window ie. when it hasn't been added to the docking infrastructure, we need to add it
        if (pane.FindVisualAncestor<Window>() == null)
        {
            AddContentPane(pane, attribute.Position.ToDockedGroup(), attribute.InsertAtBeginning);
        }

        var dockableGroup =  pane.FindVisualAncestor<ContentPane>()?.Parent as TabGroupPane;

        
        // Selecting the tab brings the pane to the front of its group.
        if (dockableGroup is object)
        {
            dockableGroup.SelectedItem = pane.FindVisualAncestor<ContentPane>();
        }

        // check for minimum size constraints
        EnsurePaneDimensions(pane);

        return Task.FromResult(true);
    }

    /// <summary>
    /// Shows specified frameworkElement as a native window, using the specified Attribute.
    /// <para>This method cannot accept DockableViewModel.</para>
    /// </summary>
    /// <param name="element">The element.</param>
    /// <param name="attribute">The attribute.</param>
    /// <param name="viewModel">The optional viewmodel.</param>
    protected virtual Task<bool> ShowWindow(FrameworkElement element, WindowPresentationAttribute attribute, IViewModel? viewModel)
    {
        var main = WindowHelper.FindMainWindow();

        // if this is the Main Window, and we don't yet have a DockManager, attach one if exists
        if (element == main && element.TryFindVisualChild<XamDockManager>(out var dockManager))
        {
            dockManager.InitializePaneContent += HandleDockManagerInitializePaneContent;
            DockManager = dockManager;
        }

        // We need to prepare the window for multi-window navigation and modality.
        // We need to assess state before ShowWindowCore, because ShowWindowCore will activate/bring the window into focus potentially causing focus stealing.
        ShownWindow? shown = null;
        IDisposable? block = null;
        bool returned = false;
        Action? releaseWindow = null;
        Window? owner = null;

        // this window will enter the main flow, as long as this isn't the main window, it's a window at all, it isn't already open
        // iow we don't own popups which show / hide as tooltips as part of a broader UI
        if (main != null &&
            element != main &&
            element is Window window &&
            !window.IsVisible &&
            element is not PresentationDisplayViewBase)
        {
            try
            {
                owner = FindOwner(main);
                // Ownership, centering and taskbar state must be set before Show activates the
                // window.
                window.Owner = owner;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                window.ShowInTaskbar = false;
                shown = new ShownWindow(window, attribute.Modal);
                block = attribute.Modal ? BlockInput(window, main, owner) : null;
                // The window is added after FindOwner has run, so it cannot be chosen as its own
                // owner.
                _shownWindows.Add(shown);

                void release()
                {
                    _shownWindows.Remove(shown);
                    block?.Dispose();
                }

                void tryReturn()
                {
                    // Both CloseConfirmed and Closed can fire for the same window; the flag makes
                    // the release and focus hand-back happen once.
                    if (returned)
                    {
                        return;
                    }

                    returned = true;
                    release();

                    // reclaim focus for the owner when it is still visible, otherwise for the main window
                    if (block != null)
                    {
                        (owner.IsVisible ? owner : main).Activate();
                    }
                }

                if (window is OblaRo.Controls.Window onq)
                {
                    onq.CloseConfirmed += (_, __) => tryReturn();
                }

                window.Closed += (_, __) => tryReturn();
                releaseWindow = release;

                // reconstruct the attribute to change IsWindowsOwned to false for ShowWindowCore call,
                // to avoid re-claiming it replacing its 'owner' with the main window
                attribute = attribute.CloneWith(false);
            }
            catch (InvalidOperationException ex)
            {
                // Setting Owner can throw InvalidOperationException. The window is then still
                // shown below, only without ownership.
                Log.Warning("Error assigning window owner: " + ex.Message, LogAspect.View, ex.ToString());
            }
        }

        try
        {
            // For modal windows ShowWindowCore blocks inside ShowDialog, so this task completes
            // only after the dialog has closed and its Closed handlers have run.
            return Task.FromResult(ShowWindowCore(element, attribute));
        }
        catch
        {
            // Undoes the registration and input block made above if showing fails. releaseWindow
            // is set only when the ownership setup completed.
            if (releaseWindow != null)
            {
                releaseWindow();
            }
            throw;
        }
    }

    private bool ShowWindowCore(FrameworkElement element, WindowPresentationAttribute attribute)
    {
        // Is this element already a window?
        Window window;

        if (element is OblaRo.Controls.Window onqWindow)
        {
            window = onqWindow;

            // Ensure it has an identifier
            onqWindow.Identifier = attribute.Identifier ?? element.GetType().Name;
        }
        else if (element is Window wpfWindow)
        {
            window = wpfWindow;
        }
        else
        {
            // Create a window to host the element
            window = new OblaRo.Controls.Window { Identifier = attribute.Identifier ?? element.GetType().Name };
        }

        // Hook up closed event tracking and add it to frames.
        window.Closed += HandleWindowClosed;
        // Add throws if the window is already tracked, for example an adopted window that is shown
        // again.
        FrameworkElementsDictionary.Add(window, []);

        // Some view models might not be views, so we can't always set their content
        if (element is not Window)
        {
            // Windows are their own content. Any other element becomes the first stack entry, so
            // closing it closes the hosting window.
            FrameworkElementsDictionary[window].Push(element);
            window.Content = element;
        }

        // Finally, show the window.
        if (attribute.Modal)
        {
            window.ShowDialog();
        }
        else
        {
            window.Show();
        }

        return true;
    }

    private Window? FindOwner(Window main)
    {
        var context = IWpfOblaRoContext.Current;

        // Prefer the window that OS currently marks as active, or the last window if none is active
        var owners = _shownWindows.Where(s => s.Window.IsVisible).ToList();
        // The window the context reports as active wins, falling back to IsActive when no context
        // exists. Otherwise the most recently shown visible modal window is used. A visible
        // non-modal window that is not active is never chosen.
        var active = owners.FirstOrDefault(s => context?.IsWindowActive(s.Window) ?? s.Window.IsActive) ??
            owners.LastOrDefault(s => s.Modal); // otherwise the last modal window

        // Otherwise use main
        return active?.Window ?? main;
    }

    private IDisposable BlockInput(Window dialog, params Window[] windows)
    {
        var context = IWpfOblaRoContext.Current;

        // Distinct makes the common case where the owner is the main window acquire one block
        // instead of two. Disposing the returned action disposes every handle.
        var handles = windows
            .Distinct()
            .Select(w => _inputBlocks.Acquire(w, () => context?.BlockWindowInput(w, dialog)))
            .ToList();

        return new Utils.DeferredAction(() => handles.ForEach(h => h.Dispose()));
    }
    
    public void AdoptWindow(Window window)
    {
        // Adopting twice has no effect.
        if (FrameworkElementsDictionary.ContainsKey(window))
        {
            return; // already adopted
        }
        
        // Set identifier if not already set (in closed handler for removal)
        if (window is OblaRo.Controls.Window onqWindow && string.IsNullOrEmpty(onqWindow.Identifier))
        {
            onqWindow.Identifier = window.GetType().Name;
        }
        
        // Hook up closed event tracking and add it to frames
        // Similar to ShowWindowCore, but without modifying window state
        window.Closed += HandleAdoptedWindowClosed;
        FrameworkElementsDictionary.Add(window, []);
    }

    public void OwnWindow(Window window, bool modal)
    {
        // never claim main window
        var main = WindowHelper.FindMainWindow();
        
        // Invisible windows and the main window are never taken over.
        if (main == null || main == window || !window.IsVisible)
        {
            return;
        }
        
        // remove topmost if set
        window.Topmost = false;
        
        // Set owner to main window
        window.Owner = main;
        
        // If modal, disable main window input until it closes
        if (modal)
        {
            var inputBlock = BlockInput(window, main);

            window.Closed += (_, __) =>
            {
                // Re-enable main window and focus it
                inputBlock.Dispose();
                main.Activate();
            };
        }
    }

    private void HandleAdoptedWindowClosed(object? sender, EventArgs e)
    {
        // cleanup for adopted windows
        if (sender is Window window)
        {
            window.Closed -= HandleAdoptedWindowClosed;
            FrameworkElementsDictionary.Remove(window);
        }
    }

    /// <summary>
    /// Show the specified FrameworkElement inside a content control, using the specified Attribute.
    /// </summary>
    /// <remarks>
    /// The content control that gets chosen to host the element, will depend on the attribute.WindowIdentifier,
    /// and if no matching host is found, the last registered content host is used.
    /// </remarks>
    /// <param name="element">The FrameworkElement to show</param>
    /// <param name="attribute">The attribute to describe type of presentation, also the content host lookup method.</param>
    /// <param name="viewModel">The optional viewmodel.</param>
    protected virtual Task<bool> ShowContentView(FrameworkElement element, ContentPresentationAttribute attribute, IViewModel? viewModel)
    {
        // The host is the tracked window whose Identifier equals WindowIdentifier, otherwise the
        // last key. Last throws when nothing is tracked, so at least one host must exist.
        var content = FrameworkElementsDictionary.Keys.FirstOrDefault(w => (w as OblaRo.Controls.Window)?.Identifier == attribute.WindowIdentifier) ?? FrameworkElementsDictionary.Keys.Last();

        // Without stack navigation the current view is replaced. With it the new view is pushed,
        // so closing it returns to the previous one.
        if (!attribute.StackNavigation && FrameworkElementsDictionary[content].Any())
        {
            FrameworkElementsDictionary[content].Pop();
        }

        FrameworkElementsDictionary[content].Push(element);

        content.Content = element;

        return Task.FromResult(true);
    }

    protected Task<bool> CloseDockableView(IDockableViewModel toClose)
    {
        var pane = FrameworkElementsDictionary.FirstOrDefault(i => (i.Key as ContentPane)?.Content is IView view && view.ViewModel == toClose).Key as ContentPane;
        pane?.ExecuteCommand(ContentPaneCommands.Close);
        return Task.FromResult(pane != null);
    }

    /// <summary>
    /// Gets a view element, by locating a registered instance, or, by creating one.
    /// </summary>
    FrameworkElement GetView(Type viewType, IViewModel? viewModel)
    {
        // if the viewmodel is registered as a single instance, prefer to re-use the view instance hosted in an existing pane
        ServiceRegistration reg = default;
        // For single-instance view models the existing pane is returned rather than the view.
        // GetContentPane accepts a ContentPane for that reason.
        if (ServiceRegistration.TryGetRegistration(viewModel.GetType(), ref reg)
            && reg.CreationPolicy == CreationPolicy.SingleInstance
            && TryFindContentPane(viewType, out var pane))
        {
            return pane;
        }

        var element = ViewRegistry.CreateView(viewType);
        ((IView)element).ViewModel = viewModel;
        return element;
    }

    /// <summary>
    /// Tries to locate a <see cref="ContentPane"/> whose content is an instance of the specified type.
    /// </summary>
    /// <param name="contentType">The type of content in the pane you're trying to locate. Subtypes are also considered.</param>
    /// <param name="found">The pane which contains the specified content type; otherwise null.</param>
    /// <returns>True if the pane was located; otherwise false.</returns>
    bool TryFindContentPane(Type? contentType, out ContentPane found)
    {
        if (contentType == null)
        {
            found = null!;
            return false;
        }

        // IsAssignableFrom lets panes hosting subtypes of contentType match as well.
        found = FindContentPane(w => w?.Content?.GetType() is Type t && contentType.IsAssignableFrom(t));
        return found != null;
    }

    /// <summary>
    /// Tries to locate a pane whose content is the specified FrameworkElement
    /// </summary>
    /// <param name="content">The content to search for.</param>
    /// <param name="found">The located pane, otherwise null.</param>
    /// <returns>True if the pane was located, otherwise false.</returns>
    bool TryFindContentPane(FrameworkElement? content, out ContentPane found)
    {
        if (content == null)
        {
            found = null!;
            return false;
        }

        found = FindContentPane(cp => cp == content || cp?.Content == content);
        return found != null;
    }

    /// <summary>
    /// Searches the docked panes, including those nested in tab groups and split panes, for a pane matching the predicate.
    /// </summary>
    /// <param name="predicate">The condition the pane must satisfy.</param>
    /// <param name="panes">The panes to search, otherwise the panes of the DockManager.</param>
    /// <returns>The located pane, otherwise null.</returns>
    private ContentPane? FindContentPane(Func<ContentPane, bool> predicate, IEnumerable? panes = null)
    {
        // Without a dock manager nothing is searched and null is returned.
        if (panes == null)
        {
            panes = DockManager?.Panes;

            if (panes == null)
            {
                return null;
            }
        }

        // The search is depth-first in layout order, and the first match wins.
        foreach (var item in panes)
        {
            if (item is ContentPane pane)
            {
                if (predicate(pane))
                {
                    return pane;
                }
            }
            else if (item is TabGroupPane group)
            {
                var found = FindContentPane(predicate, group.Items);
                if (found != null)
                {
                    return found;
                }
            }
            else if (item is SplitPane split)
            {
                var found = FindContentPane(predicate, split.Panes);
                if (found != null)
                {
                    return found;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Gets the group pane (List of panes) in a particular position, along with the range of the actual panes that represent the 'group' in that list.
    /// </summary>
    /// <param name="position">The position whose layout information shall be retrieved.</param>
    /// <param name="groupBeginIndex">The index of the group within the underlying panes collection</param>
    /// <param name="groupPaneCount">The number of panes in the group that is located at the specified index.</param>
    /// <returns>The collection that contains the panes in that group region.</returns>
    IList GetPaneGroup(DockPosition position, out int groupBeginIndex, out int groupPaneCount)
    {
        return GetPaneGroup(position.ToString(), DockManager.Panes, position.IsNested(), out groupBeginIndex, out groupPaneCount);
    }

    IList GetPaneGroup(string? positionName, IList panes, bool isNested, out int groupBeginIndex, out int groupPaneCount)
    {
        if (panes.TryFindFirstPane(positionName, out groupBeginIndex, out groupPaneCount))
        {
            // Nested positions are hosted inside the found split pane, so the group becomes all of
            // its children.
            if (isNested)
            {
                panes = ((SplitPane)panes[groupBeginIndex]).Panes;
                groupBeginIndex = 0;
                groupPaneCount = panes.Count;
            }

            return panes;
        }

        // No group exists for this position, so one is created. Groups are ordered Bottom, Left,
        // Right, Top, Center, and each position resolves the one before it to find its insert
        // point. Example: with [DockedBottom_1, DockedLeft_1] and no right group, DockedRight
        // resolves Left to begin 1, count 1, and inserts at index 2.
        switch (positionName)
        {
            case "DockedBottom":
                // The bottom group always goes to index 0. Its own child list is returned so the
                // caller inserts into it.
                var bottom = CreateSplitPane(DockPosition.DockedBottom, isFirstInGroup: true);
                panes.Insert(0, bottom);
                groupBeginIndex = 0;
                groupPaneCount = 0;
                return bottom.Panes;
            case "DockedLeft":
                {
                    // get the position at the left end of the bottommost panes
                    if (!panes.TryFindFirstPane("DockedBottom", out groupBeginIndex, out groupPaneCount))
                    {
                        groupBeginIndex = 0;
                        groupPaneCount = 0;
                    }

                    groupBeginIndex += groupPaneCount;
                    groupPaneCount = 0;
                    return panes;
                }

            case "DockedRight":
                GetPaneGroup(DockPosition.DockedLeft, out groupBeginIndex, out groupPaneCount);
                groupBeginIndex += groupPaneCount;
                groupPaneCount = 0;
                return panes;

            case "DockedTop":
                GetPaneGroup(DockPosition.DockedRight, out groupBeginIndex, out groupPaneCount);
                groupBeginIndex += groupPaneCount;
                groupPaneCount = 0;
                return panes;

            case "DockedCenter":
                GetPaneGroup(DockPosition.DockedTop, out groupBeginIndex, out groupPaneCount);
                // The center is a vertical split pane. It is given the DockedTop initial location
                // but is named DockedCenter so later lookups find it by that name.
                var center = CreateSplitPane(InitialPaneLocation.DockedTop, Orientation.Vertical, "DockedCenter", isFirstInGroup: true);
                var pos = groupBeginIndex + groupPaneCount;
                panes.Insert(pos, center);
                groupBeginIndex = 0;
                groupPaneCount = 0;
                return center.Panes;

            case "DockedCenterLeft":
            case "DockedCenterRight":
                // Recursing with isNested true makes sure the center exists and returns its child
                // list.
                var middle = GetPaneGroup("DockedCenter", panes, true, out _, out _);
                if (middle.TryFindFirstPane(positionName, out groupBeginIndex, out _))
                {
                    panes = ((SplitPane)middle[groupBeginIndex]).Panes;
                    groupBeginIndex = 0;
                    groupPaneCount = panes.Count;
                    return panes;
                }

                var wing = CreateSplitPane(InitialPaneLocation.DockedTop, Orientation.Horizontal, positionName, isFirstInGroup: true);
                // The left wing goes at the start of the center and the right wing at the end.
                var wingPos = positionName == "DockedCenterLeft" ? 0 : middle.Count;
                middle.Insert(wingPos, wing);

                groupBeginIndex = 0;
                groupPaneCount = 0;
                return wing.Panes;
        }

        Guard.ThrowUnexpected(nameof(GetPaneGroup));
        return null!;
    }

    static SplitPane CreateSplitPane(DockPosition position, bool isFirstInGroup)
    {
        InitialPaneLocation? location = null;
        Orientation splitterOrientation = Orientation.Horizontal;

        if (TryGetInitialPaneLocation(position, out var initialPaneLocation))
        {
            location = initialPaneLocation;
        }

        // Top and bottom groups stack their children vertically.
        if (position is DockPosition.DockedTop or
            DockPosition.DockedBottom)
        {
            splitterOrientation = Orientation.Vertical;
        }

        return CreateSplitPane(location, splitterOrientation, position.ToString(), isFirstInGroup);
    }

    static SplitPane CreateSplitPane(InitialPaneLocation? location, Orientation splitterOrientation, string dockPositionName, bool isFirstInGroup)
    {
        // The first split pane of a group gets the predictable name, e.g. "DockedBottom_1". Later
        // ones get a GUID in "N" format, 32 hex digits without hyphens, so the Name stays a valid
        // element name and unique.
        var serializationId = isFirstInGroup
            ? "1"
            : Guid.NewGuid().ToString("N");

        var splitPane = new SplitPane
        {
            Name = dockPositionName + "_" + serializationId, // needs to be unique only if multiple instances, because these are usually included
            SplitterOrientation = splitterOrientation,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
        };

        if (location != null)
        {
            XamDockManager.SetInitialLocation(splitPane, location.Value);
        }

        return splitPane;
    }

    static bool TryGetInitialPaneLocation(DockPosition position, out InitialPaneLocation location)
    {
        switch (position)
        {
            case DockPosition.DockedBottom:
                location = InitialPaneLocation.DockedBottom;
                return true;
            case DockPosition.DockedLeft:
                location = InitialPaneLocation.DockedLeft;
                return true;
            case DockPosition.DockedRight:
                location = InitialPaneLocation.DockedRight;
                return true;
            case DockPosition.DockedTop:
                location = InitialPaneLocation.DockedTop;
                return true;
            case DockPosition.FloatingOnly:
                location = InitialPaneLocation.FloatingOnly;
                return true;
            case DockPosition.DockableFloating:
                location = InitialPaneLocation.DockableFloating;
                return true;
            default:
                // The out value is only a placeholder when false is returned; the caller ignores
                // it.
                location = InitialPaneLocation.DockedTop;
                return false;
        }
    }

    /// <summary>
    /// Adds a content pane to the specified position in the InfragisticsDock panes collection.
    /// </summary>
    void AddContentPane(ContentPane pane, DockPosition position, bool insertAtBeginning = false)
    {
        // get the group pane for this position and determine the region this group acts at within the pane list
        var panes = GetPaneGroup(position, out int groupBeginIndex, out int groupPaneCount);

        // when it is not a nested position, the group is hosted in a split pane of its own: reuse a single empty one, otherwise create a new one
        if (!position.IsNested())
        {
            // The group is reused only when it is exactly one split pane with no children. When
            // splitPane is null, the lifted comparison null != 0 is true, so a new split pane is
            // created.
            var splitPane = groupPaneCount == 1 ? panes[groupBeginIndex] as SplitPane : null;

            if (splitPane?.Panes.Count != 0)
            {
                var insertAt = insertAtBeginning ? groupBeginIndex : groupBeginIndex + groupPaneCount;
                // Only the split pane that opens an empty group gets the fixed serialization
                // suffix.
                splitPane = CreateSplitPane(position, groupPaneCount == 0);
                panes.Insert(insertAt, splitPane);
            }

            // From here on, panes is the split pane's child list, so insert positions are relative
            // to it.
            groupBeginIndex = 0; // child is always at 0
            groupPaneCount = 0;
            panes = splitPane!.Panes;
        }

        // insert into group pane
        var group = new TabGroupPane
        {
            Name = $"TGP_{Guid.NewGuid():N}",
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch,
        };
        group.Items.Add(pane);

        var insertPos = insertAtBeginning ? groupBeginIndex : groupBeginIndex + groupPaneCount;
        panes.Insert(insertPos, group);
    }

    /// <summary>
    /// Add some missing facilities to Infragistics: Ability to specify minimum dimensions on ContentPanes or GroupPanes based on attribute,
    /// the ability to return docked ContentPane back to their last desired size when newly docked or redocked, etc.
    /// </summary>
    private static void EnsurePaneDimensions(ContentPane pane)
    {
        var splitPane  = pane.FindVisualAncestor<SplitPane>();
        var groupPane  = pane.FindVisualAncestor<TabGroupPane>();

        // With nested containers, it is possible EnsurePaneDimensions executes for a pane (docked to left/right?)
        // which has not yet been added to the visual tree, and which we do not yet have sufficient information to
        // determin the group (row/column) it belongs to, therefore skip it and assume it'll be called again later
        var type = pane.Content?.GetType();
        // Panes not yet in the visual tree are skipped; the Loaded and InitializePaneContent
        // handlers call this again later.
        if (groupPane == null || splitPane == null || type == null)
        {
            return;
        }
        // Size attributes are read from the content's type, including inherited ones.
        var attrs = type.GetCustomAttributes(true).OfType<DockablePresentationAttribute>();
        var location = XamDockManager.GetPaneLocation(splitPane);

        // DefaultIfEmpty turns "no attribute" into 0. With several attributes the smallest minimum
        // wins.
        var minContentHeight = attrs
            .Select(a => a.MinPaneHeight)
            .DefaultIfEmpty()
            .Min();

        var minContentWidth = attrs
            .Select(a => a.MinPaneWidth)
            .DefaultIfEmpty()
            .Min();

        // Values of 0 and 1 are treated as "not set" and leave the limits alone.
        if (minContentHeight > 1)
        {
            splitPane.MinHeight = minContentHeight;
            groupPane.MinHeight = minContentHeight;
        }

        if (minContentWidth > 1)
        {
            splitPane.MinWidth = minContentWidth;
            groupPane.MinWidth = minContentWidth;
        }

        if (location.EqualsAny(PaneLocation.DockedBottom, PaneLocation.DockedTop))
        {
            // The largest desired height is used. A positive value applies only while no explicit
            // height is set. A NaN value resets an explicit height back to automatic. Otherwise
            // the current size, possibly set by the user, is kept. Example: desired 250 with
            // Height NaN gives 250; a later pass with Height 300 keeps 300.
            var height = attrs
                .Select(a => a.DesiredPaneHeight)
                .DefaultIfEmpty()
                .Max();

            var cheight = splitPane.Height;

            if (height > 0 && double.IsNaN(cheight))
            {
                cheight = height;
            }
            else if (float.IsNaN(height) && !double.IsNaN(cheight))
            {
                cheight = double.NaN;
            }

            splitPane.Height = cheight;
        }
        else if (location.EqualsAny(PaneLocation.DockedLeft, PaneLocation.DockedRight))
        {
            var width = attrs
                .Select(a => a.DesiredPaneWidth)
                .DefaultIfEmpty()
                .Max();

            var cWidth = splitPane.Width;

            if (width > 0 && double.IsNaN(cWidth))
            {
                cWidth = width;
            }
            else if (float.IsNaN(width) && !double.IsNaN(cWidth))
            {
                cWidth = double.NaN;
            }

            splitPane.Width = cWidth;
        }
    }

    /// <summary>
    /// Gets the content pane in which the specified FrameworkElement is hosted,
    /// otherwise a new content pane is created and the element is placed into it.
    /// </summary>
    /// <param name="element">The element to locate or create a content pane for.</param>
    /// <param name="viewModel">The viewmodel to pass to the content pane, otherwise null</param>
    /// <returns>The located existing or created new content pane.</returns>
    ContentPane GetContentPane(FrameworkElement element, IViewModel? viewModel = null)
    {
        // A ContentPane might be located by GetContentPane to be the tabgroup
        // parent, therefore we require an explicit cast to locate the direct pane.
        var parentPane = (element is ContentPane
            ? element
            : element?.Parent) as ContentPane;

        // element is already hosted in a ContentPane
        var pane = parentPane ?? (TryFindContentPane(element, out var found) ? found : null);

        if (pane == null)
        {
            pane = new ContentPane
            {
                Name = $"CP_{Guid.NewGuid():N}",
                Content = element!
            };

            // The id is the view model's full type name without the "OblaRo", "Windows" and
            // "ViewModels" segments. Example:
            // "OblaRo.Windows.ViewModels.Orders.OrderListViewModel" gives
            // "Orders.OrderListViewModel".
            if (string.IsNullOrEmpty(pane.SerializationId) && viewModel != null)
            {
                var typeName = viewModel.GetType().FullName;
                Guard.IsNotNull(typeName, nameof(typeName));
                var typeIdentifier = typeName.Split('.').Where(s => s is not "OblaRo" and not "Windows" and not "ViewModels");
                pane.SerializationId = typeIdentifier.Join(".");
            }
        }

        Guard.IsNotNull(pane, nameof(pane));

        // Handlers are attached once per pane; the dictionary entry marks it as already tracked.
        if (!FrameworkElementsDictionary.ContainsKey(pane))
        {
            pane.Loaded += HandlePaneLoaded;
            pane.Closing += HandlePaneClosing;
            pane.Closed += HandlePaneClosed;
            FrameworkElementsDictionary.Add(pane, []);
        }

        // RemovePane takes the pane out of the layout instead of hiding it, so Closed fires and
        // the cleanup below runs.
        pane.CloseAction = PaneCloseAction.RemovePane; // always ensure the pane actually closes when closed
        pane.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        pane.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
        pane.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
        pane.VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch;

        return pane;
    }

    private void HandleDockManagerInitializePaneContent(object sender, InitializePaneContentEventArgs e)
    {
        var pane = e.NewPane;

        if (pane.GetViewModel() == null)
        {
            return; // no viewmodel, this pane hasn't been docked by the ViewPresenter, so we don't adjust it
        }

        // Panes restored by the dock manager get tracked and their handlers attached here.
        pane = GetContentPane(pane); // ensure to get the actual ContentPane, or at least wrap it around one if not
        EnsurePaneDimensions(pane); // add min/ actual size constraints
    }

    private void HandlePaneLoaded(object sender, RoutedEventArgs e)
    {
        EnsurePaneDimensions((ContentPane)sender); // add min/ actual size constraints
    }

    private void HandlePaneClosing(object? sender, PaneClosingEventArgs e)
    {
        ((ContentPane)sender).EndDataGridEdits();
    }

    private void HandlePaneClosed(object? sender, PaneClosedEventArgs e)
    {
        var pane = (ContentPane)sender;
        // Handlers are detached so the closed pane is no longer referenced by this presenter.
        pane.Closed -= HandlePaneClosed;
        pane.Closing -= HandlePaneClosing;
        pane.Loaded -= HandlePaneLoaded;

        if (FrameworkElementsDictionary.ContainsKey(pane))
        {
            FrameworkElementsDictionary.Remove(pane);
        }

        // The view model is notified only when it started the close itself.
        if (pane.Content is IView view && view.ViewModel is ICloseableViewModel closeable && closeable.IsClosing)
        {
            closeable.ViewClosed();
        }
    }

    public XamDockManager? DockManager { get; set; }
    
    /// <summary>
    /// Computed once, the first time the type is used: exported types from both assemblies whose
    /// full name contains ".ViewModels.".
    /// </summary>
    public static IReadOnlyArray<Type> Types { get; } = new[] {
            // get all viewmodel types from the 2 assemblies
            typeof(ViewPresenter).Assembly,
            typeof(OblaRo.ViewModels.ViewModelBase).Assembly
        }
        .SelectMany(a => a.ExportedTypes)
        .Where(t => t.FullName.Contains(".ViewModels."))
        .ToReadOnly();
}
