using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.ViewModels;

/// <summary>
/// A base view model for representing a media file whose file path might be remapped.
/// </summary>
public class RemappedMediaFileViewModel : ViewModelBase
{
    /// <summary>
    /// Initializes a new instance of the <see cref="RemappedMediaFileViewModel"/> class.
    /// </summary>
    /// <param name="record">The record.</param>
    /// <param name="group">The group.</param>
    /// <param name="siblings">A list of siblings recorded in order.</param>
    /// <param name="number">The segment number.</param>
    /// <param name="owner">The owning view model.</param>
    /// <param name="caseContext">The case services.</param>
    /// <param name="viewModelContext">The view model services.</param>
    public RemappedMediaFileViewModel(IL2MediaWithFile record, IL1Media group, List<RemappedMediaFileViewModel> siblings,
        int number, RemapMediaFilesViewModel owner, ICaseContext caseContext, IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        // CaseContext and OriginalPath must be assigned before Path, because setting Path runs
        // OnPathChanged, which reads both.
        CaseContext = caseContext;
        Record = record;
        Group = group;
        Segments = siblings;
        Number = number;
        Owner = owner;
        OriginalPath = record.GetAbsoluteFilePath();
        // Setting Path here computes the first DisplayPath and Status: OK if the file exists,
        // otherwise Missing.
        Path = OriginalPath;
    }

    #region Properties

    /// <summary>
    /// Gets the case context.
    /// </summary>
    protected ICaseContext CaseContext { get; }

    /// <summary>
    /// Gets the parent dialog.
    /// </summary>
    public RemapMediaFilesViewModel Owner { get; }

    /// <summary>
    /// Gets the number for this segment in the group.
    /// </summary>
    public int Number { get; }

    /// <summary>
    /// Gets the group this segment belongs to.
    /// </summary>
    public IL1Media Group { get; }

    /// <summary>
    /// Gets a list of siblings recorded in order.
    /// </summary>
    public List<RemappedMediaFileViewModel> Segments { get; set; }

    /// <summary>
    /// Gets the record.
    /// </summary>
    public IL2MediaWithFile Record { get; }

    /// <summary>
    /// Gets the original path.
    /// </summary>
    public string OriginalPath { get; }

    /// <summary>
    /// Gets the file name of this segment.
    /// </summary>
    public string Filename => System.IO.Path.GetFileName(Path);

    /// <summary>
    /// Gets or sets the text to use for display.
    /// </summary>
    public string DisplayPath
    {
        // Never null once constructed, because the constructor's Path assignment sets it.
        get => _diplayPath!;
        set
        {
            if (!Notifier.SetProperty(ref _diplayPath, value))
                return;

            OnPropertyChanged(nameof(DisplayPath));
        }
    }

    /// <summary>
    /// Gets or sets the path of the segment.
    /// </summary>
    public string Path
    {
        get => _path!;
        set
        {
            // OnPathChanged runs even when the value is unchanged, so status and display are
            // always recomputed on assignment.
            Notifier.SetProperty(ref _path, value);
            OnPathChanged();
            OnPropertyChanged(nameof(Path));
        }
    }

    private string? _path;
    private string? _diplayPath;
    private string? _copyFromPath;

    /// <summary>
    /// Gets the status, indicating whether this file has been found or copied.
    /// </summary>
    public RemappedFileStatus Status { get; private set; } = RemappedFileStatus.OK;

    /// <summary>
    /// Gets or sets a path to a folder to copy a file from, or <see langword="null"/> if not.
    /// </summary>
    public string? CopyFromPath
    {
        get => _copyFromPath;
        private set
        {
            if (!Notifier.SetProperty(ref _copyFromPath, value))
                return;

            OnPropertyChanged(nameof(CopyFromPath));
        }
    }

    /// <summary>
    /// Gets a value indicating whether the file has been modfied based on its path.
    /// </summary>
    public bool IsModified => Status.EqualsAny(RemappedFileStatus.Updated,
        RemappedFileStatus.ReadyToCopy)
        || Path != OriginalPath;

    #endregion

    #region Methods


