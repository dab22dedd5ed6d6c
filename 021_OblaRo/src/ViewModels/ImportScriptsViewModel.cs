/*
 * Drives the dialog that sets up an import of designation scripts or media scripts within the
 * current case. When the view appears, it loads the backup and update-existing choices from the
 * import settings, and on Yes it saves them back. Before Yes is accepted, ValidateYesResult checks
 * in create-new mode that the new list ID is not blank and matches no existing media. It also asks
 * for confirmation when the new name matches an existing record's name or barcode. The setters of
 * CreateNewList and UpdateExistingRecords keep those two flags opposite. The two
 * IsImportScriptMode properties switch ImportScriptMode and set the matching flag.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using MvvmCross.ViewModels;
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.IO.Import;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.ViewModels;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IImportScriptsViewModel))]
public class ImportScriptsViewModel : CaseScopedDialogViewModel, IImportScriptsViewModel
{
    /// <summary>
    /// Lazy&lt;T&gt; creates the file manager on the first read of FileManager, not when the dialog
    /// is built.
    /// </summary>
    private readonly Lazy<IFileManager> _fileManager;

    private ImportFormat _format;
    private IReadOnlyArray<string> _paths;
    private IParentRecord _importParent;
    private string _newListID;
    private string _newListName;

    private bool _applyToAllExistingIDs;
    private bool _createNewList;
    private bool _backupBeforeUpdating;
    private bool _updateExistingRecords;

    private ImportScriptMode _importScriptMode;
    private string _originalListID;

    public ImportScriptsViewModel(ICaseContext caseContext, Lazy<IFileManager> fileManager, IViewModelContext viewModelContext) : base(caseContext, viewModelContext)
    {
        _fileManager = fileManager;
        DisplayName = "Import";
    }

    /// <summary>
    /// Sets the title from Format; there are no visibility flags to reset here. Any other format
    /// closes the dialog with No and then calls Guard.ThrowUnexpected. So whenever Format, Paths or
    /// ImportParent is assigned, Format must map to one of the two script types.
    /// </summary>
    protected void UpdateOptions()
    {
        YesOkCaption = "Begin Import";
        switch (Format.GetTypeFlag())
        {
            case ImportFormat.DesignationScripts:
                DisplayName = "Import Designations";
                break;

            case ImportFormat.MediaScripts:
                DisplayName = "Import Media Scripts";
                break;

            default:
                DisplayName = "Import";
                TryClose(DialogResult.No).HandleFaulted(LogAspect.SuppressedException);
                Guard.ThrowUnexpected();
                break;
        }
    }

    /// <summary>
    /// Returning false keeps the dialog open. The base check must pass first. All further checks
    /// apply only in CreateNew mode, so any other mode passes as soon as the base check does.
    /// </summary>
    protected override async Task<bool> ValidateYesResult()
    {
        if (!await base.ValidateYesResult()) { return false; }

        if (ImportScriptMode == ImportScriptMode.CreateNew)
        {
            // The using declaration disposes the read handle on every exit from the method, the
            // early returns included.
            using var repo = await CaseContext.Repository.OpenRead();

            // Trimming and null-coalescing turn null, "" and "   " into an empty string, which
            // triggers the blank-ID warning.
            var id = NewListID?.Trim() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(id))
            {
                var message = $"You must enter a valid ID that is not empty.";
                var vm = ViewModelContext.NavigationService.CreateMessageDialog();
                vm.Configure(message, "Blank ID", "OK");
                vm.ButtonOrder = MessageBoxButtonOrder.YesNoCancel;
                vm.Icon = MessageBoxIcon.Warning;
                await vm.ShowDialog();
                return false;
            }

            // Matches media of every type in MediaRecord.AllMediaTypes against the trimmed ID
            // through L1BarcodeFilter. A single result counts as a conflict and rejects the
            // import.
            var filter = new RecordFilterList(
                new MediaTypeInFilter(MediaRecord.AllMediaTypes),
                new L1BarcodeFilter(id)
            );

            var range = new RecordRange(filter);
            var idMatches = await repo.Select<IL1Media>(range);

            bool idExists = idMatches.Count > 0;

            if (idExists)
            {
                var message = $"The id '{id}' conflicts with existing media."
                              + Str.Nl2 + "Please select a new ID that is not currently in use.";
                var vm = ViewModelContext.NavigationService.CreateMessageDialog();
                vm.Configure(message, "Blank ID", "OK");
                vm.ButtonOrder = MessageBoxButtonOrder.YesNoCancel;
                vm.Icon = MessageBoxIcon.Warning;
                await vm.ShowDialog();
                return false;
            }

            // A blank or whitespace-only name is not checked for conflicts at all.
            var name = NewListName?.Trim() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(name))
            {
                var conflictsWithName = await repo.Find(name);
                // The results of Find are filtered twice, once comparing record names with the
                // name and once comparing record barcodes with it. The counts are added, so one
                // record with a matching name and another with a matching barcode give 2. Any
                // total above zero leads to the same question.
                var nameConflictsWithName = conflictsWithName.Where(c => MediaNameComparer.Default.Equals(c.Name, name)).ToReadOnly();
                var barcodeConflictsWithName = conflictsWithName.Where(c => BarcodeComparer.Default.Equals(c.Barcode, name)).ToReadOnly();
                int nameConflictWithNameIdCount = nameConflictsWithName.Count + barcodeConflictsWithName.Count;

                if (nameConflictWithNameIdCount > 0)
                {
                    var message = $"The name '{name}' conflicts with existing media."
                                  + Str.Nl2 + "This may cause in unexpected results when retrieving media by ID, Name, or Bates number."
                                  + Str.Nl2 + "Do you want to continue saving your changes?";
                    var vm = ViewModelContext.NavigationService.CreateMessageDialog();
                    vm.Configure(message, "Conflict", "Yes, Save Changes", "No, Go Back");
                    vm.ButtonOrder = MessageBoxButtonOrder.YesNoCancel;
                    vm.Icon = MessageBoxIcon.Warning;
                    // Only an explicit Yes continues. Any other result keeps the dialog open.
                    if (await vm.ShowDialog() != DialogResult.Yes)
                    {
                        return false;
                    }
                }
            }
        }

        return true;
    }

    protected override void OnViewAppearing()
    {
        base.OnViewAppearing();

        // Only UpdateExistingRecords is stored in settings, and CreateNewList is set to its
        // inverse. ImportScriptMode is not loaded here, so the mode and these two flags are set
        // independently.
        var createNew = !Settings.UpdateExistingRecords;
        BackupBeforeUpdating = Settings.CreateBackupWhenUpdating;
        CreateNewList = createNew;
        // This line matters on first showing. Both fields start false, so when the setting asks to
        // update existing records, CreateNewList = false changes nothing and only this line sets
        // UpdateExistingRecords to true.
        UpdateExistingRecords = !createNew;

        UpdateOptions();
    }

    protected override Task OnYesResult()
    {
        // Only these two values are kept between showings. The mode, new ID and new name are not
        // saved.
        Settings.CreateBackupWhenUpdating = BackupBeforeUpdating;
        Settings.UpdateExistingRecords = UpdateExistingRecords;

        return Task.CompletedTask;
    }

    #region Properties

    public IFileManager FileManager => _fileManager.Value;

    public ImportSettings Settings => OblaRoContext.AppSettings.Import;

    public ImportFormat Format
    {
        get => _format;
        set
        {
            if (!Notifier.SetProperty(ref _format, value)) { return; }
            UpdateOptions();
            OnPropertyChanged();
        }
    }

    public IReadOnlyArray<string> Paths
    {
        get => _paths;
        set
        {
            if (!Notifier.SetProperty(ref _paths, value)) { return; }
            UpdateOptions();
            OnPropertyChanged();
        }
    }

    public IParentRecord ImportParent
    {
        get => _importParent;
        set
        {
            if (!Notifier.SetProperty(ref _importParent, value)) { return; }
            UpdateOptions();
            OnPropertyChanged();
        }
    }

    public ImportScriptMode ImportScriptMode
    {
        get => _importScriptMode;
        set
        {
            if (!Notifier.SetProperty(ref _importScriptMode, value)) { return; }
            OnPropertyChanged(nameof(IsImportScriptModeCreateNew));
            OnPropertyChanged(nameof(IsImportScriptModeUpdatingExisting));
            OnPropertyChanged();
        }
    }

    public bool BackupBeforeUpdating
    {
        get => _backupBeforeUpdating;
        set => Notifier.SetProperty(ref _backupBeforeUpdating, value);
    }

    public string NewListID
    {
        get => _newListID;
        set => Notifier.SetProperty(ref _newListID, value);
    }

    public string OriginalListID
    {
        get => _originalListID;
        set => Notifier.SetProperty(ref _originalListID, value);
    }

    public string NewListName
    {
        get => _newListName;
        set => Notifier.SetProperty(ref _newListName, value);
    }

    public bool ApplyToAllExistingIDs
    {
        get => _applyToAllExistingIDs;
        set => Notifier.SetProperty(ref _applyToAllExistingIDs, value);
    }

    public bool CreateNewList
    {
        get => _createNewList;
        set
        {
            if (!Notifier.SetProperty(ref _createNewList, value)) { return; }
            // Keeps the two flags opposite. The recursion stops because the inner setter meets an
            // unchanged value. For example, setting CreateNewList to true sets
            // UpdateExistingRecords to false. That setter then assigns true to CreateNewList,
            // which it already holds, so it returns.
            UpdateExistingRecords = !value;
            OnPropertyChanged();
        }
    }

    public bool UpdateExistingRecords
    {
        get => _updateExistingRecords;
        set
        {
            if (!Notifier.SetProperty(ref _updateExistingRecords, value)) { return; }
            CreateNewList = !value;
            OnPropertyChanged();
        }
    }


    public bool IsImportScriptModeCreateNew
    {
        get => ImportScriptMode == ImportScriptMode.CreateNew;
        set
        {
            // Assigning false does nothing, and only true switches the mode. So clearing this
            // property never changes the state.
            if (!value) { return; }

            ImportScriptMode = ImportScriptMode.CreateNew;
            // Setting CreateNewList also clears UpdateExistingRecords through the CreateNewList
            // setter.
            CreateNewList = true;
            OnPropertyChanged(nameof(CreateNewList));
        }
    }

    public bool IsImportScriptModeUpdatingExisting
    {
        get => ImportScriptMode == ImportScriptMode.UpdateExisting;
        set
        {
            if (!value) { return; }

            ImportScriptMode = ImportScriptMode.UpdateExisting;
            UpdateExistingRecords = true;
            OnPropertyChanged(nameof(UpdateExistingRecords));
        }
    }

    /// <summary>
    /// Both read Format through extension methods, so they are worked out on each read and store
    /// nothing.
    /// </summary>
    public bool IsDesignationScript => Format.IsDesignationScript();

    public bool IsMediaScript => Format.IsMediaScript();

    #endregion
}
