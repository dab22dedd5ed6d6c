/*
 * Builds the grouped property rows (media, database, file and sync) for the record currently
 * selected in the media bar or named by a selection message. Selection messages and events on the
 * shown record all lead to RefreshSelection. RefreshSelection runs one refresh at a time and
 * passes the record to SetActiveRecord. SetActiveRecord clears the old record when the new one is
 * not equivalent, opens one read repository under a held case context, and fills each list through
 * a Refresh* method. Each Refresh* method picks a type-specific Get*Properties overload and hands
 * the result to SetProperties, which updates matching rows in place instead of replacing them. The
 * Users cache is shared across refreshes and reset when the case closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Humanizer;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Transcripts;
using Humanizer.Bytes;

namespace OblaRo.ViewModels
{
    [ServiceRegistration(CreationPolicy.Singleton, typeof(IPropertiesViewModel))]
    public class PropertiesViewModel : DockableViewModelBase, IPropertiesViewModel
    {
        #region Fields

        /// <summary>
        /// Factory behind CreateDateTimePrompt; each call of that method invokes it again, so every
        /// caller gets whatever the factory returns at that moment.
        /// </summary>
        private readonly Func<IDateTimePromptDialogViewModel> _dateTimePrompt;
        private readonly IRecordEditSaver _recordEditSaver;
        /// <summary>
        /// A single-slot lock, so at most one RefreshSelection body runs at a time and two quick
        /// selection changes cannot interleave clearing and filling the same lists.
        /// </summary>
        private readonly SemaphoreSlim _refreshLock = new(1, 1);

        /// <summary>
        /// Each flag mirrors whether its list got any rows on the last fill; the Refresh* methods
        /// set the flag and the list together, and ClearActiveRecord resets both.
        /// </summary>
        private bool _hasMediaProperties;
        private bool _hasDatabaseProperties;
        private bool _hasFileProperties;
        private bool _hasProSyncProperties;
        /// <summary>
        /// Written only through the ActiveRecord setter, so the event subscriptions on the shown
        /// record stay in step with this field.
        /// </summary>
        private ICaseRecord _activeRecord;

        #endregion

        #region Constructors

        public PropertiesViewModel(Func<IDateTimePromptDialogViewModel> dateTimePrompt, ITranscriptToolkit transcriptToolkit, IMediaContext mediaContext, IRecordEditSaver recordEditSaver, IViewModelContext viewModelContext) : base(viewModelContext)
        {
            _dateTimePrompt = dateTimePrompt;
            _recordEditSaver = recordEditSaver;
            TranscriptToolkit = transcriptToolkit;
            MediaContext = mediaContext;

            // All four lists are filled from work started through TaskHelper.InvokeOnThreadPool,
            // so each gets the same synchronization setting.
            this.SetViewSynchronizationEnabled(MediaPropertyValues, true);
            this.SetViewSynchronizationEnabled(DatabasePropertyValues, true);
            this.SetViewSynchronizationEnabled(FilePropertyValues, true);
            this.SetViewSynchronizationEnabled(ProSyncPropertyValues, true);

            // Every selection message becomes a refresh with the first case record it carries; see
            // HandleRecordSelectionChanged.
            OblaRoContext.AppMessenger.Register<RecordSelectionChangedMessage>(this, HandleRecordSelectionChanged);
        }

        #endregion

        #region Properties

        public ObservableList<PropertyValue> ProSyncPropertyValues { get; } = new();

        public ObservableList<PropertyValue> FilePropertyValues { get; } = new();

        public ObservableList<PropertyValue> MediaPropertyValues { get; } = new();

        public ObservableList<PropertyValue> DatabasePropertyValues { get; } = new();

        /// <summary>
        /// Cached user table read by GetUser. It is loaded on first need and set to null in
        /// OnCaseClosed, so the next case loads its own users.
        /// </summary>
        private IReadOnlyArray<User> Users { get; set; }

        public ITranscriptToolkit TranscriptToolkit { get; }

        public IMediaContext MediaContext { get; }

        public bool HasDatabaseProperties
        {
            get => _hasDatabaseProperties;
            set => Notifier.SetProperty(ref _hasDatabaseProperties, value);
        }

        public bool HasMediaProperties
        {
            get => _hasMediaProperties;
            set => Notifier.SetProperty(ref _hasMediaProperties, value);
        }

        public bool HasFileProperties
        {
            get => _hasFileProperties;
            set => Notifier.SetProperty(ref _hasFileProperties, value);
        }

        public bool HasProSyncProperties
        {
            get => _hasProSyncProperties;
            set => Notifier.SetProperty(ref _hasProSyncProperties, value);
        }

        /// <summary>
        /// Setting a new record moves the Changed, Deleted, AssociatedChanged and, for media
        /// records, BarcodeChanged handlers from the old record to the new one. Any of those events
        /// then triggers a fresh refresh through HandleActiveRecordChanged.
        /// </summary>
        public ICaseRecord ActiveRecord
        {
            get => _activeRecord;
            private set
            {
                // Subscriptions are touched only when SetProperty reports a real change, so
                // assigning the same record again does not attach the handler twice.
                if (Notifier.SetProperty(ref _activeRecord, value, out var oldValue))
                {
                    // The old record is unhooked first; otherwise its events would keep refreshing
                    // this panel after another record is shown.
                    if (oldValue != null)
                    {
                        oldValue.Changed -= HandleActiveRecordChanged;
                        oldValue.Deleted -= HandleActiveRecordChanged;
                        oldValue.AssociatedChanged -= HandleActiveRecordChanged;

                        if (oldValue is IMediaRecord mediaRecord)
                            mediaRecord.BarcodeChanged -= HandleActiveRecordChanged;
                    }

                    if (value != null)
                    {
                        value.Changed += HandleActiveRecordChanged;
                        value.Deleted += HandleActiveRecordChanged;
                        value.AssociatedChanged += HandleActiveRecordChanged;

                        if (value is IMediaRecord mediaRecord)
                            mediaRecord.BarcodeChanged += HandleActiveRecordChanged;
                    }
                }
            }
        }

        #endregion

        #region Methods

        public IDateTimePromptDialogViewModel CreateDateTimePrompt() => _dateTimePrompt();

        /// <summary>
        /// Runs on the thread pool. It returns true only when the record is the current
        /// ActiveRecord, is a case record, and the case context could be held. The save goes
        /// through the edit saver with the record wrapped by AsReadOnlyArrayOf. Any other case
        /// returns false without saving.
        /// </summary>
        public Task<bool> SaveChanges(IRecord record)
        {
            return Task.Run(async () =>
            {
                if (record == ActiveRecord && record is ICaseRecord caseRecord)
                {
                    // If the case cannot be held, for example after it has closed, nothing is
                    // saved and the task yields false.
                    if (!ViewModelContext.Case.TryHold(out var caseContext))
                        return false;

                    // The hold is released when the block ends, including when SaveEdited throws.
                    using (caseContext)
                    {
                        await _recordEditSaver.SaveEdited(caseRecord.AsReadOnlyArrayOf(),
                            caseContext);
                        return true;
                    }
                }

                return false;
            });
        }

        /// <summary>
        /// RefreshSelection does nothing while the view is hidden, so selections made meanwhile are
        /// picked up here from the media bar. A fault is routed to HandleFaulted rather than
        /// awaited.
        /// </summary>
        protected override void OnViewAppeared()
        {
            base.OnViewAppeared();
            RefreshSelection().HandleFaulted(LogAspect.ViewModel);
        }

        protected override void OnViewDisappeared()
        {
            // Called without discardChanges, so pending view edits are committed before the lists
            // empty. The returned task is not awaited.
            ClearActiveRecord();
            base.OnViewDisappeared();
        }

        protected override async Task OnCaseClosed(CaseClosedMessage msg)
        {
            await base.OnCaseClosed(msg);

            // Dropping the cache makes GetUser reload users from the next case's repository.
            Users = null;
            await ClearActiveRecord();
        }

        /// <summary>
        /// With no record passed in, it falls back to the first selected item of the media bar's
        /// active content. If that is also missing, the null reaches SetActiveRecord, which clears
        /// the panel.
        /// </summary>
        private async Task RefreshSelection(ICaseRecord selected = null, bool discardChanges = false)
        {
            // The visibility check comes before the lock, so hidden refreshes never wait on it.
            if (!IsShown)
                return;

            await _refreshLock.WaitAsync();
            try
            {
                var newRecord = selected
                                ?? NavigationService.MediaBar.ActiveContent?.SelectedItems?.FirstOrDefault();

                await SetActiveRecord(newRecord, discardChanges);
            }
            finally
            {
                // Released in finally so an exception in SetActiveRecord does not leave the lock
                // taken and block every later refresh.
                _refreshLock.Release();
            }
        }

        /// <summary>
        /// Unless discardChanges is set, pending view edits are committed first; discarding is what
        /// event-driven refreshes ask for. Then all flags and lists are emptied. ActiveRecord is
        /// set to null last, which removes the handlers from the old record.
        /// </summary>
        private Task ClearActiveRecord(bool discardChanges = false)
        {
            return TaskHelper.InvokeOnThreadPool(async () =>
            {
                if (!discardChanges)
                    await CommitPendingViewChanges();

                HasMediaProperties = false;
                HasDatabaseProperties = false;
                HasProSyncProperties = false;
                MediaPropertyValues.Clear();
                DatabasePropertyValues.Clear();
                ProSyncPropertyValues.Clear();
                ClearFileProperties();

                ActiveRecord = null;
            });
        }

        private Task SetActiveRecord(ICaseRecord record, bool discardChanges = false)
        {
            return TaskHelper.InvokeOnThreadPool(async () =>
            {
                // The clear runs when the new record is null (null != true) or not equivalent to
                // the current one. For an equivalent record the old rows stay, and SetProperties
                // can then update them in place.
                if (record?.IsEquivalent(ActiveRecord) != true)
                    await ClearActiveRecord(discardChanges);

                // When the case cannot be held, nothing is filled; after a clear the panel stays
                // empty.
                if (record != null && OblaRoContext.Case.TryHold(out var caseContext))
                {
                    using (caseContext)
                    {
                        // One read repository serves every refresh below and is disposed when this
                        // scope ends.
                        using var repo = await caseContext.Repository.OpenRead();

                        if (record is IMediaRecord mediaRecord)
                        {
                            await RefreshMediaProperties(mediaRecord, repo, caseContext.CasePaths);
                            await RefreshDatabaseProperties(mediaRecord, repo);
                            await RefreshFileProperties(mediaRecord, repo);

                            // Only depositions get sync rows. Other media leave the sync list as
                            // the clear left it.
                            if (mediaRecord is Deposition deposition)
                                await RefreshProSyncProperties(deposition, repo);

                            // Assigned after the lists are filled, so record events start driving
                            // refreshes only once this view is complete.
                            ActiveRecord = mediaRecord;
                        }
                        else if (record is Notebook notebook)
                        {
                            // A notebook with an attachment shows the attachment's media and file
                            // rows but its own database rows. The attachment becomes ActiveRecord,
                            // so the attachment's events are the ones watched.
                            if (notebook.Attachment is { } attachment)
                            {
                                await RefreshMediaProperties(attachment, repo, caseContext.CasePaths);
                                await RefreshDatabaseProperties(notebook, repo);
                                await RefreshFileProperties(attachment, repo);

                                if (attachment is Deposition deposition)
                                    await RefreshProSyncProperties(deposition, repo);

                                ActiveRecord = attachment;
                            }
                            else
                            {
                                // Only a native notebook has a file of its own to describe.
                                // Otherwise the file list is emptied.
                                if (notebook.IsNative)
                                {
                                    await RefreshMediaProperties(notebook, repo, caseContext.CasePaths);
                                    await RefreshDatabaseProperties(notebook, repo);
                                    await RefreshFileProperties(notebook, repo);
                                }
                                else
                                {
                                    await RefreshMediaProperties(notebook, repo, caseContext.CasePaths);
                                    await RefreshDatabaseProperties(notebook, repo);

                                    ClearFileProperties();
                                }

                                // A case record that is neither a media record nor a notebook
                                // fills nothing and leaves ActiveRecord as it was after the
                                // optional clear.
                                ActiveRecord = notebook;
                            }
                        }
                    }
                }
            });
        }

        private async Task RefreshMediaProperties(ICaseRecord record, IRepositoryReadContext repo,
            ICasePaths casePaths)
        {
            IReadOnlyList<PropertyValue> mediaProperties = null;

            // The first matching case wins, so the concrete Document, Page and Treatment types are
            // tested before the interfaces. A record matching several interfaces is described by
            // the earliest one. Unmatched types leave the list null.
            switch (record)
            {
                case Document mediaRecord:
                    mediaProperties = await GetMediaProperties(mediaRecord, casePaths);
                    break;
                case Page mediaRecord:
                    mediaProperties = await GetMediaProperties(mediaRecord);
                    break;
                case Treatment mediaRecord:
                    mediaProperties = await GetMediaProperties(mediaRecord);
                    break;
                case IAudiovisualRecord mediaRecord:
                    mediaProperties = await GetMediaProperties(mediaRecord, repo, casePaths);
                    break;
                case ISegmentRecord mediaRecord:
                    mediaProperties = GetMediaProperties(mediaRecord, casePaths);
                    break;
                case IClipRecord mediaRecord:
                    mediaProperties = GetMediaProperties(mediaRecord);
                    break;
                case Link mediaRecord:
                    mediaProperties = await GetMediaProperties(mediaRecord);
                    break;
                case IScriptRecord mediaRecord:
                    mediaProperties = await GetMediaProperties(mediaRecord, repo);
                    break;
                case ISceneRecord mediaRecord:
                    mediaProperties = GetMediaProperties(mediaRecord);
                    break;
                case Notebook nbRecord:
                    mediaProperties = await GetMediaProperties(nbRecord, casePaths);
                    break;
            }

            // An unmatched type ends with an empty list and HasMediaProperties false.
            mediaProperties ??= Array.Empty<PropertyValue>();

            SetProperties(mediaProperties.ToReadOnly(), MediaPropertyValues);
            HasMediaProperties = mediaProperties.Count > 0;
        }

        /// <summary>
        /// Numbers the rows in order and returns the same array after changing its items. For
        /// example, three rows get indices 0, 1 and 2. It runs only when SetProperties replaces a
        /// whole list.
        /// </summary>
        private static IReadOnlyArray<PropertyValue> AssignIndices(IReadOnlyArray<PropertyValue> values)
        {
            var i = 0;
            foreach (var v in values)
                v.Index = i++;

            return values;
        }

        private void ClearFileProperties()
        {
            FilePropertyValues.Clear();
            HasFileProperties = false;
        }

        /// <summary>
        /// A null record yields an empty list and clears HasFileProperties.
        /// </summary>
        private async Task RefreshFileProperties(IRecord record, IRepositoryReadContext repo)
        {
            var values = ReadOnlyArray<PropertyValue>.Empty;

            if (record != null)
                values = await GetFileProperties(record, repo);

            SetProperties(values, FilePropertyValues);
            HasFileProperties = values.Count > 0;
        }

        /// <summary>
        /// Row order here is the order SetProperties compares by position. A different set of
        /// conditional rows for the same record changes the count and forces a full replacement.
        /// </summary>
        private async Task RefreshDatabaseProperties(ICaseRecord record, IRepositoryReadContext repo)
        {
            var values = new List<PropertyValue>();
            values.Add(new PropertyValue("Database ID", record.PrimaryKey));

            if (record is IMediaRecord mediaRecord)
                values.Add(new PropertyValue("Case ID", mediaRecord.DatabaseId.ToString()));
            if (record is Notebook notebook)
            {
                values.Add(new PropertyValue("Parent ID", notebook.ParentId));
                values.Add(new PropertyValue("Parent Path", notebook.Parent?.DatabaseId.ToString()));
            }

            // GetUser returns null for a missing id or an id not in the user table, which shows as
            // "Unknown".
            var createdBy = await GetUser(record.CreatedBy, repo);
            values.Add(new PropertyValue("Created By", createdBy?.DisplayName ?? "Unknown"));
            values.Add(new PropertyValue("Created On", record.CreatedOn.ToLocalTime()));

            var modifiedBy = await GetUser(record.ModifiedBy, repo);
            DateTime? modifiedOn = record.ModifiedOn?.ToLocalTime();

            // For a scene attached to a designation, the later of the two modification times is
            // shown, with that record's modifier. Example: scene 10:00 and designation 10:05 shows
            // 10:05 and the designation's user. A scene with no time compares against
            // DateTime.MinValue, so any designation time wins. A designation with no time never
            // wins, because the lifted comparison is false.
            if (record is ISceneRecord { Attachment: Designation designation } &&
                designation.ModifiedOn?.ToLocalTime() > (modifiedOn ?? DateTime.MinValue))
            {
                modifiedOn = designation.ModifiedOn?.ToLocalTime();
                modifiedBy = await GetUser(designation.ModifiedBy, repo);
            }

            values.Add(new PropertyValue("Modified By", modifiedBy?.DisplayName ?? "Unknown"));
            values.Add(new PropertyValue("Modified On", modifiedOn));

            if (record is IParentRecord parentRecord)
                values.Add(new PropertyValue("Children", parentRecord.ChildCount));

            if (record is IL1Media l1Record)
                values.Add(new PropertyValue("Registered From", l1Record.RegisteredFrom));

            // Child media other than links and designations get a barcode row.
            if (record is IChildMediaRecord childRecord
                and not (Link or Designation))
            {
                values.Add(new PropertyValue("Barcode ID", childRecord.BarcodeId));

                // The first shared annotation is skipped and the rest are joined. For example,
                // shared ids 7, 9 and 12 show as "9, 12".
                if (childRecord is IAnnotationRecord annotationRecord &&
                    annotationRecord.GetSharedAnnotationCount() > 0)
                {
                    values.Add(new PropertyValue("Split-Screen ID",
                        annotationRecord.SharedAnnotations
                            .Skip(1)
                            .Select(s => s.DatabaseId.ToString())
                            .Join(", ")));
                }
            }

            SetProperties(values.AsReadOnlyArray(), DatabasePropertyValues);
            // Database ID is added unconditionally, so this flag is true whenever this method
            // completes.
            HasDatabaseProperties = values.Count > 0;
        }

        /// <summary>
        /// Works synchronously and returns a completed task. It adds at least one row in either
        /// branch, so HasProSyncProperties ends true.
        /// </summary>
        private Task RefreshProSyncProperties(Deposition record, IRepositoryReadContext repo)
        {
            var values = new List<PropertyValue>();
            var syncInfo = record.Attributes?.SyncInfo;
            if (syncInfo != null)
            {
                values.Add(new PropertyValue("Is ProSync Enabled", "Yes"));
                // A missing reference code shows as an empty string rather than null.
                values.Add(new PropertyValue("Reference Number", record.Attributes?.ProSyncActivationReferenceCode ?? string.Empty));
                values.Add(new PropertyValue("Last Synced On", syncInfo.SynchedOn));
            }
            else
            {
                values.Add(new PropertyValue("Is ProSync Enabled", "No"));
            }

            SetProperties(values.AsReadOnlyArray(), ProSyncPropertyValues);
            HasProSyncProperties = values.Count > 0;

            return Task.CompletedTask;
        }

        /// <summary>
        /// Keeps the existing row objects when the new list has the same shape: same count, and at
        /// every position the same Name and CanEditAsText. Where both rows are writeable, their
        /// records must also be equivalent. Example: the same page reselected after an edit keeps
        /// its rows and only their values change. Any mismatch replaces the whole list with freshly
        /// indexed rows.
        /// </summary>
        private static void SetProperties(IReadOnlyArray<PropertyValue> values, IObservableList list)
        {
            var currValues = list.ReadOnly;

            // Try to update the existing property values in order to prevent the UI from clearing the existing
            // values.  Otherwise, the new values will still be assigned if the prior conditions aren't met.
            if (currValues.Count == values.Count)
            {
                var valuesAreEquivalent = true;
                for (var i = 0; i < currValues.Count; i++)
                {
                    var a = currValues.Cast<PropertyValue>().ElementAt(i);
                    var b = values[i];

                    // A null row in the current list counts as a mismatch.
                    if (a == null || a.Name != b.Name || a.CanEditAsText != b.CanEditAsText)
                    {
                        valuesAreEquivalent = false;
                        break;
                    }

                    // The record check applies only when both rows are writeable. A writeable row
                    // facing a plain one at the same position passes on Name and CanEditAsText
                    // alone.
                    if (a is WriteablePropertyValue aWriteable && b is WriteablePropertyValue bWriteable &&
                        !aWriteable.Record.IsEquivalent(bWriteable.Record))
                    {
                        valuesAreEquivalent = false;
                        break;
                    }
                }

                if (valuesAreEquivalent)
                {
                    for (var i = 0; i < currValues.Count; i++)
                    {
                        var a = currValues.Cast<PropertyValue>().ElementAt(i);
                        var b = values[i];

                        // Writeable rows take the new value through RefreshValue, and plain rows
                        // get Value assigned directly.
                        if (a is WriteablePropertyValue aWriteable &&
                            b is WriteablePropertyValue bWriteable)
                        {
                            aWriteable.RefreshValue(bWriteable.Value);
                        }
                        else
                            a.Value = b.Value;
                    }

                    return;
                }
            }

            list.SetItems(AssignIndices(values));
        }

        /// <summary>
        /// Maps the record's media type to its case folder and resolves that folder to an absolute
        /// path through casePaths.
        /// </summary>
        internal static string GetCaseFolderPath(IMediaRecord record, ICasePaths casePaths)
        {
            return casePaths.GetAbsoluteFolderPath(record.MediaType.ToCaseFolder());
        }

        /// <summary>
        /// A native notebook gets read-only path rows split from its Name. For example,
        /// "exhibits/a.pdf" gives Relative Path "exhibits" and Filename "a.pdf". Any other notebook
        /// shows its type and an editable name.
        /// </summary>
        private Task<IReadOnlyList<PropertyValue>> GetMediaProperties(Notebook record, ICasePaths casePaths)
        {
            var nameField = record?.DataFields.Find("Name");

            var name = record.Name;
            var nativePath = record.GetAbsoluteNativeFilePath();

            if (record.IsNative)
            {
                return Task.FromResult<IReadOnlyList<PropertyValue>>(new[]
                {
                    new PropertyValue("Type", "Native File"),
                    new PropertyValue("Relative Path", Path.GetDirectoryName(name)),
                    new PropertyValue("Filename", Path.GetFileName(name)),
                    new PropertyValue("Full Path", nativePath),
                    new PropertyValue("Case Folder Path", casePaths.GetAbsoluteFolderPath(CaseFolder.Native))
                });
            }

            return Task.FromResult<IReadOnlyList<PropertyValue>>(new[]
            {
                new PropertyValue("Type", "Notebook"),
                new NamePropertyValue(nameField, record, this)
            });
        }

        /// <summary>
        /// ID, name, relative path and filename are editable rows bound to the record's data
        /// fields. The admitted date gets a date prompt row only when the document is admitted, and
        /// a fixed text otherwise.
        /// </summary>
        private Task<IReadOnlyList<PropertyValue>> GetMediaProperties(Document record, ICasePaths casePaths)
        {
            var fields = record?.DataFields;
            var idField = fields.Find("ID");
            var nameField = fields.Find("Name");

            var path = record.GetAbsoluteFilePath();

            var values = new List<PropertyValue>
            {
                new PropertyValue("Type", record.MediaType.GetLabel()),
                new IdPropertyValue(idField, record, this),
                new NamePropertyValue(nameField, record, this)
            };

            var filenameField = fields.Find("Filename");
            var relPathField = fields.Find("RelativePath");

            values.Add(new WriteablePropertyValue("Relative Path", relPathField, record, this));
            values.Add(new FileBrowsePropertyValue("Filename", filenameField, record, this));

            values.Add(new PropertyValue("Full Path", path));
            values.Add(new PropertyValue("Case Folder Path", GetCaseFolderPath(record, casePaths)));

            if (record.IsAdmitted)
            {
                var admittedField = fields.Find("AdmittedOn");
                values.Add(new DateTimePromptPropertyValue("Admitted", admittedField, record, this));
            }
            else
                values.Add(new PropertyValue("Admitted", "Not admitted"));

            return Task.FromResult<IReadOnlyList<PropertyValue>>(values);
        }

        private Task<IReadOnlyList<PropertyValue>> GetMediaProperties(Page record)
        {
            var fields = record?.DataFields;
            var nameField = fields.Find("Name");
            var batesField = fields.Find("BatesNumber");

            var path = record.GetAbsoluteFilePath();

            var values = new List<PropertyValue>
            {
                new PropertyValue("Type", record.MediaType.GetLabel()),
                new PropertyValue("Barcode", record.Barcode),
                new NamePropertyValue(nameField, record, this),
                new BatesNumberPropertyValue(batesField, record, this)
            };

            // A page without a parent counts as not sharing a file.
            var isSharedFile = record.Parent?.IsFileShared ?? false;

            // Path rows are editable unless the file exists and the parent shares it; in that case
            // the parent's relative path is shown read-only. The two branches label the path
            // "Relative path" and "Relative Path". Because SetProperties compares names, moving
            // between the branches replaces the list.
            if (!File.Exists(path) || !isSharedFile)
            {
                var filenameField = fields.Find("Filename");
                var relPathField = fields.Find("RelativePath");

                values.Add(new WriteablePropertyValue("Relative path", relPathField, record, this));
                values.Add(new FileBrowsePropertyValue("Filename", filenameField, record, this));
            }
            else
            {
                values.Add(new PropertyValue("Relative Path", record.Parent?.RelativePath));
                values.Add(new PropertyValue("Filename", Path.GetFileName(path)));
            }

            values.Add(new PropertyValue("Full Path", path));
            values.Add(new PropertyValue("Order", record.DisplayOrder));

            if (record.IsAdmitted)
            {
                var admittedField = fields.Find("AdmittedOn");
                values.Add(new DateTimePromptPropertyValue("Admitted", admittedField, record, this));
            }
            else
                values.Add(new PropertyValue("Admitted", "Not admitted"));

            return Task.FromResult<IReadOnlyList<PropertyValue>>(values);
        }

        /// <summary>
        /// Only the name is editable. The source rows come from the parent's file, with an empty
        /// filename when the parent has no relative path.
        /// </summary>
        private Task<IReadOnlyList<PropertyValue>> GetMediaProperties(Treatment record)
        {
            var nameField = record?.DataFields.Find("Name");

            var path = record.GetAbsoluteFilePath();
            var sourcePath = record.Parent?.GetRelativeFilePath();

            var values = new List<PropertyValue>
            {
                new PropertyValue("Type", record.MediaType.GetLabel()),
                new PropertyValue("Barcode", record.Barcode),
                new NamePropertyValue(nameField, record, this),
                new PropertyValue("Filename", record.Filename),
                new PropertyValue("Full Path", path),
                new PropertyValue("Order", record.DisplayOrder)
            };

            values.Add(new PropertyValue("Source Filename",
                sourcePath != null ? Path.GetFileName(sourcePath) : string.Empty));
            values.Add(new PropertyValue("Source Full Path", record.Parent?.GetAbsoluteFilePath()));

            // The admitted time is shown as local time text, or "Not admitted" when absent.
            var admittedPath = record.AdmittedOn?.ToLocalTime().ToString() ?? "Not admitted";
            values.Add(new PropertyValue("Admitted", admittedPath));

            return Task.FromResult<IReadOnlyList<PropertyValue>>(values);
        }

        private async Task<List<PropertyValue>> GetMediaProperties(IAudiovisualRecord record,
            IRepositoryReadContext repo, ICasePaths casePaths)
        {
            var fields = record?.DataFields;
            var idField = fields.Find("ID");
            var nameField = fields.Find("Name");
            var relPathField = fields.Find("RelativePath");

            // Children are loaded before reading segments. The full path comes from the first
            // segment, and the duration totals all segments; for example, segments of 10 and 5
            // minutes give 15 minutes.
            await record.LoadChildren(repo);
            var segments = record.Children.ReadOnly.ToReadOnly<ISegmentRecord>();
            var path = segments.FirstOrDefault()?.GetAbsoluteFilePath();
            var duration = segments.Select(s => s.Duration).Sum();

            var values = new List<PropertyValue>
            {
                new PropertyValue("Type", record.MediaType.GetLabel()),
                new IdPropertyValue(idField, record, this),
                record is Deposition ? new PropertyValue("Name", record.Name) : new NamePropertyValue(nameField, record, this),
                new PropertyValue("Relative Path", record.RelativePath),
                new PropertyValue("Filename", record.Filename),
                new PropertyValue("Full Path", path),
                new PropertyValue("Case Folder Path", GetCaseFolderPath(record, casePaths)),
                new PropertyValue("Total Duration", duration)
            };

            // Transcript rows appear only when a transcript is attached. Depositions get editable
            // deponent and date rows, and other records a short date string.
            if (record is IHasTranscript { Transcript: { } transcript })
            {
                if (record is Deposition deposition)
                {
                    var transcriptFields = transcript?.DataFields;
                    values.Add(new DeponentPropertyValue(transcriptFields.Find("Deponent"), transcript, deposition, this));
                    values.Add(new TranscriptDatePropertyValue(transcriptFields.Find("DepositionDate"), transcript,
                        deposition, this));
                }
                else
                    values.Add(new PropertyValue("Transcript Date", transcript.Date?.ToShortDateString()));

                values.Add(new PropertyValue("First Page/Line", transcript.PageLineRange.Begin));
                values.Add(new PropertyValue("Last Page/Line", transcript.PageLineRange.End));
                values.Add(new PropertyValue("Lines Per Page", transcript.LinesPerPage));
                values.Add(new PropertyValue("Transcript Filename", transcript.Filename));
                values.Add(new PropertyValue("Transcript Path", transcript.GetAbsoluteFilePath()));
            }

            if (record.IsAdmitted)
            {
                var admittedField = fields.Find("AdmittedOn");
                values.Add(new DateTimePromptPropertyValue("Admitted", admittedField, record, this));
            }
            else
                values.Add(new PropertyValue("Admitted", "Not admitted"));

            return values;
        }

        /// <summary>
        /// Every path and name row is editable here. Deposition segments omit Order, and all
        /// segments append their limit rows without a duration row.
        /// </summary>
        private List<PropertyValue> GetMediaProperties(ISegmentRecord record, ICasePaths casePaths)
        {
            var fields = record?.DataFields;
            var nameField = fields.Find("Name");
            var batesField = fields.Find("BatesNumber");
            var filenameField = fields.Find("Filename");
            var relPathField = fields.Find("RelativePath");

            var path = record.GetAbsoluteFilePath();

            var values = new List<PropertyValue>
            {
                new PropertyValue("Type", record.MediaType.GetLabel()),
                new PropertyValue("Barcode", record.Barcode),
                new NamePropertyValue(nameField, record, this),
                new BatesNumberPropertyValue(batesField, record, this),
                new WriteablePropertyValue("Relative path", relPathField, record, this),
                new FileBrowsePropertyValue("Filename", filenameField, record, this),
                new PropertyValue("Full Path", path),
                new PropertyValue("Case Folder Path", GetCaseFolderPath(record, casePaths))
            };

            if (record is not DepositionSegment)
                values.Add(new PropertyValue("Order", record.DisplayOrder));

            values.AddRange(GetMediaLimitProperties(record, true));

            if (record.IsAdmitted)
            {
                var admittedField = fields.Find("AdmittedOn");
                values.Add(new DateTimePromptPropertyValue("Admitted", admittedField, record, this));
            }
            else
                values.Add(new PropertyValue("Admitted", "Not admitted"));

            return values;
        }

        private List<PropertyValue> GetMediaProperties(IClipRecord record)
        {
            var nameField = record?.DataFields.Find("Name");

            var values = new List<PropertyValue>
            {
                new PropertyValue("Type", record.MediaType.GetLabel())
            };

            // Designations show no barcode row.
            if (record is not Designation)
                values.Add(new PropertyValue("Barcode", record.Barcode));

            values.Add(new NamePropertyValue(nameField, record, this));
            values.Add(new PropertyValue("Order", record.DisplayOrder));

            // Source rows appear only when the clip's parent is a segment.
            if (record.Parent is ISegmentRecord parentSegment)
            {
                values.Add(new PropertyValue("Source Filename",
                    Path.GetFileName(parentSegment.GetRelativeFilePath())));
                values.Add(new PropertyValue("Source Full Path", parentSegment.GetAbsoluteFilePath()));
            }

            values.AddRange(GetMediaLimitProperties(record, true));

            var admittedPath = record.AdmittedOn?.ToLocalTime().ToString() ?? "Not admitted";
            values.Add(new PropertyValue("Admitted", admittedPath));

            return values;
        }

        /// <summary>
        /// Static because it uses no instance state. Boolean attributes default to false when
        /// Attributes is null.
        /// </summary>
        private static Task<IReadOnlyList<PropertyValue>> GetMediaProperties(Link record)
        {
            var values = new List<PropertyValue>
            {
                new PropertyValue("Type", record.MediaType.GetLabel()),
                new PropertyValue("Start Time", record.StartTime),
                new PropertyValue("Start Tuned", record.Attributes?.IsTuned ?? false),
                new PropertyValue("Page/Line", record.PageLine),
                new PropertyValue("Clear Link", record.Attributes?.Unlink ?? false),
                new PropertyValue("Split-Screen", record.Attributes?.IsSplitScreen ?? false),
                new PropertyValue("Hide Text", record.Attributes?.HideText ?? false),
                new PropertyValue("Hide Video", record.Attributes?.HideVideo ?? false),
                new PropertyValue("Order", record.DisplayOrder)
            };

            var sourceMedia = record.Attachment;
            if (sourceMedia != null)
            {
                values.Add(new PropertyValue("Source", sourceMedia.DatabaseId.ToString()));
                values.Add(new PropertyValue("Source Type", sourceMedia.GetType().Name));
                values.Add(new PropertyValue("Source Barcode", sourceMedia.Barcode));
                values.Add(new PropertyValue("Source Name", sourceMedia.Name));

                if (sourceMedia is IRecordWithFile fileRecord)
                {
                    values.Add(new PropertyValue("Source Filename", Path.GetFileName(fileRecord.GetRelativeFilePath())));
                    values.Add(new PropertyValue("Source Full Path", fileRecord.GetAbsoluteFilePath()));
                }
            }

            return Task.FromResult<IReadOnlyList<PropertyValue>>(values);
        }

        private async Task<IReadOnlyList<PropertyValue>> GetMediaProperties(IScriptRecord record,
            IRepositoryReadContext repo)
        {
            var fields = record?.DataFields;
            var idField = fields.Find("ID");
            var nameField = fields.Find("Name");

            // Children are loaded so the total duration covers every scene.
            await record.LoadChildren(repo);
            var scenes = record.Children.ReadOnly.ToReadOnly<ISceneRecord>();
            var path = scenes.FirstOrDefault();
            var duration = scenes.Select(s => s.Duration).Sum();

            var values = new []
            {
                new PropertyValue("Type", record.MediaType.GetLabel()),
                new IdPropertyValue(idField, record, this),
                new NamePropertyValue(nameField, record, this),
                new PropertyValue("Total Duration", duration)
            };

            return values;
        }

        /// <summary>
        /// Most rows describe the attached source media. A missing source gives null values instead
        /// of omitted rows, except the filename rows, which need a file-backed source.
        /// </summary>
        private List<PropertyValue> GetMediaProperties(ISceneRecord record)
        {
            var nameField = record?.DataFields.Find("Name");
            var batesField = record?.DataFields.Find("BatesNumber");
            var sourceMedia = record.Attachment;

            var values = new List<PropertyValue>
            {
                new PropertyValue("Type", record.MediaType.GetLabel()),
                new PropertyValue("Barcode", record.Barcode),
                new NamePropertyValue(nameField, record, this),
                new BatesNumberPropertyValue(batesField, record, this),
                new PropertyValue("Auto-Advance", record.Attributes?.IsAutoAdvance ?? false),
                new PropertyValue("Wait Seconds", record.WaitSeconds),
                new PropertyValue("Duration", record.Duration),
                new PropertyValue("Source", sourceMedia?.DatabaseId.ToString()),
                new PropertyValue("Source Type", sourceMedia?.GetType().Name)
            };

            // Designations get no source barcode row. A null source still gets one with a null
            // value, since null is not a Designation.
            if (sourceMedia is not Designation)
            {
                values.Add(new PropertyValue("Source Barcode", sourceMedia?.Barcode));
            }

            values.Add(new PropertyValue("Source Name", sourceMedia?.Name));

            if (sourceMedia is IRecordWithFile fileRecord)
            {
                values.Add(new PropertyValue("Source Filename", Path.GetFileName(fileRecord.GetRelativeFilePath())));
                values.Add(new PropertyValue("Source Full Path", fileRecord.GetAbsoluteFilePath()));
            }

            var admittedPath = sourceMedia?.AdmittedOn?.ToLocalTime().ToString() ?? "Not admitted";
            values.Add(new PropertyValue("Source Admitted", admittedPath));

            // Limit rows come from the source, not the scene, and only when the source has a
            // limit.
            if (sourceMedia is IHasLimit fromHasLimit)
                values.AddRange(GetMediaLimitProperties(fromHasLimit, true));

            return values;
        }

        /// <summary>
        /// Returns an empty list when there is no limit. Every caller in this class passes true for
        /// omitDuration, so the Duration row is not added from here.
        /// </summary>
        private List<PropertyValue> GetMediaLimitProperties(IHasLimit hasLimit, bool omitDuration)
        {
            var limit = hasLimit?.Limit;
            var values = new List<PropertyValue>();

            if (limit == null || hasLimit == null)
                return values;

            if (!omitDuration)
                values.Add(new PropertyValue("Duration", hasLimit.Duration));

            values.Add(new PropertyValue("Start Time", hasLimit.TimeRange.Begin));
            values.Add(new PropertyValue("Stop Time", hasLimit.TimeRange.End));

            if (hasLimit is IClipRecord)
            {
                values.Add(new PropertyValue("Start Tuned", limit.IsStartTuned));
                values.Add(new PropertyValue("Stop Tuned", limit.IsStopTuned));
            }

            if (hasLimit is Designation)
            {
                // The highlighter is looked up by the limit's HighlighterId. When none matches,
                // only the id row is shown.
                var highlighter = TranscriptToolkit.Highlighters.FirstOrDefault(i => i.Id == limit.HighlighterId);
                values.Add(new PropertyValue("Start Page/Line", limit.PageLineRange.Begin));
                values.Add(new PropertyValue("Stop Page/Line", limit.PageLineRange.End));
                values.Add(new PropertyValue("Max Line Time", TimeSpan.FromSeconds(limit.MaxLineTime)));
                values.Add(new PropertyValue("Highlighter ID", limit.HighlighterId));
                if (highlighter != null)
                {
                    values.Add(new PropertyValue("Highlighter Group", highlighter.Group.ToString()));
                    values.Add(new PropertyValue("Highlighter Name", highlighter.Description));
                    // Formats the color as #RRGGBB; for example R=255, G=128, B=0 gives "#FF8000".
                    values.Add(new PropertyValue("Highlighter Color", $"#{highlighter.Color.R:X2}{highlighter.Color.G:X2}{highlighter.Color.B:X2}"));
                }
            }
            else if (hasLimit is DepositionSegment)
            {
                values.Add(new PropertyValue("Start Page/Line", limit.PageLineRange.Begin));
                values.Add(new PropertyValue("Stop Page/Line", limit.PageLineRange.End));
                values.Add(new PropertyValue("Max Line Time", TimeSpan.FromSeconds(limit.MaxLineTime)));
            }

            return values;
        }

        /// <summary>
        /// The first matching case wins. Native notebooks use their native file, and records with
        /// an attachment recurse into it. Documents and audiovisual records use their first child.
        /// A document with no children falls to the later cases and otherwise gets an empty list.
        /// </summary>
        private async Task<IReadOnlyArray<PropertyValue>> GetFileProperties(IRecord record, IRepositoryReadContext repo)
        {
            switch (record)
            {
                case Notebook { IsNative: true } nb:
                    return await GetFileProperties(nb.GetAbsoluteNativeFilePath());
                case IRecordWithAttachment { Attachment: not null } attachmentRecord:
                    return await GetFileProperties(attachmentRecord.Attachment, repo);
                case Document document when document.ChildCount > 0:
                    var firstPage = await document.GetChildAt(0, repo);
                    return await GetFileProperties(firstPage);
                case Page page:
                    return await GetFileProperties(page);
                case ISegmentRecord segment:
                    return await GetFileProperties(segment);
                case IAudiovisualRecord { ChildCount: > 0 } audioVisual:
                    // The first child is taken as a segment; anything else becomes null and yields
                    // "File not found".
                    return await GetFileProperties((await audioVisual.GetChildAt(0, repo)) as ISegmentRecord);
                case IClipRecord clip:
                    return await GetFileProperties((ISegmentRecord)clip.Parent);
            }

            return ReadOnlyArray<PropertyValue>.Empty;
        }

        /// <summary>
        /// A missing file gives a single "File not found" row. Otherwise the file is read on the
        /// thread pool and its extension shown without the dot, upper-cased. Example: "report.docx"
        /// of 2,560,000 bytes gives "DOCX File" and "2,500 KB", since Kilobytes divides by 1024.
        /// </summary>
        private async Task<IReadOnlyArray<PropertyValue>> GetFileProperties(string path)
        {
            if (!OblaRoContext.FileManager.IsFile(path))
            {
                return new[]
                {
                    new PropertyValue("File Type", "File not found")
                }.AsReadOnlyArray();
            }

            return await Task.Run(() =>
            {
                var fileInfo = new FileInfo(path);
                var ext = fileInfo.Extension.StartsWith('.')
                    ? fileInfo.Extension.Substring(1)
                    : fileInfo.Extension;

                var values = new[]
                {
                    new PropertyValue("File Type", ext.ToUpper() + " File"),
                    new PropertyValue("File Size", $"{ByteSize.FromBytes(fileInfo.Length).Kilobytes:N0} KB")
                };

                return values.AsReadOnlyArray();
            });
        }

        /// <summary>
        /// A page that does not own its file and is a PDF is opened through the media provider to
        /// report its page count. Every other page is treated as an image read from disk. A null
        /// page or no existing media path gives "File not found".
        /// </summary>
        private async Task<IReadOnlyArray<PropertyValue>> GetFileProperties(Page page)
        {
            if (page == null || !page.TryFindExistingMediaPath(out var path))
            {
                return new[]
                {
                    new PropertyValue("File Type", "File not found")
                }.AsReadOnlyArray();
            }

            return await Task.Run(() =>
            {
                if (!page.OwnsFile && page.IsPdf)
                {
                    using var file = MediaContext.MediaProvider.GetEditablePdfDocument(path);
                    // A reference is held on the PDF while its size and page count are read, and
                    // both are released at the end of the block.
                    using var holding = file.HoldReference();

                    return new[]
                    {
                        new PropertyValue("File Type", "PDF Document"),
                        new PropertyValue("File Size", $"{ByteSize.FromBytes(file.FileSize).Kilobytes:N0} KB"),
                        new PropertyValue("Pages", file.GetPageCount())
                    }.AsReadOnlyArray();
                }

                var fileInfo = new FileInfo(path);
                var ext = fileInfo.Extension.StartsWith('.')
                    ? fileInfo.Extension.Substring(1)
                    : fileInfo.Extension;

                var values = new[]
                {
                    new PropertyValue("File Type", ext.ToUpper() + " Image"),
                    new PropertyValue("File Size", $"{ByteSize.FromBytes(fileInfo.Length).Kilobytes:N0} KB")
                };

                return values.AsReadOnlyArray();
            });
        }

        /// <summary>
        /// Probes the media file on the thread pool. A probe failure is logged as a warning and
        /// replaced by "Unknown" rows, so the panel still shows size, duration, format and stream
        /// flags.
        /// </summary>
        private async Task<IReadOnlyArray<PropertyValue>> GetFileProperties(ISegmentRecord segment)
        {
            if (segment == null || !segment.TryFindExistingMediaPath(out var path))
            {
                return new[]
                {
                    new PropertyValue("File Type", "File not found")
                }.AsReadOnlyArray();
            }

            return await Task.Run(() =>
            {
                var values = new List<PropertyValue>
                {
                    new PropertyValue("File Type", "Audiovisual Segment")
                };

                try
                {
                    var info = MediaContext.AudiovisualProbe.GetMediaInfo(path);

                    values.Add(new PropertyValue("File Size", $"{ByteSize.FromBytes(info.Bytes).Kilobytes:N0} KB"));
                    values.Add(new PropertyValue("File Duration", info.Duration));
                    values.Add(new PropertyValue("File Format", info.FormatDescription));
                    values.Add(new PropertyValue("Has Video", info.HasVideo));

                    if (info.HasVideo)
                    {
                        values.Add(new PropertyValue("Video Codec", info.VideoStream.CodecDescription));
                        // Uses thousands separators, for example "1,920 × 1,080".
                        values.Add(new PropertyValue("Resolution",
                            $"{info.VideoStream.Resolution.Width:N0} × {info.VideoStream.Resolution.Height:N0}"));
                        values.Add(new PropertyValue("Pixel Format", info.VideoStream.PixelFormat ?? ""));
                        if (info.VideoStream.SampleAspect != null)
                            values.Add(new PropertyValue("Sample Aspect", $"{info.VideoStream.SampleAspect}"));
                        if (info.VideoStream.DisplayAspect != null)
                            values.Add(new PropertyValue("Display Aspect", $"{info.VideoStream.DisplayAspect}"));
                    }

                    values.Add(new PropertyValue("Has Audio", info.HasAudio));

                    if (info.HasAudio)
                        values.Add(new PropertyValue("Audio Codec", info.AudioStream.CodecDescription));
                }
                catch (Exception e)
                {
                    Log.Warning("Error loading segment info.", LogAspect.Media, e.ToString());
                    values.Add(new PropertyValue("File Size", "Unknown"));
                    values.Add(new PropertyValue("File Duration", "Unknown"));
                    values.Add(new PropertyValue("File Format", "Unknown"));
                    values.Add(new PropertyValue("Has Video", "Unknown"));
                    values.Add(new PropertyValue("Has Audio", "Unknown"));
                }

                return values.AsReadOnlyArray();
            });
        }

        /// <summary>
        /// A null id returns null without touching the repository. Users are read from the
        /// repository when the cache is null or empty, so an empty user table is queried again on
        /// each call. The match is by AutoId.
        /// </summary>
        private async Task<User> GetUser(int? userId, IRepositoryReadContext repo)
        {
            if (!userId.HasValue)
                return null;

            var users = Users;
            if (users?.Count is null or 0)
            {
                users = await repo.Select<User>();
                Users = users;
            }

            return users.FirstOrDefault(u => u.AutoId == userId);
        }

        private void HandleRecordSelectionChanged(object _, RecordSelectionChangedMessage msg)
        {
            // A message with no case record passes null, which falls back to the media bar
            // selection.
            RefreshSelection(msg.Records.OfType<ICaseRecord>().FirstOrDefault())
                .HandleFaulted(LogAspect.ViewModel);
        }

        private void HandleActiveRecordChanged(object sender, EventArgs e)
        {
            // Any event on the shown record refreshes from the media bar selection with
            // discardChanges set, so a resulting clear does not commit pending view edits.
            RefreshSelection(null, true).HandleFaulted(LogAspect.ViewModel);
        }

        #endregion
    }
}
