using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.ViewModels;

/// <summary>
/// A dialog view model for choosing file settings for media files.
/// </summary>
[ServiceRegistration(CreationPolicy.PerDependency,
    typeof(IRemapMediaFilesViewModel))]
public class RemapMediaFilesViewModel :
    CaseScopedDialogViewModel, IRemapMediaFilesViewModel
{
    /// <summary>
    /// Initializes a new instance of the <see cref="RemapMediaFilesViewModel"/> class.
    /// </summary>
    /// <param name="caseContext">The case services.</param>
    /// <param name="viewModelContext">The view model services.</param>
    public RemapMediaFilesViewModel(ICaseContext caseContext,
        IViewModelContext viewModelContext)
        : base(caseContext, viewModelContext)
    {
        // Fixed captions; the Yes/OK button saves the remapped paths.
        DisplayName = "Remap Media Files";
        YesOkCaption = "Save Changes";

        this.SetViewSynchronizationEnabled(RemappedMediaFiles, true);
    }

    #region Properties

    /// <summary>
    /// Gets the files to remap.
    /// </summary>
    public ObservableList<RemappedMediaFileViewModel> RemappedMediaFiles { get; } = new();

    /// <summary>
    /// Gets a value indicating whether the user has browsed for a file, indicating that the
    /// selected folder has changed and further dialogs should not automatically open in that directory.
    /// </summary>
    public bool HasBrowsedForFile { get; set; }

    private IReadOnlyArray<RemappedMediaFileViewModel>? _remappedFiles;

    /// <summary>
    /// Gets the file remappings to apply.
    /// </summary>
    /// <remarks>
    /// Cannot set to <see langword="null"/>.
    /// </remarks>
    public IReadOnlyArray<RemappedMediaFileViewModel> RemappedFiles
    {
        // Returns an empty array until the dialog is confirmed, so callers never see null.
        get => _remappedFiles ?? ReadOnlyArray<RemappedMediaFileViewModel>.Empty;
        private set
        {
            // SetProperty returns false when the value is unchanged, so no change notice is raised
            // then.
            if (!Notifier.SetProperty(ref _remappedFiles, value))
                return;

            OnPropertyChanged(nameof(RemappedFiles));
        }
    }
    #endregion

    #region Methods

    /// <summary>
    /// Setup the view model from the given depositions.
    /// </summary>
    /// <param name="records">The records to apply.</param>
    public async Task SetMediaRecords(IReadOnlyArray<IMediaRecord> records)
    {
        // A deposition reached through several records is listed only once; non-deposition parents
        // are skipped below.
        var l1s = records.Select(r => r.FindL1Media()).DistinctByEquivalence().ToReadOnly();
        var vms = new List<RemappedMediaFileViewModel>();
        using var repo = await CaseContext.Repository.OpenRead();

        foreach (var d in l1s.OfType<Deposition>())
        {
            var siblings = new List<RemappedMediaFileViewModel>();
            foreach (var f in await d.GetChildren(repo))
            {
                // Every row of a deposition gets that deposition's list, so once the loops finish
                // each row's Segments holds the rows of its own deposition. A segment with no
                // limit gets number 0.
                var vm = new RemappedMediaFileViewModel(f, d, siblings, f.Limit?.SegmentBarcodeId ?? 0, this, CaseContext, ViewModelContext);
                siblings.Add(vm);
                vms.Add(vm);
            }
        }

        // Published only after the list is complete, so the view never shows a partial set.
        RemappedMediaFiles.SetItems(vms.AsReadOnlyArray());
    }

    /// <inheritdoc/>
    protected override async Task<bool> ValidateYesResult()
    {
        if (!await base.ValidateYesResult())
            return false;

        var files = RemappedMediaFiles.ReadOnly;
        // Missing paths do not block saving, but only an explicit Yes continues; any other answer
        // keeps the dialog open.
        if (files.Any(f => f.Status == RemappedFileStatus.Missing))
        {
            var dialog = NavigationService.CreateMessageDialog();
            var message = "Some media file paths are invalid or do not exist." +
                Str.Nl2 + "Do you want to continue saving changes?";

            dialog.Configure(message, "Missing Media Files",
                yesCaption: "Continue",
                cancelCaption: "Cancel");
            dialog.Icon = MessageBoxIcon.Warning;
            if (await dialog.ShowDialog() != DialogResult.Yes)
                return false;
        }

        var copiable = files.Where(f => f.Status ==  RemappedFileStatus.ReadyToCopy).ToReadOnly();
        if (copiable.Count > 0)
        {
            // Names are sorted so the prompt's order does not depend on segment order.
            var filenames = copiable.OrderBy(c => c.Filename).Select(c => c.Filename).ToArray();
            var message = "The following media files will be copied into the case folder:" +
                Str.Nl2 + filenames.Join(Str.Nl, 5) +
                Str.Nl2 + "Do you want to continue with copying the media files?";

            var dialog = NavigationService.CreateMessageDialog();
            var title = "Copy Media Files";
            dialog.Icon = MessageBoxIcon.Question;
            dialog.ButtonOrder = MessageBoxButtonOrder.YesNoCancel;
            dialog.Configure(message, title, "Continue", "Cancel", null);

            if (await dialog.ShowDialog() != DialogResult.Yes)
                return false;
        }

        return true;
    }

    /// <inheritdoc/>
    protected override async Task OnYesResult()
    {
        // Apply the new paths
        var files = RemappedMediaFiles.ReadOnly
            .Where(f => f.Status != RemappedFileStatus.OK)
            .ToReadOnly();

        // Rows still OK are left out; Updated, ReadyToCopy and Missing rows are all passed on. Set
        // before the base call so the result is in place when the dialog completes.
        RemappedFiles = files;
        await base.OnYesResult();
    }
    #endregion
}
