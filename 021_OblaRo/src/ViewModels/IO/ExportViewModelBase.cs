/*
 * Base view model for an export dialog that holds the filename format, overwrite confirmation,
 * output folder and open-folder choices. It loads them from app and case settings when the view
 * appears, checks the folder when the user confirms, and writes the choices back on a yes result.
 * Derived classes react to record changes and to the view appearing by overriding UpdateOptions,
 * which is empty here.
 */
using OblaRo.Commands;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;

namespace OblaRo.ViewModels.IO
{
  public class ExportViewModelBase : CaseScopedDialogViewModel
  {
    private IReadOnlyArray<ICaseRecord> _records = ReadOnlyArray<ICaseRecord>.Empty;
    private Option<FilenameFormat>? _selectedFilenameFormat;
    private bool _confirmBeforeOverwrite;
    private string _outputFolderPath = string.Empty;
    private bool _openOutputFolder;

    public ExportViewModelBase(ICaseContext caseContext, IViewModelContext viewModelContext) : base(caseContext, viewModelContext)
    {
      // Set view properties
      DisplayName = "Export";

      // Prepare menu options
      FilenameFormats.SetItems([
        Option.Create("Media ID", FilenameFormat.Id),
        Option.Create("Media ID and Name", FilenameFormat.IdName),
        Option.Create("Name", FilenameFormat.Name)
      ]);
    }

    /// <summary>
    /// Filled once by the constructor with three options; OnViewAppearing picks the selection from
    /// this list.
    /// </summary>
    public ObservableList<Option<FilenameFormat>> FilenameFormats { get; } = [];

    public ShowHelpTopicCommandParameter HelpTopicParameter { get; } = new ShowHelpTopicCommandParameter { Topic = HelpTopic.ExportNotebooks };

    public Option<FilenameFormat>? SelectedFilenameFormat
    {
      get { return _selectedFilenameFormat; }
      set { Notifier.SetProperty(ref _selectedFilenameFormat, value); }
    }

    public ExportSettings Settings => AppSettings.Export;

    /// <summary>
    /// False for an empty record list; true as soon as any record is a Notebook.
    /// </summary>
    public bool AreNotebooksSelected => Records.Any(r => r is Notebook);

    public IReadOnlyArray<ICaseRecord> Records
    {
      get { return _records; }
      // Returns early when SetProperty reports no change. Otherwise UpdateOptions runs before
      // Records is announced again, so derived options are ready when listeners react.
      set { if (!Notifier.SetProperty(ref _records, value, out _)) return; UpdateOptions(resetFormats: true); OnPropertyChanged(nameof(Records)); }
    }

    public bool ConfirmBeforeOverwrite
    {
      get { return _confirmBeforeOverwrite; }
      set { Notifier.SetProperty(ref _confirmBeforeOverwrite, value); }
    }

    public string OutputFolderPath
    {
      get { return _outputFolderPath; }
      set { Notifier.SetProperty(ref _outputFolderPath, value); }
    }

    public bool OpenOutputFolder
    {
      get { return _openOutputFolder; }
      set { Notifier.SetProperty(ref _openOutputFolder, value); }
    }

    public virtual async Task BrowseForFolder()
    {
      // Show dialog
      var path = string.IsNullOrWhiteSpace(OutputFolderPath) ? CaseContext.CasePaths.ReportsFolder : OutputFolderPath;
      var dialogResult = await NavigationService.ShowOpenFolderDialog(path, "Choose Export Folder");
      // On cancel, OutputFolderPath is left unchanged.
      if (!dialogResult.Result) return;

      // Assign result
      path = dialogResult.Paths.FirstOrDefault() ?? path;
      OutputFolderPath = path;
    }

    protected virtual void UpdateOptions(bool resetFormats)
    {
    }

    /// <summary>
    /// Shows a warning and returns false when the output folder is neither valid nor creatable;
    /// otherwise returns true.
    /// </summary>
    protected override async Task<bool> ValidateYesResult()
    {
      // Validate
      if (!ViewModelContext.FileManager.IsFolderValidOrCreateable(OutputFolderPath))
      {
        await NavigationService.ShowWarningDialog(
          "Please use a different output path." + Str.Nl2 +
          "The exported files can't be saved to the location specified.", "Error", false);
        return false;
      }

      // Return result
      return true;
    }

    protected override Task OnYesResult()
    {
      // Assign properties
      var format = SelectedFilenameFormat?.Value ?? FilenameFormat.IdName;
      Settings.FilenameFormat = format;
      Settings.ConfirmBeforeOverwrite = ConfirmBeforeOverwrite;
      var folder = OutputFolderPath;
      // The folder is saved in the case's own folder paths rather than in the app-wide export
      // settings.
      CaseContext.CaseProperties.Settings.FolderPaths.SetFolderPath(CaseFolder.Exports, folder, CaseContext, ViewModelContext.FileManager);

      Settings.OpenOutputFolder = OpenOutputFolder;

      // Return result
      return Task.CompletedTask;
    }

    protected override void OnViewAppearing()
    {
      // Prepare settings
      OpenOutputFolder = AppSettings.Export.OpenOutputFolder;
      ConfirmBeforeOverwrite = AppSettings.Export.ConfirmBeforeOverwrite;
      OutputFolderPath = CaseContext.CasePaths.ExportsFolder;

      // Select format from settings
      var format = Settings.FilenameFormat;
      // Tries the stored format first, then IdName, then the first entry. For example, a stored
      // Name selects the "Name" option. The result is null only if the list is empty.
      SelectedFilenameFormat = FilenameFormats.FirstOrDefault(f => f.Value == format)
        ?? FilenameFormats.FirstOrDefault(f => f.Value == FilenameFormat.IdName)
        ?? FilenameFormats.FirstOrDefault();

      // Call base
      base.OnViewAppearing();
      // Runs after the settings above are loaded and after the base handler, and resets the
      // formats.
      UpdateOptions(resetFormats: true);
    }
  }
}