    /// <summary>
    /// Opens the file browser to select a new path.
    /// </summary>
    public async Task BrowseToFile()
    {
        var mediaFolder = CaseContext.CasePaths.GetAbsoluteFolderPath(Record.GetCaseFolder());
        var defaultName = System.IO.Path.GetFileName(Path);
        // After the first browse, no folder is passed, so later dialogs open where the user last
        // browsed.
        var dir = Owner.HasBrowsedForFile ? null : mediaFolder;
        var fileFilter = ViewModelContext.FileManager.GetFileFilter(Record);
        var result = await NavigationService.ShowOpenFileDialog(fileFilter, dir,
            title: $"Remap path for '{defaultName}'", filename: defaultName);
        if (!result.Result)
            return;

        Owner.HasBrowsedForFile = true;
        var path = result.Paths[0];
        // A file already inside the media folder is used in place; anything else is marked for
        // copying.
        if (OblaRoContext.FileManager.TryGetRelativePath(mediaFolder, path, out _))
        {
            CopyFromPath = null;
            Path = path;
        }
        else
        {
            // CopyFromPath is set before Path so the Path setter computes ReadyToCopy.
            CopyFromPath = path;
            // readjust the path to target the defined target media folder
            defaultName = System.IO.Path.GetFileName(path);
            var targetPath = System.IO.Path.Combine(mediaFolder, defaultName);
            // Takes the first free name so the copy does not overwrite a file already in the media
            // folder.
            targetPath = OblaRoContext.FileManager.GetFirstAvailableFilePath(targetPath);
            Path = targetPath;
        }

        // Check for sibling files in the same folder
        string copyFolderPath = System.IO.Path.GetDirectoryName(path)!;
        var foundSiblings = await FindExistingSiblings(Record, copyFolderPath, CaseContext);
        if (foundSiblings.Count > 0)
        {
            var foundAfileNames = foundSiblings.Select(s => s.Filename).ToList();
            var copyS = foundAfileNames.Count > 1 ? "files were" : "file was";
            var message = $"The following media {copyS} also found in the folder:" +
                $"{Str.Nl2}{foundAfileNames.Join(Str.Nl, 5)}" +
                Str.Nl2 + "Do you want to automatically match these with the other segments?";
            var config = new MessageBoxConfig
            {
                Icon = MessageBoxIcon.Question,
                Title = "Found Associated Media",
                Message = message,
                ButtonOrder = MessageBoxButtonOrder.YesNoCancel,
                IsCancelOptionVisible = true,
                IsNoOptionVisible = false,
                CancelCaption = "No",
                YesOkCaption = "Yes"
            };
            var dialog = NavigationService.CreateMessageDialog(config);
            var yn = await dialog.ShowDialog();
            if (yn == DialogResult.Yes)
            {
                // Matches on each row's current file name, compared ordinally and
                // case-sensitively; a row already renamed by an earlier remap will not match.
                foreach (var foundSibling in Segments)
                {
                    var foundName = foundSibling.Filename;
                    for (int i = 0; i < foundSiblings.Count; i++)
                    {
                        var newName = foundSiblings[i].Filename;
                        if (foundName.Equals(newName))
                        {
                            foundSibling.Owner.HasBrowsedForFile = true;
                            // CopyFromPath is set before Path, as above, so each matched row
                            // becomes ReadyToCopy.
                            foundSibling.CopyFromPath = System.IO.Path.Combine(copyFolderPath, foundSiblings[i].Filename);
                            var target = System.IO.Path.Combine(mediaFolder, foundSiblings[i].Filename);
                            // A sibling already in the media folder is the target itself, so it keeps its name.
                            foundSibling.Path = OblaRoContext.Paths.Comparer.Equals(foundSibling.CopyFromPath, target)
                                ? target
                                : OblaRoContext.FileManager.GetFirstAvailableFilePath(target);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reverts the path back to the original.
    /// </summary>
    public void Revert()
    {
        // CopyFromPath is cleared before Path so the Path setter does not report ReadyToCopy.
        CopyFromPath = null;
        Path = OriginalPath;
        // The Path setter can leave Status as Updated, because IsModified still sees the old
        // Updated status; passing true resets an existing file to OK.
        UpdateStatus(true);
    }

    /// <summary>
    /// Called when the new file location changes.
    /// </summary>
    protected void OnPathChanged()
    {
        var p = Path;
        var caseFolder = CaseContext.CasePaths.CaseFolder;
        if (OblaRoContext.FileManager.TryGetRelativePath(caseFolder, p, out var relative))
        {
            DisplayPath = relative;
        }
        else
        {
            DisplayPath = p;
        }
        // The status must be updated before the suffix check below, which reads the new status.
        UpdateStatus();

        if (Status == RemappedFileStatus.Missing)
            DisplayPath += "  (not found)";

        OnPropertyChanged(nameof(IsModified));
    }

    /// <summary>
    /// Finds siblings in the same path as the provided file and returns a list.
    /// </summary>
    /// <param name="record">The initial file.</param>
    /// <param name="sourceFolder">The folder to search in</param>
    /// <param name="caseContext">The case context.</param>
    private static async Task<IReadOnlyList<IL2MediaWithFile>> FindExistingSiblings(IL2MediaWithFile record, 
        string sourceFolder, ICaseContext caseContext)
    {
        var foundSiblings = new List<IL2MediaWithFile>();
        var l1 = record.Parent;
        // Children are loaded first so the list below is complete.
        await l1.LoadChildren(caseContext.Repository);
        foreach (var sibling in l1.Children.OfType<IL2MediaWithFile>())
        {
            // Skips the browsed record itself.
            if (sibling.AutoId == record.AutoId)
                continue;
            var textPath = sibling.GetAbsoluteFilePath();
            // Siblings whose file still exists keep their path; only missing ones are offered for
            // matching.
            if (File.Exists(textPath))
                continue;
            var siblingName = sibling.Filename;
            var siblingPath = System.IO.Path.Combine(sourceFolder, siblingName);
            if (File.Exists(siblingPath))
                foundSiblings.Add(sibling);
        }
        return foundSiblings;
    }


    /// <summary>
    /// Updates the status based on the current path.
    /// </summary>
    /// <param name="isReverting"><see langword="true"/> if reverting.</param>
    private void UpdateStatus(bool isReverting = false)
    {
        if (CopyFromPath is not null)
        {
            Status = RemappedFileStatus.ReadyToCopy;
        }
        else if (OblaRoContext.FileManager.IsFile(Path))
        {
            // IsModified reads the previous Status, so a row stays Updated until it is reverted.
            if (IsModified && !isReverting)
            {
                Status = RemappedFileStatus.Updated;
            }
            else
            {
                Status = RemappedFileStatus.OK;
            }
        }
        else
        {
            Status = RemappedFileStatus.Missing;
        }

        OnPropertyChanged(nameof(IsModified));
        OnPropertyChanged(nameof(Status));
    }
    #endregion
}
