/*
 * Saves and loads the dock layout of the main window's XamDockManager as XML files. Both public
 * methods first find the dock manager on the UI thread, then run all dock work through its
 * dispatcher, while reading the layout file happens on the thread pool. The shared
 * _mostRecentLayout is the rollback point: every save and every successful load updates it, and
 * the first load captures the shown layout before it starts. A failed apply restores that layout
 * once, without a second rollback, and the error becomes a false result; only cancellation
 * requested through the caller's token is rethrown.
 */
namespace OblaRo.Services;

using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Infragistics.Windows.DockManager;
using Commands;
using OblaRo;
using OblaRo.Collections;
using OblaRo.Extensions;

[ServiceRegistration(CreationPolicy.SingleInstance, new[] { typeof(IWorkspaceManager) })]
public class WpfWorkspaceManager : WorkspaceManager
{
    // Rollback target for a failed load. Set when a layout is saved or loaded, or captured before
    // the first load, so it is the layout shown before a load that fails.
    string? _mostRecentLayout;

    public WpfWorkspaceManager(
        Lazy<ICommandManager> commandManager,
        Lazy<IOblaRoContext> oblaRoContext) : base(commandManager, oblaRoContext)
    {
    }

    /// <inheritdoc />
    public override async Task<bool> TryLoadWorkspace(string path, CancellationToken token = default)
    {
        try
        {
            // Checked before any UI work, so a token cancelled in advance rethrows without
            // touching the window.
            token.ThrowIfCancellationRequested();

            // The reason string explains a failed lookup and is only used in the warning below.
            var (dockManager, failureReason) = await FindDockManager();
            if (dockManager is null)
            {
                Log.Warning(
                    $"Cannot load workspace '{path}': the main window's dock manager was not found. {failureReason}");
                return false;
            }

            await LoadLayoutInternal(path, dockManager, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            Log.Info($"Workspace load cancelled: '{path}'");
            // Rethrown so the caller sees its own cancellation instead of a false result; the when
            // filter leaves other cancellations to the next handler.
            throw;
        }
        catch (OperationCanceledException oce)
        {
            // Cancellation that was not ours (e.g. an inner task was already cancelled);
            // missing the workspace is not fatal, so log it instead of crashing the app.
            Log.Warning($"Workspace load of '{path}' was aborted by a cancellation the command did not request.", details: oce.ToString());
            return false;
        }
        catch (Exception e)
        {
            Log.Handle(e);
            return false;
        }

        return true;
    }

    /// <inheritdoc />
    public override async Task<bool> TrySaveWorkspace(string path, CancellationToken token = default)
    {
        try
        {
            token.ThrowIfCancellationRequested();

            var (dockManager, failureReason) = await FindDockManager();
            if (dockManager is null)
            {
                Log.Warning(
                    $"Cannot save workspace '{path}': the main window's dock manager was not found. {failureReason}");
                return false;
            }

            var layoutXml = await GetLayoutXml(dockManager);

            // WriteAllText replaces an existing file; an I/O error here is logged by the general
            // handler and yields false.
            File.WriteAllText(path, layoutXml);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            Log.Info($"Workspace save cancelled: '{path}'");
            throw;
        }
        catch (OperationCanceledException oce)
        {
            // Cancellation that was not ours; missing the workspace is not fatal.
            Log.Warning($"Workspace save to '{path}' was aborted by a cancellation the command did not request.", details: oce.ToString());
            return false;
        }
        catch (Exception e)
        {
            Log.Handle(e);
            return false;
        }

        return true;
    }

    async Task<string> GetLayoutXml(XamDockManager dockManager)
    {
        // SaveLayout runs on the dock manager's own dispatcher thread, and the XML is also kept as
        // the rollback point.
        return await dockManager.Dispatcher.InvokeAsyncChecked(() =>
        {
            var layoutXml = dockManager.SaveLayout();
            _mostRecentLayout = layoutXml;
            return layoutXml;
        }, DispatcherPriority.Normal);
    }

    async Task LoadLayoutInternal(string path, XamDockManager dockManager, CancellationToken token)
    {
        // On the first load, with nothing saved or loaded yet, the layout on screen is captured so
        // a failing first load still has something to roll back to.
        var previousLayout = _mostRecentLayout ?? await GetLayoutXml(dockManager);
        // ensure workspace starts in a known state
        _mostRecentLayout = previousLayout;

        token.ThrowIfCancellationRequested();

        // The token passed to Task.Run only stops the read from starting if already cancelled;
        // once started, the read runs to completion.
        var layoutXml = await Task.Run(() => File.ReadAllText(path), token);

        Log.Info($"Applying workspace layout from '{path}' ({layoutXml.Length:N0} chars).");

        await dockManager.Dispatcher.InvokeAsyncChecked(() =>
        {
            // Checked again on the UI thread because cancellation may arrive while the read or the
            // dispatch was pending.
            token.ThrowIfCancellationRequested();
            // With both flags true, a failed apply restores the prior layout and then rethrows, so
            // the updates below are skipped and TryLoadWorkspace returns false.
            LoadLayoutXmlInternal(layoutXml, rollbackOnFailure: true, throwOnFailure: true, dockManager);
        }, DispatcherPriority.Normal);

        // Reached only when the apply didn't throw, so Current never names a workspace that failed
        // to load, and a later failed load rolls back to this one.
        _mostRecentLayout = layoutXml;
        Current = path;
    }

    void LoadLayoutXmlInternal(string layoutXml, bool rollbackOnFailure, bool throwOnFailure,
        XamDockManager dockManager)
    {
        // Taken before any change so a rollback uses the layout recorded before this apply.
        var priorLayout = _mostRecentLayout;
        try
        {
            var currentPanes = dockManager.FindVisualChildren<ContentPane>()!.ToReadOnly();
            foreach (var pane in currentPanes)
            {
                // Pending grid edits are ended before each close command, and the command's result
                // is discarded.
                pane.EndDataGridEdits();
                _ = pane.ExecuteCommand(ContentPaneCommands.Close);
            }

            // Clearing the pane collection makes LoadLayout start from an empty dock manager.
            dockManager.Panes.Clear();
            dockManager.LoadLayout(layoutXml);

            var panes = dockManager.GetPanes(PaneNavigationOrder.VisibleOrder).ToList();
            var emptyPanes = panes.Count(p => p.Content is null);
            Log.Info($"Applied workspace layout: {panes.Count} panes ({emptyPanes} without content; {currentPanes.Count} closed first).");
        }
        catch (Exception e)
        {
            Log.Handle(e);
            if (rollbackOnFailure)
            {
                // Rollback is skipped when there is no prior layout or it equals the failed XML;
                // the nested call passes false for both flags, so it recurses at most once and a
                // failing rollback is only logged.
                if (priorLayout is not null && priorLayout != layoutXml)
                {
                    LoadLayoutXmlInternal(priorLayout, rollbackOnFailure: false, throwOnFailure: false, dockManager);
                }
            }

            if (throwOnFailure)
            {
                throw;
            }
        }
    }

    static async Task<(XamDockManager? DockManager, string FailureReason)> FindDockManager()
    {
        // Every step touches WPF window and layout state, so the whole lookup runs
        // on the UI thread.
        return await Application.Current.Dispatcher.InvokeAsync(FindDockManagerOnUiThread);
    }

    static (XamDockManager? DockManager, string FailureReason) FindDockManagerOnUiThread()
    {
        var window = WindowHelper.FindMainWindow();
        // Uses the first XamDockManager found in the main window's visual tree; a missing window
        // gives null through the null-conditional chain.
        var dockManager = window?.FindVisualChildren<XamDockManager>()?.FirstOrDefault();
        if (dockManager is not null)
        {
            return (dockManager, string.Empty);
        }

        // For diagnosis, each open window is described by type, data context type and loaded and
        // visible flags, for example "Shell [DataContext=null, loaded=False, visible=False]".
        var openWindows = Application.Current.Windows.OfType<Window>()
            .Select(w => $"{w.GetType().Name} [DataContext={w.DataContext?.GetType().Name ?? "null"}, " +
                         $"loaded={w.IsLoaded}, visible={w.IsVisible}]");
        // Distinguishes having no main window from having one whose visual tree holds no
        // XamDockManager.
        var reason = window is null
            ? "No window has an IMainViewModel data context."
            : $"Main window {window.GetType().Name} found (loaded={window.IsLoaded}, " +
              $"visible={window.IsVisible}) but has no XamDockManager in its visual tree.";
        return (null, reason + " Windows: " + string.Join("; ", openWindows) + ".");
    }
}
