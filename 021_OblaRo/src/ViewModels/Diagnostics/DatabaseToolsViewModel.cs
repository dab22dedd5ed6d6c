using OblaRo.Devices;

namespace OblaRo.ViewModels.Diagnostics {

    /// <summary>
    /// Represents a database tools dialog.
    /// </summary>
    [ServiceRegistration(CreationPolicy.PerDependency, typeof(IDatabaseToolsViewModel))]
    public class DatabaseToolsViewModel : DialogViewModelBase, IDatabaseToolsViewModel {

        #region Fields

        private IDatabaseToolViewModel? _selectedModel;
        private readonly IReadOnlyCollection<IDatabaseToolViewModel> _models;
        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="optimizeModel">The optimize database view model instance.</param>
        /// <param name="backupModel">The backup database view model instance.</param>
        /// <param name="firstAidModel">The first aid database view model instance.</param>
        /// <param name="viewModelContext">The view model context dependencies.</param>
        public DatabaseToolsViewModel(
            IDatabaseOptimizeViewModel optimizeModel,
            IDatabaseBackupViewModel backupModel,
            IDatabaseFirstAidViewModel firstAidModel,
            IViewModelContext viewModelContext) :
            
            base(viewModelContext) {

            DisplayName = "Database Tools";
            OptimizeModel = optimizeModel;
            BackupModel = backupModel;
            FirstAidModel = firstAidModel;

            // The optimize model is registered as a singleton while this dialog is per dependency.
            // Every dialog instance shares the same optimize model and its state.
            _models = new List<IDatabaseToolViewModel>() {
                OptimizeModel,
                BackupModel,
                FirstAidModel
            };

            // Every tool starts hidden. A tool becomes visible only when it is selected.
            foreach (var model in _models) {
                model.IsVisible = false;
            }
        }
        #endregion

        #region Methods

        public void SelectTool(IDatabaseToolViewModel model) {
            SelectedToolModel = model;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets the optimize database tool model.
        /// </summary>
        public IDatabaseOptimizeViewModel OptimizeModel { get; }

        /// <summary>
        /// Gets the backup database tool model.
        /// </summary>
        public IDatabaseBackupViewModel BackupModel { get; }

        /// <summary>
        /// Gets the first aid database tool model.
        /// </summary>
        public IDatabaseFirstAidViewModel FirstAidModel { get; }

        /// <summary>
        /// Gets or sets the selected tool model.
        /// </summary>
        public IDatabaseToolViewModel? SelectedToolModel {
            get => _selectedModel;
            set {
                // The previous tool is hidden and the new one is shown, so at most one tool is
                // visible. Setting null hides all tools.
                if (Notifier.SetProperty(ref _selectedModel, value, out var previousModel, propertyName: nameof(SelectedToolModel))) {

                    if (previousModel is not null) { previousModel.IsVisible = false; }
                    // The assignment is skipped when value is null.
                    value?.IsVisible = true;

                    OnPropertyChanged(nameof(HasSelectedToolModel));
                    OnPropertyChanged(nameof(SelectedToolModel));
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether a tool model is currently selected.
        /// </summary>
        public bool HasSelectedToolModel => SelectedToolModel != null;
        #endregion
    }
}
