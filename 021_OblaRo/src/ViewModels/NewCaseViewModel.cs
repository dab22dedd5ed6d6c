/*
 * Backs a dialog for creating a new case. The user enters a case name, picks a parent folder and
 * chooses a database format, then confirms. The name is sanitized on every assignment, and the
 * path is reset to the default case folder location when the view appears. Confirming runs
 * validation, which shows a warning and returns false at the first failing check.
 * HasCaseNameAndPath is raised as changed whenever Path or CaseName changes.
 */
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.Services;

namespace OblaRo.ViewModels
{
    [ServiceRegistration(CreationPolicy.PerDependency, typeof(INewCaseViewModel))]
    public class NewCaseViewModel : DialogViewModelBase, INewCaseViewModel
    {
        private DatabaseFormatItem _databaseFormatItem;
        private string _path;
        private string _caseName;
        
        public ObservableList<DatabaseFormatItem> DatabaseFormatItems { get; } = new ObservableList<DatabaseFormatItem>();
        
        public NewCaseViewModel(IViewModelContext viewModelContext)
            : base(viewModelContext)
        {
            DisplayName = "New Case";
            
            DatabaseFormatItems.Add(new DatabaseFormatItem("SQLite (.sqlite)", ".sqlite"));

            // Only one format is listed, so the selection starts on SQLite and DatabaseExtension
            // yields ".sqlite".
            SelectedDatabaseFormatItem = DatabaseFormatItems.First();
        }

        #region Commands

        public async Task BrowseForCaseFolder()
        {
            var result = await NavigationService.ShowOpenFolderDialog(Path, "Select Location for Case Folder");
            // A cancelled dialog leaves Path unchanged; otherwise the first returned path is
            // taken, or null if none came back.
            if (!result.Result)
                return;

            Path = result.Paths.FirstOrDefault();
        }

        #endregion

        #region Overrides

        protected override async Task<bool> ValidateYesResult()
        {
            var errorMessage = string.Empty;

            // Checks run in order and only the first failure is reported, e.g. an empty name with
            // an empty path yields only the name message; the last check looks for the sanitized
            // case folder inside Path.
            if (string.IsNullOrWhiteSpace(CaseName))
                errorMessage = "Please enter a name for the new case.";
            else if (string.IsNullOrWhiteSpace(Path))
                errorMessage = "Please choose a location for the new case.";
            else if (!ViewModelContext.FileManager.IsFolder(Path))
                errorMessage = "Please choose an existing location for the new case.";
            else if (ViewModelContext.FileManager.IsFolder(System.IO.Path.Combine(Path, PathHelper.SanitizeFilename(CaseName))))
                errorMessage = "This case folder already exists in the specified location.";

            // Any message means failure; base validation runs only when every check passed.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                await NavigationService.ShowWarningDialog(errorMessage);
                return false;
            }

            return await base.ValidateYesResult();
        }

        protected override Task OnYesResult()
        {
            // one last time, lets remove invalid characters
            // should already be done on assignment to CaseName
            CaseName = PathHelper.SanitizeFilename(CaseName);

            return base.OnYesResult();
        }

        protected override void OnViewAppeared()
        {
            base.OnViewAppeared();

            // use default path
            Path = ViewModelContext.Paths.DefaultCaseFolderLocation;
        }

        #endregion
    
        #region Properties

        public bool HasCaseNameAndPath => !string.IsNullOrWhiteSpace(Path) && !string.IsNullOrWhiteSpace(CaseName);

        public string Path
        {
            get => _path;
            set
            {
                // SetProperty returns false for an unchanged value, so no extra notifications are
                // raised then.
                if (!Notifier.SetProperty(ref _path, value))
                    return;
                OnPropertyChanged(nameof(HasCaseNameAndPath));
                OnPropertyChanged(nameof(Path));
            }
        }

        public string CaseName
        {
            get => _caseName;
            set
            {
                // Null is stored as-is; other input is sanitized first, so the change check and
                // notifications see the cleaned name.
                if (value != null)
                {
                    value = PathHelper.SanitizeFilename(value, '_', true);
                }

                if (!Notifier.SetProperty(ref _caseName, value))
                    return;

                OnPropertyChanged(nameof(HasCaseNameAndPath));
                OnPropertyChanged(nameof(CaseName));
            }
        }

        public string DatabaseExtension
        {
            // Null when no format is selected.
            get => SelectedDatabaseFormatItem?.Extension;
        }

        public DatabaseFormatItem SelectedDatabaseFormatItem
        {
            get => _databaseFormatItem;
            set
            {
                // Only this property is announced; nothing is raised here for DatabaseExtension.
                Notifier.SetProperty(ref _databaseFormatItem, value);
            }
        }
        public class DatabaseFormatItem
        {
            public DatabaseFormatItem(string name, string extension)
            {
                Name = name;
                Extension = extension;
            }

            public string Name { get; }

            public string Extension { get; }

            /// <summary>
            /// Text-rendering controls that fall back to ToString show the display name.
            /// </summary>
            public override string ToString()
            {
                return Name;
            }
        }
        #endregion
    }
}
