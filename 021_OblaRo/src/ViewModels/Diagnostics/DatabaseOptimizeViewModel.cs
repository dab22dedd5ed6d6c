using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Threading;
using OblaRo.IO.Export;
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.ViewModels.Diagnostics {

    /// <summary>
    /// Represents a command to check and optimize a database.
    /// </summary>
    [ServiceRegistration(CreationPolicy.Singleton, typeof(IDatabaseOptimizeViewModel))]
    public class DatabaseOptimizeViewModel : DatabaseToolViewModelBase, IDatabaseOptimizeViewModel {

        #region Fields

        private bool? _databaseHealth;

        private int _purgeCaseActivityLogThresholdDays;
        private bool _purgeCaseActivityLog;
        private bool _isCaseActivityLoggingEnabled;
        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="dataContext">The application data context.</param>
        /// <param name="viewModelContext">The view model context dependencies.</param>
        public DatabaseOptimizeViewModel(IDataContext dataContext, IViewModelContext viewModelContext) :
            base(dataContext, viewModelContext) {

            DisplayName = "Optimize Database";
        }
        #endregion

        #region Methods

        /// <summary>
        /// Runs the whole maintenance sequence: partial check, upgrade, optional export and purge,
        /// reindex, optimize, then a full check. Only the result of the final full check decides
        /// success. Any failure there, or corruption found at the start, ends with the damage
        /// warning.
        /// </summary>
        public async Task OptimizeDatabase() {

            // The check and the set happen under one lock, so two overlapping calls cannot both
            // start. A second call returns at once and does nothing.
            lock (SyncLock) {
                if (IsWorking) { return; }
                IsWorking = true;
            }

            try {

                string? exportActivityPath = null;
                // Both options are copied here before any dialog is awaited, so edits made in the
                // view during the run do not change this run.
                bool purgeLogging = PurgeCaseActivityLog;
                int thresholdDays = PurgeCaseActivityLogThresholdDays;

                // The export dialog comes before ResetStatus. Choosing Cancel throws
                // OperationCanceledException and ends the run before anything in the database is
                // touched.
                if (purgeLogging) {
                    exportActivityPath = await GetCaseActivityExportPath();
                }

                ResetStatus();
                AddMessageToLog("Optimizing Database...");
                Status = "Start";

                var db = GetCaseDatabase();
                bool success = false;

                try {

                    // Do a quick check for partial damage
                    var healthInfo = await DoWithDatabase(db, DbCheckPartial);

                    // We do an explicit check to ensure an exception is thrown if the db is fundamentally damaged.
                    if (!healthInfo.IsOk) {
                        // This exception is caught by the inner catch, so upgrade, purge and the
                        // later steps are skipped on a damaged file. The damage warning is still
                        // shown.
                        throw new DatabaseCorruptException();
                    }

                    // The upgrade runs only after the partial check passes and before any data is
                    // purged.
                    db.Upgrade(DataContext, ExecutionStatus.None);

                    // Do activity cleanup if requested
                    if (purgeLogging) {

                        // A null path means the user chose to purge without exporting.
                        bool exported = true;
                        if (exportActivityPath is not null) {
                            // The export runs before the purge, so the exported file includes the
                            // entries about to be deleted.
                            exported = await DoWithDatabase(db, (d, s) => DbActivityExportInternal(d, exportActivityPath, s));
                        }

                        // The purge is skipped when the requested export did not succeed.
                        if (exported) {
                            // The threshold is measured in UTC back from the moment of the run. With
                            // the default of 10 days, activity from up to ten days ago is kept. A
                            // value of 0 makes the threshold the current time.
                            var threshold = DateTime.UtcNow.Subtract(TimeSpan.FromDays(thresholdDays));
                            await DoWithDatabase(db, (d, s) => DbActivityPurgeInternal(d, threshold, s));
                        }
                    }

                    // Rebuild indices, optimize (full), check (RecordCounts)
                    await DoWithDatabase(db, DbReindexInternal);
                    // The bool results of purge, reindex and optimize are not checked. A
                    // failure in those steps is only logged, and the run continues.
                    await DoWithDatabase(db, DbOptimizeInternal);
                    healthInfo = await DoWithDatabase(db, DbCheckFull);

                    if (healthInfo.IsOk) {
                        success = true;
                    }

                }
                catch (DatabaseCorruptException) { }

                // This is also reached when the full check reports damage, not only when
                // corruption is found at the start.
                if (!success) {

                    AddMessageToLog("Database is damaged.");
                    Status = "Database is damaged.";
                    DatabaseHealth = false;

                    var messageBox = NavigationService.CreateMessageDialog();
                    messageBox.Configure(
                        "The selected case database file is damaged. Some information in the file may have already been lost." + Str.Nl2 +
                        "Restore from a recent backup if possible, or run Database First Aid to try to recover as much data as possible.",
                        "Optimize Database"
                    );
                    messageBox.Icon = MessageBoxIcon.Warning;

                    _ = await messageBox.ShowDialog();
                }
            }
            catch (OperationCanceledException) {
                Status = "Idle";
                AddMessageToLog("The process was cancelled.");
                PercentComplete = 1.0f;
            }
            catch (InvalidOperationException) {

                Status = "Unable to load the database. Be sure the path is set to a valid case database file.";
                AddMessageToLog("Unable to load the database.");
            }
            catch (DatabaseException ex) {

                Status = "Unable to load the database. Be sure the path is set to a valid case database file.";
                AddMessageToLog(ex.Message);
            }
            finally {
                // IsWorking is cleared in finally, so any exception, caught or not, still allows
                // the next run.
                lock (SyncLock) {
                    IsWorking = false;
                }
            }
        }

        /// <summary>
        /// Gets the case activity export path chosen by the user.
        /// </summary>
        /// <returns>The export directory path; otherwise, <see langword="null"/>.</returns>
        /// <exception cref="OperationCanceledException">The operation was cancelled by the user.</exception>
        protected async Task<string?> GetCaseActivityExportPath() {

            var config = MessageBox.Question(
                "Do you want to export the case activity log before purging?" + Str.Nl2 +
                "If you choose not to export, then all case activity purged from the log will be permanently lost.",
                "Optimize Database",
                "Yes, Export Case Activity Log");

            config.YesOkCaption = "Yes, Export then Purge";
            config.IsYesOptionVisible = true;
            config.NoCaption = "No, Purge without Exporting";
            config.IsNoOptionVisible = true;
            config.CancelCaption = "Cancel";
            config.IsCancelOptionVisible = true;
            config.ButtonOrder = MessageBoxButtonOrder.NoYesCancel;

            // Only Yes and No are handled. Cancel and any other result throw
            // OperationCanceledException.
            var result = await NavigationService.ShowMessageDialog(config);

            if (result== DialogResult.No) {
                return null;
            }
            if (result == DialogResult.Yes) {
                return await CaseActivityCsvExport.BrowseForOutputPath(OblaRoContext.Paths.DesktopFolder, NavigationService);
            }

            throw new OperationCanceledException();                
        }

        /// <summary>
        /// Exports the case activity log.
        /// </summary>
        /// <param name="db">The case database to export from.</param>
        /// <param name="outputPath">The output path.</param>
        /// <param name="status">The execution status.</param>
        /// <remarks>This method is expected to be invoked on the service thread.</remarks>
        protected bool DbActivityExportInternal(ICaseDatabase db, string outputPath, IExecutionStatus status) {

            try {
                AddMessageToLog("Exporting case activity...");

                IReadOnlyList<CaseActivity> activityItems;
                IReadOnlyList<User> users;

                // Users and activity are read in one read-only transaction, so both come from the
                // same state. The CSV is written after the transaction is disposed, so the
                // transaction is not held during file output.
                using (var transaction = db.BeginTransaction(DatabaseAccess.ReadOnly)) {

                    users = db
                        .Select(transaction, db.RecordSources.Users, new RecordRange())
                        .ToReadOnlyWhereOfType<User>();

                    // Sorting by ActivityOn makes the export chronological.
                    activityItems = db
                        .Select(transaction, db.RecordSources.Activity, new RecordRange())
                        .OfType<CaseActivity>()
                        .OrderBy(r => r.ActivityOn)
                        .ToReadOnly();
                }

                CaseActivityCsvExport.Export(activityItems, users, outputPath, ViewModelContext.FileManager, status);
                return true;
            }
            catch (OperationCanceledException) {
                throw;
            }
            catch (Exception ex) {
                AddMessageToLog(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Purges old case activity.
        /// </summary>
        /// <param name="db">The case database to purge.</param>
        /// <param name="threshold">The threshold date/time. All activity on or before this value will be deleted from the database.</param>
        /// <param name="status">The execution status.</param>
        /// <remarks>This method is expected to be invoked on the service thread.</remarks>
        protected bool DbActivityPurgeInternal(ICaseDatabase db, DateTime threshold, IExecutionStatus status) {
            
            try {
                AddMessageToLog("Purging case activity...");
                db.PurgeCaseActivity(threshold, status);
                return true;
            }
            catch (OperationCanceledException) {
                throw;
            }
            catch (Exception ex) {
                AddMessageToLog(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Performs a database reindexing.
        /// </summary>
        /// <param name="db">The case database to reindex.</param>
        /// <param name="status">The execution status.</param>
        /// <remarks>This method is expected to be invoked on the service thread.</remarks>
        protected bool DbReindexInternal(ICaseDatabase db, IExecutionStatus status) {

            try {
                // The handler is removed in finally, so repeated runs on the same status do not
                // stack up handlers.
                status.Progress += HandleReindexProgress;
                Status = "Rebuilding database index";

                using (HoldCaseExclusively(db, status)) {

                    // Only these record sources get their indices rebuilt.
                    var sources = ReadOnlyArray.AsReadOnlyArray(
                        RecordSourceLocation.L1Media,
                        RecordSourceLocation.L2Media,
                        RecordSourceLocation.L3Media,
                        RecordSourceLocation.L4Media,
                        RecordSourceLocation.Limits,
                        RecordSourceLocation.Notebooks,
                        RecordSourceLocation.Transcripts
                    );

                    db.RecreateIndices(sources, status);
                    return true;
                }
            }
            catch (OperationCanceledException) {
                throw;
            }
            catch (Exception ex) {
                AddMessageToLog(ex.Message);
                return false;
            }
            finally {
                status.Progress -= HandleReindexProgress;
            }
        }

        /// <summary>
        /// Performs a database optimization.
        /// </summary>
        /// <param name="db">The case database to optimize.</param>
        /// <param name="status">The execution status.</param>
        /// <remarks>This method is expected to be invoked on the service thread.</remarks>
        protected bool DbOptimizeInternal(ICaseDatabase db, IExecutionStatus status) {

            try {
                status.Progress += HandleOptimizeProgress;
                Status = "Optimizing database";

                using (HoldCaseExclusively(db, status)) {

                    db.Optimize(options: DatabaseOptimizationOptions.Full(), status);
                    return true;
                }
            }
            catch (OperationCanceledException) {
                throw;
            }
            catch (Exception ex) {
                AddMessageToLog(ex.Message);
                return false;
            }
            finally {
                status.Progress -= HandleOptimizeProgress;
            }
        }

        /// <summary>
        /// The partial check stops at IntegrityCheck. The full check goes on to RecordCounts.
        /// </summary>
        protected DatabaseHealthInfo DbCheckPartial(ICaseDatabase db, IExecutionStatus status) =>
            DbCheckInternal(db, DatabaseHealthCheckLevel.IntegrityCheck, status);

        protected DatabaseHealthInfo DbCheckFull(ICaseDatabase db, IExecutionStatus status) =>
            DbCheckInternal(db, DatabaseHealthCheckLevel.RecordCounts, status);

        /// <summary>
        /// This method has no catch. Exceptions from CheckHealth reach the caller after the handler
        /// is removed. DatabaseHealth is set from the result either way.
        /// </summary>
        protected DatabaseHealthInfo DbCheckInternal(ICaseDatabase db, DatabaseHealthCheckLevel level, IExecutionStatus status) {

            try {

                status.Progress += HandleCheckProgress;
                Status = "Checking database";

                var health = db.CheckHealth(level, silent: false, status);

                if (health.IsOk) {

                    Status = "Database is healthy.";
                    DatabaseHealth = true;
                }
                else {

                    Status = "Database is damaged.";
                    DatabaseHealth = false;
                }

                return health;
            }
            finally {
                status.Progress -= HandleCheckProgress;
            }
        }

        /// <summary>
        /// Resets the status state of the view model.
        /// </summary>
        protected override void ResetStatus() {
            base.ResetStatus();
            // Null means the health is unknown until a check finishes.
            DatabaseHealth = null;
        }

        /// <summary>
        /// Performs view activation operations.
        /// </summary>
        protected override void OnViewAppeared() {

            // If the case cannot be held, IsCaseActivityLoggingEnabled keeps its previous value.
            // Logging counts as enabled when at least one aspect is set.
            if (ViewModelContext.Case.TryHold(out var caseContext)) {

                using (caseContext) {

                    IsCaseActivityLoggingEnabled = caseContext.CaseProperties.Settings.ActivityLogAspects.Count > 0;
                }
            }

            base.OnViewAppeared();

            // The class is a singleton, so these options are reset each time the view appears
            // instead of carrying over from the last visit.
            PurgeCaseActivityLog = false;
            PurgeCaseActivityLogThresholdDays = 10;
        }

        private void HandleReindexProgress(object? sender, EventArgs e) {

            var status = (IExecutionStatus)sender!;
            // Progress that arrives after cancellation is ignored, so the log and bar are not
            // updated.
            if (status.CancellationToken.IsCancellationRequested) { return; }

            // Blank messages and a message equal to the last one are not logged again.
            if (status.Message != LastMessage && (!string.IsNullOrWhiteSpace(status.Message))) {
                AddMessageToLog(status.Message);
            }

            // Reindex, optimize and the check each fill one third of the bar: 0–0.33, 0.33–0.66
            // and 0.66–1.0. The starting partial check also reports through the check handler, so
            // during that check the bar moves within 0.66–1.0.
            PercentComplete = status.PercentComplete / 3.0f;
        }

        private void HandleOptimizeProgress(object? sender, EventArgs e) {

            var status = (IExecutionStatus)sender!;
            if (status.CancellationToken.IsCancellationRequested) { return; }

            if (status.Message !=LastMessage && (!string.IsNullOrWhiteSpace(status.Message))) {
                AddMessageToLog(status.Message);
            }

            // For example, optimize at 50% gives 0.33 + 0.5 / 3 ≈ 0.497.
            PercentComplete = 0.33f + (status.PercentComplete / 3.0f);
        }

        private void HandleCheckProgress(object? sender, EventArgs e) {

            var status = (IExecutionStatus)sender!;

            if (status.CancellationToken.IsCancellationRequested) {
                return;
            }

            if (status.Message != LastMessage && (!string.IsNullOrWhiteSpace(status.Message))) {
                AddMessageToLog(status.Message);
            }

            PercentComplete = 0.66f + (status.PercentComplete / 3.0f);
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets a value indicating whether the database is healthy.
        /// </summary>
        protected bool? DatabaseHealth {
            get => _databaseHealth;
            set {
                // SetProperty returns true only when the value changes. Only then are the three
                // derived flags notified.
                if (base.Notifier.SetProperty(ref _databaseHealth, value, out _, propertyName: nameof(DatabaseHealth))) {
                    OnPropertyChanged(nameof(IsDatabaseHealthy));
                    OnPropertyChanged(nameof(IsDatabaseUnhealthy));
                    OnPropertyChanged(nameof(IsDatabaseHealthUnknown));
                    OnPropertyChanged(nameof(DatabaseHealth));
                }
            }
        }

        /// <summary>
        /// Gets a value indicating that the database is healthy.
        /// </summary>
        public bool IsDatabaseHealthy => DatabaseHealth.GetValueOrDefault();
        /// <summary>
        /// Gets a value that indicates the database is not healthy, damaged.
        /// </summary>
        public bool IsDatabaseUnhealthy => DatabaseHealth == false;
        /// <summary>
        /// Gets a value that indicates the database health is not known.
        /// </summary>
        public bool IsDatabaseHealthUnknown => !DatabaseHealth.HasValue;

        /// <summary>
        /// Gets or sets a value indicating whether to purge the case activity log.
        /// </summary>
        public bool PurgeCaseActivityLog {
            get => _purgeCaseActivityLog;
            set {
                if (Notifier.SetProperty(ref _purgeCaseActivityLog, value, out _, propertyName: nameof(PurgeCaseActivityLog))) {
                    OnPropertyChanged(nameof(PurgeCaseActivityLog));
                }
            }
        }

        /// <summary>
        /// Gets or sets the threshold in days; where activity before this date will be purged.
        /// </summary>
        public int PurgeCaseActivityLogThresholdDays {
            get => _purgeCaseActivityLogThresholdDays;
            set {
                if (Notifier.SetProperty(ref _purgeCaseActivityLogThresholdDays, value, out _, propertyName: nameof(PurgeCaseActivityLogThresholdDays))) {
                    OnPropertyChanged(nameof(PurgeCaseActivityLogThresholdDays));
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether case activity is being logged.
        /// </summary>
        public bool IsCaseActivityLoggingEnabled {
            get => _isCaseActivityLoggingEnabled;
            set {
                if (Notifier.SetProperty(ref _isCaseActivityLoggingEnabled, value, out _, propertyName: nameof(IsCaseActivityLoggingEnabled))) {
                    OnPropertyChanged(nameof(IsCaseActivityLoggingEnabled));
                }
            }
        }
        #endregion
    }
}
