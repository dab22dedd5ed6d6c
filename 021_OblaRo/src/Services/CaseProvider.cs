using Autofac;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels;
using ViewResources = OblaRo.Properties.Resources;

namespace OblaRo.Services
{
    /// <summary>
    /// As a singleton, one deferred close and one availability monitor serve the whole app.
    /// </summary>
    [ServiceRegistration(CreationPolicy.Singleton, typeof(ICaseProvider))]
    public class CaseProvider : ServiceBase, ICaseProvider, ICaseContextSource
    {
        #region Fields

        private readonly ILifetimeScope _lifetimeScope;
        private readonly Lazy<INavigationService> _navigationService;

        /// <summary>
        /// Produces the <see cref="ITaskManagerViewModel"/> shown while waiting for
        /// in-progress case operations to finish before a case closes.
        /// </summary>
        private readonly Func<ITaskManagerViewModel> _taskWaitModelFactory;

        // A case that was still referenced when it was closed; it closes once its last reference is removed.
        private ICaseLifecycleContext _deferredClose;

        // Created the first time it is needed.
        private CaseAvailabilityMonitor _availability;

        #endregion Fields

        #region Constructors

        public CaseProvider(IWorkList workList, ICommands commands, ILifetimeScope lifetimeScope,
            Func<ITaskManagerViewModel> taskWaitModelFactory, Lazy<INavigationService> navigationService,
            Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
        {
            WorkList = workList;
            Commands = commands;

            _lifetimeScope = lifetimeScope;
            _taskWaitModelFactory = taskWaitModelFactory;
            _navigationService = navigationService;
        }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// Attempts to hold the current case open for use.
        /// </summary>
        /// <param name="caseContext">On return, contains the held case context, or <c>null</c> if
        /// no case is available or the case can't be held.</param>
        /// <returns><c>true</c> if a case context was successfully held; otherwise <c>false</c>.</returns>
        public bool TryHold([NotNullWhen(true)] out ICaseContext? caseContext)
        {
            // Null on every false return, including when the current case can't be held.
            caseContext = null;

            // Delegate to the current case context's TryHold
            if (CaseContext is not { } cur || !((ICaseContextSource)cur).TryHold(out caseContext))
                return false;

            return true;
        }

        /// <summary>
        /// Opens the case at specified path.
        /// </summary>
        /// <param name="caseFolderPath">Folder path of case to open.</param>
        /// <param name="status">Status that reports the opening progress.</param>
        /// <returns>True if case was opened, false otherwise.</returns>
        public async Task<bool> OpenCase(string caseFolderPath, IExecutionStatus status)
        {
            var currentContext = CaseContext;
            ICaseLifecycleContext? newContext = null;
            // Whether the new case became the current case. Until then, the new case's own
            // reference is removed again when this method ends.
            var oldCaseClosed = false;

            try
            {
                // Validate/find case folder path
                caseFolderPath = await EnsureCasePath(caseFolderPath);

                if (caseFolderPath is null)
                {
                    Log.Info("Cancelled opening case.", LogAspect.Case);
                    return false;
                }

                // Get case folder name
                var caseFolderName = new DirectoryInfo(caseFolderPath).Name;

                status.Message = $"Opening {caseFolderName}...";
                status.PercentComplete = 0.1f;

                var isRefreshing = false;

                if (currentContext is not null &&
                    ((ICaseContextSource)currentContext).TryHold(out var currentCaseContext))
                {
                    // The hold is released as soon as this block ends; it is only used to read the
                    // folder.
                    using var _ = currentCaseContext;
                    // This is an exact string comparison, so a path that differs only in case or
                    // separators does not count as a refresh.
                    isRefreshing = caseFolderPath == currentCaseContext?.CasePaths.CaseFolder;
                }

                // Create an open ended case context scope
                var caseScope = _lifetimeScope.BeginLifetimeScope();
                var createCase = caseScope.Resolve<Func<string, ICaseLifecycleContext>>();

                // Create a new case instance, add own reference to keep it open, open, grab reference
                newContext = createCase(caseFolderPath);
                newContext.AddReference();
                await newContext.Open(status.ToRange(0.5f));
                ((ICaseContextSource)newContext).TryHold(out var caseContext);

                // using accepts a null hold. The hold lasts until the opened messages have been
                // sent.
                using (caseContext)
                {
                    status.PercentComplete = 0.2f;

                    // Close the current case
                    if (currentContext is not null && !await CloseCaseInternal(isRefreshing))
                    {
                        Log.Info("Cancelled opening case.", LogAspect.Case);
                        return false;
                    }

                    status.PercentComplete = 0.8f;

                    // Switch to the new case, and tell the world it happened.
                    CaseContext = newContext;
                    // Per-case state is reset as the new case becomes current.
                    Globals.HasAdmittedExhibits = false;
                    GetAvailabilityMonitor().Reset();

                    // Add case folder path to recent cases
                    await UpdateRecentCases(caseFolderPath);

                    OnPropertyChanged(nameof(IsCaseOpen));

                    // Update status bar
                    var message = $"{ViewResources.Notification_OpenedCase.Format(caseFolderPath)}";
                    Log.Info(message, LogAspect.Case);
                    Messenger.Notify(message);

                    await Messenger.SendAsync(new CaseOpeningMessage(caseContext.CaseProperties));
                    // Leaves half a second between the opening and opened messages.
                    await Task.Delay(500);
                    await Messenger.SendAsync(new CaseOpenedMessage(caseContext.CaseProperties));

                    status.PercentComplete = 1f;
                    // Set only after every step succeeded, so the finally keeps the new case's
                    // reference.
                    oldCaseClosed = true;

                    return true;
                }
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (CaseDatabaseNotFoundException)
            {
                string message = ViewResources.Case_OpenCase_ErrorInvalidRepositoryPath.Format(caseFolderPath);
                await NavigationService.ShowWarningDialog(message, ViewResources.Case_OpenCase, false);

                return false;
            }
            catch (CaseFolderNotWriteableException)
            {
                var message = $"Unable to write to the case folder:{Str.Nl2}" +
                    $"{caseFolderPath}{Str.Nl2}" +
                    $"Please ensure that you have write permissions on the case folder and files.";

                await NavigationService.ShowWarningDialog(message, ViewResources.Case_OpenCase, false);

                return false;
            }
            catch (CaseFolderNotFoundException)
            {
                // IndexOf returns -1 for a path not in the list, so only paths near the top of the
                // recent list offer removal. Others get the plain warning.
                if (AppSettings.General.RecentCasePaths.IndexOf(caseFolderPath).IsBetween(0, 4))
                {
                    var dialog = NavigationService.CreateMessageDialog(null);
                    dialog.Configure(
                        message: ViewResources.Case_OpenCase_ErrorRecentCaseNotFoundDialog_Message.Format(caseFolderPath),
                        title: ViewResources.Case_OpenCase_ErrorRecentCaseNotFoundDialog_Title,
                        yesCaption: ViewResources.Case_OpenCase_ErrorRecentCaseNotFoundDialog_RemoveFromRecents,
                        noCaption: ViewResources.Case_OpenCase_ErrorRecentCaseNotFoundDialog_DoNotRemoveFromRecents);
                    dialog.Icon = MessageBoxIcon.Warning;

                    if (await dialog.ShowDialog() == DialogResult.Yes)
                    {
                        AppSettings.General.RecentCasePaths.RemoveAll(caseFolderPath);
                        await AppSettings.Save();
                    }
                }
                else
                {
                    var message = ViewResources.Case_OpenCase_ErrorInvalidCasePath.Format(caseFolderPath);
                    await NavigationService.ShowWarningDialog(message, ViewResources.Case_OpenCase, false);
                }

                return false;
            }
            catch (CaseOpenException e)
            {
                await NavigationService.ShowWarningDialog(e.Message, ViewResources.Case_OpenCase, false);

                return false;
            }
            catch (Exception e)
            {
                await NavigationService.ShowWarningDialog(e.Message, ViewResources.Case_OpenCase, false);
                Log.Handle(e, LogAspect.Case, true);

                return false;
            }
            finally
            {
                // Balances the AddReference on the new case on every early return and exception,
                // including a cancelled close of the old case.
                if (!oldCaseClosed)
                    newContext?.RemoveReference();
            }
        }

        /// <summary>
        /// Closes the current case.
        /// </summary>
        /// <returns>True if case closure was successful, false otherwise.</returns>
        public Task<bool> CloseCase() => CloseCaseInternal(false);

        /// <summary>
        /// Closes a case whose close was deferred because it was still referenced, if it is still open.
        /// </summary>
        public async Task CloseAbandonedCase()
        {
            // The field is cleared before the await, so a second call can't close the same context
            // twice.
            var abandoned = _deferredClose;
            _deferredClose = null;

            // A context that is no longer open already closed when its last reference went.
            if (abandoned is null || !abandoned.IsOpen)
                return;

            Log.Warning("A deferred case close never completed because the case is still referenced; closing it " +
                "now so its database threads cannot outlive the app.", LogAspect.Case);
            await abandoned.Close();
        }

        /// <summary>
        /// Closes the currently open case (if any), suspending the availability monitor while it does.
        /// </summary>
        /// <param name="isRefreshing">True when the close is part of reopening the same case.</param>
        /// <returns>True if the close proceeded; false if it was denied.</returns>
        private async Task<bool> CloseCaseInternal(bool isRefreshing)
        {
            // Uses a snapshot of the field, so a monitor created during the close is neither
            // suspended nor reset here.
            var availability = _availability;

            // No unavailability dialog shows while the current case is being closed.
            availability?.Suspend();

            var isClosed = false;

            try
            {
                isClosed = await CloseCaseCore(isRefreshing);
                return isClosed;
            }
            finally
            {
                // Nothing closed (the operation was cancelled or a close request was denied), so the monitor
                // resumes watching the still open case.
                if (isClosed)
                    availability?.Reset();
                else
                    availability?.Resume();
            }
        }

        private async Task<bool> CloseCaseCore(bool isRefreshing)
        {
            var currentContext = CaseContext;
            if (currentContext is null)
                return true;

            // A case that can no longer be held counts as closed, so the caller may go ahead.
            if (!((ICaseContextSource)currentContext).TryHold(out var caseContextForClose))
                return true;

            var didCloseWithReference = false;
            CaseProperties props;

            using (var preClose = caseContextForClose)
            {
                props = preClose.CaseProperties;
                _ = preClose.CasePaths.CaseFolder;
                // Properties are saved while the hold is still active and before any close message
                // goes out.
                await SaveCasePropertiesBeforeClose(preClose, props);
            }

            var requestMessage = new CaseCloseRequestReceivedMessage(props!, isRefreshing);
            await Messenger.SendAsync(requestMessage);

            // Remove our current reference for the request to close
            currentContext.RemoveReference();

            // Ask other user controlled classes if they are ready to close this case
            if (((ICaseContextSource)currentContext).TryHold(out var userConfirmedCaseContext))
            {
                if (!await ConfirmClose())
                {
                    Log.Info("Cancelled closing case.", LogAspect.Case);

                    // Put our reference back and release the confirming hold, since we're not closing...
                    currentContext.AddReference();
                    userConfirmedCaseContext.Dispose();

                    return false;
                }

                didCloseWithReference = true;
            }

            var closingMessage = new CaseCloseRequestedMessage(props!, isRefreshing);
            await Messenger.SendAsync(closingMessage);

            if (closingMessage.IsDenied)
            {
                // Put our reference back and release the confirming hold, since we're not actually closing...
                currentContext.AddReference();
                userConfirmedCaseContext?.Dispose();

                return false;
            }

            // Close the case — but if another operation still held the context open, defer the actual
            // closure until that reference is released.
            if (didCloseWithReference)
            {
                // Another holder still has the case, so it closes when that last reference goes.
                // Disposing our confirming hold may be that last reference. _deferredClose keeps
                // the context so CloseAbandonedCase can force the close later.
                currentContext.CloseOnLastReferenceRemoved = true;
                userConfirmedCaseContext?.Dispose();

                _deferredClose = currentContext;
            }
            else
            {
                await currentContext.Close();
            }

            // Cleared on both paths, including a deferred close, so IsCaseOpen is false from here
            // on.
            CaseContext = null;

            // Tell the world to close
            await Messenger.SendAsync(new CaseClosedMessage(props!, isRefreshing));

            return true;
        }

        /// <summary>
        /// Saves the case's properties to its database before the case closes.
        /// </summary>
        private async Task SaveCasePropertiesBeforeClose(ICaseContext caseContext, CaseProperties props)
        {
            // A case that is already gone has nothing to save and no way to save it.
            var unavailable = _availability?.Cause is null
                ? null
                : DatabaseUnavailableException.TryCreate(
                    caseContext.CasePaths.Database, OblaRoContext.FileManager);

            if (unavailable is null)
            {
                try
                {
                    using var repo = await caseContext.Repository.OpenReadWrite();
                    await repo.Save(props);
                    await repo.CommitChanges();
                    return;
                }
                catch (DatabaseUnavailableException ex)
                {
                    // The save itself can find the database gone; that case falls through to the
                    // warning.
                    unavailable = ex;
                }
            }

            // Reached only when the save did not complete. By then, unavailable is set by the
            // check or by the failed save.
            Log.Warning(
                "The case's properties were not saved while closing it, because the case can no longer be found " +
                $"({unavailable.Reason}): {unavailable.DatabasePath}", LogAspect.Case);
        }

        /// <summary>
        /// Tells the current case that the database behind it was found to be missing.
        /// </summary>
        /// <returns><c>true</c> if the case accepted the report and will manage it from here on; <c>false</c> if
        /// the caller should handle the exception it has.</returns>
        public bool ReportUnavailable(DatabaseUnavailableException cause) =>
            IsCaseOpen && GetAvailabilityMonitor().Report(cause);

        /// <summary>
        /// Shows the case's unavailability dialog, if the availability monitor exists.
        /// </summary>
        public Task ShowUnavailableDialog() =>
            _availability?.ShowDialog() ?? Task.CompletedTask;

        /// <summary>
        /// The monitor of the current case, created the first time it is needed.
        /// </summary>
        private CaseAvailabilityMonitor GetAvailabilityMonitor()
        {
            var monitor = _availability;
            if (monitor is null)
            {
                monitor = new CaseAvailabilityMonitor(this, _navigationService, OblaRoContext, null);
                // When two callers race to create the monitor, only the first instance is stored.
                // The losing caller drops its own instance and uses the stored one, so every
                // caller gets the same monitor.
                monitor = Interlocked.CompareExchange(ref _availability, monitor, null) ?? monitor;
            }

            // Start runs on every call, not only when the monitor is created, so reporting and
            // opening both leave it started.
            monitor.Start();

            return monitor;
        }

        protected async Task<bool> ConfirmClose()
        {
            // Only work whose token source is a CaseScopedOperation blocks a close.
            var caseWork = WorkList.GetWork().Where(
                w => w.ExecutionTokenSource is CaseScopedOperation).ToReadOnly();

            // Let the close happen
            if (!caseWork.Any())
            {
                Log.Warning("Force-allowing case closure while context is held (no case ops in progress)!", LogAspect.Case);
                return true;
            }

            var vm = _taskWaitModelFactory();
            vm.Message = "The current case can't be closed while the following background tasks are running:";
            vm.FooterMessage = $"When all of the tasks have either completed or are stopped, this message will automatically close.";
            vm.DisplayName = "Close Case";
            vm.Work.SetItems(caseWork);

            // Not awaited here: the dialog stays up while the poll runs.
            var showTask = vm.ShowDialog();

            // Polls every half second until the dialog closes or no case-scoped work remains. Work
            // that finishes closes the dialog and allows the close.
            var canClose = await Task.Run(async () =>
            {
                var interval = TimeSpan.FromSeconds(0.5);
                IReadOnlyArray<IWork> intervalWork;
                var didCancel = false;
                var didClose = false;

                do
                {
                    // Whether the dialog is closed is read before the list refresh. Result is read
                    // only once the dialog has finished, and only Cancel counts as the user
                    // refusing.
                    didClose = !showTask.IsActive();
                    didCancel = didClose && showTask.Result == DialogResult.Cancel;

                    // Fetch work using the same filter used for the initial caseWork snapshot
                    intervalWork = WorkList.GetWork()
                        .Where(w => w.ExecutionTokenSource is CaseScopedOperation)
                        .ToReadOnly();
                    vm.Work.SetItems(intervalWork);

                    await Task.Delay(interval);
                }
                while (!didClose && intervalWork.Count > 0);

                // The message went away on its own. Nothing to close.
                if (didClose)
                    return !didCancel;

                // Nothing left to wait for. Close the message and then the case.
                await vm.TryClose();
                return true;
            });

            var userCancelled = !canClose;
            // Waits for the dialog to finish closing before the case close goes on.
            await showTask;

            return !userCancelled;
        }

        protected async Task UpdateRecentCases(string casePath)
        {
            // Duplicates are counted so a path listed twice is collapsed to one entry at the top.
            var instances = AppSettings.General.RecentCasePaths.Count(p => Paths.Comparer.Equals(p, casePath));
            var first = AppSettings.General.RecentCasePaths.ReadOnly.FirstOrDefault();

            // Only one instance of the path exists, and the instance is at the top of the list
            if (instances == 1 && Paths.Comparer.Equals(casePath, first))
                return;

            // Remove the case from the list
            AppSettings.General.RecentCasePaths.RemoveAll(p => Paths.Comparer.Equals(p, casePath));

            // Add the case to the top of the list
            AppSettings.General.RecentCasePaths.Insert(0, casePath);

            await Commands.SaveUserWorkspace.Execute();
            await AppSettings.Save();
        }

        private async Task<string> EnsureCasePath(string casePath)
        {
            // A non-empty path is returned as given. Only a null or empty path prompts for a
            // folder.
            if (!string.IsNullOrEmpty(casePath))
                return casePath;

            var docPath = Paths.DefaultCaseFolderLocation;
            var result = await NavigationService.ShowOpenFolderDialog(docPath, ViewResources.Case_OpenCase);

            // Cancelling the folder dialog ends OpenCase with false and no warning.
            if (!result.Result)
                throw new OperationCanceledException();

            // The folder dialog must return exactly one path.
            Guard.AreEqual(result.Paths.Count, 1, "path count");

            return result.Paths[0];
        }

        #endregion Public Methods

        #region Properties

        protected ICaseLifecycleContext? CaseContext { get; private set; }
        protected ICommands Commands { get; }
        protected IWorkList WorkList { get; }
        protected INavigationService NavigationService => _navigationService.Value;
        protected IPaths Paths => OblaRoContext.Paths;
        protected IMessenger Messenger => OblaRoContext.AppMessenger;
        protected IAppSettings AppSettings => OblaRoContext.AppSettings;

        public bool IsCaseContextInUse
        {
            // Always false.
            get => false;
        }

        /// <summary>
        /// Gets whether there is a case currently open.
        /// </summary>
        /// <value><c>true</c> if the case is open; <c>false</c> if case has not been opened or has been closed.</value>
        public bool IsCaseOpen
        {
            // Open means there is a current context and it still has a reference; a context whose
            // references are gone is not open.
            get => CaseContext is not null && CaseContext!.HasReference();
        }
        #endregion Properties
    }
}
