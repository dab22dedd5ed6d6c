/*
 * Backs a case-scoped export dialog. It loads the filename format, overwrite confirmation,
 * open-folder flag and output folder from the application's export settings and the case's exports
 * folder when the view appears, and writes them back in OnYesResult. ValidateYesResult shows a
 * warning and refuses the result when the file manager reports the output folder as neither valid
 * nor creatable. Derived classes rebuild their options in UpdateOptions, which is called with true
 * after the view appears and whenever Records is given a changed value.
 */
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Extensions;
using OblaRo.Data;
using Humanizer;
using OblaRo.Commands;

namespace OblaRo.ViewModels;

public class ExportViewModelBase : CaseScopedDialogViewModel
{
    private Option<FilenameFormat>? _selectedFilenameFormat;
    private bool _confirmBeforeOverwrite;
    private bool _openOutputFolder;
    private IReadOnlyArray<ICaseRecord> _records = ReadOnlyArray<ICaseRecord>.Empty;
    private string _outputFolderPath = string.Empty;

    public ObservableList<Option<FilenameFormat>> FilenameFormats { get; } = new();

    public ShowHelpTopicCommandParameter HelpTopicParameter { get; } = new()
    {
        Topic = HelpTopic.ExportNotebooks,
    };

    public ExportViewModelBase(ICaseContext caseContext, IViewModelContext viewModelContext)
        : base(caseContext, viewModelContext)
    {
        DisplayName = "Export";

        // These three options are the only formats offered, and OnViewAppearing chooses among them
        // by comparing values.
        FilenameFormats.SetItems(new Option<FilenameFormat>[]
        {
            Option.Create("Media ID", FilenameFormat.Id),
            Option.Create("Media ID and Name", FilenameFormat.IdName),
            Option.Create("Name", FilenameFormat.Name),
        });
    }

    public virtual async Task BrowseForFolder()
    {
        // An empty or whitespace-only path starts the dialog at the case's reports folder;
        // otherwise it starts at the current output folder.
        var path = string.IsNullOrWhiteSpace(OutputFolderPath) switch
        {
            true => CaseContext.CasePaths.ReportsFolder,
            false => OutputFolderPath,
        };
        var r = await NavigationService.ShowOpenFolderDialog(
            folderPath: path,
            title: "Choose Export Folder");

        if (r.Result)
        {
            // If the dialog succeeds but returns no paths, the start folder is kept, so
            // OutputFolderPath may become the reports folder.
            path = r.Paths.FirstOrDefault() ?? path;
            OutputFolderPath = path;
        }
    }

    protected virtual void UpdateOptions(bool resetFormats) { }

    protected override async Task<bool> ValidateYesResult()
    {
        var isExportFolderValid = ViewModelContext.FileManager.IsFolderValidOrCreateable(OutputFolderPath);
        if (!isExportFolderValid)
        {
            await NavigationService.ShowWarningDialog("Please use a different output path." + Str.Nl2
                + "The exported files can't be saved to the location specified.", "Error");
            return false;
        }

        return true;
    }

    protected override Task OnYesResult()
    {
        // With nothing selected, Media ID and Name is saved.
        var filenameFormat = SelectedFilenameFormat?.Value ?? FilenameFormat.IdName;
        Settings.FilenameFormat = filenameFormat;

        Settings.ConfirmBeforeOverwrite = ConfirmBeforeOverwrite;

        var exportFolderPath = OutputFolderPath;
        // The folder is stored in the case's own folder-path settings under CaseFolder.Exports
        // rather than in the application export settings.
        CaseContext.CaseProperties.Settings.FolderPaths.SetFolderPath(CaseFolder.Exports, exportFolderPath, CaseContext, ViewModelContext.FileManager);

        Settings.OpenOutputFolder = OpenOutputFolder;

        return Task.CompletedTask;
    }

    protected override void OnViewAppearing()
    {
        OpenOutputFolder = Settings.OpenOutputFolder;
        ConfirmBeforeOverwrite = Settings.ConfirmBeforeOverwrite;
        // The output folder always starts from the case's exports folder, not from the last
        // browsed path.
        OutputFolderPath = CaseContext.CasePaths.ExportsFolder;

        var selectedFilenameFormat = Settings.FilenameFormat;
        // A saved format missing from the list falls back to Media ID and Name, then to the first
        // option, so a selection is always made while the list is non-empty.
        SelectedFilenameFormat = FilenameFormats.FirstOrDefault(f => f.Value == selectedFilenameFormat)
            ?? FilenameFormats.FirstOrDefault(f => f.Value == FilenameFormat.IdName)
            ?? FilenameFormats.FirstOrDefault();

        // UpdateOptions runs only after every value above is loaded and the base has handled the
        // view appearing.
        base.OnViewAppearing();
        UpdateOptions(true);
    }

    public Option<FilenameFormat>? SelectedFilenameFormat
    {
        get => _selectedFilenameFormat;
        set => Notifier.SetProperty(ref _selectedFilenameFormat, value);
    }

    public ExportSettings Settings => AppSettings.Export;

    /// <summary>
    /// False for an empty Records array.
    /// </summary>
    public bool AreNotebooksSelected => Records.Any(r => r is Notebook);

    public IReadOnlyArray<ICaseRecord> Records
    {
        get => _records;
        set
        {
            // When SetProperty reports no change, the options are not rebuilt and no extra
            // notification is raised.
            if (!Notifier.SetProperty(ref _records, value)) return;

            UpdateOptions(true);

            OnPropertyChanged();
        }
    }

    public bool ConfirmBeforeOverwrite
    {
        get => _confirmBeforeOverwrite;
        set => Notifier.SetProperty(ref _confirmBeforeOverwrite, value);
    }

    public string OutputFolderPath
    {
        get => _outputFolderPath;
        set => Notifier.SetProperty(ref _outputFolderPath, value);
    }

    public bool OpenOutputFolder
    {
        get => _openOutputFolder;
        set => Notifier.SetProperty(ref _openOutputFolder, value);
    }
}
