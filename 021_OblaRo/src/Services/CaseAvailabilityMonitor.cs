/*
 * Tracks one outage of the open case's database and decides, for each report, whether the user
 * sees a modal retry dialog or a short notice. Outage, availability and presentation-mode messages
 * arrive through the app messenger once Start has run, and Report pushes an outage for the open
 * case into that same path. Shared state sits behind one lock, except the open-dialog flag, which
 * is swapped atomically so at most one dialog loop runs at a time. The dialog loop re-checks
 * availability on each Try Again and, on success, sends the availability message, which clears the
 * state and closes any dialog.
 */
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Messaging;
using OblaRo.ViewModels;

namespace OblaRo.Services
{
    /// <summary>
    /// Dispatches the case outage a guarded query reports.
    /// </summary>
    public sealed class CaseAvailabilityMonitor
    {
        internal const string TryAgainCaption = "Try Again";
        internal const string DismissCaption = "Not Now";
        internal const string AvailableAgainNotice = "The case is available again.";

        private readonly ICaseContextSource _caseSource;
        private readonly Lazy<INavigationService> _navigationService;
        private readonly IOblaRoContext _oblaRoContext;
        /// <summary>
        /// Runs the dialog loop off the caller's turn; it defaults to Task.Run, and the constructor
        /// can supply another runner.
        /// </summary>
        private readonly Func<Func<Task>, Task> _run;

        /// <summary>
        /// Guards _cause, _isDialogShownForOutage, _dialog and _isSuspended; no messenger call and
        /// no dialog wait happens while it is held.
        /// </summary>
        private readonly object _sync = new();
        private DatabaseUnavailableException? _cause;
        /// <summary>
        /// True once the current outage's dialog has been claimed, so later reports of it fall back
        /// to a notice; cleared on availability or Reset.
        /// </summary>
        private bool _isDialogShownForOutage;
        /// <summary>
        /// The dialog the loop is awaiting, kept so availability or Reset can close it from another
        /// thread.
        /// </summary>
        private IMessageBoxViewModel? _dialog;
        private bool _isSuspended;
        /// <summary>
        /// 1 while a dialog loop owns the dialog slot; an int so Interlocked can claim and release
        /// it without the lock.
        /// </summary>
        private int _isDialogOpen;
        /// <summary>
        /// Set once by Start so repeated calls register no duplicate handlers.
        /// </summary>
        private int _isStarted;

        public CaseAvailabilityMonitor(ICaseContextSource caseSource,
                                       Lazy<INavigationService> navigationService,
                                       IOblaRoContext oblaRoContext,
                                       Func<Func<Task>, Task>? run = null)
        {
            _caseSource = caseSource;
            _navigationService = navigationService;
            _oblaRoContext = oblaRoContext;
            _run = run ?? (work => Task.Run(work));
        }

        /// <summary>
        /// Gets the outage the monitor is tracking, or <see langword="null"/> once the case is
        /// available.
        /// </summary>
        public DatabaseUnavailableException? Cause
        {
            get { lock (_sync) return _cause; }
        }

        /// <summary>
        /// Subscribes the monitor to case outages and availability.
        /// </summary>
        public void Start()
        {
            if (Interlocked.Exchange(ref _isStarted, 1) != 0)
                return;

            Messenger.Register<CaseUnavailableMessage>(this,
                new Action<object, CaseUnavailableMessage>(HandleCaseUnavailable));
            Messenger.Register<CaseAvailableMessage>(this,
                new Action<object, CaseAvailableMessage>(HandleCaseAvailable));
            // Registered through the task-returning overload; the handler ignores the token.
            Messenger.Register<PresentationModeChangedMessage>(this,
                new Func<object, PresentationModeChangedMessage, CancellationToken, Task>(HandlePresentationModeChanged));
        }

        /// <summary>
        /// Reports an outage directly, for a case-bound surface that cannot wait on the
        /// messenger's delivery turn.
        /// </summary>
        /// <param name="cause">The outage to report.</param>
        /// <returns><see langword="true"/> when the outage belongs to the case that is open.</returns>
        public bool Report(DatabaseUnavailableException cause)
        {
            if (!_caseSource.TryHold(out var holder))
                return false;

            string? databasePath;
            // The holder is disposed as soon as the path is read, before the comparison and the
            // send.
            using (holder)
            {
                databasePath = holder.CasePaths?.Database;
            }

            // The outage must name the open case's database under the context's path comparer; a
            // case with no database path rejects every report.
            if (databasePath == null || !_oblaRoContext.Paths.Comparer.Equals(databasePath, cause.DatabasePath))
                return false;

            // Marked as from a failed action, so a repeat of an outage whose dialog already
            // appeared still yields a notice while no dialog is open.
            Messenger.Send(new CaseUnavailableMessage(cause, isFromFailedAction: true));

            return true;
        }

        /// <summary>
        /// When the tracked outage still needs a dialog, claims and shows it, awaiting until the
        /// user dismisses it. <see cref="CaseAvailableMessage"/> closes it from another turn, in
        /// which case it reports the case available, and a user who is not in edit mode gets it
        /// once they are.
        /// </summary>
        /// <returns>A task that completes when the dialog closes.</returns>
        public Task ShowDialog()
        {
            lock (_sync)
            {
                // Nothing to show when no outage is tracked or another loop already holds the
                // dialog slot.
                if (_cause == null || !TryClaimDialog())
                    return Task.CompletedTask;

                _isDialogShownForOutage = true;
            }

            // The loop runs on the caller's thread up to its first await, and the returned task
            // covers the whole dialog.
            return ShowClaimedDialog();
        }

        /// <summary>
        /// Holds the notice while something worth looking at is on top of the layout.
        /// </summary>
        public void Suspend()
        {
            lock (_sync)
            {
                _isSuspended = true;
            }
        }

        /// <summary>
        /// Lifts the hold and raises a notice the hold had suppressed.
        /// </summary>
        public void Resume()
        {
            DatabaseUnavailableException? raise;
            lock (_sync)
            {
                // A Resume without a matching Suspend does nothing.
                if (!_isSuspended)
                    return;

                _isSuspended = false;
                // Only an outage that has not had its dialog is replayed: one reported while
                // suspended set _cause and returned early, so Present now shows the dialog, or the
                // notice during a deferring presentation.
                raise = _isDialogShownForOutage ? null : _cause;
            }

            if (raise != null)
                Present(raise, isFromFailedAction: false);
        }

        /// <summary>
        /// Forgets any tracked outage and suspension, without reporting the case available.
        /// </summary>
        public void Reset()
        {
            IMessageBoxViewModel? dialog;
            lock (_sync)
            {
                _cause = null;
                _isDialogShownForOutage = false;
                _isSuspended = false;
                dialog = _dialog;
            }

            // Closed outside the lock; the loop's await then returns Cancel and the loop ends,
            // with no available-again notice.
            CloseDialog(dialog);
        }

        private void HandleCaseUnavailable(object sender, CaseUnavailableMessage message)
        {
            Present(message.Cause, message.IsFromFailedAction);
        }

        private void Present(DatabaseUnavailableException cause, bool isFromFailedAction)
        {
            bool claimDialog, raiseNotice;
            lock (_sync)
            {
                // The newest cause replaces any earlier one even while suspended, so a later
                // dialog shows the latest message.
                _cause = cause;

                if (_isSuspended)
                    return;

                // Example: a first report with no presentation claims the dialog; a second report
                // from a failed action after that dialog closed gives a notice; the same report
                // while the dialog is open gives nothing.
                var firstTimeOutage = !_isDialogShownForOutage;
                // During a presentation that suppresses errors, the first report gets only the
                // notice and leaves the shown flag false, so leaving the presentation can still
                // raise the dialog.
                if (firstTimeOutage && IsDialogDeferred())
                {
                    claimDialog = false;
                    raiseNotice = true;
                }
                else
                {
                    // If another loop holds the slot, no dialog starts, yet the outage is still
                    // marked as shown.
                    claimDialog = firstTimeOutage && TryClaimDialog();
                    raiseNotice = !firstTimeOutage
                        && isFromFailedAction
                        && Volatile.Read(in _isDialogOpen) == 0;
                    _isDialogShownForOutage = true;
                }
            }

            if (raiseNotice)
                Messenger.Notify(GetNotice(cause), 8000);

            if (claimDialog)
                _run(ShowClaimedDialog).HandleFaulted(LogAspect.Database);
        }

        private void HandleCaseAvailable(object sender, CaseAvailableMessage message)
        {
            IMessageBoxViewModel? dialog;
            bool raised;
            lock (_sync)
            {
                // Only a tracked outage earns the available-again notice, so repeated availability
                // messages stay quiet.
                raised = _cause != null;
                _cause = null;
                _isDialogShownForOutage = false;
                dialog = _dialog;
            }

            if (raised)
                Messenger.Notify(AvailableAgainNotice, null);

            CloseDialog(dialog);
        }

        private Task HandlePresentationModeChanged(object sender, PresentationModeChangedMessage message, CancellationToken token)
        {
            // Only a switch to not presenting can raise a dialog that was deferred.
            if (message.CurrentMode != PresentationMode.NotPresenting)
                return Task.CompletedTask;

            lock (_sync)
            {
                // Skipped when the dialog already appeared, the monitor is suspended or another
                // loop holds the slot.
                if (_cause == null || _isDialogShownForOutage || _isSuspended
                    || !TryClaimDialog())
                    return Task.CompletedTask;

                _isDialogShownForOutage = true;
            }

            _run(ShowClaimedDialog).HandleFaulted(LogAspect.Database);

            return Task.CompletedTask;
        }

        private bool TryClaimDialog()
        {
            // True only for the caller that flipped the flag from 0 to 1; ShowClaimedDialog's
            // finally resets it.
            return Interlocked.Exchange(ref _isDialogOpen, 1) == 0;
        }

        private async Task ShowClaimedDialog()
        {
            try
            {
                while (true)
                {
                    IMessageBoxViewModel dialog;
                    lock (_sync)
                    {
                        // Availability or Reset cleared the outage before this pass, so no dialog
                        // is needed.
                        if (_cause == null)
                            return;

                        // Built under the lock so message, title and the recorded _dialog all
                        // belong to the same cause.
                        dialog = _navigationService.Value.CreateMessageDialog(null);
                        dialog.Configure(_cause.Message, _cause.Title,
                            TryAgainCaption,
                            DismissCaption,
                            null);
                        dialog.Icon = MessageBoxIcon.Error;
                        _dialog = dialog;
                    }

                    DialogResult result;
                    try
                    {
                        result = await dialog.ShowDialog().ConfigureAwait(false);
                    }
                    finally
                    {
                        lock (_sync)
                        {
                            // Cleared even when showing throws, so a later close never targets a
                            // finished dialog.
                            _dialog = null;
                        }
                    }

                    // Any answer but Try Again, including the Cancel from CloseDialog, ends the
                    // loop without clearing the outage.
                    if (result != DialogResult.Yes)
                        return;

                    if (!_caseSource.TryHold(out var holder))
                        return;

                    bool available;
                    using (holder)
                    {
                        available = await holder.Repository.CheckAvailability().ConfigureAwait(false);
                    }

                    if (available)
                    {
                        // Sent only while the outage is still tracked; the availability handler
                        // then clears it. A failed check loops to a fresh dialog for the current
                        // cause.
                        if (Cause != null)
                            Messenger.Send(new CaseAvailableMessage());

                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged rather than rethrown, so the task from ShowDialog completes normally.
                Log.Handle(ex, LogAspect.Database);
            }
            finally
            {
                // Released on every exit so the next outage can claim the dialog.
                Interlocked.Exchange(ref _isDialogOpen, 0);
            }
        }

        /// <summary>
        /// Whether the case-outage dialog would open over a presentation, where a viewer's error
        /// surface guards clear it before the dialog is raised.
        /// </summary>
        /// <returns><see langword="true"/> when the informational notice stands in for the dialog.</returns>
        private bool IsDialogDeferred()
        {
            // Any failure reading the presentation state or settings counts as not deferred, so
            // the dialog is shown.
            try
            {
                return _navigationService.Value.Presentation.IsPresenting
                    && _oblaRoContext.AppSettings.Presentation.SuppressErrorsWhenPresenting;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void CloseDialog(IMessageBoxViewModel? dialog)
        {
            if (dialog == null)
                return;

            try
            {
                ((Task)dialog.TryClose(DialogResult.Cancel)).HandleFaulted(LogAspect.Database);
            }
            catch (Exception ex)
            {
                // Catches a synchronous throw from TryClose; an asynchronous fault is logged
                // through HandleFaulted.
                Log.Handle(ex, LogAspect.Database);
            }
        }

        internal static string GetNotice(DatabaseUnavailableException cause)
        {
            // Only a missing folder gets the folder wording; every other reason uses the database
            // wording.
            return cause.Reason == DatabaseUnavailableReason.FolderNotFound
                ? "The case folder can't be found. Changes can't be saved until it is available again."
                : "The case database can't be found. Changes can't be saved until it is available again.";
        }

        /// <summary>
        /// Every registration, send and notify goes through the context's app messenger.
        /// </summary>
        private IMessenger Messenger => _oblaRoContext.AppMessenger;
    }
}
